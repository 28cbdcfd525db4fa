// Stand-in for ACT's script debugger engine (Melmedex.ACT.Debugger): a small working debugger over IronPython's
// per-thread trace hook. Lines are 0-based in this API.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IronPython.Hosting;
using IronPython.Runtime;
using IronPython.Runtime.Exceptions;
using Melmedex.ACT.Interfaces.Common;
using Microsoft.Scripting.Hosting;

namespace Melmedex.ACT.Debugger
{
    public enum DebugState
    {
        Detached,
        Attached,
        Running,
        Paused,
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(DebugState state)
        {
            State = state;
        }

        public DebugState State { get; }
    }

    public class PythonExceptionThrownEventArgs : EventArgs
    {
        public PythonExceptions.BaseException PythonException { get; set; }

        public int Line { get; set; }
    }

    public class StackFrame
    {
        public StackFrame(ISourceFile sourceFile, int line, TraceBackFrame frame)
        {
            SourceFile = sourceFile;
            Line = line;
            Frame = frame;
        }

        public ISourceFile SourceFile { get; }

        public int Line { get; }

        public TraceBackFrame Frame { get; }
    }

    public class Breakpoint
    {
        public Breakpoint(int line, ISourceFile sourceFile)
        {
            Line = line;
            SourceFile = sourceFile;
        }

        public int Line { get; }

        public ISourceFile SourceFile { get; }
    }

    public class BreakpointCollection
    {
        private readonly List<Breakpoint> _breakpoints = new List<Breakpoint>();

        public Breakpoint GetBreakpoint(ISourceFile sourceFile, int line)
        {
            return _breakpoints.Find(b => b.Line == line && b.SourceFile.FilePath == sourceFile.FilePath);
        }

        public void ToggleBreakPoint(Breakpoint breakpoint)
        {
            var existing = GetBreakpoint(breakpoint.SourceFile, breakpoint.Line);
            if (existing == null)
                _breakpoints.Add(breakpoint);
            else
                _breakpoints.Remove(existing);
        }
    }

    public class WatchCollection : Collection<PythonExpression>
    {
        public new IEnumerable<PythonExpression> Items => this.ToArray();
    }

    public interface IAsyncDispatcher
    {
        Task EvaluateASync(Action action);
    }

    public class OperationExecutor
    {
        private readonly DebuggerEngine _debugger;
        private readonly object _eval;

        internal OperationExecutor(DebuggerEngine debugger)
        {
            _debugger = debugger;
            _eval = Python.GetBuiltinModule(debugger.Engine).GetVariable("eval");
        }

        // The host's two flags (a look-up or a watch) change nothing here.
        public Task ExecuteExpression(PythonExpression expression, bool isWatch, bool notify)
        {
            return _debugger.Dispatcher.EvaluateASync(() =>
                Evaluate(expression, _debugger.State == DebugState.Paused ? _debugger.SelectedFrame.Frame : null));
        }

        public Task EvaluateProperties(PythonExpression expression)
        {
            return _debugger.Dispatcher.EvaluateASync(() =>
            {
                var operations = _debugger.Engine.Operations;
                var value = expression.Result.Value;
                var properties = new List<PythonExpression>();
                foreach (var name in value == null ? new string[0] : operations.GetMemberNames(value))
                {
                    if (!name.StartsWith("_") && operations.TryGetMember(value, name, out object member) && !operations.IsCallable(member))
                        properties.Add(new PythonExpression(name) { Result = new PythonResult(member) });
                }
                expression.Result.Properties = properties;
            });
        }

        internal void Evaluate(PythonExpression expression, TraceBackFrame frame)
        {
            try
            {
                var globals = frame?.f_globals ?? new PythonDictionary();
                expression.Result = new PythonResult(_debugger.Engine.Operations.Invoke(_eval, expression.Name, globals, frame?.f_locals ?? globals));
            }
            catch (Exception e)
            {
                expression.Result = new PythonResult(e);
            }
        }
    }

    public class DebuggerEngine : IAsyncDispatcher
    {
        private enum StepMode
        {
            None,
            Into,
            Over,
            Out,
        }

        [ThreadStatic]
        private static bool _traced;

        private readonly object _lock = new object();
        private readonly object _transition = new object();
        private readonly ConcurrentQueue<Task> _queue = new ConcurrentQueue<Task>();
        private readonly TracebackDelegate _trace;
        private int _tracedThreads;
        private StepMode _step;
        private int _stepDepth;
        private object _lastException;

