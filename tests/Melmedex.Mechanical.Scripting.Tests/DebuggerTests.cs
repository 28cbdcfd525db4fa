/*
 * Exercises the scripting host's debugger end to end through the HostFixture that xUnit hands to
 * the "host" collection. Each test writes a small Python script, creates its scope, registers the
 * script and its breakpoints, attaches and runs, then checks what the debugger reports.
 * DebuggerEvents feeds every debugger event into one blocking queue, so a test can wait for the
 * next event of a kind. Frames, values and watches arrive as JSON text, read with JObject. Each
 * recorder is disposed with using, which waits for Detached, so the next test starts with the
 * debugger detached.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmedex.Mechanical.Scripting.Tests
{
    // Records the debugger's events as "kind:text" (a state change as "State:"), for a test to wait on in order;
    // stops the debugger at the end.
    public sealed class DebuggerEvents : IDisposable
    {
        /// <summary>
        /// The handlers add items from whatever thread raises the event, and the queue keeps them
        /// in arrival order. Next removes items as it scans, so events of other kinds ahead of the
        /// wanted one are lost for good.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly Debugger _debugger;
        /// <summary>
        /// Volatile because the StateChanged handler writes it on the raising thread while Stop's
        /// spin loop reads it on the test thread; starting at "Detached" lets Stop return at once
        /// if nothing ever attached.
        /// </summary>
        private volatile string _state = "Detached";

        public DebuggerEvents(Debugger debugger)
        {
            _debugger = debugger;
            debugger.StateChanged += OnStateChanged;
            debugger.SelectedStackFrameChanged += OnFrame;
            debugger.PythonExceptionThrown += OnException;
            debugger.WatchedExpressionValueChanged += OnWatch;
            debugger.DebuggerAttached += OnAttached;
        }

        public string Next(string kind)
        {
            // The 10-second limit applies to each item, so the total wait can run past 10 seconds
            // while other events keep arriving.
            while (_events.TryTake(out var item, 10000))
            {
                if (item.StartsWith(kind + ":"))
                    return item.Substring(kind.Length + 1);
            }
            throw new TimeoutException("no " + kind + " event");
        }

        public int NextLine()
        {
            return (int)JObject.Parse(Next("frame"))["LineNumber"];
        }

        public bool Any(string kind)
        {
            // Reads a snapshot without taking anything, so it sees only events that no Next call
            // has already consumed.
            return Array.Exists(_events.ToArray(), item => item.StartsWith(kind + ":"));
        }

        public void Stop()
        {
            _debugger.Stop();
            Assert.True(SpinWait.SpinUntil(() => _state == "Detached", 10000));
        }

        public void Dispose()
        {
            // Stops before unhooking, so the Detached change can still reach _state.
            Stop();
            _debugger.StateChanged -= OnStateChanged;
            _debugger.SelectedStackFrameChanged -= OnFrame;
            _debugger.PythonExceptionThrown -= OnException;
            _debugger.WatchedExpressionValueChanged -= OnWatch;
            _debugger.DebuggerAttached -= OnAttached;
        }

        private void OnStateChanged(object sender, Melmedex.ACT.Debugger.StateChangedEventArgs e)
        {
            // The enum name becomes the kind, as in "Paused:" or "Attached:".
            _state = e.State.ToString();
            _events.Add(_state + ":");
        }

        private void OnFrame(object sender, string json) => _events.Add("frame:" + json);

        private void OnException(object sender, Debugger.DebuggerExceptionEventArgs e) =>
            _events.Add($"exception:{e.ExceptionType} {e.LineNumber} {e.FormattedException}");

        private void OnWatch(object sender, string json) => _events.Add("watch:" + json);

        private void OnAttached(object sender, Debugger.DebuggerAttachedEventArgs e) =>
            _events.Add("attached:" + string.Join(",", e.WatchExpressions));
    }

    [Collection("host")]
    public class DebuggerTests
    {
        private readonly HostFixture _host;

        public DebuggerTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task RunPausesAtBreakpointAndSteps()
        {
            // Lines in these tests count from 0: 1 is c = a + b, 4 is y = add(x, 5), 5 is z =
            // add(y, 1) and 6 is done = True.
            var file = HostFixture.Script("steps.py", "def add(a, b):\n    c = a + b\n    return c\nx = 10\ny = add(x, 5)\nz = add(y, 1)\ndone = True\n");
            _host.Engine.CreateScope("steps", true, null);
            using var events = new DebuggerEvents(_host.Debugger);
            _host.Debugger.AddScript("steps", file);
            Assert.True(_host.Debugger.AddBreakpoint("steps", 4, file));
            // The same breakpoint a second time gives false instead of being added again.
            Assert.False(_host.Debugger.AddBreakpoint("steps", 4, file));
            _host.Debugger.AttachDebugger("steps");
            _host.Debugger.Run("steps", file.FilePath);

            var frame = JObject.Parse(events.Next("frame"));
            Assert.Equal(file.FilePath, (string)frame["FilePath"]);
            Assert.Equal("4", (string)frame["LineNumber"]);
            var value = JObject.Parse(await _host.Debugger.GetValue("x"));
            Assert.Equal("10", (string)value["FormattedValue"]);
            // The properties come back as JSON inside a string and are parsed a second time; an
            // int's real part is 10.
            Assert.Equal("10", (string)JObject.Parse((string)value["Properties"])["real"]);
            // A name that does not evaluate gives an empty string rather than JSON.
            Assert.Equal("", await _host.Debugger.GetValue("undefined_name"));

            _host.Debugger.StepOver();
            // Stepping over runs add(x, 5) without stopping and pauses on the next line of the
            // same frame.
            Assert.Equal(5, events.NextLine());
            _host.Debugger.StepInto();
            // Stepping into pauses on the first line of add's body, c = a + b.
            Assert.Equal(1, events.NextLine());
            _host.Debugger.StepOut();
            Assert.Equal(6, events.NextLine());
            _host.Debugger.Continue();
            // With no breakpoint ahead, the run goes to its end, and the change back to Attached
            // marks that end.
            events.Next("Attached");
            Assert.Equal(true, _host.Engine.GetScopeVariable("steps", "done"));
            Assert.True(_host.Debugger.RemoveBreakpoint("steps", 4, file));
            Assert.False(_host.Debugger.RemoveBreakpoint("steps", 4, file));
        }

        [Fact]
        public async Task WatchesAreReevaluatedAndHandedBackOnAttach()
        {
            var file = HostFixture.Script("watch.py", "n = 1\nn = n + 1\nn = n + 1\ndone = True\n");
            _host.Engine.CreateScope("watch", true, null);
            using var events = new DebuggerEvents(_host.Debugger);
            _host.Debugger.AddScript("watch", file);
            _host.Debugger.AddBreakpoint("watch", 1, file);
            _host.Debugger.AddBreakpoint("watch", 2, file);
            _host.Debugger.AttachDebugger("watch");
            _host.Debugger.Run("watch", file.FilePath);

            // The pause at 1 comes before the first increment, so n is 1 and the new watch n * 10
            // gives 10.
            Assert.Equal(1, events.NextLine());
            var added = JObject.Parse(await _host.Debugger.AddExpressionToWatchWindow("watch", "n * 10"));
            Assert.Equal("10", (string)added["FormattedValue"]);
            _host.Debugger.Continue();
            Assert.Equal(2, events.NextLine());
            // At the next pause, with n now 2, the watch is evaluated again and reported with its
            // result as nested JSON, "20".
            var changed = JObject.Parse(events.Next("watch"));
            Assert.Equal("n * 10", (string)changed["Name"]);
            Assert.Equal("20", (string)JObject.Parse((string)changed["Result"])["FormattedValue"]);

            // Stop while paused: the script runs on to its end, untraced.
            events.Stop();
            // The script is no longer traced, so this polls the scope for up to 10 seconds until
            // done exists; by then the last increment has made n 3.
            Assert.True(SpinWait.SpinUntil(() => _host.Engine.ExecuteCode("'done' in dir()", "watch", true, null, null).Value is true, 10000));
            Assert.Equal(3, _host.Engine.GetScopeVariable("watch", "n"));

            _host.Debugger.AttachDebugger("watch");
            // The watch outlives the stop and is handed back on the next attach.
            Assert.Equal("n * 10", events.Next("attached"));
            _host.Debugger.RemoveExpressionFromWatchWindow("watch", "n * 10");
            events.Stop();
            _host.Debugger.AttachDebugger("watch");
            // With its only watch removed, attaching again gives no attached event, at least none
            // by the time Any looks.
            Assert.False(events.Any("attached"));
        }

        [Fact]
        public void ExceptionsAreReportedWithTheirLines()
        {
            _host.Engine.CreateScope("errors", true, null);
            using var events = new DebuggerEvents(_host.Debugger);
            _host.Debugger.AttachDebugger("errors");

            _host.Debugger.Run("errors", HostFixture.Script("syntax.py", "x = 1\nif x\n    pass\n").FilePath);
            Assert.StartsWith("SyntaxException 1 ", events.Next("exception"));

            _host.Debugger.Run("errors", HostFixture.Script("runtime.py", "x = 1\ny = x.missing\n").FilePath);
            var runtime = events.Next("exception");
            Assert.StartsWith("RuntimeException 1 ", runtime);
            Assert.Contains("AttributeError", runtime);
        }

        [Fact]
        public async Task BreakpointInACallbackPausesTheDebugger()
        {
            var file = HostFixture.Script("callback.py", "def on_click(value):\n    doubled = value * 2\n    return doubled\n");
            _host.Engine.CreateScope("callback", true, null);
            // on_click is defined by running the file before the debugger attaches, yet the
            // breakpoint inside it must still pause.
            _host.Engine.ExecuteFile(file.FilePath, "callback");
            using var events = new DebuggerEvents(_host.Debugger);
            _host.Debugger.AddScript("callback", file);
            _host.Debugger.AddBreakpoint("callback", 1, file);
            _host.Debugger.AttachDebugger("callback");

            var callback = _host.Engine.GetScopeVariable("callback", "on_click");
            // The call runs on its own task because it blocks while the debugger is paused; it
            // returns 42 only after Continue.
            var call = Task.Run(() => _host.Application.InvokeCallback(callback, 21));
            Assert.Equal(1, events.NextLine());
            Assert.Equal("21", (string)JObject.Parse(await _host.Debugger.GetValue("value"))["FormattedValue"]);
            _host.Debugger.Continue();
            Assert.Equal(42, await call);
        }
    }
}
