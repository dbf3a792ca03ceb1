using System;
using System.Threading;
using System.Windows;
using SMARTInkBase;

namespace ObtaDor.Example
{
    /// <summary> The host's overlay source: one window gets the NullOverlay, so it is skipped. </summary>
    internal class OverlaySource : ICurrentOverlaySource
    {
        public IntPtr Skipped;

        public Type GetTypeForOverlay(IntPtr hwnd, out bool isClosed, out bool isDisabled, out bool isNonTransparent)
        {
            isClosed = isDisabled = isNonTransparent = false;
            return hwnd == Skipped ? typeof(NullOverlay) : null;
        }
    }

    /// <summary>
    /// Does the host program's part on the stand-in desktop: makes a few windows, starts
    /// WindowMonitor, keeps an overlay on one window with a WindowTracker, changes the desktop
    /// and prints what the library reports.
    /// </summary>
    internal static class Program
    {
        private static readonly AutoResetEvent PassCompleted = new AutoResetEvent(false);

        /// <summary> The second pass to end has seen every change made before the wait. </summary>
        private static void WaitPasses()
        {
            PassCompleted.Reset();
            PassCompleted.WaitOne();
            PassCompleted.WaitOne();
        }

        private static int Main()
        {
            var desktop = NativeInterop.GetInstance();
            desktop.AddDisplay("Display1", new Rect(0, 0, 1920, 1080));
            var source = new OverlaySource { Skipped = desktop.CreateWindow("Player", new Rect(200, 700, 400, 300)) };
            var editor = desktop.CreateWindow("Editor", new Rect(100, 100, 800, 600));
            var hidden = desktop.CreateWindow("Tray", new Rect(0, 0, 10, 10), false);
            var browser = desktop.CreateWindow("Browser", new Rect(900, 100, 800, 600));
            Console.WriteLine("Windows: player {0} (skipped), editor {1}, tray {2} (hidden), browser {3}",
                source.Skipped, editor, hidden, browser);

            var monitor = WindowMonitor.GetInstance();
            monitor.WindowArrived += (s, e) => Console.WriteLine("WindowArrived {0}", e.HWND);
            monitor.WindowDeparted += (s, e) => Console.WriteLine("WindowDeparted {0}", e.HWND);
            monitor.ForegroundWindow += (s, e) =>
                Console.WriteLine("ForegroundWindow {0} on {1} ({2})", e.ForegroundWindow, e.DisplayId, e.EvaluationClass);
            monitor.NonInkForegroundWindow += (s, e) =>
                Console.WriteLine("NonInkForegroundWindow {0} on {1}", e.ForegroundWindow, e.DisplayId);
            monitor.WindowMonitorLoopCompleted += (s, e) => PassCompleted.Set();
            monitor.Start(source);
            WaitPasses();

            // A host creates its tracker on its UI thread, where the tracker's timer and hooks run.
            var tracker = (WindowTracker)MainThreadInvoker.Invoke(new Func<WindowTracker>(() => new WindowTracker(desktop)), null);
            var overlay = new WindowData(desktop) { WndAttached = editor };
            // The 300 ms refreshes are left out; moves and the first measurement are printed.
            overlay.LocationAndZOrderUpdate += (s, e) =>
            {
                if (e.LocationChange)
                {
                    Console.WriteLine("LocationAndZOrderUpdate for the editor: {0}", e.WindowRect);
                }
            };
            MainThreadInvoker.Invoke(new Action(() => tracker.AttachWindow(overlay)), null);

            Console.WriteLine("Moving the editor");
            desktop.MoveWindow(editor, new Rect(150, 120, 800, 600));
            Console.WriteLine("Bringing the editor to the foreground");
            desktop.SetForegroundWindow(editor);
            WaitPasses();

            Console.WriteLine("Pressing the mouse on the editor");
            desktop.PressMouseButton(500, 400);
            Console.WriteLine("Closing the browser");
            desktop.DestroyWindow(browser);
            WaitPasses();

            MainThreadInvoker.Invoke(new Action(tracker.Shutdown), null);
            Console.WriteLine("WindowMonitor shut down: {0}", WindowMonitor.Shutdown());
            return 0;
        }
    }
}
