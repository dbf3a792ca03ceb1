/*
 * Immutable event data pairing a window handle with its new disabled state. Unlike the arrived and
 * departed args, its constructor is public.
 */
using System;

namespace ObtaDor.Events
{
    public class WindowDisabledStateChangedEventArgs : EventArgs
    {
        private bool _isDisabled;
        private IntPtr _hwnd = IntPtr.Zero;

        public WindowDisabledStateChangedEventArgs(IntPtr hwnd, bool isDisabled)
        {
            _hwnd = hwnd;
            _isDisabled = isDisabled;
        }
        public IntPtr HWND
        {
            get
            {
                return _hwnd;
            }
        }

        public bool IsDisabled
        {
            get
            {
                return _isDisabled;
            }
        }
    }
}
