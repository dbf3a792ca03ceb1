/*
 * Holds the attached window handle along with a cached rectangle and minimized and maximized
 * flags. GetAttachedWindowRectAndState refreshes that cache through the native interface.
 * UpdateOverlayBoundsAndZOrder raises an event carrying the cached values, so a caller refreshes
 * first to send current ones.
 */
using SMARTInkBase;
using System;
using System.Windows;

namespace ObtaDor
{
    // Only centralize global window data across our various window trackers
    // Any specific overlay data shouldnt be located here because the WindowData
    // instance is shared across multiple windowtrackers managing different
    // overlays
    public class WindowData : IWindowData
    {
        public event LocationAndZOrderUpdateHandler LocationAndZOrderUpdate;
        
        public System.IntPtr WndAttached
        {
            get { return m_hWndAttached; }
            set { m_hWndAttached = value; }
        }

        public bool IsTrackingIE { get; set; }

        public System.Windows.Rect AttachedWindowRect
        {
            get { return m_attachedWindowRect; }
        }
        
        public WindowData(INativeInterop nativeInterop)
        {
            _nativeInterop = nativeInterop;
        }

        /// <summary>
        /// IntPtr.Zero means no window is attached, and the refresh then leaves every cached value
        /// as it was.
        /// </summary>
        private System.IntPtr m_hWndAttached = System.IntPtr.Zero;
        private bool m_bAttachedWindowIsIconic = false;
        private bool m_bAttachedWindowIsMaximized = false;
        /// <summary>
        /// An empty rectangle at the origin is what gets sent if the event fires before any
        /// refresh.
        /// </summary>
        private Rect m_attachedWindowRect = new Rect(0, 0, 0, 0);
        private readonly INativeInterop _nativeInterop;

        public void GetAttachedWindowRectAndState()
        {
            // The instance lock is held while the three cached values are replaced together.
            lock (this)
            {
                if (m_hWndAttached.ToInt32() != 0)
                {
                    m_attachedWindowRect = NativeInteropHelpers.GetWindowRectEx(m_hWndAttached, _nativeInterop);

                    // Get whether the attached window is minimized or not.
                    m_bAttachedWindowIsIconic = _nativeInterop.IsIconic(m_hWndAttached) || !_nativeInterop.IsWindowVisible(m_hWndAttached);

                    // Get whether the attached window is maximized or not.
                    m_bAttachedWindowIsMaximized = _nativeInterop.IsZoomed(m_hWndAttached);
                }
            }
        }

        /// <summary>
        /// The event reads the cached fields as they stand and passes the location flag through
        /// unchanged.
        /// </summary>
        public void UpdateOverlayBoundsAndZOrder(bool bLocationChange)
        {
            try
            {
                if (LocationAndZOrderUpdate != null)
                {
                    LocationAndZOrderUpdate(this, new LocationAndZOrderUpdateEventArgs(
                                                                        m_attachedWindowRect, 
                                                                        m_bAttachedWindowIsIconic,
                                                                        m_bAttachedWindowIsMaximized,
                                                                        bLocationChange));
                }
            }
            catch (Exception x)
            {
                // Exceptions from subscribers are logged and not rethrown. Handlers after the
                // failing one in the invocation list do not run.
                Logger.LogException("WindowData:UpdateOverlayBoundsAndZOrder", x);
            }
        }
    }
}
