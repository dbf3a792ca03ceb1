// Stand-in for the host program's main thread: one background thread running a Dispatcher, where
// the host's UI objects (WindowTracker, ChildWindowMonitor) are created and the notifications of
// WindowMonitor run. Built on Dispatcher.BeginInvoke(priority, delegate), the part of the
// Dispatcher that Mono has.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

namespace SMARTInkBase
{
    public static class MainThreadInvoker
    {
        private static readonly Dispatcher _dispatcher = StartMainThread();

        private static Dispatcher StartMainThread()
        {
            Dispatcher dispatcher = null;
            using (var started = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    started.Set();
                    Dispatcher.Run();
                });
                thread.IsBackground = true;
                thread.Name = "Main thread";
                thread.Start();
                started.WaitOne();
            }
            return dispatcher;
        }

        /// <summary> Runs the method on the main thread, waits, and returns its result. </summary>
        public static object Invoke(Delegate method, object[] args)
        {
            if (_dispatcher.CheckAccess())
            {
                return Run(method, args);
            }

            object result = null;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEvent(false))
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        result = Run(method, args);
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.WaitOne();
            }

            if (error != null)
            {
                error.Throw();
            }
            return result;
        }

        /// <summary> Queues the method on the main thread. </summary>
        public static void BeginInvoke(Delegate method, object[] args)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Run(method, args)));
        }

        private static object Run(Delegate method, object[] args)
        {
            try
            {
                return method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
