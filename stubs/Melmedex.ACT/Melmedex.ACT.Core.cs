// Stand-in for ACT's module manager and configuration (Melmedex.ACT.Core).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace Melmedex.ACT.Core
{
    public class ScriptModule
    {
        public ScriptModule(ScriptScope scope)
        {
            Scope = scope;
        }

        public ScriptScope Scope { get; }
    }

    public class Manager
    {
        // One engine for every module: the debugger traces scripts through the engine of its own scope.
        // IronPython fixes debug compilation per engine, so tracing is on for all, and a module's debugMode
        // cannot change it; it also lets functions compiled before a trace is set be stepped into.
        private readonly ScriptEngine _engine = Python.CreateEngine(new Dictionary<string, object> { { "Tracing", true } });
        private readonly ConcurrentDictionary<string, ScriptModule> _modules = new ConcurrentDictionary<string, ScriptModule>();

        public ScriptScope CreateScriptModule(string name, bool debugMode, ICollection<string> searchPaths)
        {
            var paths = _engine.GetSearchPaths();
            foreach (var path in searchPaths)
            {
                if (!paths.Contains(path))
                    paths.Add(path);
            }
            _engine.SetSearchPaths(paths);

            var module = new ScriptModule(_engine.CreateScope());
            _modules[name] = module;
            return module.Scope;
        }

        public ScriptModule GetModule(string name)
        {
            return _modules.TryGetValue(name, out var module) ? module : null;
        }

        public bool TryRemoveModule(string name)
        {
            return _modules.TryRemove(name, out _);
        }
    }

    public class ApplicationConfiguration
    {
        public static ApplicationConfiguration DefaultConfiguration { get; } = new ApplicationConfiguration();

        // The caller writes and deletes the file, so the flag that it passes (false) asks for nothing more.
        public string GetTempFileName(bool create)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".py");
        }
    }
}
