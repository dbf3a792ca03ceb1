using System;
using System.Windows;

namespace ObtaDor
{
    public delegate void LocationAndZOrderUpdateHandler(object sender, LocationAndZOrderUpdateEventArgs e);

    /// <summary>
    /// Interface for window data, storing information about a managed window
    /// </summary>
    public interface IWindowData
    {
        /// <summary>
        /// This is the dictionary key in WindowTracker. Changing it while the window is attached
        /// leaves the entry under its old key.
        /// </summary>
        IntPtr WndAttached { get; set; }
        bool IsTrackingIE { get; set; }
        Rect AttachedWindowRect { get; }
        /// <summary>
        /// Refreshes the cached rect and state. It should be called before
        /// UpdateOverlayBoundsAndZOrder so the overlay uses current values.
        /// </summary>
        void GetAttachedWindowRectAndState();
        void UpdateOverlayBoundsAndZOrder(bool bLocationChange);
        event LocationAndZOrderUpdateHandler LocationAndZOrderUpdate;
    }
}
