// Stand-in for the base library's logger: one line on the console per entry.
using System;

namespace SMARTInkBase
{
    public enum LogLevel
    {
        Info
    }

    public static class Logger
    {
        public static void Log(LogLevel level, string category, string format, params object[] args)
        {
            Console.WriteLine("{0} [{1}] {2}", level, category, string.Format(format, args));
        }

        public static void LogException(string where, Exception ex)
        {
            Console.WriteLine("Exception [{0}] {1}", where, ex);
        }
    }
}
