/*
 * Plain holder pairing a status stack action with its potential source and an integer width, with
 * no behaviour.
 */
using System;
using SYREVIA.Core.Shared.Models;

namespace CalvoVia.Shared
{
    public class PotentialActionSourceAndWidth
    {
        public PotentialActionSourceAndWidth()
        {
        }

        public StatusStackHelper.PotentialActionSource Source { get; set; }
        public TStatusStackAction Action { get; set; }
        public int Width { get; set; }
    }
}
