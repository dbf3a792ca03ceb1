// Stand-in for the Windows desktop and the base library's wrapper of its API (INativeInterop,
// NativeInterop): an in-memory desktop of displays and windows, kept in z-order, top first. The
// members under "Driving the desktop" play the part of the other programs on a host's desktop;
// each change raises the WinEvents Windows raises for it, delivered through the Dispatcher of the
// thread that set the hook, as WINEVENT_OUTOFCONTEXT does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SMARTInkBase
{
    public interface INativeInterop
    {
        int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
                               NativeInteropDefinitions.WinEventDelegateProc lpfnWinEventProc,
                               uint idProcess, uint idThread, uint dwFlags);
        bool UnhookWinEvent(IntPtr hWinEventHook);
        IntPtr GetForegroundWindow();
        bool IsIconic(IntPtr hWnd);
        bool IsWindowVisible(IntPtr hWnd);
        bool IsZoomed(IntPtr hWnd);
        IntPtr WindowFromPoint(System.Drawing.Point point);
        bool EnumWindows(NativeInteropDefinitions.EnumWindowsDelegateProc lpEnumFunc, IntPtr lParam);
        bool EnumChildWindows(IntPtr hWndParent, NativeInteropDefinitions.EnumWindowsDelegateProc lpEnumFunc, IntPtr lParam);
        IntPtr GetParent(IntPtr hWnd);
        bool GetWindowRect(IntPtr hWnd, out Rect rect);
    }

    public class NativeInterop : INativeInterop
    {
        private class Window
        {
            public IntPtr Handle;
            public IntPtr Parent;
            public string ClassName;
            public Rect Rect;
            public bool Visible;
            public bool Minimized;
            public bool Maximized;
        }

        private class WinEventHook
        {
            public IntPtr Handle;
            public uint EventMin;
            public uint EventMax;
            public NativeInteropDefinitions.WinEventDelegateProc Proc;
            public Dispatcher Dispatcher;
        }

        private const int WM_LBUTTONDOWN = 0x0201;

        private static readonly NativeInterop _instance = new NativeInterop();

        private readonly object _lock = new object();
        private readonly List<Window> _windows = new List<Window>();
        private readonly List<WinEventHook> _hooks = new List<WinEventHook>();
        private readonly List<KeyValuePair<string, Rect>> _displays = new List<KeyValuePair<string, Rect>>();
        private IntPtr _foreground = IntPtr.Zero;
        private int _nextHandle = 0x10000;

        [DllImport("user32.dll")]
        private static extern IntPtr SimulateMouseButtonDown(int message, int x, int y);

        public static NativeInterop GetInstance()
        {
            return _instance;
        }

        #region INativeInterop

        public int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount)
        {
            var wnd = Find(hWnd);
            if (wnd == null || nMaxCount <= 0)
            {
                return 0;
            }

            var name = wnd.ClassName.Length < nMaxCount ? wnd.ClassName : wnd.ClassName.Substring(0, nMaxCount - 1);
            lpClassName.Clear().Append(name);
            return name.Length;
        }

        public IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
                                      NativeInteropDefinitions.WinEventDelegateProc lpfnWinEventProc,
                                      uint idProcess, uint idThread, uint dwFlags)
        {
            var hook = new WinEventHook
            {
                EventMin = eventMin,
                EventMax = eventMax,
                Proc = lpfnWinEventProc,
                Dispatcher = Dispatcher.CurrentDispatcher
            };

            lock (_lock)
            {
                hook.Handle = new IntPtr(_nextHandle++);
                _hooks.Add(hook);
            }
            return hook.Handle;
        }

        public bool UnhookWinEvent(IntPtr hWinEventHook)
        {
            lock (_lock)
            {
                return _hooks.RemoveAll(h => h.Handle == hWinEventHook) > 0;
            }
        }

        public IntPtr GetForegroundWindow()
        {
            lock (_lock)
            {
                return _foreground;
            }
        }

        public bool IsIconic(IntPtr hWnd)
        {
            var wnd = Find(hWnd);
            return wnd != null && wnd.Minimized;
        }

        public bool IsWindowVisible(IntPtr hWnd)
        {
            var wnd = Find(hWnd);
            return wnd != null && wnd.Visible;
        }

        public bool IsZoomed(IntPtr hWnd)
        {
            var wnd = Find(hWnd);
            return wnd != null && wnd.Maximized;
        }

        /// <summary> The topmost shown window under the point, down to its deepest child. </summary>
        public IntPtr WindowFromPoint(System.Drawing.Point point)
        {
            var pt = new Point(point.X, point.Y);
            var hit = IntPtr.Zero;
            lock (_lock)
            {
                Window wnd;
                while ((wnd = _windows.FirstOrDefault(w => w.Parent == hit && w.Visible && !w.Minimized && w.Rect.Contains(pt))) != null)
                {
                    hit = wnd.Handle;
                }
            }
            return hit;
        }

        /// <summary> Top-level windows from the top of the z-order, hidden ones too. </summary>
        public bool EnumWindows(NativeInteropDefinitions.EnumWindowsDelegateProc lpEnumFunc, IntPtr lParam)
        {
            return EnumChildWindows(IntPtr.Zero, lpEnumFunc, lParam);
        }

        public bool EnumChildWindows(IntPtr hWndParent, NativeInteropDefinitions.EnumWindowsDelegateProc lpEnumFunc, IntPtr lParam)
        {
            List<IntPtr> handles;
            lock (_lock)
            {
                handles = _windows.Where(w => w.Parent == hWndParent).Select(w => w.Handle).ToList();
            }
            return handles.All(h => lpEnumFunc(h, lParam));
        }

        public IntPtr GetParent(IntPtr hWnd)
        {
            var wnd = Find(hWnd);
            return wnd != null ? wnd.Parent : IntPtr.Zero;
        }

        public bool GetWindowRect(IntPtr hWnd, out Rect rect)
        {
            var wnd = Find(hWnd);
            rect = wnd != null ? wnd.Rect : Rect.Empty;
            return wnd != null;
        }

        #endregion

        #region Driving the desktop

        /// <summary> Adds a display, or moves one that has the same id. </summary>
        public void AddDisplay(string displayId, Rect bounds)
        {
            lock (_lock)
            {
                _displays.RemoveAll(d => d.Key == displayId);
                _displays.Add(new KeyValuePair<string, Rect>(displayId, bounds));
            }
        }

        /// <summary> Creates a window on top of the z-order, or a child of a window. </summary>
        public IntPtr CreateWindow(string className, Rect rect, bool visible = true, IntPtr parent = default(IntPtr))
        {
            lock (_lock)
            {
                var wnd = new Window { Handle = new IntPtr(_nextHandle++), Parent = parent, ClassName = className, Rect = rect, Visible = visible };
                _windows.Insert(0, wnd);
                return wnd.Handle;
            }
        }

        public void MoveWindow(IntPtr hWnd, Rect rect)
        {
            Change(hWnd, w => w.Rect = rect);
        }

        public void ShowWindow(IntPtr hWnd, bool visible)
        {
            Change(hWnd, w => w.Visible = visible);
        }

        public void MinimizeWindow(IntPtr hWnd)
        {
            Change(hWnd, w => { w.Minimized = true; w.Maximized = false; });
        }

        /// <summary> Fills the display that holds the window's centre. </summary>
        public void MaximizeWindow(IntPtr hWnd)
        {
            Change(hWnd, w =>
            {
                var centre = new Point(w.Rect.X + w.Rect.Width / 2, w.Rect.Y + w.Rect.Height / 2);
                var display = _displays.FirstOrDefault(d => d.Value.Contains(centre));
                w.Rect = display.Key != null ? display.Value : w.Rect;
                w.Minimized = false;
                w.Maximized = true;
            });
        }

        /// <summary> Brings a window to the top of the z-order and makes it the foreground window. </summary>
        public void SetForegroundWindow(IntPtr hWnd)
        {
            lock (_lock)
            {
                var wnd = Find(hWnd);
                if (wnd == null)
                {
                    return;
                }

                _windows.Remove(wnd);
                _windows.Insert(0, wnd);
                _foreground = hWnd;
                Raise(NativeInteropDefinitions.EVENT_OBJECT_REORDER, hWnd);
                Raise(NativeInteropDefinitions.EVENT_SYSTEM_FOREGROUND, hWnd);
            }
        }

        /// <summary> Destroys a window and its children. </summary>
        public void DestroyWindow(IntPtr hWnd)
        {
            lock (_lock)
            {
                foreach (var child in _windows.Where(w => w.Parent == hWnd).ToList())
                {
                    DestroyWindow(child.Handle);
                }

                _windows.RemoveAll(w => w.Handle == hWnd);
                if (_foreground == hWnd)
                {
                    _foreground = IntPtr.Zero;
                }
            }
        }

        /// <summary> Ends a mouse capture on a window, as releasing a title bar drag does. </summary>
        public void EndCapture(IntPtr hWnd)
        {
            lock (_lock)
            {
                Raise(NativeInteropDefinitions.EVENT_SYSTEM_CAPTUREEND, hWnd);
            }
        }

        /// <summary> Presses the left mouse button at a point, through the low-level mouse hooks. </summary>
        public void PressMouseButton(int x, int y)
        {
            SimulateMouseButtonDown(WM_LBUTTONDOWN, x, y);
        }

        #endregion

        internal List<KeyValuePair<string, Rect>> GetDisplays()
        {
            lock (_lock)
            {
                return _displays.ToList();
            }
        }

        private Window Find(IntPtr hWnd)
        {
            lock (_lock)
            {
                return _windows.FirstOrDefault(w => w.Handle == hWnd);
            }
        }

        /// <summary> Changes a window's placement, which Windows reports as a location change. </summary>
        private void Change(IntPtr hWnd, Action<Window> change)
        {
            lock (_lock)
            {
                var wnd = Find(hWnd);
                if (wnd != null)
                {
                    change(wnd);
                    Raise(NativeInteropDefinitions.EVENT_OBJECT_LOCATIONCHANGE, hWnd);
                }
            }
        }

        private void Raise(uint eventType, IntPtr hWnd)
        {
            var thread = (uint)Thread.CurrentThread.ManagedThreadId;
            var time = (uint)Environment.TickCount;
            foreach (var hook in _hooks.Where(h => h.EventMin <= eventType && eventType <= h.EventMax))
            {
                var target = hook;
                target.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // An event queued before UnhookWinEvent is not delivered after it.
                    lock (_lock)
                    {
                        if (!_hooks.Contains(target))
                        {
                            return;
                        }
                    }
                    // OBJID_WINDOW and CHILDID_SELF: the event is about the window itself.
                    target.Proc(target.Handle, eventType, hWnd, 0, 0, thread, time);
                }));
            }
        }
    }
}
