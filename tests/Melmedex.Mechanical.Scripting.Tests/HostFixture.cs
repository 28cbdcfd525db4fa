/*
 * Builds the shared host for the engine tests: a scripting context with a temp search folder and
 * two preset variables, a manager, an application object, and the engine and debugger from their
 * factories. The constructor sets the API path, initializes the engines and the debugger, and only
 * then asks the factories for instances. Script writes named code files into the temp folder for
 * tests to run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.ACT.Core;
using Melmedex.ACT.Core.Application;
using Melmedex.ACT.Interfaces.Common;
using Melmedex.Mechanical.Interfaces;
using Melmedex.Utilities;
using Xunit;

namespace Melmedex.Mechanical.Scripting.Tests
{
    public class ScriptingContext : IScriptingContext
    {
        public bool DebugMode => false;

        /// <summary>
        /// The temp folder is the only search path.
        /// </summary>
        public ICollection<string> SearchPaths { get; } = new List<string> { HostFixture.Folder };

        /// <summary>
        /// These are the variables non-empty scopes receive; the tests check host_value and call
        /// warn.
        /// </summary>
        public IDictionary<string, object> Variables { get; } = new Dictionary<string, object>
        {
            { "host_value", 42 },
            { "warn", new Action<string>(ConsoleWarnings.AddWarning) },
        };

        /// <summary>
        /// Settable so a test can point it at a broken file and restore it afterwards.
        /// </summary>
        public string APIFilePath { get; set; }
    }

    public class SourceFile : ISourceFile
    {
        public string FilePath { get; set; }
    }

    // The engine and the debugger are process-wide singletons: the host starts them once.
    public class HostFixture
    {
        /// <summary>
        /// One temp folder is created when the class is first used; Script writes all its files
        /// there.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("scripting-tests").FullName;

        public HostFixture()
        {
            // The API file is written before InitializeEngines so the context already names it.
            Context.APIFilePath = Script("api.py", "api_loaded = True\n").FilePath;
            EngineFactory.InitializeEngines(Context, Manager);
            Debugger.Initialize(Application);
            Engine = EngineFactory.CreateEngine();
            // The cast throws unless the factory returns the concrete Debugger type.
            Debugger = (Debugger)DebuggerFactory.CreateDebugger();
        }

        public ScriptingContext Context { get; } = new ScriptingContext();

        public Manager Manager { get; } = new Manager();

        public ApplicationAPI Application { get; } = new ApplicationAPI();

        public IEngine Engine { get; }

        public Debugger Debugger { get; }

        public static SourceFile Script(string name, string code)
        {
            var path = Path.Combine(Folder, name);
            // WriteAllText replaces any earlier file of the same name.
            File.WriteAllText(path, code);
            return new SourceFile { FilePath = path };
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
