// Stand-in for the base library's display and point helpers: the displays are those of the
// stand-in desktop, NativeInterop.
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SMARTInkBase
{
    public static class DisplayMapper
    {
        /// <summary> The ids of the desktop's displays. </summary>
        public static IEnumerable<string> Displays
        {
            get { return NativeInterop.GetInstance().GetDisplays().Select(d => d.Key); }
        }

        /// <summary> The display's bounds on the screen, or Rect.Empty for an unknown id. </summary>
        public static Rect GetScreenBoundsForDisplay(string displayId)
        {
            var display = NativeInterop.GetInstance().GetDisplays().FirstOrDefault(d => d.Key == displayId);
            return display.Key != null ? display.Value : Rect.Empty;
        }
    }

    public static class PointHelper
    {
        public static System.Drawing.Point PointToDrawingPoint(Point point)
        {
            return new System.Drawing.Point((int)point.X, (int)point.Y);
        }
    }
}
