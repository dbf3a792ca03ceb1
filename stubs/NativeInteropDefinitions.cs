// Stand-in for the base library's definitions of the Windows API: the two callback types and the
// constants the files use, with Windows' values.
using System;

namespace SMARTInkBase
{
    public static class NativeInteropDefinitions
    {
        public delegate void WinEventDelegateProc(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                  int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        public delegate bool EnumWindowsDelegateProc(IntPtr hWnd, IntPtr lParam);

        public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        public const uint EVENT_SYSTEM_CAPTUREEND = 0x0009;
        public const uint EVENT_OBJECT_REORDER = 0x8004;
        public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;

        public static readonly IntPtr HWND_TOP = IntPtr.Zero;
    }
}
