/*
 * Chooses between the in-process ACT engine and an optional CPython engine loaded by reflection,
 * based on an environment variable read once per process. The CPython engine type is looked up in
 * a DLL beside this assembly, and its static GetInstance and Initialize methods are invoked by
 * name. Initialization and shutdown always cover the ACT engine, and cover the CPython engine only
 * when its type loads.
 */
using System;
using System.IO;
using System.Reflection;
using Melmedex.ACT.Core;
using Melmedex.Mechanical.Interfaces;

namespace Melmedex.Mechanical.Scripting
{
    public class EngineFactory
    {
        private static bool _envCheck;
        private static bool _cpython;

        /// <summary>
        /// Any value other than "0" selects CPython, so both "1" and "false" enable it; the result
        /// is cached after the first read.
        /// </summary>
        private static bool UseCPython()
        {
            if (!_envCheck)
            {
                var variable = Environment.GetEnvironmentVariable("MELMEDEX_MECHANICAL_CPYTHON");
                if (variable != null && variable != "0")
                {
                    _cpython = true;
                }
                _envCheck = true;
            }
            return _cpython;
        }

        public static IEngine CreateEngine()
        {
            if (!UseCPython())
            {
                return ACTScriptEngine.Instance;
            }
            else
            {
                // Can return null when CPython is selected but its assembly or type cannot be
                // loaded.
                return GetCPythonEngineInstance();
            }
        }

        private static IEngine GetCPythonEngineInstance()
        {
            var t = GetCPythonEngineType();
            if (t == null) return null;
            return (IEngine)t.GetMethod("GetInstance").Invoke(null, null);
        }

        private static Type GetCPythonEngineType()
        {
            if (!UseCPython())
                return null;
            try
            {
                var assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
                var location = Path.Combine(assemblyFile.DirectoryName, "Melmedex.Mechanical.CPython.dll");

                var asm = Assembly.LoadFrom(location);

                return asm.GetType("Melmedex.Mechanical.CPython.CPythonEngine");
            }
            catch
            {
                // A failure of any kind while loading the assembly or finding the type means no
                // CPython engine, rather than an error.
                return null;
            }

        }

        public static void InitializeEngines(IScriptingContext scriptingContext, Manager manager)
        {
            ACTScriptEngine.Initialize(scriptingContext, manager);

            var t = GetCPythonEngineType();
            if (t != null)
            {
                t.GetMethod("Initialize").Invoke(null, new object[] { scriptingContext });
            }
        }
        public static void ShutdownEngines()
        {
            ACTScriptEngine.Instance.Shutdown();

            var engine = GetCPythonEngineInstance();
            if(engine != null)
                engine.Shutdown();
        }
    }
}
