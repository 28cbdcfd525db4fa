/*
 * Declares the operations a script debugger offers for named scopes: running a file, stepping and
 * continuing, breakpoints keyed by scope, line and source file, and watch expressions. Value and
 * watch lookups complete asynchronously with string results.
 */
using System.Threading.Tasks;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.Mechanical.Scripting
{
    public interface IDebugger
    {
        void Run(string scopeName, string filePath);

        void Stop();

        void StepOver();

        void StepOut();

        void StepInto();

        void Continue();

        Task<string> GetValue(string variableName);

        void AttachDebugger(string scope);

        bool AddBreakpoint(string scope, int lineNumber, ISourceFile sourceFile);

        bool RemoveBreakpoint(string scope, int lineNumber, ISourceFile sourceFile);

        void AddScript(string scopeName, ISourceFile file);

        void RemoveScript(string scopeName, ISourceFile file);

        Task<string> AddExpressionToWatchWindow(string scope, string expressionString);

        void RemoveExpressionFromWatchWindow(string scope, string expressionString);
    }
}
