/*
 * Holds one screen's structure as a single string, with an empty constructor.
 */
using System;
using Newtonsoft.Json;


namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
    public class TStructureOnlyDynamicScreen
    {
        public String structure { get; set; }

        public TStructureOnlyDynamicScreen()
        {

        }
    }

}
