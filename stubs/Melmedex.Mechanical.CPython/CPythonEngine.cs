// Stand-in for Mechanical's CPython engine: each run is a new python3 process (the context's search paths as
// PYTHONPATH), so nothing is kept between runs and there are no scopes or scope variables.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Melmedex.Mechanical.Interfaces;

namespace Melmedex.Mechanical.CPython
{
    public class CPythonEngine : IEngine
    {
        private static readonly CPythonEngine _instance = new CPythonEngine();
        private static IScriptingContext _scriptingContext;

        public static CPythonEngine GetInstance()
        {
            return _instance;
        }

        public static void Initialize(IScriptingContext scriptingContext)
        {
            _scriptingContext = scriptingContext;
        }

        public void CreateScope(string scopeName, bool isEmpty, bool? debugMode)
        {
        }

        public bool TryRemoveScope(string scopeName)
        {
            return false;
        }

        public void ExecuteFile(string file, string scopeName, IDictionary<string, object> args = null, IDictionary<string, object> rets = null)
        {
            var result = Run(file);
            Console.Write(result.Output);
            if (result.Error != null)
                throw result.Error;
        }

        public MechanicalPythonResult ExecuteCode(string code, string scopeName, bool light, IDictionary<string, object> args, IDictionary<string, object> rets)
        {
            return Run("-c", code);
        }

        public MechanicalPythonResult ExecuteCodeAsFile(string code, string scopeName, IDictionary<string, object> args, IDictionary<string, object> rets)
        {
            return Run("-c", code);
        }

        public void AddScopeVariable(string scopeName, string key, object obj)
        {
            throw new NotSupportedException("The CPython engine keeps no scope variables.");
        }

        public object GetScopeVariable(string scopeName, string key)
        {
            throw new NotSupportedException("The CPython engine keeps no scope variables.");
        }

        public bool RemoveScopeVariable(string scopeName, string key)
        {
            throw new NotSupportedException("The CPython engine keeps no scope variables.");
        }

        public void Shutdown()
        {
        }

        private static MechanicalPythonResult Run(params string[] arguments)
        {
            var start = new ProcessStartInfo("python3", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PYTHONPATH"] = string.Join(Path.PathSeparator, _scriptingContext.SearchPaths);
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new MechanicalPythonResult
                {
                    Output = output,
                    Error = process.ExitCode == 0 ? null : new Exception(error.Result),
                };
            }
        }
    }
}
