/*
 * Keeps a table of windows keyed by handle and keeps each one's overlay bounds and z-order in step
 * with the real window. The constructor installs four WinEvent hooks and starts a 300 ms
 * dispatcher timer. Each hook callback looks the handle up, locks that entry, and either updates
 * it on the spot or queues UpdateWindowsZOrder on the main thread. Each timer tick refreshes every
 * entry and raises CheckSBConnection. AttachWindow and DetachWindow add and remove entries.
 * Shutdown stops the timer, removes the hooks and empties the table.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using SMARTInkBase;

namespace ObtaDor
{
    public delegate void CheckSBConnectionHandler(object sender, EventArgs e);

    public class WindowTracker : IWindowTracker
    {
        /// <summary>
        /// Keyed by the handle read from WndAttached at attach time. Because WndAttached is
        /// settable, the hook handlers recheck it against the key before acting.
        /// </summary>
        private Dictionary<IntPtr, IWindowData> _trackedWindows = new Dictionary<IntPtr, IWindowData>();

        private const string QTClassName = "QuickTimePlayerMain";
        /// <summary>
        /// These fields keep the callback delegates reachable, so they are not collected while
        /// native code holds them as hook procedures.
        /// </summary>
        public NativeInteropDefinitions.WinEventDelegateProc m_delObjectReorder;
        public NativeInteropDefinitions.WinEventDelegateProc m_delObjectLocation;
        public NativeInteropDefinitions.WinEventDelegateProc m_delSystemForeground;
        public NativeInteropDefinitions.WinEventDelegateProc m_delSystemCaptureEnd;

        /// <summary>
        /// Raised with empty args from the capture-end handler for a tracked window.
        /// </summary>
        public event TitleBarClickedHandler TitleBarClicked;
        /// <summary>
        /// Raised with empty args at the end of every timer tick, after all entries are refreshed.
        /// </summary>
        public event CheckSBConnectionHandler CheckSBConnection;
        private DispatcherTimer m_dispatcherTimer;
        public DispatcherTimer TrackerDispatcherTimer
        {
            get { return m_dispatcherTimer; }
        }

        private IntPtr m_hHookObjectReorder = IntPtr.Zero;
        private IntPtr m_hHookObjectLocation = IntPtr.Zero;
        private IntPtr m_hHookSystemForeground = IntPtr.Zero;
        private IntPtr m_hHookSystemCaptureEnd = IntPtr.Zero;

        private readonly INativeInterop _nativeInterop;

        /// <summary>
        /// A DispatcherTimer created without a dispatcher uses the constructing thread's
        /// dispatcher, so ticks run on this thread every 300 ms once started.
        /// </summary>
        public WindowTracker(INativeInterop nativeInterop)
        {
            _nativeInterop = nativeInterop;
            m_dispatcherTimer = new DispatcherTimer();
            m_dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            m_dispatcherTimer.Interval = TimeSpan.FromMilliseconds(300);
            HookWinEvents();
            StartTimer();
        }

        /// <summary>
        /// Runs Shutdown again at finalization. If Shutdown already ran, the hook handles are zero
        /// and the timer is null, so unhooking and stopping are skipped.
        /// </summary>
        ~WindowTracker()
        {
            Shutdown();
        }

        /// <summary>
        /// DoDetach runs for each entry before Clear, because it only resets an entry that is still
        /// a value in the table.
        /// </summary>
        public void Shutdown()
        {
            StopTimer();
            UnhookWinEvents();
            foreach (KeyValuePair<IntPtr, IWindowData> kvp in _trackedWindows)
            {
                DoDetach(kvp.Value);
            }

            _trackedWindows.Clear();

        }

        /// <summary>
        /// If the handle is already in the table, the old entry is detached while still present and
        /// then replaced, so each handle maps to one entry. The new entry is stored before DoAttach
        /// runs. For a zero handle the entry is kept, but DoAttach skips the initial rect and
        /// z-order update.
        /// </summary>
        public void AttachWindow(IWindowData wndData)
        {

            if (wndData == null)
                return;

            try
            {

                var hwndAttached = wndData.WndAttached;
                if (_trackedWindows.ContainsKey(hwndAttached))
                {
                    DoDetach(_trackedWindows[hwndAttached]);

                }
                _trackedWindows[hwndAttached] = wndData;
                DoAttach(_trackedWindows[hwndAttached]);
            }
            catch (ArgumentNullException) {
            }
        }

        /// <summary>
        /// DoDetach must run before Remove, since it only acts on entries still in the table.
        /// Remove then drops whatever entry is keyed by the current WndAttached, even if that entry
        /// is not wndData itself.
        /// </summary>
        public void DetachWindow(IWindowData wndData)
        {
            if (wndData == null)
                return;

            try
            {
                DoDetach(wndData);
                _trackedWindows.Remove(wndData.WndAttached);
            }
            catch (ArgumentNullException) {
            }
        }

        /// <summary>
        /// Reads the first rect and state, then pushes bounds with location change set. It then
        /// checks the window class. For IEFrame it queues a z-order update and sets IsTrackingIE,
        /// which the reorder handler requires. For QuickTimePlayerMain it blocks the calling thread
        /// for two seconds while still holding the entry's lock.
        /// </summary>
        private void DoAttach(IWindowData data)
        {
            if (data == null)
                return;

            if (data.WndAttached == IntPtr.Zero)
                return;

            lock (data)
            {
                data.GetAttachedWindowRectAndState();
                data.UpdateOverlayBoundsAndZOrder(true);

                var sb = new System.Text.StringBuilder(100);
               
                // A return of zero or less skips both class checks.
                if (_nativeInterop.GetClassName(data.WndAttached, sb, sb.Capacity) > 0)
                {
                    string sClass = sb.ToString();
                    if (sClass.Equals("IEFrame"))
                    {
                        MainThreadInvoker.BeginInvoke(new Action<IWindowData>(this.UpdateWindowsZOrder), new object[] { data });
                        data.IsTrackingIE = true;
                    }
                    else if (sClass.Equals(QTClassName))
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }

        }

        /// <summary>
        /// Only clears IsTrackingIE, and only while data is still a value in the table and has a
        /// nonzero handle.
        /// </summary>
        private void DoDetach(IWindowData data)
        {
            lock (data)
            {
                if (_trackedWindows.ContainsValue(data))
                {
                    if (data.WndAttached.ToInt32() != 0)
                    {
                        data.IsTrackingIE = false;
                    }
                }
            }

        }

        /// <summary>
        /// Does nothing after StopTimer, which discards the timer; this method cannot restart a
        /// stopped tracker.
        /// </summary>
        public void StartTimer()
        {
            if (null != m_dispatcherTimer)
                m_dispatcherTimer.Start();
        }

        /// <summary>
        /// After this, TrackerDispatcherTimer returns null and no further ticks reach
        /// dispatcherTimer_Tick.
        /// </summary>
        public void StopTimer()
        {
            if (null != m_dispatcherTimer)
            {
                m_dispatcherTimer.Stop();
                m_dispatcherTimer.Tick -= new EventHandler(dispatcherTimer_Tick);
                m_dispatcherTimer = null;
            }
        }

        #region WinEvent

        /// <summary>
        /// Registers each delegate for one event type, with the minimum and maximum equal, and with
        /// no module handle.
        /// </summary>
        private void HookWinEvents()
        {
            m_delObjectReorder = new NativeInteropDefinitions.WinEventDelegateProc(WinEventHandlerObjectReorder);
            m_delObjectLocation = new NativeInteropDefinitions.WinEventDelegateProc(WinEventHandlerObjectLocation);
            m_delSystemForeground = new NativeInteropDefinitions.WinEventDelegateProc(WinEventHandlerSystemForeground);
            m_delSystemCaptureEnd = new NativeInteropDefinitions.WinEventDelegateProc(WinEventHandlerSystemCaptureEnd);

            //Subscribe for object reorder/move notifications
            m_hHookObjectReorder = _nativeInterop.SetWinEventHook(NativeInteropDefinitions.EVENT_OBJECT_REORDER, NativeInteropDefinitions.EVENT_OBJECT_REORDER,
                                                                 IntPtr.Zero,
                                                                 m_delObjectReorder, 0, 0,
                                                                 2u);

            //Subscribe for object location notifications
            m_hHookObjectLocation = _nativeInterop.SetWinEventHook(NativeInteropDefinitions.EVENT_OBJECT_LOCATIONCHANGE, NativeInteropDefinitions.EVENT_OBJECT_LOCATIONCHANGE,
                                                                 IntPtr.Zero,
                                                                 m_delObjectLocation, 0, 0,
                                                                 2u);

            //Subscribe for system foreground notifications
            m_hHookSystemForeground = _nativeInterop.SetWinEventHook(NativeInteropDefinitions.EVENT_SYSTEM_FOREGROUND,
                                                                    NativeInteropDefinitions.EVENT_SYSTEM_FOREGROUND,
                                                                    IntPtr.Zero,
                                                                   m_delSystemForeground, 0, 0,
                                                                   2u);

            m_hHookSystemCaptureEnd = _nativeInterop.SetWinEventHook(NativeInteropDefinitions.EVENT_SYSTEM_CAPTUREEND,
                                                        NativeInteropDefinitions.EVENT_SYSTEM_CAPTUREEND,
                                                        IntPtr.Zero,
                                                       m_delSystemCaptureEnd, 0, 0,
                                                       2u);
        }

        /// <summary>
        /// Zeroing all four handles after unhooking makes a second call skip UnhookWinEvent.
        /// </summary>
        private void UnhookWinEvents()
        {
            Unhook(m_hHookObjectReorder);
            Unhook(m_hHookObjectLocation);
            Unhook(m_hHookSystemForeground);
            Unhook(m_hHookSystemCaptureEnd);
            m_hHookObjectReorder = m_hHookObjectLocation = m_hHookSystemForeground = m_hHookSystemCaptureEnd = IntPtr.Zero;
        }

        private void Unhook(IntPtr hHook)
        {
            if (hHook.ToInt32() != 0)
            {
                _nativeInterop.UnhookWinEvent(hHook);
            }
        }


        /// <summary>
        /// Acts only when the entry is marked as tracking IE and its handle is both the key and the
        /// current foreground window. The update is then queued to the main thread.
        /// </summary>
        protected void WinEventHandlerObjectReorder(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (hWnd != IntPtr.Zero && _trackedWindows.ContainsKey(hWnd))
            {
                var data = _trackedWindows[hWnd];
                lock (data)
                {
                    if (data.IsTrackingIE && hWnd == data.WndAttached && hWnd == _nativeInterop.GetForegroundWindow())
                    {
                        MainThreadInvoker.BeginInvoke(new Action<IWindowData>(this.UpdateWindowsZOrder), new object[] { data });
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes synchronously on the callback's thread. It rereads the rect and state, then
        /// updates bounds with location change set.
        /// </summary>
        protected void WinEventHandlerObjectLocation(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {

             if (hWnd != IntPtr.Zero && _trackedWindows.ContainsKey(hWnd))
            {
                var data = _trackedWindows[hWnd];
                lock (data)
                {
                    if (hWnd == data.WndAttached)
                    {
                        data.GetAttachedWindowRectAndState();
                        data.UpdateOverlayBoundsAndZOrder(true);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the reorder and capture-end handlers, this calls UpdateWindowsZOrder directly.
        /// Its nested lock on the same entry is reentrant, so it does not block, and any exception
        /// it rethrows surfaces here.
        /// </summary>
        protected void WinEventHandlerSystemForeground(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (hWnd != IntPtr.Zero && _trackedWindows.ContainsKey(hWnd))
            {
                var data = _trackedWindows[hWnd];
                lock (data)
                {
                    if (hWnd == data.WndAttached)
                    {
                        UpdateWindowsZOrder(data);
                    }
                }
            }
        }

        /// <summary>
        /// TitleBarClicked is raised for any tracked key while the entry's lock is held, even when
        /// the handle no longer equals WndAttached and no update is queued.
        /// </summary>
        protected void WinEventHandlerSystemCaptureEnd(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (hWnd != IntPtr.Zero && _trackedWindows.ContainsKey(hWnd))
            {
                var data = _trackedWindows[hWnd];
                lock (data)
                {
                    if (hWnd == data.WndAttached)
                    {
                        MainThreadInvoker.BeginInvoke(new Action<IWindowData>(this.UpdateWindowsZOrder), new object[] { data });
                    }

                    if (TitleBarClicked != null)
                    {
                        TitleBarClicked(this, EventArgs.Empty);
                    }
                }
            }
        }


        #endregion WinEvent

        /// <summary>
        /// Locks the entry and calls UpdateOverlayBoundsAndZOrder with false; any exception is
        /// logged under this method's name and then rethrown.
        /// </summary>
        public void UpdateWindowsZOrder(IWindowData wndData)
        {
            try
            {
                lock (wndData)
                {
                    wndData.UpdateOverlayBoundsAndZOrder(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("WindowTracker:UpdateWindowsZOrder", ex);
                throw;
            }
        }

        /// <summary>
        /// Locks the table itself rather than each entry and updates every entry with location
        /// change false. CheckSBConnection is then raised outside that lock.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            lock (_trackedWindows)
            {
                foreach (KeyValuePair<IntPtr, IWindowData> kvp in _trackedWindows)
                {
                    kvp.Value.UpdateOverlayBoundsAndZOrder(false);
                }
            }

            if (CheckSBConnection != null)
            {
                CheckSBConnection(this, EventArgs.Empty);
            }
        }

    }
}
