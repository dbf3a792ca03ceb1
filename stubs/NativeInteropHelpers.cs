// Stand-in for the base library's helpers over the Windows API, written over INativeInterop calls.
// A null interop means the desktop of NativeInterop.GetInstance().
using System;
using System.Collections.Generic;
using System.Windows;

namespace SMARTInkBase
{
    public static class NativeInteropHelpers
    {
        /// <summary> The shown child windows of a window. </summary>
        public static List<int> GetChildWindows(IntPtr hWnd)
        {
            return GetChildWindows(hWnd, true);
        }

        /// <summary> The hidden child windows of a window. </summary>
        public static List<int> GetHiddenChildWindows(IntPtr hWnd)
        {
            return GetChildWindows(hWnd, false);
        }

        private static List<int> GetChildWindows(IntPtr hWnd, bool visible)
        {
            var interop = NativeInterop.GetInstance();
            var children = new List<int>();
            interop.EnumChildWindows(hWnd, (hWndChild, lParam) =>
            {
                if (interop.IsWindowVisible(hWndChild) == visible)
                {
                    children.Add(hWndChild.ToInt32());
                }
                return true;
            }, IntPtr.Zero);
            return children;
        }

        /// <summary> The window's rectangle on the screen, or Rect.Empty for no such window. </summary>
        public static Rect GetWindowRectEx(IntPtr hWnd, INativeInterop interop)
        {
            Rect rect;
            return (interop ?? NativeInterop.GetInstance()).GetWindowRect(hWnd, out rect) ? rect : Rect.Empty;
        }

        /// <summary> Walks up the parents to the top-level window. </summary>
        public static IntPtr GetTopLevelParent(IntPtr hWnd, INativeInterop interop)
        {
            interop = interop ?? NativeInterop.GetInstance();
            IntPtr parent;
            while ((parent = interop.GetParent(hWnd)) != IntPtr.Zero)
            {
                hWnd = parent;
            }
            return hWnd;
        }
    }
}
