// A console that plays the Mechanical application's part: it loads the scripting library as the host does and reads
// standard input to its end. A plain line is Python run in the current scope; a line starting with ':' is a host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Melmedex.ACT.Core;
using Melmedex.ACT.Core.Application;
using Melmedex.ACT.Interfaces.Common;
using Melmedex.Mechanical.Interfaces;
using Melmedex.Mechanical.Scripting;
using Melmedex.Utilities;

namespace ScriptingConsole
{
    /// <summary>
    /// Supplies the engine's settings when engines are initialized in Main: the API file path, the
    /// module search paths and the variables given to scripts.
    /// </summary>
    public class ScriptingContext : IScriptingContext
    {
        /// <summary>
        /// apiFilePath is null when Main gets no argument; otherwise it is the first argument made
        /// absolute.
        /// </summary>
        public ScriptingContext(string apiFilePath)
        {
            APIFilePath = apiFilePath;
        }

        public bool DebugMode => false;

        /// <summary>
        /// The search paths start with the working directory as it is when the context is built.
        /// </summary>
        public ICollection<string> SearchPaths { get; } = new List<string> { Directory.GetCurrentDirectory() };

        // The host's API: warn(text) reports a warning as the host's own calls do.
        public IDictionary<string, object> Variables { get; } = new Dictionary<string, object>
        {
            { "warn", new Action<string>(ConsoleWarnings.AddWarning) },
        };

        public string APIFilePath { get; }
    }

    // A file as the host's editor hands it in; equal paths are the same file.
    public record SourceFile(string FilePath) : ISourceFile;

    public static class Program
    {
        /// <summary>
        /// The same application object is passed to Debugger.Initialize and is later used by :call
        /// to invoke script functions.
        /// </summary>
        private static readonly ApplicationAPI _application = new ApplicationAPI();
        private static IEngine _engine;
        private static Debugger _debugger;
        /// <summary>
        /// The scope that plain lines and most commands act on; :scope replaces it.
        /// </summary>
        private static string _scope = "console";

        public static void Main(string[] args)
        {
            // Engines must be initialized before an engine or debugger is created, and
            // Debugger.Initialize must run before DebuggerFactory is used.
            EngineFactory.InitializeEngines(new ScriptingContext(args.Length > 0 ? Path.GetFullPath(args[0]) : null), new Manager());
            Debugger.Initialize(_application);
            _engine = EngineFactory.CreateEngine();
            // The cast to Debugger throws if the factory returns another implementation, which
            // ends the program before any input is read.
            _debugger = (Debugger)DebuggerFactory.CreateDebugger();
            // The starting scope has to exist before the first line is executed in it.
            _engine.CreateScope(_scope, false, null);

            _debugger.StateChanged += (sender, e) => Console.WriteLine($"[state] {e.State}");
            _debugger.SelectedStackFrameChanged += (sender, json) => Console.WriteLine($"[frame] {json}");
            _debugger.PythonExceptionThrown += (sender, e) =>
                Console.WriteLine($"[exception] {e.ExceptionType} at line {e.LineNumber}: {e.FormattedException}");
            _debugger.WatchedExpressionValueChanged += (sender, json) => Console.WriteLine($"[watch] {json}");
            _debugger.DebuggerAttached += (sender, e) => Console.WriteLine($"[attached] watches: {string.Join(", ", e.WatchExpressions)}");

            string line;
            // ReadLine returns null at the end of standard input, which ends the loop and leads to
            // engine shutdown.
            while ((line = Console.ReadLine()) != null)
                Guard(() => Handle(line));

            EngineFactory.ShutdownEngines();
        }

        /// <summary>
        /// Reports any exception as one error line, so a failing command does not end the input
        /// loop.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }
        }