        public DebuggerEngine(ScriptEngine engine, Dictionary<string, IEnumerable<ISourceFile>> filesByScope, string arg1, string arg2)
        {
            Engine = engine;
            SourceFilesByProjectName = filesByScope;
            OperationExecutor = new OperationExecutor(this);
            _trace = OnTrace;
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler SelectedStackFrameChanged;

        public event EventHandler<PythonExceptionThrownEventArgs> PythonExceptionThrown;

        public ScriptEngine Engine { get; }

        public Dictionary<string, IEnumerable<ISourceFile>> SourceFilesByProjectName { get; set; }

        public DebugState State { get; private set; }

        public StackFrame SelectedFrame { get; private set; }

        public BreakpointCollection BreakpointCollection { get; } = new BreakpointCollection();

        public WatchCollection Watches { get; } = new WatchCollection();

        public OperationExecutor OperationExecutor { get; }

        // Runs actions on a traced script's thread; inline when called there or when no thread is traced.
        internal IAsyncDispatcher Dispatcher => this;

        public void Attach()
        {
            SetState(DebugState.Attached, DebugState.Detached);
        }

        public void Detach()
        {
            Watches.Clear();
            SetState(DebugState.Detached, DebugState.Attached, DebugState.Running, DebugState.Paused);
        }

        public void SetTrace()
        {
            if (State == DebugState.Detached)
                return;
            lock (_lock)
            {
                if (!_traced)
                    _tracedThreads++;
                _traced = true;
            }
            Python.SetTrace(Engine, _trace);
            SetState(DebugState.Running, DebugState.Attached);
        }

        public void StopTrace()
        {
            Python.SetTrace(Engine, null);
            lock (_lock)
            {
                if (_traced)
                    _tracedThreads--;
                _traced = false;
            }
            SetState(DebugState.Attached, DebugState.Running, DebugState.Paused);
            RunQueued();
        }

        public void Continue()
        {
            Resume(StepMode.None);
        }

        public void StepIn()
        {
            Resume(StepMode.Into);
        }

        public void StepOver()
        {
            Resume(StepMode.Over);
        }

        public void StepOut()
        {
            Resume(StepMode.Out);
        }

        Task IAsyncDispatcher.EvaluateASync(Action action)
        {
            // The caller's continuation must not run on the script's thread, which may be paused.
            var task = new Task(action, TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (!_traced && _tracedThreads > 0)
                {
                    _queue.Enqueue(task);
                    Monitor.PulseAll(_lock);
                    return task;
                }
            }
            task.RunSynchronously();
            return task;
        }

        private void Resume(StepMode step)
        {
            lock (_lock)
            {
                if (State != DebugState.Paused)
                    return;
                _step = step;
            }
            SetState(DebugState.Running, DebugState.Paused);
        }

        // One change at a time, its event included, so that the events come in the order of the changes.
        private bool SetState(DebugState state, params DebugState[] from)
        {
            lock (_transition)
            {
                lock (_lock)
                {
                    if (!from.Contains(State))
                        return false;
                    State = state;
                    Monitor.PulseAll(_lock);
                }
                StateChanged?.Invoke(this, new StateChangedEventArgs(state));
                return true;
            }
        }

        private void RunQueued()
        {
            while (_queue.TryDequeue(out var task))
                task.RunSynchronously();
        }

        private TracebackDelegate OnTrace(TraceBackFrame frame, string result, object payload)
        {
            RunQueued();
            if (State == DebugState.Detached)
            {
                StopTrace();
                return null;
            }

            int line = (int)frame.f_lineno - 1;
            if (result == "exception" && ((PythonTuple)payload)[1] is PythonExceptions.BaseException exception && exception != _lastException)
            {
                _lastException = exception;
                PythonExceptionThrown?.Invoke(this, new PythonExceptionThrownEventArgs { PythonException = exception, Line = line });
            }

            var file = result == "line" ? SourceFilesByProjectName.Values.SelectMany(files => files).FirstOrDefault(f => f.FilePath == frame.f_code.co_filename) : null;
            if (file != null)
            {
                int depth = 0;
                for (var back = frame.f_back; back != null; back = back.f_back)
                    depth++;
                if (BreakpointCollection.GetBreakpoint(file, line) != null || _step == StepMode.Into
                    || (_step == StepMode.Over && depth <= _stepDepth) || (_step == StepMode.Out && depth < _stepDepth))
                {
                    Pause(frame, file, line, depth);
                }
            }
            return _trace;
        }

        private void Pause(TraceBackFrame frame, ISourceFile file, int line, int depth)
        {
            // The frame is set before Paused is announced, so a step asked for from that event is kept.
            _step = StepMode.None;
            _stepDepth = depth;
            SelectedFrame = new StackFrame(file, line, frame);
            if (!SetState(DebugState.Paused, DebugState.Running))
                return;
            SelectedStackFrameChanged?.Invoke(this, EventArgs.Empty);
            foreach (var watch in Watches.Items)
                OperationExecutor.Evaluate(watch, frame);

            while (true)
            {
                RunQueued();
                lock (_lock)
                {
                    if (State != DebugState.Paused)
                        return;
                    if (_queue.IsEmpty)
                        Monitor.Wait(_lock);
                }
            }
        }
    }
}
