namespace Melmedex.Mechanical.Scripting
{
    /// <summary>
    /// Debugger factory.
    /// </summary>
    public class DebuggerFactory
    {
        /// <summary>
        /// Creates the debugger.
        /// </summary>
        /// <returns>The debugger.</returns>
        public static IDebugger CreateDebugger()
        {
            // Returns the shared instance; Debugger.Initialize must still have run before it is
            // used.
            return Debugger.Instance;
        }
    }
}
