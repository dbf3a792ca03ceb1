/*
 * Win32 interop for Windows hooks: hook and message constants, marshal-ready structs for low-level
 * mouse data, and P/Invoke declarations from user32 and kernel32. Together these install, chain
 * and remove hooks. Windows calls a HookProc passed to SetWindowsHookEx for each hooked event. The
 * callback passes the event along through CallNextHookEx with the handle returned at install time.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using SMARTInkBase;

namespace ObtaDor
{
    /// <summary>
    /// Matches the native hook callback signature, so an instance can be marshalled as a function
    /// pointer; it must stay referenced while the hook is installed.
    /// </summary>
    internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
    internal delegate bool PerformWindowMonitorAction();


    #region Constants

    internal static class HookConsts
    {
        /// <summary>
        /// Hook type ids passed as idHook to SetWindowsHookEx; the _LL pair are the low-level
        /// hooks.
        /// </summary>
        internal const int WH_MOUSE_LL = 14;
        internal const int WH_KEYBOARD_LL = 13;
        internal const int WH_MOUSE = 7;
        internal const int WH_KEYBOARD = 2;

        /// <summary>
        /// Mouse message ids seen as wParam in a mouse hook callback; only move, left-down and
        /// left-up are public.
        /// </summary>
        public const int WM_MOUSEMOVE = 0x0200;
        public const int WM_LBUTTONDOWN = 0x0201;
        internal const int WM_RBUTTONDOWN = 0x0204;
        internal const int WM_MBUTTONDOWN = 0x0207;
        public const int WM_LBUTTONUP = 0x0202;
        internal const int WM_RBUTTONUP = 0x0205;
        internal const int WM_MBUTTONUP = 0x0208;
        internal const int WM_LBUTTONDBLCLK = 0x0203;
        internal const int WM_RBUTTONDBLCLK = 0x0206;
        internal const int WM_MBUTTONDBLCLK = 0x0209;
        internal const int WM_MOUSEWHEEL = 0x020A;

        internal const int WM_KEYDOWN = 0x0100;
        internal const int WM_KEYUP = 0x0101;
        internal const int WM_SYSKEYDOWN = 0x0104;
        internal const int WM_SYSKEYUP = 0x0105;

        /// <summary>
        /// Virtual-key codes for Shift, Caps Lock and Num Lock, typed as byte.
        /// </summary>
        internal const byte VK_SHIFT = 0x10;
        internal const byte VK_CAPITAL = 0x14;
        internal const byte VK_NUMLOCK = 0x90;

        /// <summary>
        /// Sequential layout keeps X then Y in declared order, so the struct can be read from
        /// native memory such as a hook's lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Fields map in declared order: cursor point, mouse data, flags, timestamp and extra info.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MouseLLHookStruct
        {
            public Point Point;
            public int MouseData;
            public int Flags;
            public int Time;
            public int ExtraInfo;
        }
        #endregion Constants
    }//HookConsts

    internal static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll",
         CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        internal static extern IntPtr CallNextHookEx(
            IntPtr idHook,
            int nCode,
            IntPtr wParam,
            IntPtr lParam);

        /// <summary>
        /// SetLastError lets a zero return be explained through Marshal.GetLastWin32Error; the lpfn
        /// delegate must stay reachable until the hook is removed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll",
         CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
         SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int idHook,
            HookProc lpfn,
            IntPtr hMod,
            int dwThreadId);

        [System.Runtime.InteropServices.DllImport("user32.dll",
         CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
         SetLastError = true)]
        internal static extern int UnhookWindowsHookEx(IntPtr idHook);

        /// <summary>
        /// Passing null returns the handle of the current process's executable module, the usual
        /// hMod for SetWindowsHookEx.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string lpModuleName);
    }

}//ObtaDor
