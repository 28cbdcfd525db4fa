// Stand-in for Workbench's logger (Melmedex.Common.WB1ManagedUtils): messages go to standard error.
using System;

namespace Melmedex.Common.WB1ManagedUtils
{
    public static class Logger
    {
        public const string DesignSpaceContext = "DesignSpace";

        public enum LoggerSeverity
        {
            Debug,
            Info,
        }

        public static void LogMessage(LoggerSeverity severity, string context, string message)
        {
            Console.Error.WriteLine($"[{severity}] {context}: {message}");
        }
    }
}
