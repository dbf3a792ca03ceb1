/*
 * Event data holding the handle of a window that departed; only code in the same assembly can
 * create it.
 */
using System;

namespace ObtaDor.Events
{
    public class WindowDepartedEventArgs : EventArgs
    {
        private IntPtr _hwnd = IntPtr.Zero;

        internal WindowDepartedEventArgs(IntPtr hwnd)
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
