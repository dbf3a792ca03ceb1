using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using SMARTInkBase;
using ObtaDor.Events;

namespace ObtaDor
{
    /// <summary>
    /// This class continually monitors the top level windows on the desktop. It can notify 
    /// subscribers when certain windows arrive ("IWindow") depart, gain foreground status,
    /// etc. Call "Start" to start the window monitor (which starts a thread) and the
    /// call "Shutdown" to shut it down.
    /// 
    /// The class is designed as a singleton - there can be only one instance of this class.
    /// This is by design.
    /// </summary>
    public class WindowMonitor : IDisposable
    {        
        /// <summary> Nap time in msec between each full pass on WindowMonitor.</summary>
        private const int DefaultLoopSleepMs = 1200;

        /// <summary> the singleton instance </summary>
        private static WindowMonitor _instance;

        /// <summary> Signaled when WindowMonitor thread is shutdown.</summary>
        private ManualResetEvent _loopCompletedEvent = new ManualResetEvent(false);

        /// <summary> Signaled when WindowMonitor is shutdown.</summary>
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(true);

        /// <summary>
        /// Delegate for EnumWindows, which will go through top level windows.
        /// </summary>
        private NativeInteropDefinitions.EnumWindowsDelegateProc _delegateRef;

        /// <summary> PrivilegedAccessClient used by this monitor.</summary>
        private static PrivilegedAccessClient _pac;

        /// <summary>
        /// Guards _windowStateMap and the window states in it. When both locks are needed, take the
        /// _displayWindowStateMap lock first and this one second, as GetForegroundWindow does, so
        /// the two threads cannot deadlock.
        /// </summary>
        private object _stateUpdateLock = new object();

        /// <summary>
        /// Windows from the last completed pass, in the order EnumWindows returned them (top of the
        /// z-order first). Arrival and departure checks compare this list against
        /// _inProgressWindowList.
        /// </summary>
        private List<WindowState> _currentWindowList = new List<WindowState>();

        /// <summary>
        /// Windows seen in the pass now running, in z-order. It replaces _currentWindowList only
        /// after every step of the pass has finished.
        /// </summary>
        private List<WindowState> _inProgressWindowList;

        /// <summary>
        /// Keeps one WindowState per handle across passes, so previous and current evaluation
        /// states can be compared. An entry is removed only when its window was accepted last pass
        /// and is not present this pass.
        /// </summary>
        private Dictionary<IntPtr, WindowState> _windowStateMap = new Dictionary<IntPtr, WindowState>();

        /// <summary>
        /// Keyed by display id and locked on itself. Entries are created lazily the first time a
        /// display id is seen.
        /// </summary>
        private Dictionary<string, DisplayWindowState> _displayWindowStateMap =
            new Dictionary<string, DisplayWindowState>();

        /// <summary>
        /// Delivers position updates to per-window subscribers. Departed windows are removed from
        /// it.
        /// </summary>
        private WindowPositionNotifier _notifier;

        /// <summary> Set from the WindowTracker when the overlay controller changes.</summary>
        private ICurrentOverlaySource _overlayController;

        /// <summary> Raised when a new window has arrived. </summary>
        public event WindowArrivedHandler WindowArrived;

        /// <summary> Raised when a window has departed. </summary>       
        public event WindowDepartedHandler WindowDeparted;

        /// <summary> Raised when a window's disable state has changed. </summary>
        public event WindowDisabledStateChangedHandler WindowDisabledStateChanged;

        /// <summary> Raised when a new foreground window is detected.</summary>
        public event ForegroundWindowHandler ForegroundWindow;

        /// <summary> Raised when a new non-ink foreground window is detected.</summary>
        public event ForegroundWindowHandler NonInkForegroundWindow;

        /// <summary> Raised when the window monitor loop is finished.</summary>
        public event EventHandler WindowMonitorLoopCompleted;

