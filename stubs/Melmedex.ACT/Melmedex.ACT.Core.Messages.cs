// Stand-in for ACT's message log (Melmedex.ACT.Core.Messages): messages go to standard error.
using System;

namespace Melmedex.ACT.Core.Messages
{
    public enum TraceMessageType
    {
        Error,
    }

    public static class Trace
    {
        public static void Message(string message, TraceMessageType type)
        {
            Console.Error.WriteLine($"{type}: {message}");
        }
    }
}
