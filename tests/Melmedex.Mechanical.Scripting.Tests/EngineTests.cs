/*
 * Tests the scripting engine through one shared HostFixture. They create scopes with or without
 * the context variables and API file, run code strings and files in named scopes, and add, read
 * and remove scope variables. Scopes persist in the shared engine, so each test uses its own scope
 * names to keep their state apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Melmedex.Mechanical.Scripting.Tests
{
    /// <summary>
    /// Joining the "host" collection makes xUnit inject the single HostFixture and keeps these
    /// tests from running in parallel with each other.
    /// </summary>
    [Collection("host")]
    public class EngineTests
    {
        private readonly HostFixture _host;

        public EngineTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void CreateScopeAddsContextVariablesAndRunsTheApiFile()
        {
            _host.Engine.CreateScope("full", false, null);
            Assert.Equal(42, _host.Engine.GetScopeVariable("full", "host_value"));
            Assert.Equal(true, _host.Engine.GetScopeVariable("full", "api_loaded"));

            // With the second argument true, the scope gets neither the context variables nor the
            // API file's result.
            _host.Engine.CreateScope("empty", true, null);
            var empty = ACTScriptEngine.Instance.GetScope("empty");
            Assert.False(empty.ContainsVariable("host_value") || empty.ContainsVariable("api_loaded"));

            var apiFile = _host.Context.APIFilePath;
            var log = new StringWriter();
            // Console.Error is swapped for a StringWriter so the API failure text can be read; the
            // finally block restores both the stream and the real API path for later tests.
            var error = Console.Error;
            Console.SetError(log);
            try
            {
                _host.Context.APIFilePath = HostFixture.Script("bad_api.py", "raise ValueError('broken api')\n").FilePath;
                _host.Engine.CreateScope("broken", false, null);
            }
            finally
            {
                Console.SetError(error);
                _host.Context.APIFilePath = apiFile;
            }
            // A failing API file is reported on the error stream, yet the scope is still created
            // with the context variables.
            Assert.Contains("broken api", log.ToString());
            Assert.Equal(42, _host.Engine.GetScopeVariable("broken", "host_value"));
        }

        [Fact]
        public void ExecuteCodeReturnsOutputValueWarningsAndErrors()
        {
            _host.Engine.CreateScope("code", false, null);
            // warn is the context's delegate to ConsoleWarnings.AddWarning, so its message shows
            // up in WarningSet.
            var run = _host.Engine.ExecuteCode("x = 6 * 7\nprint('hello')\nwarn('careful')", "code", false, null, null);
            Assert.Equal("hello\n", run.Output);
            Assert.Null(run.Error);
            Assert.Equal(new HashSet<string> { "careful" }, run.WarningSet);

            // x = 42 persists from the previous run in scope "code", so this gives "v42", and
            // FormattedValue is its quoted form.
            var value = _host.Engine.ExecuteCode("'v%d' % x", "code", false, null, null);
            Assert.Equal("v42", value.Value);
            Assert.Equal("'v42'", value.FormattedValue);
            // No warn call happened in this run, so WarningSet is null rather than an empty set.
            Assert.Null(value.WarningSet);

            var failed = _host.Engine.ExecuteCode("1 / 0", "code", false, null, null);
            // The script's division by zero comes back as a DivideByZeroException in Error instead
            // of being thrown to the caller.
            Assert.IsType<DivideByZeroException>(failed.Error);

            // The scope still holds x = 42, so the value is 43.
            Assert.Equal(43, _host.Engine.ExecuteCode("x + 1", "code", true, null, null).Value);
        }

        [Fact]
        public void ExecuteFileSetsArgsAndReadsRets()
        {
            _host.Engine.CreateScope("file", true, null);
            var file = HostFixture.Script("double.py", "result = value * 2\n").FilePath;
            // Each key names a script variable to read back after the run; its value is replaced,
            // here 21 doubled to 42.
            var rets = new Dictionary<string, object> { { "result", null } };
            _host.Engine.ExecuteFile(file, "file", new Dictionary<string, object> { { "value", 21 } }, rets);
            Assert.Equal(42, rets["result"]);

            // Naming a scope that was never created throws a plain Exception.
            var e = Assert.Throws<Exception>(() => _host.Engine.ExecuteFile(file, "no_such_scope"));
            Assert.Equal("Module does not exist!", e.Message);
        }

        [Fact]
        public void ExecuteCodeAsFileCapturesOutputAndErrors()
        {
            _host.Engine.CreateScope("asfile", true, null);
            // The indented loop runs as a whole script, and both printed lines are collected in
            // Output.
            var run = _host.Engine.ExecuteCodeAsFile("for i in range(2):\n    print(i)\n", "asfile", null, null);
            Assert.Equal("0\n1\n", run.Output);
            Assert.Null(run.Error);

            var failed = _host.Engine.ExecuteCodeAsFile("raise ValueError('boom')\n", "asfile", null, null);
            Assert.Contains("boom", failed.Error.Message);
        }

        [Fact]
        public void ScopeVariablesAndScopesComeAndGo()
        {
            _host.Engine.CreateScope("vars", true, null);
            _host.Engine.AddScopeVariable("vars", "item", "value");
            Assert.Equal("value", _host.Engine.GetScopeVariable("vars", "item"));
            // The return value tells whether the name was present, so removing it twice gives
            // true, then false.
            Assert.True(_host.Engine.RemoveScopeVariable("vars", "item"));
            Assert.False(_host.Engine.RemoveScopeVariable("vars", "item"));

            Assert.True(_host.Engine.TryRemoveScope("vars"));
            Assert.False(_host.Engine.TryRemoveScope("vars"));
            // Reading from a removed scope yields null rather than throwing.
            Assert.Null(_host.Engine.GetScopeVariable("vars", "item"));

            // The module created through the Manager is reached by the engine under the short name
            // "tool", so the variable lands in that module's scope.
            _host.Manager.CreateScriptModule("extension_Mechanical_tool", false, _host.Context.SearchPaths);
            _host.Engine.AddScopeVariable("tool", "item", 1);
            Assert.Equal(1, _host.Manager.GetModule("extension_Mechanical_tool").Scope.GetVariable("item"));
        }
    }
}