        /// <summary>
        /// Raised once per display on every pass, whether or not anything changed.
        /// </summary>
        public event TopLevelDesktopEventHandler TopLevelDesktopWindowDetected;

        /// <summary> Private constructor.</summary>
        /// <param name="pac"> PrivilegedAccessClient used by this monitor. </param>
        private WindowMonitor(PrivilegedAccessClient pac)
        {
            // A null client starts a new PrivilegedAccessClient instance.
            _pac = pac ?? PrivilegedAccessClient.StartInstance(false);
            _notifier = new WindowPositionNotifier();
            MouseHook.GlobalMouseDown += MouseHook_GlobalMouseDown;
        }

        /// <summary> Event handler when the user has clicked the mouse. </summary>
        /// <param name="sender"> Event sender. </param>
        /// <param name="e"> Event args. </param>
        void MouseHook_GlobalMouseDown(object sender, GlobalMouseEventArgs e)
        {
            // The point is converted before the lookup. The result may be a child window, so it is
            // reduced to its top-level parent below.
            var hWnd = NativeInterop.GetInstance().WindowFromPoint(PointHelper.PointToDrawingPoint(e.MousePoint));

            // Starts true when nothing lies under the click, so a click on empty space also
            // resends the foreground windows.
            bool listed = hWnd == IntPtr.Zero;

            if (!listed)
            {
                // The display states hold top-level handles, so a child handle would never match
                // them.
                hWnd = NativeInteropHelpers.GetTopLevelParent(hWnd, null);
       
                // Only marks a match here. The resend is queued on the main thread, so the mouse
                // hook callback is never blocked by subscribers.
                lock(_displayWindowStateMap)
                {
                    foreach (var state in _displayWindowStateMap.Values)
                    {
                        if (state.ForegroundWindow == hWnd || state.NonInkForegroundWindow == hWnd)
                        {
                            listed = true;
                        }
                    }
                }
            }

            if (listed)
            {
                ResendForegroundWindow();
            }
        }

        /// <summary> Gets the only singleton instance of WindowMonitor. </summary>
        public static WindowMonitor GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WindowMonitor(null);
            }

