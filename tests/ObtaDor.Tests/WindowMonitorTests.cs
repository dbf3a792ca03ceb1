/*
 * Drives the WindowMonitor from GetInstance over the desktop of NativeInterop.GetInstance(), with
 * one display, D1, added. It checks the events the monitor raises from its own thread. The
 * constructor subscribes to each event: most become strings in _events, ForegroundWindow arguments
 * are kept whole in _foreground, and all of it is guarded by the _events lock.
 * WindowMonitorLoopCompleted counts finished passes in _passes, which WaitPasses uses.
 * OverlaySource is what Start receives, and its three sets decide per window whether it gets a
 * null overlay type, is disabled or is non-transparent. Dispose calls the static Shutdown and
 * destroys every window Create made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using ObtaDor.Events;
using SMARTInkBase;
using Xunit;

namespace ObtaDor.Tests
{
    /// <summary> The overlay source a host hands to WindowMonitor.Start. </summary>
    internal class OverlaySource : ICurrentOverlaySource
    {
        /// <summary>
        /// Tests that change a set while the monitor runs lock this same object, which
        /// GetTypeForOverlay also locks.
        /// </summary>
        public readonly HashSet<IntPtr> Skipped = new HashSet<IntPtr>();
        public readonly HashSet<IntPtr> Disabled = new HashSet<IntPtr>();
        public readonly HashSet<IntPtr> NonTransparent = new HashSet<IntPtr>();

        public Type GetTypeForOverlay(IntPtr hwnd, out bool isClosed, out bool isDisabled, out bool isNonTransparent)
        {
            lock (this)
            {
                isClosed = false;
                isDisabled = Disabled.Contains(hwnd);
                isNonTransparent = NonTransparent.Contains(hwnd);
                // A window in Skipped gets typeof(NullOverlay) and every other window gets null;
                // no window is ever reported closed.
                return Skipped.Contains(hwnd) ? typeof(NullOverlay) : null;
            }
        }
    }

    public class WindowMonitorTests : IDisposable
    {
        private const string Display = "D1";
        private static readonly Rect DisplayBounds = new Rect(0, 0, 1920, 1080);

        private readonly NativeInterop _desktop = NativeInterop.GetInstance();
        private readonly OverlaySource _source = new OverlaySource();
        private readonly WindowMonitor _monitor = WindowMonitor.GetInstance();
        private readonly List<IntPtr> _windows = new List<IntPtr>();
        private readonly List<string> _events = new List<string>();
        private readonly List<ForegroundWindowEventArgs> _foreground = new List<ForegroundWindowEventArgs>();
        /// <summary>
        /// Incremented with Interlocked on the monitor's thread and read by the test thread while
        /// it waits.
        /// </summary>
        private int _passes;

        public WindowMonitorTests()
        {
            _desktop.AddDisplay(Display, DisplayBounds);
            _monitor.WindowArrived += (s, e) => Record("arrived " + e.HWND);
            _monitor.WindowDeparted += (s, e) => Record("departed " + e.HWND);
            _monitor.WindowDisabledStateChanged += (s, e) => Record("disabled " + e.HWND + " " + e.IsDisabled);
            _monitor.NonInkForegroundWindow += (s, e) => Record("noink " + e.ForegroundWindow);
            _monitor.TopLevelDesktopWindowDetected += (s, e) => Record("desktop " + e.HasTopLevelDesktopWindow);
            _monitor.ForegroundWindow += (s, e) =>
            {
                lock (_events)
                {
                    _foreground.Add(e);
                }
            };
            _monitor.WindowMonitorLoopCompleted += (s, e) => Interlocked.Increment(ref _passes);
        }

        public void Dispose()
        {
            WindowMonitor.Shutdown();
            _windows.ForEach(_desktop.DestroyWindow);
        }

        private void Record(string e)
        {
            lock (_events)
            {
                _events.Add(e);
            }
        }

        private int Count(string e)
        {
            lock (_events)
            {
                return _events.Count(x => x == e);
            }
        }

        private List<ForegroundWindowEventArgs> Foreground()
        {
            lock (_events)
            {
                // Returns a copy, so callers can run LINQ over it while the monitor keeps adding.
                return _foreground.ToList();
            }
        }

        private IntPtr Create(string className, Rect rect, bool visible = true, IntPtr parent = default(IntPtr))
        {
            var hWnd = _desktop.CreateWindow(className, rect, visible, parent);
            // Every created window, children included, is kept so Dispose can destroy it.
            _windows.Add(hWnd);
            return hWnd;
        }

        /// <summary> Waits for passes to end; the second is sure to have seen the desktop as it is now. </summary>
        private void WaitPasses(int count = 2)
        {
            // With _passes at 5, the default count waits until it reaches 7.
            var target = _passes + count;
            Wait.Until(() => _passes >= target);
        }

        private void Start()
        {
            _monitor.Start(_source);
            // Returns after the first pass, so windows created before Start have been seen.
            WaitPasses(1);
        }

        [Fact]
        public void StartRunsPassesUntilShutdown()
        {
            Assert.Same(_monitor, WindowMonitor.GetInstance());
            Start();

            // Shutdown returns true when it stopped a running instance. Afterwards _passes stays
            // still, GetInstance gives a new instance, and Shutdown once that instance is disposed
            // returns false.
            Assert.True(WindowMonitor.Shutdown());
            var passes = _passes;
            Thread.Sleep(1500);
            Assert.Equal(passes, _passes);

            var next = WindowMonitor.GetInstance();
            Assert.NotSame(_monitor, next);
            next.Dispose();
            Assert.False(WindowMonitor.Shutdown());
        }

        [Fact]
        public void AcceptedWindowArrivesOnce()
        {
            Start();
            var hWnd = Create("App", new Rect(100, 100, 400, 300));

            // A new window arrives once, and later passes do not raise it again.
            Wait.Until(() => Count("arrived " + hWnd) == 1);
            WaitPasses();
            Assert.Equal(1, Count("arrived " + hWnd));
        }

        [Fact]
        public void HiddenAndSkippedWindowsNeverArrive()
        {
            var hidden = Create("App", new Rect(100, 100, 400, 300), false);
            var skipped = Create("App", new Rect(100, 100, 400, 300));
            // Filled before Start, so this window gets a null overlay type from the first pass on;
            // like the hidden window, it never arrives.
            _source.Skipped.Add(skipped);
            Start();

            WaitPasses();
            Assert.Equal(0, Count("arrived " + hidden));
            Assert.Equal(0, Count("arrived " + skipped));
        }

        [Fact]
        public void ClosedWindowDeparts()
        {
            var hWnd = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Count("arrived " + hWnd) == 1);

            _desktop.DestroyWindow(hWnd);
            Wait.Until(() => Count("departed " + hWnd) == 1);
        }

        [Fact]
        public void HiddenWindowDepartsWithItsPositionSubscribersAndArrivesWhenShown()
        {
            var hWnd = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Count("arrived " + hWnd) == 1);
            var updates = 0;
            // Hiding raises departed and drops position subscribers, so after the window is shown
            // and arrives again the handler gets no more updates. Showing counts as a second
            // arrival, not a second departure.
            _monitor.SubscribeForWindowPositionUpdates(hWnd, (s, e) => Interlocked.Increment(ref updates));

            _desktop.ShowWindow(hWnd, false);
            Wait.Until(() => Count("departed " + hWnd) == 1);
            _desktop.ShowWindow(hWnd, true);
            Wait.Until(() => Count("arrived " + hWnd) == 2);

            var seen = updates;
            WaitPasses();
            Assert.Equal(seen, updates);
            Assert.Equal(1, Count("departed " + hWnd));
        }

        [Fact]
        public void TopmostWindowOnDisplayIsForeground()
        {
            var first = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == first));
            // The first foreground window is not an ink window, so NonInkForegroundWindow is
            // raised for it once.
            Assert.Equal(1, Count("noink " + first));

            // The newer window becomes D1's foreground window; its arguments name D1, mark it as
            // not an ink window and give the Default class.
            var second = Create("App", new Rect(200, 200, 400, 300));
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == second));
            var args = Foreground().Last();
            Assert.Equal(Display, args.DisplayId);
            Assert.False(args.IsSMARTInkWindow);
            Assert.Equal(WindowEvaluationClass.Default, args.EvaluationClass);
            Wait.Until(() => Count("noink " + second) == 1);

            WindowEvaluationClass evaluationClass;
            Assert.Equal(second, _monitor.GetForegroundWindow(Display, out evaluationClass));
            Assert.Equal(WindowEvaluationClass.Default, evaluationClass);
            // A display id that was never added gives IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, _monitor.GetForegroundWindow("D9", out evaluationClass));

            var sent = Foreground().Count;
            // Raises ForegroundWindow again for the window already in front.
            _monitor.ResendForegroundWindow();
            Wait.Until(() => Foreground().Count > sent);
            Assert.Equal(second, Foreground().Last().ForegroundWindow);
        }

        [Fact]
        public void NonInkForegroundSkipsInkWindows()
        {
            var app = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Count("noink " + app) == 1);

            // A Notebook-class window becomes foreground as an ink window of the Notebook class.
            // NonInkForegroundWindow skips it, so app's count stays at 1.
            var notebook = Create("Notebook", new Rect(100, 100, 400, 300));
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == notebook));
            var args = Foreground().Last(e => e.ForegroundWindow == notebook);
            Assert.True(args.IsSMARTInkWindow);
            Assert.Equal(WindowEvaluationClass.Notebook, args.EvaluationClass);

            WaitPasses();
            Assert.Equal(0, Count("noink " + notebook));
            Assert.Equal(1, Count("noink " + app));
        }

        [Fact]
        public void TemporaryForegroundWindowLastsUntilTheRealOneChanges()
        {
            var app = Create("App", new Rect(100, 100, 400, 300));
            // other is hidden, so only the temporary setting can make it the foreground window.
            var other = Create("App", new Rect(1000, 100, 400, 300), false);
            Start();
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == app));

            // The temporary window is reported as foreground with class Excluded, and it stays
            // until a newly created window takes the front.
            _monitor.SetTemporaryForegroundWindowForDisplay(Display, other);
            WindowEvaluationClass evaluationClass;
            WaitPasses();
            Assert.Equal(other, _monitor.GetForegroundWindow(Display, out evaluationClass));
            Assert.Equal(WindowEvaluationClass.Excluded, evaluationClass);

            var top = Create("App", new Rect(300, 300, 400, 300));
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == top));
            Assert.Equal(top, _monitor.GetForegroundWindow(Display, out evaluationClass));
        }

        [Fact]
        public void MousePressOnForegroundWindowResendsForegroundWindows()
        {
            var app = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == app));

            var sent = Foreground().Count;
            // (200,200) lies inside app's rectangle (100,100,400,300), so the press lands on the
            // foreground window.
            _desktop.PressMouseButton(200, 200);
            Wait.Until(() => Foreground().Count > sent);
            Assert.Equal(app, Foreground().Last().ForegroundWindow);
        }

        [Fact]
        public void MousePressResendsForChildOfForegroundAndEmptySpaceOnly()
        {
            var below = Create("App", new Rect(1000, 100, 400, 300));
            var app = Create("App", new Rect(100, 100, 400, 300));
            var child = Create("Button", new Rect(150, 150, 50, 20), true, app);
            Start();
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == app));

            var sent = Foreground().Count;
            // (1200,200) falls in below, which is not foreground, so a whole pass sends nothing.
            // (160,160) hits app's child and (1800,900) hits no window, and each of those sends
            // exactly one more.
            _desktop.PressMouseButton(1200, 200);
            WaitPasses(1);
            Assert.Equal(sent, Foreground().Count);

            _desktop.PressMouseButton(160, 160);
            Wait.Until(() => Foreground().Count == sent + 1);

            _desktop.PressMouseButton(1800, 900);
            Wait.Until(() => Foreground().Count == sent + 2);
        }

        [Fact]
        public void PositionSubscribersGetLastPositionThenOnePerPass()
        {
            var hWnd = Create("App", new Rect(100, 100, 400, 300));
            Start();
            var updates = new List<WindowPositionEventArgs>();
            WindowPositionHandler handler = (s, e) =>
            {
                lock (updates)
                {
                    updates.Add(e);
                }
            };

            // Subscribing calls the handler at once, on this thread, with the current rectangle
            // and LocationChange true.
            _monitor.SubscribeForWindowPositionUpdates(hWnd, handler);
            Assert.True(updates.Single().LocationChange);
            Assert.Equal(new Rect(100, 100, 400, 300), updates.Single().ScreenRect);

            _desktop.MoveWindow(hWnd, new Rect(50, 60, 400, 300));
            // Waits for the monitor's stored rectangle and then a full pass, so the last update
            // carries the new position with LocationChange false.
            Wait.Until(() => _monitor.GetWindowRect(hWnd) == new Rect(50, 60, 400, 300));
            WaitPasses(1);
            lock (updates)
            {
                Assert.False(updates.Last().LocationChange);
                Assert.Equal(new Rect(50, 60, 400, 300), updates.Last().ScreenRect);
            }

            _monitor.UnsubscribeForWindowPositionUpdates(hWnd, handler);
            var seen = updates.Count;
            WaitPasses();
            Assert.Equal(seen, updates.Count);
            // A handle the monitor does not know gives Rect.Empty.
            Assert.Equal(Rect.Empty, _monitor.GetWindowRect(new IntPtr(1)));
        }

        [Fact]
        public void DisabledFlagFlipsAreReported()
        {
            var hWnd = Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Foreground().Any(e => e.ForegroundWindow == hWnd));

            lock (_source)
            {
                // Locked because the monitor reads the set on its own thread.
                _source.Disabled.Add(hWnd);
            }
            var sent = Foreground().Count;
            // Becoming disabled raises WindowDisabledStateChanged once and also resends the
            // foreground window; each later flip is reported once.
            Wait.Until(() => Count("disabled " + hWnd + " True") == 1);
            Wait.Until(() => Foreground().Count > sent);

            lock (_source)
            {
                _source.Disabled.Remove(hWnd);
            }
            Wait.Until(() => Count("disabled " + hWnd + " False") == 1);
            Assert.Equal(1, Count("disabled " + hWnd + " True"));
        }

        [Fact]
        public void AnswersAboutNotebookToolbarAndSlideShowWindows()
        {
            var transparent = Create("Notebook", new Rect(100, 100, 400, 300));
            var opaque = Create("Notebook", new Rect(100, 100, 400, 300));
            // Being marked non-transparent leaves opaque out of GetNBWindows(true), while
            // GetNBWindows(false) returns both. Sorting by handle removes any dependence on the
            // order the monitor returns them in.
            _source.NonTransparent.Add(opaque);
            // A screenClass window covering the whole display is expected among the full-screen
            // slide-show windows.
            var slideShow = Create("screenClass", DisplayBounds);
            var minimized = Create("App", new Rect(100, 100, 400, 300));
            _desktop.MinimizeWindow(minimized);
            var toolbar = Create("InkToolbar", DisplayBounds);
            Start();
            WaitPasses(1);

            Assert.Equal(new[] { opaque, transparent }, _monitor.GetNBWindows(false).OrderByDescending(h => h.ToInt64()));
            Assert.Equal(new[] { transparent }, _monitor.GetNBWindows(true));
            Assert.Equal(new[] { slideShow }, _monitor.GetFullScreenPPTWindows());

            bool canBeForeground;
            // A display-sized InkToolbar window is of the Toolbar class, may be foreground, and is
            // D1's full-screen tool window, also flagged in the foreground arguments. A minimized
            // window keeps Default but cannot be foreground. An unknown handle gives Unknown with
            // canBeForeground true.
            Assert.Equal(WindowEvaluationClass.Toolbar, _monitor.GetToolsetForWindow(toolbar, out canBeForeground));
            Assert.True(canBeForeground);
            Assert.Equal(WindowEvaluationClass.Default, _monitor.GetToolsetForWindow(minimized, out canBeForeground));
            Assert.False(canBeForeground);
            Assert.Equal(WindowEvaluationClass.Unknown, _monitor.GetToolsetForWindow(new IntPtr(1), out canBeForeground));
            Assert.True(canBeForeground);

            IntPtr hWnd;
            Assert.True(_monitor.HasFullScreenToolWindowOnDisplay(Display, out hWnd));
            Assert.Equal(toolbar, hWnd);
            Assert.True(Foreground().Last().IsFullScreenToolWindow);
            Assert.False(_monitor.HasFullScreenToolWindowOnDisplay("D9", out hWnd));
        }

        [Fact]
        public void RaisedDesktopLayerIsReportedEachPass()
        {
            // With a Progman window under an app, each pass reports False. A display-sized WorkerW
            // window created later turns that to True, and waiting for two True reports checks it
            // is raised on every pass.
            Create("Progman", DisplayBounds);
            Create("App", new Rect(100, 100, 400, 300));
            Start();
            Wait.Until(() => Count("desktop False") >= 1);

            Create("WorkerW", DisplayBounds);
            Wait.Until(() => Count("desktop True") >= 2);
        }
    }
}
