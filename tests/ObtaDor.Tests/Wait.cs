using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ObtaDor.Tests
{
    /// <summary> Waits for what the library's threads do. </summary>
    internal static class Wait
    {
        public static void Until(Func<bool> condition, int timeoutMs = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary> Runs on the host's main thread, where a host calls its UI objects. </summary>
        public static T OnMain<T>(Func<T> func)
        {
            return (T)SMARTInkBase.MainThreadInvoker.Invoke(func, null);
        }

        public static void OnMain(Action action)
        {
            SMARTInkBase.MainThreadInvoker.Invoke(action, null);
        }
    }
}
