/*
 * Runs Python code in named script scopes held by a shared Manager, which Initialize supplies
 * together with the scripting context before any scope call. Scopes are created on demand and
 * seeded with context variables and an API definition script, then used by ExecuteFile,
 * ExecuteCode and ExecuteCodeAsFile. Callers pass args, which are set as scope variables before
 * the run, and rets, whose keys are read back from the scope afterwards. The heavy and file paths
 * send the runtime's standard output to a memory buffer for the run and restore the previous
 * output in finally. They return the captured text, value or exception together with the console
 * warnings gathered since the run began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ans.Common.WB1ManagedUtils;
using Melmedex.ACT.Core;
using Melmedex.ACT.Core.Messages;
using Melmedex.ACT.Interfaces.Common;
using Melmedex.Common.WB1ManagedUtils;
using Melmedex.Mechanical.Interfaces;
using Melmedex.Utilities;
using Microsoft.Scripting.Hosting;

namespace Melmedex.Mechanical.Scripting
{
    public class ACTScriptEngine : IEngine
    {
        #region Singleton
        /// <summary>
        /// Created lazily on first access to Instance, independently of Initialize, so the instance
        /// can exist before the static context is set.
        /// </summary>
        private static ACTScriptEngine _instance;

        public static ACTScriptEngine Instance
        {
            get { return _instance ?? (_instance = new ACTScriptEngine()); }
        }

        /// <summary>
        /// Set only by Initialize; CreateScope, GetScope, TryRemoveScope and everything built on
        /// them dereference it, so Initialize must run first.
        /// </summary>
        private static Manager _manager;
        /// <summary>
        /// Supplies the default debug mode, search paths, seed variables and API file path for new
        /// scopes.
        /// </summary>
        private static IScriptingContext _scriptingContext;

        public static void Initialize(IScriptingContext scriptingContext, Manager manager)
        {
            Logger.LogMessage(
                Logger.LoggerSeverity.Info,
                Logger.DesignSpaceContext,
                "Initializing ACT-based script engine.");

            _scriptingContext = scriptingContext;
            _manager = manager;
        }

        #endregion Singleton

        private ACTScriptEngine()
        {
        }

        /// <summary>
        /// Rewinds the capture buffer, because the script's writes leave the position at the end,
        /// and then reads everything printed. Output stays unset when the text is blank or is a
        /// single "\r\n", so an empty print does not appear as output. Doubled carriage returns are
        /// collapsed, so "a\r\r\n" becomes "a\r\n".
        /// </summary>
        PythonResult storeResultAndOutput(StreamReader stdOutReader, dynamic scriptResult)
        {
            stdOutReader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            string text = stdOutReader.ReadToEnd();
            PythonResult result = new PythonResult(scriptResult);
            if (!String.IsNullOrWhiteSpace(text) && text != "\r\n")
            {
                result.Output = text.Replace("\r\r\n", "\r\n");
            }
            return result;
        }

        
        /// <summary>
        ///     Executes script contained within a <see cref="PythonExpression" />.
        /// </summary>
        /// <param name="scope">The scope to execute the script within.</param>
        /// <param name="expression">The script.</param>
        private void Execute(ScriptScope scope, PythonExpression expression)
        {
            // The expression's Name holds the Python source text to run.
            string generatedPythonString = expression.Name;
            if (string.IsNullOrWhiteSpace(generatedPythonString))
            {
                // Nothing to run.
                return;
            }

            // IO
            ScriptIO streams = scope.Engine.Runtime.IO;

            // Saved before the redirection so the finally block can put the runtime's previous
            // output back.
            Stream currentOutputStream = streams.OutputStream;
            TextWriter currentOutputWriter = streams.OutputWriter;

            try
            {
                using (var stdOutStream = new MemoryStream())
                using (var stdOutReader = new StreamReader(stdOutStream))
                {
                    // Redirects the runtime's standard output into the memory buffer so everything
                    // the script prints during this run can be read back afterwards.
                    streams.SetOutput(stdOutReader.BaseStream, System.Text.Encoding.UTF8);

                    //  Runs the script.
                    var scriptResult = scope.Engine.Execute(generatedPythonString, scope);

                    // Generates output from ACT and attaches it then returns it as the result.
                    expression.Result = storeResultAndOutput(stdOutReader, scriptResult);
                }
            }
            catch (Exception e)
            {
                // Script failures are not rethrown; the exception becomes the expression's result,
                // so callers receive errors as data.
                expression.Result = new PythonResult(e);
            }
            finally
            {
                // Restore ACT's streams.
                if (currentOutputStream != null)
                {
                    // With a saved stream but no saved writer, only the stream is restored, using
                    // the default encoding.
                    if (currentOutputWriter != null)
                    {
                        scope.Engine.Runtime.IO.SetOutput(currentOutputStream, currentOutputWriter);
                    }
                    else
                    {
                        scope.Engine.Runtime.IO.SetOutput(currentOutputStream, System.Text.Encoding.Default);
                    }
                }
            }
        }

        int GetLineNumber(string stackTrace)
        {
            int pos = stackTrace.IndexOf("unnamed");
            if (pos == -1)
                return -1;
            int inPos = stackTrace.IndexOf("in", pos);
            if (inPos == -1)
                return -1;
            var newlinePos = stackTrace.IndexOf('\n', inPos);
            if (newlinePos == -1)
                return -1;
            string str = stackTrace.Substring(inPos, newlinePos - inPos);

            string[] strs = str.Split(' ');
            if (strs.Length == 0)
                return -1;
            if (Int32.TryParse(strs[strs.Length - 1], out int lineNumber) == false)
                return -1;
            return lineNumber;
        }

        /// <summary>
        /// Uses the same redirect, run and restore sequence as Execute, but runs a prepared source
        /// and lets script exceptions propagate after the finally block restores output, so the
        /// caller decides how to report them.
        /// </summary>
        PythonResult ExecuteSourceAndGetStdOut(ScriptSource source, ScriptScope scope)
        {
            ScriptIO streams = source.Engine.Runtime.IO;

            Stream currentOutputStream = streams.OutputStream;
            TextWriter currentOutputWriter = streams.OutputWriter;


            using (var stdOutStream = new MemoryStream())
            using (var stdOutReader = new StreamReader(stdOutStream))
            {
                streams.SetOutput(stdOutReader.BaseStream, System.Text.Encoding.UTF8);

                try
                {
                    //  Runs the script.
                    var scriptResult = source.Execute(scope);

                    // Generates output from ACT and attaches it then returns it as the result.
                    return storeResultAndOutput(stdOutReader, scriptResult);
                }
                finally
                {
                    // Restore ACT's streams.
                    if (currentOutputStream != null)
                    {
                        if (currentOutputWriter != null)
                            streams.SetOutput(currentOutputStream, currentOutputWriter);
                        else
                            streams.SetOutput(currentOutputStream, System.Text.Encoding.Default);
                    }
                }
            }
        }
        /// <summary>
        ///     Executes all of the python code as a file. This allows proper debugging to take place
        ///     <see cref="PythonResult" />.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="scope">The scope to execute the code within.</param>
        PythonResult ExecuteCodeAsFileInner(string code, ScriptScope scope)
        {
            // The code is written to a temporary file so the engine compiles it from a file path,
            // which gives its stack traces a source location that GetLineNumber can search.
            string file = ApplicationConfiguration.DefaultConfiguration.GetTempFileName(false);
            try
            {
                File.WriteAllText(file, code);

                try
                {
                    ScriptSource source = scope.Engine.CreateScriptSourceFromFile(file);
                    return ExecuteSourceAndGetStdOut(source, scope);
                }
                catch (Exception e)
                {
                    int lineNumber = GetLineNumber(e.StackTrace);

                    if (lineNumber != -1)
                    {
                        return new PythonResult(new Exception(e.Message + ":line " + lineNumber.ToString(), e));
                    }
                    return new PythonResult(e);
                }
            }
            finally
            {
                // Removes the temporary file whether the run succeeded or failed.
                if (System.IO.File.Exists(file))
                    System.IO.File.Delete(file);
            }
        }

        /// <summary>
        /// Walks the whole inner-exception chain from the outermost exception inward. Each message
        /// goes on its own line, and each type name and stack trace go into the details; both are
        /// then passed to the log formatter.
        /// </summary>
        private string getFormattedError(Exception e)
        {
            var messages = "";
            var details = "";

            while (e != null)
            {
                details += e.GetType().Name + Environment.NewLine + e.StackTrace + Environment.NewLine;
                messages += e.Message + Environment.NewLine;

                e = e.InnerException;
            }

            return new TextLogFormatter().FormatError(messages, details);
        }

        /// <summary>
        /// Does nothing when a scope of that name, or its "extension_Mechanical_" form, already
        /// exists, so repeated calls do no harm. A null debugMode falls back to the context's
        /// setting, and isEmpty yields a bare module without context variables or API definitions.
        /// </summary>
        public void CreateScope(string scopeName, bool isEmpty, bool? debugMode)
        {
            var scope = GetScope(scopeName);
            if (scope != null)
            {
                // Scope already exists
                return;
            }
            scope = _manager.CreateScriptModule(scopeName, debugMode ?? _scriptingContext.DebugMode, _scriptingContext.SearchPaths);

            if (isEmpty)
                return;

            // Add context variables
            foreach (var kv in _scriptingContext.Variables)
                scope.SetVariable(kv.Key, kv.Value);

            // Add API definitions
            var file = _scriptingContext.APIFilePath;
            //This has shown to be the cleanest approach to get autocompletion for methods to flow in
            //Where the script providing an autocompletion can be changed readily.
            try
            {
                // The API definitions script runs inside the new scope so that its names exist
                // there. A missing file is skipped and any error is only traced, so scope creation
                // still completes.
                if (File.Exists(file)) scope.Engine.CreateScriptSourceFromFile(file).Compile().Execute(scope);
            }
            catch (Exception e)
            {
                Trace.Message(getFormattedError(e), TraceMessageType.Error);
            }
        }

        public ScriptScope GetScope(string scopeName)
        {
            // Looks up the plain name first and then the prefixed extension name, so "Foo" is also
            // found as "extension_Mechanical_Foo"; returns null when neither module exists.
            return _manager.GetModule(scopeName)?.Scope ?? _manager.GetModule($"extension_Mechanical_{scopeName}")?.Scope;
        }

        /// <summary>
        /// Copies the fields of a PythonResult into the Mechanical result type; WarningSet is left
        /// for the caller to fill.
        /// </summary>
        private static MechanicalPythonResult ConvertPythonResult(PythonResult result)
        {
            return new MechanicalPythonResult
            {
                Output = result.Output,
                FormattedValue = result.FormattedValue,
                Error = result.Error,
                Value = result.Value,
            };
        }

        public bool TryRemoveScope(string scopeName)
        {
            return _manager.TryRemoveModule(scopeName);
        }

        /// <summary>
        /// Unlike ExecuteCode, a missing scope throws here, and script exceptions propagate to the
        /// caller instead of being turned into a result.
        /// </summary>
        public void ExecuteFile(string file, string scopeName, IDictionary<string, object> args, IDictionary<string, object> rets)
        {
            ScriptScope scope = GetScope(scopeName);

            if (scope == null)
            {
                throw new Exception("Module does not exist!");
            }

            SetVariables(scope, args);

            scope.Engine.CreateScriptSourceFromFile(file).Compile().Execute(scope);

            SetReturns(scope, rets);
        }

        private void SetVariables(ScriptScope scope, IDictionary<string, object> vars)
        {
            if (vars != null)
            {
                foreach (var kv in vars)
                {
                    scope.SetVariable(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>
        /// Only keys already in rets are filled, each with the scope variable of the same name. The
        /// keys are copied into a list first because assigning to the dictionary while enumerating
        /// its Keys collection would invalidate the enumerator.
        /// </summary>
        private void SetReturns(ScriptScope scope, IDictionary<string, object> rets)
        {
            if (rets != null)
            {
                foreach (var key in new List<string>(rets.Keys))
                {
                    rets[key] = scope.GetVariable(key);
                }
            }
        }

        /// <summary>
        /// Compiles the code and runs it through TaskPoster without capturing output or collecting
        /// warnings. Only the return value is set, and exceptions propagate to the catch in
        /// ExecuteCode.
        /// </summary>
        private MechanicalPythonResult ExecuteLight(ScriptScope scope, string cmd)
        {
            ScriptSource source = scope.Engine.CreateScriptSourceFromString(cmd);
            var code = source.Compile();

            var output = TaskPoster.Get<object>(() => code.Execute(scope));
            return new MechanicalPythonResult
            {
                Value = output
            };
        }

        /// <summary>
        /// Runs through Execute, so printed output and any script exception come back inside the
        /// result, then attaches the warnings gathered during the run.
        /// </summary>
        private MechanicalPythonResult ExecuteHeavy(ScriptScope scope, string cmd)
        {
            var expression = new PythonExpression(cmd);
            Execute(scope, expression);
            var result = ConvertPythonResult(expression.Result);
            result.WarningSet = GetWarnings();
            return result;
        }

        public MechanicalPythonResult ExecuteCode(
            string code,
            string scopeName,
            bool light,
            IDictionary<string, object> args,
            IDictionary<string, object> rets)
        {
            try
            {
                // Clearing first means the warnings that ExecuteHeavy later attaches belong only
                // to this call.
                ConsoleWarnings.ClearWarnings();
                var scope = GetScope(scopeName);
                SetVariables(scope, args);

                Func<ScriptScope, string, MechanicalPythonResult> exec = ExecuteLight;

                if (!light)
                    exec = ExecuteHeavy;

                var result = exec(scope, code);

                // Returns are read only after a run that did not throw; on an exception, rets is
                // left untouched.
                SetReturns(scope, rets);

                return result;
            }
            catch (Exception e)
            {
                // Any exception, including one from a light run, is traced and returned as the
                // result's Error with a null Value instead of being thrown.
                Trace.Message(getFormattedError(e), TraceMessageType.Error);

                return new MechanicalPythonResult
                {
                    Value = null,
                    Error = e
                };
            }
        }

        public MechanicalPythonResult ExecuteCodeAsFile(string code, string scopeName, IDictionary<string, object> args,
            IDictionary<string, object> rets)
        {
            ConsoleWarnings.ClearWarnings();
            // Script exceptions are converted inside ExecuteCodeAsFileInner, so this path returns
            // them as the result's Error.
            var result = ConvertPythonResult(ExecuteCodeAsFileInner(code, GetScope(scopeName)));
            result.WarningSet = GetWarnings();
            return result;
        }

        /// <summary>
        /// Returns null rather than an empty set when nothing was logged. Otherwise it copies the
        /// warnings and clears the shared store so the next run starts empty.
        /// </summary>
        private HashSet<string> GetWarnings()
        {
            if (ConsoleWarnings.IsEmpty())
            {
                return null;
            }

            var warnings = new HashSet<string>(ConsoleWarnings.GetWarningsSet());
            ConsoleWarnings.ClearWarnings();
            return warnings;
        }

        #region External Variables

        /// <summary>
        /// These variable helpers do nothing for an unknown scope: GetScopeVariable then returns
        /// null and RemoveScopeVariable returns false.
        /// </summary>
        public void AddScopeVariable(string scopeName, string key, object obj)
        {
            GetScope(scopeName)?.SetVariable(key, obj);
        }

        public object GetScopeVariable(string scopeName, string key)
        {
            return GetScope(scopeName)?.GetVariable(key);
        }

        public bool RemoveScopeVariable(string scopeName, string key)
        {
            return GetScope(scopeName)?.RemoveVariable(key) ?? false;
        }

        #endregion External Variables

        public void Shutdown()
        {
        }
    }
}
