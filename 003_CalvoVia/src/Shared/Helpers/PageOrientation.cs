/*
 * Names page orientations, with Unknown, Portrait and Landscape as aliases sharing the values of
 * Undefined, Vertical and Horizontal, and carries one in event arguments.
 */
using System;

namespace CalvoVia.Shared.Helpers
{
    public enum PageOrientation
    {
        Undefined = 0,
        Vertical = 1,
        Horizontal = 2,
        Unknown = Undefined,
        Portrait = Vertical,
        Landscape = Horizontal
    }

    public class PageOrientationEventArgs : EventArgs
    {
        public PageOrientationEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; set; }
    }
}
