/*
 * Tests WindowTracker against real windows made through NativeInterop. Each test creates or reuses
 * a handle, attaches a WindowData to the tracker on the main thread via Wait.OnMain, and records
 * every LocationAndZOrderUpdate it raises into one shared list. The event handler and the test
 * body may run on different threads, so the list is locked and read only through snapshot copies.
 * Tests poll with Wait.Until instead of assuming timing. Dispose shuts the tracker down before
 * destroying the windows the test created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using SMARTInkBase;
using Xunit;

namespace ObtaDor.Tests
{
    public class WindowTrackerTests : IDisposable
    {
        private readonly NativeInterop _desktop = NativeInterop.GetInstance();
        private readonly WindowTracker _tracker;
        /// <summary>
        /// Only handles created through Attach(className, rect) are listed here, so a handle
        /// attached directly, such as IntPtr.Zero, is never passed to DestroyWindow.
        /// </summary>
        private readonly List<IntPtr> _windows = new List<IntPtr>();
        private readonly List<LocationAndZOrderUpdateEventArgs> _updates = new List<LocationAndZOrderUpdateEventArgs>();

        public WindowTrackerTests()
        {
            _tracker = Wait.OnMain(() => new WindowTracker(_desktop));
        }

        public void Dispose()
        {
            // Shutdown runs first, so the tracker is stopped before its windows are destroyed.
            Wait.OnMain(_tracker.Shutdown);
            _windows.ForEach(_desktop.DestroyWindow);
        }

        private WindowData Attach(string className, Rect rect)
        {
            var hWnd = _desktop.CreateWindow(className, rect);
            _windows.Add(hWnd);
            return Attach(hWnd);
        }

        private WindowData Attach(IntPtr hWnd)
        {
            var data = new WindowData(_desktop) { WndAttached = hWnd };
            // The handler is subscribed before AttachWindow because the tests expect the first
            // update to be raised during attach. Without this order, Updates().Single() would find
            // nothing.
            data.LocationAndZOrderUpdate += (s, e) =>
            {
                lock (_updates)
                {
                    _updates.Add(e);
                }
            };
            Wait.OnMain(() => _tracker.AttachWindow(data));
            return data;
        }

        /// <summary>
        /// Returns a copy, so callers can filter it with LINQ without holding the lock while the
        /// handler appends.
        /// </summary>
        private List<LocationAndZOrderUpdateEventArgs> Updates()
        {
            lock (_updates)
            {
                return _updates.ToList();
            }
        }

        /// <summary>
        /// Counts the updates seen before the change and searches only those after it. For example,
        /// with 3 recorded updates it skips 3 and returns the first later update whose
        /// LocationChange is true.
        /// </summary>
        private LocationAndZOrderUpdateEventArgs NextMove(Action change)
        {
            var seen = Updates().Count;
            change();
            Wait.Until(() => Updates().Skip(seen).Any(e => e.LocationChange));
            return Updates().Skip(seen).First(e => e.LocationChange);
        }

        [Fact]
        public void AttachedWindowIsFollowedUntilDetached()
        {
            var ticks = 0;
            var titleBarClicks = 0;
            _tracker.CheckSBConnection += (s, e) => Interlocked.Increment(ref ticks);
            _tracker.TitleBarClicked += (s, e) => Interlocked.Increment(ref titleBarClicks);

            var data = Attach("App", new Rect(100, 100, 400, 300));
            Assert.True(Updates().Single().LocationChange);
            Assert.Equal(new Rect(100, 100, 400, 300), Updates().Single().WindowRect);

            var moved = NextMove(() => _desktop.MoveWindow(data.WndAttached, new Rect(10, 20, 400, 300)));
            Assert.Equal(new Rect(10, 20, 400, 300), moved.WindowRect);

            // After the move, the periodic tick also produces updates with LocationChange false.
            // The last of these must still carry the moved rect.
            Wait.Until(() => ticks >= 2 && Updates().Count(e => !e.LocationChange) >= 2);
            Assert.Equal(new Rect(10, 20, 400, 300), Updates().Last().WindowRect);

            _desktop.EndCapture(data.WndAttached);
            Wait.Until(() => titleBarClicks == 1);

            Wait.OnMain(() => _tracker.DetachWindow(data));
            // The pause lets DetachWindow settle. The later 700 ms wait gives the tracker time to
            // report the move, which must not happen after detach.
            Thread.Sleep(100);
            var seen = Updates().Count;
            _desktop.MoveWindow(data.WndAttached, new Rect(0, 0, 400, 300));
            Thread.Sleep(700);
            Assert.Equal(seen, Updates().Count);
        }

        [Fact]
        public void PlacementChangesAreReported()
        {
            var hWnd = Attach("App", new Rect(100, 100, 400, 300)).WndAttached;

            Assert.True(NextMove(() => _desktop.ShowWindow(hWnd, false)).IsIconic);
            Assert.False(NextMove(() => _desktop.ShowWindow(hWnd, true)).IsIconic);
            Assert.True(NextMove(() => _desktop.MinimizeWindow(hWnd)).IsIconic);
            var maximized = NextMove(() => _desktop.MaximizeWindow(hWnd));
            Assert.True(maximized.IsMaximized);
            Assert.False(maximized.IsIconic);
        }

        [Fact]
        public void InternetExplorerFrameIsRefreshedOnForegroundAndReorder()
        {
            // The timer is stopped, so every update counted below comes from the attach and the
            // IEFrame handling rather than from ticks. Attach gives 2 updates and bringing the
            // window to the foreground gives 2 more.
            Wait.OnMain(_tracker.StopTimer);
            var data = Attach("IEFrame", new Rect(100, 100, 400, 300));
            Assert.True(data.IsTrackingIE);
            Wait.Until(() => Updates().Count == 2);

            _desktop.SetForegroundWindow(data.WndAttached);
            Wait.Until(() => Updates().Count == 4);
            Assert.All(Updates().Skip(1), e => Assert.False(e.LocationChange));

            Wait.OnMain(() => _tracker.DetachWindow(data));
            Assert.False(data.IsTrackingIE);
        }

        [Fact]
        public void AttachingAHandleAgainReplacesItsData()
        {
            var first = Attach("IEFrame", new Rect(100, 100, 400, 300));
            // Attaching the same handle again hands the IE tracking to the new data, so the first
            // data stops tracking.
            var second = Attach(first.WndAttached);
            Assert.False(first.IsTrackingIE);
            Assert.True(second.IsTrackingIE);

            var firstUpdates = 0;
            // Subscribed after the replacement; a count of zero after a move shows the first data
            // no longer raises events.
            first.LocationAndZOrderUpdate += (s, e) => Interlocked.Increment(ref firstUpdates);
            NextMove(() => _desktop.MoveWindow(first.WndAttached, new Rect(0, 0, 400, 300)));
            Assert.Equal(0, firstUpdates);
        }

        [Fact]
        public void ZeroHandleIsKeptButNotMeasured()
        {
            Attach(IntPtr.Zero);
            // A zero handle gives no update at attach. The later update has an empty rect and
            // LocationChange false.
            Assert.Empty(Updates());

            Wait.Until(() => Updates().Count > 0);
            Assert.False(Updates().First().LocationChange);
            Assert.Equal(new Rect(0, 0, 0, 0), Updates().First().WindowRect);
        }

        [Fact]
        public void ShutdownStopsTimerAndHooks()
        {
            var ticks = 0;
            _tracker.CheckSBConnection += (s, e) => Interlocked.Increment(ref ticks);
            var data = Attach("IEFrame", new Rect(100, 100, 400, 300));

            // After Shutdown, neither a move nor the timer adds updates or ticks within 700 ms.
            Wait.OnMain(_tracker.Shutdown);
            Assert.False(data.IsTrackingIE);
            var seen = Updates().Count;
            var seenTicks = ticks;
            _desktop.MoveWindow(data.WndAttached, new Rect(0, 0, 400, 300));
            Thread.Sleep(700);
            Assert.Equal(seen, Updates().Count);
            Assert.Equal(seenTicks, ticks);
        }
    }
}
