/*
 * Tests ChildWindowMonitor on the desktop of NativeInterop.GetInstance(). Each test builds
 * children of one top-level parent, registers Handler for that parent, and waits for the monitor's
 * own thread to report changes. Handler records each report in _changes as the change type and the
 * child handle, and the Count helpers read that list. Both take the same lock because reports
 * arrive while the test thread polls. The monitor is created and shut down through Wait.OnMain,
 * and Dispose destroys the parent only after shutdown.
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
    public class ChildWindowMonitorTests : IDisposable
    {
        private readonly NativeInterop _desktop = NativeInterop.GetInstance();
        private readonly ChildWindowMonitor _monitor;
        private readonly IntPtr _parent;
        private readonly List<string> _changes = new List<string>();

        public ChildWindowMonitorTests()
        {
            _monitor = Wait.OnMain(() => new ChildWindowMonitor());
            _parent = _desktop.CreateWindow("App", new Rect(100, 100, 400, 300));
        }

        public void Dispose()
        {
            Wait.OnMain(_monitor.Shutdown);
            _desktop.DestroyWindow(_parent);
        }

        private IntPtr CreateChild(bool visible = true)
        {
            // Every child gets the same rectangle inside the parent, so shown and hidden children
            // differ only in the visible flag.
            return _desktop.CreateWindow("Button", new Rect(110, 110, 50, 20), visible, _parent);
        }

        private void Handler(int hWndParent, int hWndChild, ChildWindowStateChangeType changeType)
        {
            lock (_changes)
            {
                // An entry reads like "ChildWindowAdded 42", the same string Count builds to match
                // against.
                _changes.Add(changeType + " " + hWndChild);
            }
        }

        private int Count(ChildWindowStateChangeType changeType, IntPtr hWnd)
        {
            lock (_changes)
            {
                return _changes.Count(c => c == changeType + " " + hWnd.ToInt32());
            }
        }

        private int Count()
        {
            lock (_changes)
            {
                return _changes.Count;
            }
        }

        [Fact]
        public void ChildrenAddedAndRemovedAreReported()
        {
            var shown = CreateChild();
            var hidden = CreateChild(false);

            // Registration returns only the shown child and reports it as added before the call
            // returns, so no wait is needed; the hidden child is neither returned nor reported.
            Assert.Equal(new[] { shown.ToInt32() }, _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler));
            Assert.Equal(1, Count(ChildWindowStateChangeType.ChildWindowAdded, shown));
            Assert.Equal(1, Count());

            var later = CreateChild();
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowAdded, later) == 1);
            _desktop.DestroyWindow(shown);
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowRemoved, shown) == 1);

            // The count is taken before GetCurrentChildWindowList, which is expected only to read
            // the list and not raise any report.
            var seen = Count();
            Assert.Equal(new[] { later.ToInt32() }, _monitor.GetCurrentChildWindowList(_parent.ToInt32()));
            Assert.Equal(seen, Count());
            Assert.Equal(0, Count(ChildWindowStateChangeType.ChildWindowAdded, hidden));

            _monitor.UnregisterWindow(_parent.ToInt32());
            _desktop.DestroyWindow(later);
            // No report should come, so there is nothing to wait for; a fixed sleep gives a late
            // report time to appear.
            Thread.Sleep(900);
            Assert.Equal(seen, Count());
        }

        [Fact]
        public void DestroyedHiddenChildIsReportedRemoved()
        {
            var hidden = CreateChild(false);
            // A child that was hidden at registration is still expected to be reported removed
            // when it is destroyed.
            _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler);

            _desktop.DestroyWindow(hidden);
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowRemoved, hidden) == 1);
        }

        [Fact]
        public void ChildHiddenBeforeRegistrationIsNotAddedWhenShown()
        {
            var hidden = CreateChild(false);
            var shown = CreateChild();
            _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler);

            _desktop.ShowWindow(hidden, true);
            _desktop.ShowWindow(shown, false);
            // Showing the child that was hidden at registration raises no add. Hiding and
            // re-showing a shown child reports removed and then added again, which brings its add
            // count to 2.
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowRemoved, shown) == 1);
            _desktop.ShowWindow(shown, true);
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowAdded, shown) == 2);
            Assert.Equal(0, Count(ChildWindowStateChangeType.ChildWindowAdded, hidden));
        }

        [Fact]
        public void EachRegistrationIsCalledAndUnregisterRemovesAll()
        {
            _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler);
            // Registering the same parent twice keeps both handlers, so every change is recorded
            // twice, and one UnregisterWindow call drops both.
            _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler);

            var child = CreateChild();
            Wait.Until(() => Count(ChildWindowStateChangeType.ChildWindowAdded, child) == 2);

            _monitor.UnregisterWindow(_parent.ToInt32());
            _desktop.DestroyWindow(child);
            Thread.Sleep(900);
            Assert.Equal(2, Count());
        }

        [Fact]
        public void ShutdownEndsPolling()
        {
            _monitor.RegisterWindowToMonitor(_parent.ToInt32(), Handler);
            // After Shutdown a new child raises no report, even though its parent was never
            // unregistered.
            Wait.OnMain(_monitor.Shutdown);

            CreateChild();
            Thread.Sleep(900);
            Assert.Equal(0, Count());
        }
    }
}
