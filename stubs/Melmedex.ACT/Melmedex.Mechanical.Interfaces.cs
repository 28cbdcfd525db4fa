// Stand-in for Mechanical's scripting interfaces (Melmedex.Mechanical.Interfaces): what the host calls on an engine,
// what it hands in, and what it gets back.
using System;
using System.Collections.Generic;

namespace Melmedex.Mechanical.Interfaces
{
    public interface IEngine
    {
        void CreateScope(string scopeName, bool isEmpty, bool? debugMode);

        bool TryRemoveScope(string scopeName);

        void ExecuteFile(string file, string scopeName, IDictionary<string, object> args = null, IDictionary<string, object> rets = null);

        MechanicalPythonResult ExecuteCode(string code, string scopeName, bool light, IDictionary<string, object> args, IDictionary<string, object> rets);

        MechanicalPythonResult ExecuteCodeAsFile(string code, string scopeName, IDictionary<string, object> args, IDictionary<string, object> rets);

        void AddScopeVariable(string scopeName, string key, object obj);

        object GetScopeVariable(string scopeName, string key);

        bool RemoveScopeVariable(string scopeName, string key);

        void Shutdown();
    }

    public interface IScriptingContext
    {
        bool DebugMode { get; }

        ICollection<string> SearchPaths { get; }

        IDictionary<string, object> Variables { get; }

        string APIFilePath { get; }
    }

    public class MechanicalPythonResult
    {
        public string Output { get; set; }

        public string FormattedValue { get; set; }

        public Exception Error { get; set; }

        public object Value { get; set; }

        public HashSet<string> WarningSet { get; set; }
    }
}
