// Stand-in for the host's utilities (Melmedex.Utilities): the error formatter of its log, and the set of
// warnings that the host's API reports while a script runs.
using System;
using System.Collections.Generic;

namespace Melmedex.Utilities
{
    public class TextLogFormatter
    {
        public string FormatError(string messages, string details)
        {
            return messages + "Details:" + Environment.NewLine + details;
        }
    }

    public static class ConsoleWarnings
    {
        private static readonly HashSet<string> _warnings = new HashSet<string>();

        public static void AddWarning(string warning)
        {
            _warnings.Add(warning);
        }

        public static void ClearWarnings()
        {
            _warnings.Clear();
        }

        public static bool IsEmpty()
        {
            return _warnings.Count == 0;
        }

        public static IEnumerable<string> GetWarningsSet()
        {
            return _warnings;
        }
    }
}