        private static void Handle(string line)
        {
            if (!line.StartsWith(":"))
            {
                Print(_engine.ExecuteCode(line, _scope, false, null, null));
                return;
            }

            // For ":break a.py 12", words is ["break", "a.py 12"], text is "a.py 12" and pair is
            // ["a.py", "12"]; for ":drop", text is empty.
            var words = line.Substring(1).Split(' ', 2);
            var text = words.Length > 1 ? words[1] : "";
            // pair is only used by set, break and unbreak; if text has no space, pair[1] throws
            // and Guard reports it.
            var pair = text.Split(' ', 2);
            switch (words[0])
            {
                // Only the result's Value is printed here, not its output or warnings as Print
                // does.
                case "light": Console.WriteLine(_engine.ExecuteCode(text, _scope, true, null, null).Value); break;
                case "file": Print(_engine.ExecuteCodeAsFile(File.ReadAllText(text), _scope, null, null)); break;
                case "exec": _engine.ExecuteFile(Path.GetFullPath(text), _scope); break;
                // The scope is created before _scope changes, so if creation throws, the current
                // scope stays as it was.
                case "scope": _engine.CreateScope(text, false, null); _scope = text; break;
                case "drop": Console.WriteLine(_engine.TryRemoveScope(text)); break;
                // The value is stored as the raw string that follows the name.
                case "set": _engine.AddScopeVariable(_scope, pair[0], pair[1]); break;
                case "get": Console.WriteLine(_engine.GetScopeVariable(_scope, text)); break;
                case "del": Console.WriteLine(_engine.RemoveScopeVariable(_scope, text)); break;
                // Paths are resolved against the working directory, and record equality by path
                // lets :unscript and :unbreak match the file added earlier.
                case "script": _debugger.AddScript(_scope, new SourceFile(Path.GetFullPath(text))); break;
                case "unscript": _debugger.RemoveScript(_scope, new SourceFile(Path.GetFullPath(text))); break;
                case "break": Console.WriteLine(_debugger.AddBreakpoint(_scope, int.Parse(pair[1]), new SourceFile(Path.GetFullPath(pair[0])))); break;
                case "unbreak": Console.WriteLine(_debugger.RemoveBreakpoint(_scope, int.Parse(pair[1]), new SourceFile(Path.GetFullPath(pair[0])))); break;
                case "attach": _debugger.AttachDebugger(_scope); break;
                case "debug": _debugger.Run(_scope, Path.GetFullPath(text)); break;
                case "over": _debugger.StepOver(); break;
                case "into": _debugger.StepInto(); break;
                case "out": _debugger.StepOut(); break;
                case "cont": _debugger.Continue(); break;
                case "stop": _debugger.Stop(); break;
                // Result blocks the input loop until the evaluation task finishes.
                case "eval": Console.WriteLine(_debugger.GetValue(text).Result); break;
                case "watch": Console.WriteLine(_debugger.AddExpressionToWatchWindow(_scope, text).Result); break;
                case "unwatch": _debugger.RemoveExpressionFromWatchWindow(_scope, text); break;
                case "call":
                    // The function is looked up on the input thread, but it is invoked on the
                    // thread pool so the loop keeps reading lines while the callback runs.
                    var function = _engine.GetScopeVariable(_scope, text);
                    // Guard runs inside the task so a failing callback is printed rather than lost
                    // with the task.
                    Task.Run(() => Guard(() => Console.WriteLine($"[call] {text} returned {_application.InvokeCallback(function)}")));
                    break;
                default: Console.WriteLine($"unknown command :{words[0]}"); break;
            }
        }

        /// <summary>
        /// Prints captured output first, then either the error or a non-empty formatted value, then
        /// each warning.
        /// </summary>
        private static void Print(MechanicalPythonResult result)
        {
            Console.Write(result.Output);
            if (result.Error != null)
                Console.WriteLine($"error: {result.Error.Message}");
            else if (!string.IsNullOrEmpty(result.FormattedValue))
                Console.WriteLine(result.FormattedValue);
            // A null warning set is treated as empty.
            foreach (var warning in result.WarningSet ?? new HashSet<string>())
                Console.WriteLine($"warning: {warning}");
        }
    }
}
