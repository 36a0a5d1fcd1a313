/*
 * Holds a static design-mode flag that only this class can set, and TurnOffDesignMode clears it.
 */
using System;

namespace CalvoVia.Shared.Helpers
{
    public static class DesignTimeHelper
    {
        public static Boolean DesignModeOn { get; private set; }
        public static void TurnOffDesignMode()
        {
            DesignModeOn = false;
        }
    }
}
