/*
 * Event data holding the handle of a window that arrived; only code in the same assembly can
 * create it.
 */
using System;

namespace ObtaDor.Events
{
    public class WindowArrivedEventArgs : EventArgs
    {
        private IntPtr _hwnd = IntPtr.Zero;

        internal WindowArrivedEventArgs(IntPtr hwnd)
        {
            _hwnd = hwnd;
        }

        public IntPtr HWND
        {
            get
            {
                return _hwnd;
            }
        }
    }
}
