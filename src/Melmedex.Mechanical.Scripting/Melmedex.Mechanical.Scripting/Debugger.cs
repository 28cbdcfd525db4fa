namespace Melmedex.Mechanical.Scripting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using IronPython.Runtime.Exceptions;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Hosting;

    using Newtonsoft.Json;

    using Melmedex.ACT.Core.Application;
    using Melmedex.ACT.Debugger;
    using Melmedex.ACT.Interfaces.Common;
    using Melmedex.Common.WB1ManagedUtils;

    /// <summary>
    /// Debugger class.
    /// </summary>
    public class Debugger : IDebugger
    {
        /// <summary>
        /// Engine, file map and watch map are static and created only by Initialize; every instance
        /// member dereferences them, so Initialize must run before any other call.
        /// </summary>
        private static Debugger _instance;
        private static DebuggerEngine _debuggerEngine;
        private static Dictionary<string, List<ISourceFile>> _scopeToFiles;
        private static Dictionary<string, List<string>> _scopeToWatchExpressions;

        /// <summary>
        /// The debugger's scope name.
        /// </summary>
        public const string _scopeName = "__debugger__";

        /// <summary>
        /// Gets the debugger instance.
        /// </summary>
        /// <value>
        /// The debugger instance.
        /// </value>
        public static Debugger Instance
        {
            get
            {
                // Created on first access; the factory and the static handlers below all go
                // through this one instance, so events raised by the engine reach its subscribers.
                return Debugger._instance ?? (Debugger._instance = new Debugger());
            }
        }

        /// <summary>
        /// Gets a value indicating whether the debugger is initialized.
        /// </summary>
        /// <value>
        /// The <c>true</c> if the debugger is initialized; otherwise, <c>false</c>.
        /// </value>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Occurs when state changed.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Occurs when sel frame changed.
        /// </summary>
        public event EventHandler<string> SelectedStackFrameChanged;

        /// <summary>
        /// Occurs when python exception thrown.
        /// </summary>
        public event EventHandler<DebuggerExceptionEventArgs> PythonExceptionThrown;

        /// <summary>
        /// Occurs when watch variable changed.
        /// </summary>
        public event EventHandler<string> WatchedExpressionValueChanged;

        /// <summary>
        /// Occurs when the Debugger is attached.
        /// </summary>
        public event EventHandler<DebuggerAttachedEventArgs> DebuggerAttached;

        /// <summary>
        /// Initializes the specified application API.
        /// </summary>
        /// <param name="appAPI">The application API.</param>
        public static void Initialize(ApplicationAPI appAPI)
        {
            ACTScriptEngine engine = ACTScriptEngine.Instance;
            // The engine of this scope is the one the debugger engine traces, so the scope must
            // exist before the engine is built.
            engine.CreateScope(Debugger._scopeName, false, true);

            // Starts with no source files; AttachDebugger replaces the map with the files
            // registered through AddScript.
            _debuggerEngine = new DebuggerEngine(engine.GetScope(Debugger._scopeName).Engine, new Dictionary<string, IEnumerable<ISourceFile>>(), "", "");
            _debuggerEngine.SelectedStackFrameChanged += OnSelectedStackFrameChanged;
            _debuggerEngine.StateChanged += OnStateChanged;
            _debuggerEngine.PythonExceptionThrown += OnPythonExceptionThrown;

            // Both callback paths turn tracing on before a script handler and off after it, so
            // breakpoints can only be hit while script code runs.
            appAPI.BeforeCBCalled += Debugger.OnBeforeCBCalled;
            appAPI.AfterCBCalled += Debugger.OnAfterCBCalled;

            EventHandlingHelper.OnBeforeIronPyHandlerCalled += Debugger.OnBeforeCBCalled;
            EventHandlingHelper.OnAfterIronPyHandlerCalled += Debugger.OnAfterCBCalled;

            _scopeToFiles = new Dictionary<string, List<ISourceFile>>();
            _scopeToWatchExpressions = new Dictionary<string, List<string>>();

            // Set last, so it reads true only once the engine, handlers and maps all exist.
            Debugger.Initialized = true;
        }

        /// <summary>
        /// Continues this instance.
        /// </summary>
        public void Continue()
        {
            _debuggerEngine.Continue();
        }

        /// <summary>
        /// Gets the value of the expression.
        /// </summary>
        /// <param name="expressionIn">The expression.</param>
        /// <returns>The result of the expression in json format, or "" if result was null.</returns>
        public async Task<string> GetValue(string expressionIn)
        {
            // Execute the expression
            string varValJson = "";
            var expression = new PythonExpression(expressionIn);
            // Result is empty ("") when there is no result, its formatted value is empty, or
            // evaluation reported an error.
            await _debuggerEngine.OperationExecutor.ExecuteExpression(expression, false, false).ConfigureAwait(continueOnCapturedContext: false);

            // If we got a result, attempt to expand results
            if (expression.Result != null && expression.Result.FormattedValue != "" && expression.Result.Error == null)
            {
                // Properties are evaluated only once; an already expanded result is reused.
                if (expression.Result.Properties == null)
                {
                    await _debuggerEngine.OperationExecutor.EvaluateProperties(expression).ConfigureAwait(continueOnCapturedContext: false);
                }

                varValJson = JsonConvert.SerializeObject(expression.Result, new PropertiesConverter());
            }

            return varValJson;
        }

        /// <summary>
        /// Runs the specified file in a new thread.
        /// </summary>
        /// <param name="scopeName">The scope to run the file in.</param>
        /// <param name="filePath">The file path of the file to run.</param>
        public void Run(string scopeName, string filePath)
        {
            // Runs on the posted task, so tracing is switched on for that thread, not the
            // caller's.
            void threadTask()
            {
                _debuggerEngine.SetTrace();

                try
                {
                    var engine = EngineFactory.CreateEngine();
                    engine.ExecuteFile(filePath, scopeName);
                }
                catch (Exception e)
                {
                    if (e is SyntaxErrorException)
                    {
                        SyntaxErrorException syntaxErrorException = e as SyntaxErrorException;

                        Instance.PythonExceptionThrown?.Invoke(null, new DebuggerExceptionEventArgs()
                        {
                            FormattedException = syntaxErrorException.Message,
                            LineNumber = syntaxErrorException.Line - 1,
                            ExceptionType = DebuggerExceptionEventArgs.DebuggerException.SyntaxException,
                        });
                    }
                    else
                    {
                        // Non-syntax failures are only logged at Debug level and raise no event.
                        Logger.LogMessage(Logger.LoggerSeverity.Debug, Logger.DesignSpaceContext, e.ToString());
                    }
                }

                // Reached after both success and a handled exception, so tracing does not stay on
                // after a failed run.
                _debuggerEngine.StopTrace();
            }

            Ans.Common.WB1ManagedUtils.TaskPoster.PostAsync(threadTask);
        }

        private static void OnSelectedStackFrameChanged(object sender, EventArgs e)
        {
            // No event when the engine has no selected frame.
            Melmedex.ACT.Debugger.StackFrame selectedFrame = _debuggerEngine.SelectedFrame;
            if (selectedFrame != null)
            {
                // Payload shape: {"FilePath": "...", "LineNumber": "12"}; the line goes out as a
                // string.
                var messageData = new Dictionary<string, string>()
                {
                    { "FilePath", selectedFrame.SourceFile.FilePath },
                    { "LineNumber", selectedFrame.Line.ToString() },
                };

                if (Debugger.Instance.SelectedStackFrameChanged != null)
                {
                    Debugger.Instance.SelectedStackFrameChanged(null, JsonConvert.SerializeObject(messageData));
                }
            }
        }

        private static void OnStateChanged(object sender, EventArgs args)
        {
            if (Debugger.Instance.StateChanged != null)
            {
                // Arguments of another type reach subscribers as null because of the "as" cast.
                Debugger.Instance.StateChanged(sender, args as StateChangedEventArgs);
            }
        }

        private static void OnPythonExceptionThrown(object sender, object args)
        {
            // Expects PythonExceptionThrownEventArgs; any other type makes the next line throw.
            PythonExceptionThrownEventArgs exceptionArgs = args as PythonExceptionThrownEventArgs;
            PythonExceptions.BaseException pyException = exceptionArgs.PythonException;

            // Formatted by the debugger engine's own script engine, giving the Python-style
            // traceback text.
            string formattedException = _debuggerEngine.Engine.GetService<ExceptionOperations>().FormatException(pyException.clsException);

            DebuggerExceptionEventArgs debugArgs = new DebuggerExceptionEventArgs()
            {
                FormattedException = formattedException,
                LineNumber = exceptionArgs.Line,
                ExceptionType = DebuggerExceptionEventArgs.DebuggerException.RuntimeException,
            };

            Debugger.Instance.PythonExceptionThrown?.Invoke(sender, debugArgs);
        }

        /// <summary>
        /// Debugger commands the step out.
        /// </summary>
        public void StepOut()
        {
            _debuggerEngine.StepOut();
        }

        /// <summary>
        /// Debugger commands the step over.
        /// </summary>
        public void StepOver()
        {
            _debuggerEngine.StepOver();
        }

        /// <summary>
        /// Debugger commands step into.
        /// </summary>
        public void StepInto()
        {
            _debuggerEngine.StepIn();
        }

        /// <summary>
        /// Stops the debugger.
        /// </summary>
        public async void Stop()
        {
            // Nothing to do before Initialize or when already detached.
            if (_debuggerEngine == null || _debuggerEngine.State == DebugState.Detached)
            {
                return;
            }

            // If engine is running, stop
            if (_debuggerEngine.State == DebugState.Running || _debuggerEngine.State == DebugState.Paused)
            {
                // The dispatcher is read by reflection; GetPropertyValue throws if the engine has
                // no property of this name.
                var dispatcher = (IAsyncDispatcher)GetPropertyValue(_debuggerEngine, "Dispatcher");
                if (dispatcher != null)
                {
                    // Stopping the trace runs on the engine's dispatcher instead of the calling
                    // thread; Detach below waits for it.
                    await dispatcher.EvaluateASync(() =>
                    {
                        _debuggerEngine.StopTrace();
                    }).ConfigureAwait(false);
                }
            }

            // Handlers are removed before detaching; the expressions stay in the engine's watch
            // list and in the per-scope map.
            Debugger.DetachWatchEventListeners();
            _debuggerEngine.Detach();
        }

        /// <summary>
        /// Finds public and non-public instance properties; throws ArgumentOutOfRangeException when
        /// none matches.
        /// </summary>
        private object GetPropertyValue(object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            Type objType = obj.GetType();
            PropertyInfo pInfo = objType.GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            if (pInfo == null)
            {
                throw new ArgumentOutOfRangeException("propertyName", string.Format("Couldn't find property {0} in type {1}", propertyName, objType.FullName));
            }

            return pInfo.GetValue(obj, null);
        }

        private static void DetachWatchEventListeners()
        {
            foreach (PythonExpression expression in _debuggerEngine.Watches)
            {
                expression.PropertyChanged -= Instance.WatchVariableChanged;
            }
        }

        /// <summary>
        /// Activates the debugger.
        /// </summary>
        /// <param name="scope">Scope.</param>
        public void AttachDebugger(string scope)
        {
            // Built from the files of every scope, not only the one given.
            _debuggerEngine.SourceFilesByProjectName = GetConvertFileStructure();

            // Fire DebuggerAttached Event to insert watch expressions for current scope
            if (_scopeToWatchExpressions.ContainsKey(scope) && _scopeToWatchExpressions[scope].Count > 0)
            {
                // Subscribers are told of the stored expressions before new engine watches are
                // created from them.
                DebuggerAttached?.Invoke(this, new DebuggerAttachedEventArgs()
                {
                    WatchExpressions = _scopeToWatchExpressions[scope],
                });

                // Add watch expressions to the engine
                foreach (string expression in _scopeToWatchExpressions[scope])
                {
                    var newExpression = new PythonExpression(expression);
                    AddWatchExpressionToEngine(newExpression);
                }
            }

            // Attached last, so the restored watches are in place first.
            _debuggerEngine.Attach();
        }

        /// <summary>
        /// The map is rebuilt because Dictionary&lt;string, List&lt;T&gt;&gt; cannot be assigned to
        /// Dictionary&lt;string, IEnumerable&lt;T&gt;&gt;; the lists themselves are shared, not
        /// copied.
        /// </summary>
        private Dictionary<string, IEnumerable<ISourceFile>> GetConvertFileStructure()
        {
            Dictionary<string, IEnumerable<ISourceFile>> dict = new Dictionary<string, IEnumerable<ISourceFile>>();
            foreach (var entry in _scopeToFiles)
            {
                dict.Add(entry.Key, entry.Value);
            }

            return dict;
        }

        /// <summary>
        /// Adds the breakpoint.
        /// </summary>
        /// <param name="scope">Scope.</param>
        /// <param name="lineNumber">Line number.</param>
        /// <param name="sourceFile">Source file.</param>
        public bool AddBreakpoint(string scope, int lineNumber, ISourceFile sourceFile)
        {
            // ToggleBreakPoint both adds and removes, so the existing breakpoint is checked first
            // to toggle only in the intended direction; returns false when one is already set.
            if (_debuggerEngine.BreakpointCollection.GetBreakpoint(sourceFile, lineNumber) == null)
            {
                _debuggerEngine.BreakpointCollection.ToggleBreakPoint(new Breakpoint(lineNumber, sourceFile));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the breakpoint.
        /// </summary>
        /// <param name="scope">Scope.</param>
        /// <param name="lineNumber">Line number.</param>
        /// <param name="sourceFile">Source file.</param>
        public bool RemoveBreakpoint(string scope, int lineNumber, ISourceFile sourceFile)
        {
            // Returns false when no breakpoint exists on that line, so the toggle cannot add one.
            if (_debuggerEngine.BreakpointCollection.GetBreakpoint(sourceFile, lineNumber) != null)
            {
                _debuggerEngine.BreakpointCollection.ToggleBreakPoint(new Breakpoint(lineNumber, sourceFile));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the script.
        /// </summary>
        /// <param name="scopeName">Name of the scope.</param>
        /// <param name="file">The file.</param>
        public void AddScript(string scopeName, ISourceFile file)
        {
            if (_scopeToFiles.ContainsKey(scopeName))
            {
                // A file is kept once per scope, compared by the ISourceFile's equality.
                if (!_scopeToFiles[scopeName].Contains(file))
                {
                    _scopeToFiles[scopeName].Add(file);
                }
            }
            else
            {
                _scopeToFiles.Add(scopeName, new List<ISourceFile>() { file });
            }
        }

        /// <summary>
        /// Removes the script.
        /// </summary>
        /// <param name="scopeName">Name of the scope.</param>
        /// <param name="file">The file.</param>
        public void RemoveScript(string scopeName, ISourceFile file)
        {
            // Unknown scopes are ignored; a scope whose list becomes empty stays in the map.
            if (_scopeToFiles.ContainsKey(scopeName))
            {
                _scopeToFiles[scopeName].Remove(file);
            }
        }

        /// <summary>
        /// Adds the variable watch.
        /// </summary>
        /// <param name="scope">The scope that the watch belongs to.</param>
        /// <param name="expressionString">The expression.</param>
        /// <returns>The result from the expression in json format.</returns>
        public async Task<string> AddExpressionToWatchWindow(string scope, string expressionString)
        {
            // Execute the expression
            var expression = new PythonExpression(expressionString);
            // Stored only when a result exists; unlike GetValue, a result carrying an error is
            // still kept. Returns "" otherwise.
            await _debuggerEngine.OperationExecutor.ExecuteExpression(expression, true, true).ConfigureAwait(continueOnCapturedContext: false);

            // If it is a success, fetch any potential properties
            if (expression.Result != null)
            {
                if (expression.Result.Properties == null)
                {
                    await _debuggerEngine.OperationExecutor.EvaluateProperties(expression).ConfigureAwait(continueOnCapturedContext: false);
                }

                AddWatchExpressionToEngine(expression);
                // Recorded per scope so AttachDebugger can restore it; the same expression text
                // may be stored more than once.
                AddWatchExpressionToDataModel(scope, expressionString);

                return JsonConvert.SerializeObject(expression.Result, new PropertiesConverter());
            }

            return "";
        }

        private void AddWatchExpressionToEngine(PythonExpression expression)
        {
            // This handler stays attached until DetachWatchEventListeners or
            // RemoveExpressionFromWatchWindow removes it.
            expression.PropertyChanged += WatchVariableChanged;
            _debuggerEngine.Watches.Add(expression);
        }

        private void AddWatchExpressionToDataModel(string scope, string expression)
        {
            if (!_scopeToWatchExpressions.ContainsKey(scope))
            {
                _scopeToWatchExpressions.Add(scope, new List<string>());
            }

            _scopeToWatchExpressions[scope].Add(expression);
        }

        private async void WatchVariableChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var expression = sender as PythonExpression;
            // Only changes to the "result" property are forwarded.
            if (e.PropertyName == "result" && expression.Result != null)
            {
                if (expression.Result.Properties == null)
                {
                    await _debuggerEngine.OperationExecutor.EvaluateProperties(expression).ConfigureAwait(continueOnCapturedContext: false);
                }

                string serializedResult = JsonConvert.SerializeObject(expression.Result, new PropertiesConverter());
                // Result holds the converter's JSON as a string, so it is JSON nested inside JSON.
                var result = new Dictionary<string, string>()
                {
                    { "Name", expression.Name },
                    { "Result", serializedResult },
                };

                WatchedExpressionValueChanged?.Invoke(null, JsonConvert.SerializeObject(result));
            }
        }

        /// <summary>
        /// Removes the variable watch.
        /// </summary>
        /// <param name="scope">The scope that the watch belongs to.</param>
        /// <param name="expressionString">The expression string.</param>
        public void RemoveExpressionFromWatchWindow(string scope, string expressionString)
        {
            // Precondition: the scope has a watch list and a watch whose Name equals the text;
            // only the first match and one stored occurrence are removed.
            PythonExpression watchExpression = _debuggerEngine.Watches.Items.ToList().FirstOrDefault(exp => exp.Name == expressionString);
            _scopeToWatchExpressions[scope].Remove(expressionString);
            watchExpression.PropertyChanged -= WatchVariableChanged;
            _debuggerEngine.Watches.Remove(watchExpression);
        }

        private static void OnBeforeCBCalled(object sender, object args)
        {
            _debuggerEngine.SetTrace();
        }

        private static void OnAfterCBCalled(object sender, object args)
        {
            _debuggerEngine.StopTrace();
        }

        /// <summary>
        /// Debugger Exception EventArgs class.
        /// </summary>
        public class DebuggerExceptionEventArgs : EventArgs
        {
            /// <summary>
            /// Exception type: SyntaxException or RuntimeException.
            /// </summary>
            public enum DebuggerException
            {
                /// <summary>
                /// The exception throw was a syntax exception during compilation.
                /// </summary>
                SyntaxException,

                /// <summary>
                /// The exception throw was a runtime exception.
                /// </summary>
                RuntimeException,
            }

            /// <summary>
            /// Gets or sets the type of the exception: SyntaxException or RuntimeException.
            /// </summary>
            /// <value>
            /// The type of the exception: SyntaxException or RuntimeException.
            /// </value>
            public DebuggerException ExceptionType { get; set; }

            /// <summary>
            /// Gets or sets the formatted exception.
            /// </summary>
            /// <value>
            /// The formatted exception.
            /// </value>
            public string FormattedException { get; set; }

            /// <summary>
            /// Gets or sets the line number where the exception was thrown.
            /// </summary>
            /// <value>
            /// The line number where the exception was thrown.
            /// </value>
            public int LineNumber { get; set; }
        }

        /// <summary>
        /// Debugger Attached EventArgs.
        /// </summary>
        public class DebuggerAttachedEventArgs : EventArgs
        {
            /// <summary>
            /// Gets or sets the expressions to add to the watch window.
            /// </summary>
            /// <value>
            /// The expressions to add to the watch window.
            /// </value>
            public List<string> WatchExpressions { get; set; }
        }

        /// <summary>
        /// Write-only converter for PythonResult: {"FormattedValue": "...", "Properties": "{...}"},
        /// where Properties is itself a JSON string, "{}" when there are none.
        /// </summary>
        private class PropertiesConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var result = (PythonResult)value;
                writer.WriteStartObject();

                writer.WritePropertyName("FormattedValue");
                writer.WriteValue(result.FormattedValue);

                Dictionary<string, object> props = new Dictionary<string, object>();
                writer.WritePropertyName("Properties");
                if (result.Properties != null)
                {
                    foreach (var p in result.Properties)
                    {
                        try
                        {
                            // Dictionary.Add throws on a repeated name, so the first property of a
                            // name wins; failing entries are skipped instead of aborting the
                            // write.
                            props.Add(p.Name, p.Result.FormattedValue);
                        }
                        catch
                        {
                        }
                    }
                }

                string serializedProps = JsonConvert.SerializeObject(props);
                writer.WriteValue(serializedProps);

                writer.WriteEndObject();
            }

            public override bool CanConvert(System.Type objectType)
            {
                // Accepts every type; it is only passed alongside a PythonResult, and WriteJson
                // casts to that type.
                return true;
            }

            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new System.NotSupportedException();
            }
        }
    }
}
