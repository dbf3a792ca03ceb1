using System;
using System.Runtime.InteropServices;

namespace ObtaDor
{
    /// <summary>
    /// Reports mouse buttons pressed anywhere on the desktop, through a low-level mouse hook. The
    /// first subscriber to GlobalMouseDown installs the hook and the last to leave removes it.
    /// GlobalMouseDown is raised on the thread the hook calls.
    /// </summary>
    internal static class MouseHook
    {
        private static readonly object _hookLock = new object();
        private static EventHandler<GlobalMouseEventArgs> _globalMouseDown;
        private static IntPtr _hHook = IntPtr.Zero;

        /// <summary> Held while the hook is installed, so the collector cannot reclaim it. </summary>
        private static HookProc _hookProc;

        public static event EventHandler<GlobalMouseEventArgs> GlobalMouseDown
        {
            add
            {
                lock (_hookLock)
                {
                    if (_globalMouseDown == null)
                    {
                        _hookProc = MouseHookProc;
                        _hHook = NativeMethods.SetWindowsHookEx(HookConsts.WH_MOUSE_LL, _hookProc,
                            NativeMethods.GetModuleHandle(typeof(MouseHook).Module.Name), 0);
                    }
                    _globalMouseDown += value;
                }
            }
            remove
            {
                lock (_hookLock)
                {
                    _globalMouseDown -= value;
                    if (_globalMouseDown == null && _hHook != IntPtr.Zero)
                    {
                        NativeMethods.UnhookWindowsHookEx(_hHook);
                        _hHook = IntPtr.Zero;
                        _hookProc = null;
                    }
                }
            }
        }

        private static IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            var message = wParam.ToInt32();
            if (nCode >= 0 &&
                (message == HookConsts.WM_LBUTTONDOWN || message == HookConsts.WM_RBUTTONDOWN || message == HookConsts.WM_MBUTTONDOWN))
            {
                var info = (HookConsts.MouseLLHookStruct)Marshal.PtrToStructure(lParam, typeof(HookConsts.MouseLLHookStruct));
                var handler = _globalMouseDown;
                if (handler != null)
                {
                    handler(null, new GlobalMouseEventArgs(new System.Windows.Point(info.Point.X, info.Point.Y)));
                }
            }

            // Always passed on, so the other hooks in the chain still run.
            return NativeMethods.CallNextHookEx(_hHook, nCode, wParam, lParam);
        }
    }
}
