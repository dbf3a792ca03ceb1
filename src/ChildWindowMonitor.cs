using System.Collections.Generic;
using System.Windows.Threading;
using System.Linq;
using SMARTInkBase;
using System;

namespace ObtaDor
{
    // If a client would like to be notified of window state changes, they would call RegisterWindowToMonitor passing in a method to receive callbacks.
    public class ChildWindowMonitor
    {
        /// <summary>
        /// One entry per registration. The same handle can appear more than once, and each entry
        /// gets its own callbacks.
        /// </summary>
        private List<ChildWindowState> _changeHandlingDelegates = new List<ChildWindowState>();

        public ChildWindowMonitor()
        {
            // Child windows are found by polling every 400 ms on the dispatcher thread that
            // created the monitor, so a child created and destroyed between ticks is never
            // reported.
            _timer.Interval = TimeSpan.FromMilliseconds(400);
            _timer.Tick += _timer_Tick;
            _timer.Start();
        }

        public void Shutdown()
        {
            _timer.Stop();
            _timer.Tick -= _timer_Tick;
        }

        DispatcherTimer _timer = new DispatcherTimer();
        void _timer_Tick(object sender, EventArgs e)
        {
            // Handlers run inside this lock while the list is being enumerated. A handler must not
            // register or unregister a window, or the enumeration throws.
            lock (_changeHandlingDelegates)
            {
                foreach (ChildWindowState state in _changeHandlingDelegates)
                {
                    state.UpdateWindowList();
                }
            }
        }

        /// <summary>
        /// One-off snapshot: the state has no handler and is never added to the polled list, so it
        /// makes no callbacks.
        /// </summary>
        public List<int> GetCurrentChildWindowList(int hWnd)
        {
            ChildWindowState state = new ChildWindowState(hWnd);
            return state.ChildWindows;
        }

        /// <summary>
        /// The constructor's first scan reports every current child to the handler as
        /// ChildWindowAdded, and does so before the state joins the polled list.
        /// </summary>
        public List<int> RegisterWindowToMonitor(int hWnd, ChildWindowChangeHandler handler)
        {
            ChildWindowState state = new ChildWindowState(hWnd, handler);

            lock (_changeHandlingDelegates)
            {
                _changeHandlingDelegates.Add(state);
            }
            return state.ChildWindows;
        }
        
        /// <summary>
        /// Removes every registration for this handle. Reset clears the handler first, so a removed
        /// state makes no further callbacks.
        /// </summary>
        public void UnregisterWindow(int hWnd)
        {
            lock (_changeHandlingDelegates)
            {
                var stateToRemove = _changeHandlingDelegates.Where(s => s.HWND == hWnd).ToArray();
                if (stateToRemove != null)
                {
                    foreach (var s in stateToRemove)
                    {
                        s.Reset();
                        _changeHandlingDelegates.Remove(s);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Equality and hash use only the handle, so List.Remove in UnregisterWindow matches any state
    /// for the same window.
    /// </summary>
    class ChildWindowState
    {
        public int HWND { get { return _hWnd; } }
        public List<int> ChildWindows { get { return _childWindows; } }

        List<int> _childWindows = new List<int>();
        // The windows in this list have been created and hidden even before any of our code ran.
        // These windows must be ignored for callback purposes, but we track them internally so that when they get shown as child windows, we can update our list
        // and not (incorrectly) callback to the client as the window having been added.
        private List<int> _hiddenChildWindows = new List<int>();
        private int _hWnd;
        private ChildWindowChangeHandler _handler;

        public ChildWindowState(int hWnd, ChildWindowChangeHandler handler)
        {
            _hWnd = hWnd;
            _handler = handler;
            // Only the windows hidden now, before monitoring begins, are tracked as hidden.
            _hiddenChildWindows = NativeInteropHelpers.GetHiddenChildWindows(new System.IntPtr(hWnd));
            UpdateWindowList();
        }
        public ChildWindowState(int hWnd)
        {
            _hWnd = hWnd;
            UpdateWindowList();
        }

        internal void Reset()
        {
            _handler = null;
            _childWindows.Clear();
            _hiddenChildWindows.Clear();
        }

        /// <summary>
        /// Both stored lists are compared against the fresh scans before they are updated at the
        /// end. Replacing them first would leave nothing to compare, and no changes would be
        /// reported.
        /// </summary>
        internal void UpdateWindowList()
        {
            List<int> currentWindows = NativeInteropHelpers.GetChildWindows(new System.IntPtr(_hWnd));
            List<int> currentHiddenWindows = NativeInteropHelpers.GetHiddenChildWindows(new System.IntPtr(_hWnd));
            foreach (int cw in _childWindows)
                // A window, which we were tracking, is no longer one of the child windows...
                if (!currentWindows.Contains(cw) && _handler != null)
                    _handler(_hWnd, cw, ChildWindowStateChangeType.ChildWindowRemoved);  // ...so callback to let our client know it's gone.

            foreach (int chw in _hiddenChildWindows)
                // A window, which was hidden before we ever detected it, is no longer hidden...
                if (!currentHiddenWindows.Contains(chw) && !currentWindows.Contains(chw) && _handler != null)
                    _handler(_hWnd, chw, ChildWindowStateChangeType.ChildWindowRemoved);  // ...so callback to let our client know it's gone, since it's no longer a child window either (if it was hidden, it wouldn't appear in the cw list).

            foreach (int cw in currentWindows)
                // A window, which we were not previously tracking, is now one of the child windows.
                if (!_childWindows.Contains(cw) && !_hiddenChildWindows.Contains(cw) && _handler != null)
                    _handler(_hWnd, cw, ChildWindowStateChangeType.ChildWindowAdded);

            _childWindows = currentWindows;
            // A window leaves the hidden list once shown or gone, so a child hidden later is
            // reported added again when it is shown.
            _hiddenChildWindows = currentHiddenWindows.Intersect(_hiddenChildWindows).ToList();
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj is ChildWindowState && _hWnd == (obj as ChildWindowState)._hWnd;
        }

        public override int GetHashCode()
        {
            return _hWnd;
        }

        public override string ToString()
        {
            return "ChildWindowState for " + _hWnd + " - " + (_childWindows != null ? _childWindows.Count : 0) + " children";
        }
    }
}
