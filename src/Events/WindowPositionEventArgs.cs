/*
 * Event data for a window move or reorder. It holds the window, the window after it (HWNDAfter),
 * its screen rectangle as a WPF Rect, and whether it is iconic or maximized. Only the assembly can
 * construct it. LocationChange is the one value a receiver can change afterwards.
 */
using System;
using System.Windows;

namespace ObtaDor.Events
{
    public class WindowPositionEventArgs : EventArgs
    {
        private IntPtr _hwnd = IntPtr.Zero;
        private IntPtr _hwndAfter = IntPtr.Zero;
        /// <summary>
        /// Rect.Empty is only the field's initial value; the constructor overwrites it with the
        /// caller's rectangle.
        /// </summary>
        private Rect _rcScreen = Rect.Empty;

        private bool _locationChange;
        private bool _isIconic;
        private bool _isMaximized;

        internal WindowPositionEventArgs(IntPtr hwnd, IntPtr hwndAfter, Rect rcScreen, bool locationChange, bool isIconic, bool isMaximized)
        {
            _hwnd = hwnd;
            _hwndAfter = hwndAfter;
            _rcScreen = rcScreen;
            _locationChange = locationChange;
            _isIconic = isIconic;
            _isMaximized = isMaximized;
        }

        public IntPtr HWND
        {
            get
            {
                return _hwnd;
            }
        }

        public IntPtr HWNDAfter
        {
            get
            {
                return _hwndAfter;
            }
        }

        public Rect ScreenRect
        {
            get
            {
                return _rcScreen;
            }
        }

        /// <summary>
        /// The only writable property, so a handler can change the flag that later subscribers
        /// receiving the same instance will see.
        /// </summary>
        public bool LocationChange
        {
            get
            {
                return _locationChange;
            }

            set
            {
                _locationChange = value;
            }
        }

        public bool IsMaximized
        {
            get
            {
                return _isMaximized;
            }
        }

        public bool IsIconic
        {
            get
            {
                return _isIconic;
            }
        }

    }
}