            return _instance;
        }

        /// <summary>
        /// Kicks off the WindowMonitor main thread to begin tracking windows on the desktop. It does not
        /// block the calling thread.
        /// </summary>
        /// <param name="overlayController"> Source used to classify the overlay for each window. </param>
        public void Start(ICurrentOverlaySource overlayController)
        {
            _overlayController = overlayController;

            // _shutdownEvent starts signaled, so the first Start launches the thread. Calling
            // Start while the thread is running only replaces the overlay source.
            if (_shutdownEvent.WaitOne(0))
            {
                _shutdownEvent.Reset();
                (new Thread(new ThreadStart(WindowMonitorLoop))).Start();
            }
        }

        /// <summary>
        /// Shut down the WindowMonitor and stops the thread, blocking the calling thread.
        /// </summary>
        public static bool Shutdown()
        {
            bool ret = true;

            if (_instance != null)
            {
                ret = _instance.ShutdownInternal();
                MouseHook.GlobalMouseDown -= _instance.MouseHook_GlobalMouseDown;
                // Cleared even if the loop did not finish in time, so the next GetInstance builds
                // a fresh monitor.
                _instance = null;
            }

            return ret;
        }

        /// <summary> Shuts down the window monitor. </summary>
        private bool ShutdownInternal()
        {
            if (_shutdownEvent != null && _loopCompletedEvent != null)
            {
                _shutdownEvent.Set();
                _overlayController = null;
                // Returns false if the loop has not signaled completion within 1000 ms. Setting
                // _shutdownEvent ends the loop's sleep at once, but a pass that is already running
                // must reach its next shutdown check first.
                return _loopCompletedEvent.WaitOne(1000);
            }

            // Reached after Dispose has released the events.
            return false;
        }

        /// <summary> Gets the PrivilegedAccessClient associated with this monitor. </summary>
        internal static PrivilegedAccessClient PAC
        {
            get { return _pac; }
        }

        /// <summary>
        /// Gets a list of all notebook windows.
        /// </summary>
        /// <param name="transparentOnly"> If true, only those with transparency set. </param>
        public IEnumerable<IntPtr> GetNBWindows(bool transparentOnly)
        {
            // This is a lazy iterator, so the lock is taken on the first MoveNext and held until
            // the enumeration finishes or is disposed. Monitor locks belong to a thread, so
            // enumerate it fully on one thread.
            lock (_stateUpdateLock)
            {
                foreach (var wnd in _windowStateMap.Values.Where(x => x.IsNotebook))
                {
                    if (!transparentOnly || wnd.IsNBTransparent)
                    {
                        yield return wnd.HWND;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the toolset to use for a window. 
        /// </summary>
        /// <param name="hwnd"> window to test. </param>
        /// <param name="canBeForegroundWindow"> True, if this window can be the foreground window. False otherwise. </param>
        /// <returns> The evaluation class for this window. </returns>
        public WindowEvaluationClass GetToolsetForWindow(
            IntPtr hwnd, 
            out bool canBeForegroundWindow)
        {
            lock (_stateUpdateLock)
            {
                WindowState wnd = null;

                // A handle the monitor has not seen yet falls through to the defaults below: it
                // can be foreground, and its class is Unknown.
                _windowStateMap.TryGetValue(hwnd, out wnd);

                if (wnd != null)
                {
                    canBeForegroundWindow = wnd.CanBeForegroundWindow;
                    return wnd.GetEvaluationClass();
                }
            }

            canBeForegroundWindow = true;
            return WindowEvaluationClass.Unknown;
        }

        /// <summary>
        /// Gets a list of all full screen PPT windows.
        /// </summary>
        public IEnumerable<IntPtr> GetFullScreenPPTWindows()
        {
            // This is a lazy iterator, so the lock is held while the caller enumerates, the same
            // as in GetNBWindows.
            lock (_stateUpdateLock)
            {
                foreach (var wnd in _windowStateMap.Values.Where(x => x.IsPPTFullScreenWindow))
                {
                    yield return wnd.HWND;
                }
            }
        }

        /// <summary>
        /// Returns false and IntPtr.Zero when the display is unknown or has no full-screen tool
        /// window from the last pass.
        /// </summary>
        public bool HasFullScreenToolWindowOnDisplay(string displayId, out IntPtr hWnd)
        {
            var ret = false;
            hWnd = IntPtr.Zero;

            lock (_displayWindowStateMap)
            {
                DisplayWindowState state = null;
                _displayWindowStateMap.TryGetValue(displayId, out state);

                if (state != null)
                {
                    ret = state.FullScreenToolWindow != null;
                    // FullScreenToolWindow is nullable, and null means none was found.
                    hWnd = state.FullScreenToolWindow ?? IntPtr.Zero;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns Rect.Empty for a handle that is not being tracked.
        /// </summary>
        public Rect GetWindowRect(IntPtr hWnd)
        {
            Rect ret = Rect.Empty;

            lock (_stateUpdateLock)
            {
                WindowState state = null;
                if (_windowStateMap.TryGetValue(hWnd, out state) && state != null)
                {
                    ret = state.WindowRect;
                }
            }

            return ret;
        }

        /// <summary> Gets the foreground window for this display. </summary>
        /// <param name="displayId"> ID of the display. </param>
        /// <param name="evaluationClass"> evaluation class for the window. </param>
        /// <returns> window HWND, or IntPtr.Zero if no window is found. </returns>
        public IntPtr GetForegroundWindow(string displayId, out WindowEvaluationClass evaluationClass)
        {
            var ret = IntPtr.Zero;
            DisplayWindowState disp = null;
            evaluationClass = WindowEvaluationClass.Unknown;

            // Lock order is the display map first, then _stateUpdateLock. Keep this order
            // everywhere both locks are taken.
            lock (_displayWindowStateMap)
            {
                if (_displayWindowStateMap.TryGetValue(displayId, out disp))
                {
                    ret = disp.GetForegroundWindow();

                    if (ret != IntPtr.Zero)
                    {
                        lock (_stateUpdateLock)
                        {
                            WindowState wnd = null;
                            if (_windowStateMap.TryGetValue(ret, out wnd) && wnd != null)
                            {
                                evaluationClass = wnd.GetEvaluationClass();
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Ignored for a display that has no state yet. The value is cleared whenever the real
        /// foreground window of that display changes.
        /// </summary>
        public void SetTemporaryForegroundWindowForDisplay(string displayId, IntPtr hwnd)
        {
            DisplayWindowState disp = null;
            lock (_displayWindowStateMap)
            {
                if (_displayWindowStateMap.TryGetValue(displayId, out disp))
                {
                    disp.TemporaryForegroundWindow = hwnd;
                }
            }
        }

        /// <summary> Called by an observer to subscribe to position notifications on a window. </summary>
        /// <param name="hWnd"> window handle. </param>
        /// <param name="handler"> handler to call when a notification occurs </param>
        public void SubscribeForWindowPositionUpdates(IntPtr hWnd, WindowPositionHandler handler)
        {
            _notifier.AddSubscriber(hWnd, handler);

            WindowState wnd = null;
            WindowPositionEventArgs args = null;

            // The monitor thread fills the map under this lock. The handler is called after it is
            // released, so subscriber code never runs inside it.
            lock (_stateUpdateLock)
            {
                if (_windowStateMap.TryGetValue(hWnd, out wnd))
                {
                    args = wnd.CreatePositionEventArgs(true);
                }
            }

            if (args != null)
            {
                // Sends the last known position at once, flagged true, so a new subscriber does
                // not wait for the next pass.
                _notifier.UpdatePosition(hWnd, args);
            }
        }

        /// <summary> Called by an observer to unsubscribe for position notifications on a window. </summary>
        /// <param name="hWnd"> window handle of window to unsubscribe for. </param>
        /// <param name="handler"> handler to unsubscribe. </param>
        public void UnsubscribeForWindowPositionUpdates(IntPtr hWnd, WindowPositionHandler handler)
        {
            _notifier.RemoveSubscriber(hWnd, handler);
        }

        /// <summary>
        /// This method is the main loop used to drive the Window Monitor.
        /// It takes a list of the windows currently on the desktop, compares it with
        /// the previous list, and fires events notifying consumers about arrivals,
        /// departures, state changes, etc. 
        /// </summary>
        private void WindowMonitorLoop()
        {
            // The timed WaitOne below serves both as the pause between passes and as the shutdown
            // check. Dispose sets the event to null, which also ends the loop.
            while (_shutdownEvent != null && !_shutdownEvent.WaitOne(0))
            {
                try
                {
                    if (_shutdownEvent.WaitOne(DefaultLoopSleepMs))
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // An exception here, for example from an event that has been disposed, ends
                    // the loop instead of spinning.
                    break;
                }

                // Step 1: Enumerate the top level windows - evaluate each window based on criteria and 
                // updates its state.

                if (!EnumerateTopLevelWindows())
                {
                    // EnumWindows reports false when the callback stopped it because shutdown was
                    // signaled.
                    break;
                }

                // The idle CPU impact is already pretty weak for WindowMonitor, but the above loop could 
                // theoretically be very long lasting especially when windows are opening and closing.
                // if the flag is being monitored, allow it to shut down immediately after. Do this before
                // any of the remaining steps which change other component's states, in case you are shutting
                // down because something changed on windows - the cleanup process would take care of it anyway.
                if (_shutdownEvent.WaitOne(0))
                {
                    break;
                }

                // Step 2: Send notifications on the main thread about arrivals, departures, etc.
                // Give the host a chance to bail at any time - do this on the main thread,
                // since other parties may need to be notified.

                if (
                    !(bool)MainThreadInvoker.Invoke(
                        new PerformWindowMonitorAction(this.NotifyOnDepartedWindows), new object[] { })
                    || _shutdownEvent.WaitOne(0))
                {
                    break;
                }

                if (
                    !(bool)MainThreadInvoker.Invoke(
                        new PerformWindowMonitorAction(this.NotifyOnArrivedWindows), new object[] { })
                    || _shutdownEvent.WaitOne(0))
                {
                    break;
                }

                if (
                    !(bool)MainThreadInvoker.Invoke(
                        new PerformWindowMonitorAction(this.NotifyOnWindowPosition), new object[] { })
                    || _shutdownEvent.WaitOne(0))
                {
                    break;
                }

                if (
                   !(bool)MainThreadInvoker.Invoke(
                       new PerformWindowMonitorAction(this.NotifyOnForegroundWindows), new object[] { })
                   || _shutdownEvent.WaitOne(0))
                {
                    break;
                }

                if (
                    !(bool)MainThreadInvoker.Invoke(
                        new PerformWindowMonitorAction(this.NotifyOnDisabledStateChanged), new object[] { })
                    || _shutdownEvent.WaitOne(0))
                {
                    break;
                }

                if (
                    !(bool)MainThreadInvoker.Invoke(
                        new PerformWindowMonitorAction(this.NotifyOnWinDSpecialCase), new object[] { }))
                {
                    break;
                }

                // Runs on the monitor thread, not the main thread. The display map lock is its
                // only protection.
                UpdateSpecialWindowState();

                if (_shutdownEvent.WaitOne(0) || !(bool)MainThreadInvoker.Invoke(new PerformWindowMonitorAction(this.NotifyOnLoopCompleted), new object[] { }))
                {
                    break;
                }

                // Skipped when any step breaks out of the loop, so _currentWindowList always
                // describes the last fully notified pass.
                _currentWindowList = _inProgressWindowList;
            }

            // Signaled on every exit path, so a waiting ShutdownInternal is released.
            _loopCompletedEvent.Set();
        }

        /// <summary> Enumerates all top level windows. </summary>
        private bool EnumerateTopLevelWindows()
        {
            _inProgressWindowList = new List<WindowState>();
            var ret = false;

            // The enumeration callback reads and writes _windowStateMap without its own lock. It
            // runs synchronously on this thread, so this lock covers it.
            lock (_stateUpdateLock)
            {
                foreach (var wnd in _windowStateMap.Values)
                {
                    wnd.ResetForNewPass();
                }

                // The delegate is kept in a field so the GC cannot collect it while native code
                // holds the function pointer.
                _delegateRef = EnumerateWindowProc;
                ret = NativeInterop.GetInstance().EnumWindows(_delegateRef, IntPtr.Zero);
            }

            return ret;
        }

        /// <summary> Called for each top level window during enumeration. </summary>
        /// <param name="hWnd"> handle of top level window. </param>
        /// <param name="lParam"> should be 0.</param>
        /// <returns> True if enumeration should continue, false otherwise. </returns>
        private bool EnumerateWindowProc(IntPtr hWnd, IntPtr lParam)
        {
            if (_shutdownEvent.WaitOne(0))
            {
                return false;
            }

            WindowState wnd = null;
            if (!_windowStateMap.TryGetValue(hWnd, out wnd))
            {
                wnd = new WindowState(hWnd);
                _windowStateMap[hWnd] = wnd;
            }

            // EnumWindows walks from the top of the z-order down, so the previous entry is the
            // window directly above this one. The first window gets HWND_TOP.
            var hwndAfter = _inProgressWindowList.Count > 0 ?
                _inProgressWindowList.Last().HWND : NativeInteropDefinitions.HWND_TOP;

            if (wnd != null)
            {
                bool isClosed;
                bool isDisabled;
                bool isNonTransparent;
                Type ovlType = _overlayController.GetTypeForOverlay(hWnd, out isClosed, out isDisabled, out isNonTransparent);
                // The window is skipped if its overlay type is NullOverlay or its overlay is closed.
                // A null overlay type never causes a skip. _overlayController must be set, which
                // Start does.
                wnd.Evaluate(hwndAfter, ovlType != null && (ovlType == typeof(NullOverlay) || isClosed), isDisabled, isNonTransparent);
                _inProgressWindowList.Add(wnd);
            }

            return true;
        }

        /// <summary> Notifies all interested parties that a new window has arrived. </summary>
        private bool NotifyOnArrivedWindows()
        {
            if (WindowArrived != null)
            {
                // An arrival is a window accepted this pass that was not in the last pass's list
                // as accepted. Matching relies on WindowState.Equals.
                foreach (var state in _inProgressWindowList.Where(x => (x.CurrentEvaluationState & WindowEvaluationState.Accepted) > 0))
                {
                    if (!_currentWindowList.Any(x => x.Equals(state) && (x.PreviousEvaluationState & WindowEvaluationState.Accepted) != 0))
                    {
                        WindowArrived(this, state.CreateWindowArrivedEventArgs());
                    }
                }
            }

            return true;
        }

        /// <summary> Notify on departed windows. </summary>
        private bool NotifyOnDepartedWindows()
        {
            // Events are raised after the lock is released, so the lock is not held while
            // subscriber code runs on the main thread.
            var goneStates = new List<WindowState>();

            lock (_stateUpdateLock)
            {
                foreach (var state in _currentWindowList.Where(x => (x.PreviousEvaluationState & WindowEvaluationState.Accepted) > 0))
                {
                    WindowState wnd = null;

                    if (_windowStateMap.TryGetValue(state.HWND, out wnd))
                    {
                        if (!wnd.PresentThisPass)
                        {
                            // The window was not enumerated this pass, so it is gone and its state
                            // is dropped from the map.
                            goneStates.Add(state);
                            _windowStateMap.Remove(state.HWND);
                        }
                        else if ((wnd.CurrentEvaluationState & WindowEvaluationState.Accepted) == 0)
                        {
                            // Still present but no longer accepted. It counts as departed but
                            // stays in the map so it can arrive again later.
                            goneStates.Add(state);
                        }
                    }
                    else
                    {
                        goneStates.Add(state);
                    }
                }
            }

            foreach (var state in goneStates)
            {
                if (WindowDeparted != null)
                {
                    WindowDeparted(this, new WindowDepartedEventArgs(state.HWND));
                }

                // Drops position subscribers for the window even when nobody handles
                // WindowDeparted.
                _notifier.RemoveWindow(state.HWND);
            }

            return true;
        }

        /// <summary> Notify on disabled state changed. </summary>
        private bool NotifyOnDisabledStateChanged()
        {
            if (WindowDisabledStateChanged != null)
            {
                foreach (var x in _inProgressWindowList.Where(x => x.DisabledStateChanged))
                {
                    WindowDisabledStateChanged(this, x.CreateWindowDisabledStateChangedEventArgs());
                }
            }

            return true;
        }

        /// <summary> Notifies window position changes on the client window thread. </summary>
        private bool NotifyOnWindowPosition()
        {
            // Only accepted windows get position updates.
            foreach (var wnd in _inProgressWindowList.Where(x => (x.CurrentEvaluationState & WindowEvaluationState.Accepted) > 0))
            {
                _notifier.UpdatePosition(wnd.HWND, wnd.CreatePositionEventArgs(false));
            }

            return true;
        }

        /// <summary>
        /// Queued without waiting. Subscribers receive the stored foreground windows even if
        /// nothing changed.
        /// </summary>
        public void ResendForegroundWindow()
        {
            MainThreadInvoker.BeginInvoke(new Action(ResendForegroundWindowInternal), new object[] { });
        }

        private void ResendForegroundWindowInternal()
        {
            foreach (var displayId in DisplayMapper.Displays)
            {
                if (string.IsNullOrWhiteSpace(displayId))
                {
                    continue;
                }

                DisplayWindowState disp = null;

                // Locked because the monitor thread changes the map in UpdateSpecialWindowState.
                lock (_displayWindowStateMap)
                {
                    if (!_displayWindowStateMap.TryGetValue(displayId, out disp))
                    {
                        disp = new DisplayWindowState(displayId);
                        _displayWindowStateMap[displayId] = disp;
                    }
                }

                if (disp == null)
                {
                    return;
                }

                var nextFWindow = disp.GetForegroundWindow();

                lock (_stateUpdateLock)
                {
                    WindowState state = null;
                    _windowStateMap.TryGetValue(nextFWindow, out state);

                    if (ForegroundWindow != null)
                    {
                        // A zero or untracked handle gets the default arguments for the display.
                        ForegroundWindow(this, state != null ? state.CreateForegroundWindowEventArgs(displayId) :
                            WindowState.CreateDefaultForegroundWindowEventArgs(displayId));
                    }
                }
            }
        }

        /// <summary> Notifies the provided window sinks that the foreground window has changed. This method
        /// should be called after all modifications to the window_state structure are finished.
        /// </summary>
        private bool NotifyOnForegroundWindows()
        {
            lock (_displayWindowStateMap)
            {
                foreach (var displayId in DisplayMapper.Displays)
                {
                    if (string.IsNullOrWhiteSpace(displayId))
                    {
                        continue;
                    }

                    DisplayWindowState disp = null;

                    if (!_displayWindowStateMap.TryGetValue(displayId, out disp))
                    {
                        disp = new DisplayWindowState(displayId);
                        _displayWindowStateMap[displayId] = disp;
                    }

                    var rcDisplay = DisplayMapper.GetScreenBoundsForDisplay(displayId);

                    if (rcDisplay.IsEmpty || disp == null)
                    {
                        continue;
                    }

                    // Send a notification for the current foreground window. This would be 
                    // the topmost window on this display that can be the foreground window.
                    var topMost = _inProgressWindowList.FirstOrDefault(
                        x => x.CanBeForegroundWindow && x.OnDisplay(rcDisplay));
                    // The list is in z-order, so the first match is the topmost window on this
                    // display that can be foreground.
                    var nextFWindow = topMost != null ? topMost.HWND : IntPtr.Zero;

                    // we send foreground window notifications only when the foreground window has really changed...
                    if (disp.ForegroundWindow != nextFWindow ||
                        ((topMost != null) && (topMost.PreviousEvaluationState != topMost.CurrentEvaluationState)))
                    {
                        // A temporary foreground window set by
                        // SetTemporaryForegroundWindowForDisplay lasts only until the real
                        // foreground window changes.
                        disp.TemporaryForegroundWindow = null;
                        disp.ForegroundWindow = nextFWindow;

                        Logger.Log(LogLevel.Info, "ForegroundWindow", "New foreground window is {0} - {1}",
                            nextFWindow.ToString(), topMost != null ? topMost.ToString() : "None");

                        if (ForegroundWindow != null)
                        {
                            ForegroundWindow(this, topMost != null ? topMost.CreateForegroundWindowEventArgs(displayId) :
                                WindowState.CreateDefaultForegroundWindowEventArgs(displayId));
                        }
                    }

                    // Next, do the same for the non-ink foreground window. This the window at the 
                    // top of the stack which could be classified as something that's not the 
                    // notebook, toolbar, IWB or PDF viewer.
                    topMost = _inProgressWindowList.FirstOrDefault(
                        x => !x.IsInkWindow && x.CanBeForegroundWindow && x.OnDisplay(rcDisplay));
                    nextFWindow = topMost != null ? topMost.HWND : IntPtr.Zero;

                    // Unlike the ink foreground window, this fires only when the handle changes.
                    if (disp.NonInkForegroundWindow != nextFWindow)
                    {
                        disp.NonInkForegroundWindow = nextFWindow;

                        if (topMost != null)
                        {
                            topMost.DumpToConsole();
                        }

                        if (NonInkForegroundWindow != null)
                        {
                            NonInkForegroundWindow(this, topMost != null ? topMost.CreateForegroundWindowEventArgs(displayId) :
                                WindowState.CreateDefaultForegroundWindowEventArgs(displayId));
                        }
                    }
                }
            }

            return true;
        }

        private bool NotifyOnWinDSpecialCase()
        {
            lock(_displayWindowStateMap)
            {
                foreach (var displayId in DisplayMapper.Displays)
                {
                    if (string.IsNullOrWhiteSpace(displayId))
                    {
                        continue;
                    }

                    DisplayWindowState disp = null;

                    if (!_displayWindowStateMap.TryGetValue(displayId, out disp))
                    {
                        disp = new DisplayWindowState(displayId);
                        _displayWindowStateMap[displayId] = disp;
                    }

                    // Not filtered by display. Every display gets the same result: the topmost
                    // desktop-type window in the whole list.
                    var topMost = _inProgressWindowList.FirstOrDefault(x => x.IsDesktopType);

                    if (TopLevelDesktopWindowDetected != null)
                    {
                        TopLevelDesktopWindowDetected(this, new TopLevelDesktopWindowEventArgs(
                            topMost != null && topMost.CheckFakeDesktopWindow()));
                    }
                }
            }

            return true;
        }

        private void UpdateSpecialWindowState()
        {
            lock(_displayWindowStateMap)
            {
                foreach (var displayId in DisplayMapper.Displays)
                {
                    if (string.IsNullOrWhiteSpace(displayId))
                    {
                        continue;
                    }

                    DisplayWindowState disp = null;

                    if (!_displayWindowStateMap.TryGetValue(displayId, out disp))
                    {
                        disp = new DisplayWindowState(displayId);
                        _displayWindowStateMap[displayId] = disp;
                    }

                    var rcDisplay = DisplayMapper.GetScreenBoundsForDisplay(displayId);

                    if (rcDisplay.IsEmpty || disp == null)
                    {
                        continue;
                    }

                    // The list is in z-order, so First gives the topmost full-screen tool window
                    // on this display. None found clears the stored handle.
                    var fullScreenWindows = _inProgressWindowList.Where(x => x.IsFullScreenToolWindow && x.OnDisplay(rcDisplay));

                    if ((fullScreenWindows != null) && (fullScreenWindows.Count() > 0))
                    {
                        disp.FullScreenToolWindow = fullScreenWindows.First().HWND;
                    }
                    else
                    {
                        disp.FullScreenToolWindow = null;
                    }
                }
            }
        }

        /// <summary>
        /// Lets subscribers act once all notifications for the pass have been sent.
        /// </summary>
        private bool NotifyOnLoopCompleted()
        {
            if (WindowMonitorLoopCompleted != null)
            {
                WindowMonitorLoopCompleted(this, EventArgs.Empty);
            }

            return true;
        }

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// IDisposable finalizer
        /// </summary>
        ~WindowMonitor()
        {
            Dispose(false);
        }

        /// <summary>
        /// IDisposable worker function
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed wait handles are released, and only on explicit Dispose. Setting
            // them to null makes ShutdownInternal return false and makes the loop condition stop
            // the loop.
            if (disposing)
            {
                if (_shutdownEvent != null)
                {
                    _shutdownEvent.Dispose();
                    _shutdownEvent = null;
                }

                if (_loopCompletedEvent != null)
                {
                    _loopCompletedEvent.Dispose();
                    _loopCompletedEvent = null;
                }
            }
        }
    }
}
