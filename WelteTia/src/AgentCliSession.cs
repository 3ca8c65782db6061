/*
 * Runs one external agent process and gathers its stdout as whole lines and the tail of its
 * stderr, all under one lock. Poll drains the lines, the new tool calls and the stderr into one
 * JSON snapshot. HoldToolCall parks a tool call from the MCP side as a pending task, and
 * CompleteToolCall resolves it by id; process exit, Kill and Dispose fail any call still pending
 * with an MCP error result. Start writes the prompt at once and does not arm the timeouts, while
 * StartHeld keeps stdin open until SendHeldInput writes the prompt and arms them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelteTia;

internal sealed class AgentCliSession : IDisposable
{
    /// <summary>
    /// OnStderr trims from the front, so only the newest 65536 characters since the last Poll are
    /// kept.
    /// </summary>
    private const int MaxStderrChars = 65536;
    /// <summary>
    /// One tool call waiting for the host. Continuations run asynchronously, so resolving Result
    /// never runs the awaiting MCP stream code inline on the thread that resolves it.
    /// </summary>
    private sealed class HeldCall
    {
        public string RpcId = "";
        public string Name = "";
        public string ArgumentsJson = "{}";
        public readonly TaskCompletionSource<string> Result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public string Id { get; }
    public string Dir { get; }
    public string ToolsJson { get; }

    /// <summary>
    /// Guards the line buffers, the stderr buffer, the new-call queue and the state flags; _held is
    /// a concurrent dictionary because CompleteToolCall and FailHeldCalls use it without this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private readonly StringBuilder _partial = new();
    private readonly StringBuilder _stderr = new();
    /// <summary>
    /// _newCalls holds calls that Poll has not yet reported, while _held keeps each call until it
    /// is completed or failed, so a call stays in _held after Poll dequeues it.
    /// </summary>
    private readonly Queue<HeldCall> _newCalls = new();
    private readonly ConcurrentDictionary<string, HeldCall> _held = new();
    private Process? _process;
    private Timer? _timeout;
    private Timer? _watchdog;
    /// <summary>
    /// Read by the watchdog and reset by Poll and SendHeldInput, so time spent waiting for a held
    /// prompt does not count as abandonment.
    /// </summary>
    private DateTime _lastPollUtc = DateTime.UtcNow;
    private bool _timedOut;
    private int? _exitCode;
    private bool _running = true;
    private DateTime? _finishedUtc;
    private bool _disposed;

    private static readonly TimeSpan AbandonedAfter = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(30);
    private readonly TimeSpan _turnTimeout;

    private bool _inputHeld;
    private Timer? _heldIdle;

    public AgentCliSession(string id, string dir, string toolsJson, TimeSpan turnTimeout)
    {
        Id = id;
        Dir = dir;
        ToolsJson = toolsJson;
        _turnTimeout = turnTimeout;
    }

    public void Start(ProcessStartInfo psi, string stdin)
        => WriteInputAndClose(Launch(psi), stdin);

    // Launches the agent and keeps stdin open until SendHeldInput delivers
    // the prompt. If no prompt arrives within maxIdle the process is killed.
    public void StartHeld(ProcessStartInfo psi, TimeSpan maxIdle)
    {
        lock (_gate) _inputHeld = true;
        Launch(psi);
        // One-shot idle timer: if SendHeldInput has already cleared _inputHeld, or the process has
        // exited, the callback does nothing.
        _heldIdle = new Timer(_ =>
        {
            lock (_gate) { if (!_inputHeld || !_running) return; }
            Kill();
        }, null, maxIdle, Timeout.InfiniteTimeSpan);
    }

    // Writes the held prompt to stdin and arms the timeouts. Returns an
    // explanation string when there is nothing to send, so the dispatcher can
    // answer instead of hanging on a write to a dead process.
    public string? SendHeldInput(string text)
    {
        Process? p;
        lock (_gate)
        {
            // The checks run in this order, so a disposed session reports disposal even when its
            // process has also exited.
            if (_disposed) return "The agent session was disposed.";
            if (!_inputHeld) return "This agent session was not waiting for its prompt.";
            if (!_running) return "The agent process exited while it waited for its prompt.";
            _inputHeld = false;
            p = _process;
            _lastPollUtc = DateTime.UtcNow;
        }
        try { _heldIdle?.Dispose(); } catch { }
        WriteInputAndClose(p!, text);
        // The turn timeout and the watchdog start only once the prompt is written, so the held
        // wait is never counted against the turn.
        ArmTimeout();
        return null;
    }

    // Starts the process and its reader tasks, but leaves stdin open and the
    // timeouts unarmed. StartHeld keeps the pipe for a later SendHeldInput;
    // Start closes it once it has written its one document.
    private Process Launch(ProcessStartInfo psi)
    {
        var p = new Process { StartInfo = psi };
        p.Start();
        _process = p;

        // Both pipes are drained at the same time, so a full pipe never blocks the child. OnExit
        // runs only after both reach end of stream, so by the time running turns false, all output
        // is already in _lines.
        _ = Task.Run(async () =>
        {
            var a = Pump(p.StandardOutput, OnStdout);
            var b = Pump(p.StandardError, OnStderr);
            await Task.WhenAll(a, b).ConfigureAwait(false);
            try { p.WaitForExit(); } catch { }
            OnExit(SafeExitCode(p));
        });
        return p;
    }

    private static void WriteInputAndClose(Process p, string stdin)
    {
        // The write runs on the thread pool, so a child that does not read stdin cannot block the
        // caller. UTF8Encoding(false) writes no BOM, and Close sends end of input.
        _ = Task.Run(() =>
        {
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(stdin);
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.BaseStream.Flush();
                p.StandardInput.Close();
            }
            catch { /* process may already be gone; reader side surfaces it */ }
        });
    }

    public void ArmTimeout()
    {
        // One-shot turn timeout; _timedOut is set before Kill so that Poll can report why the
        // process ended.
        _timeout = new Timer(_ =>
        {
            lock (_gate)
            {
                if (!_running) return;
                _timedOut = true;
            }
            Kill();
        }, null, _turnTimeout, Timeout.InfiniteTimeSpan);

        // A turn also ends if the host application quits, or the bridge poller
        // stops without ever cancelling the session. Kill when nothing is left
        // to talk to -- no Poll for AbandonedAfter.
        _watchdog = new Timer(_ =>
        {
            // Fires every 30 s and kills once no Poll has come for at least two minutes, so the
            // kill lands between about 2 and 2.5 minutes after the last Poll.
            lock (_gate)
            {
                if (!_running || DateTime.UtcNow - _lastPollUtc < AbandonedAfter)
                    return;
            }
            Kill();
        }, null, WatchdogInterval, WatchdogInterval);
    }

    private static async Task Pump(StreamReader reader, Action<string> onChunk)
    {
        // Reads chunks of up to 8192 characters until ReadAsync returns 0 at end of stream; any
        // read exception ends the pump quietly.
        var buf = new char[8192];
        try
        {
            while (true)
            {
                int n = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) break;
                onChunk(new string(buf, 0, n));
            }
        }
        catch { /* stream closed on kill */ }
    }

    /// <summary>
    /// Rebuilds lines across chunk boundaries through _partial, drops a trailing \r and skips empty
    /// lines. For example, the chunks "ab" and "c\r\n\nd" add "abc", skip the blank line and keep
    /// "d" pending.
    /// </summary>
    private void OnStdout(string chunk)
    {
        lock (_gate)
        {
            foreach (char c in chunk)
            {
                if (c == '\n')
                {
                    string l = _partial.ToString().TrimEnd('\r');
                    _partial.Clear();
                    if (l.Length > 0) _lines.Add(l);
                }
                else
                {
                    _partial.Append(c);
                }
            }
        }
    }

    private void OnStderr(string chunk)
    {
        lock (_gate)
        {
            _stderr.Append(chunk);
            // For example, 65536 buffered characters plus a 100-character chunk removes the oldest
            // 100.
            if (_stderr.Length > MaxStderrChars)
                _stderr.Remove(0, _stderr.Length - MaxStderrChars);
        }
    }

    private void OnExit(int exitCode)
    {
        lock (_gate)
        {
            // A last line without a newline is flushed here so it still reaches Poll.
            if (_partial.Length > 0) { _lines.Add(_partial.ToString().TrimEnd('\r')); _partial.Clear(); }
            _exitCode = exitCode;
            _running = false;
            _finishedUtc = DateTime.UtcNow;
        }
        // Runs after running turns false under the lock, and HoldToolCall refuses once running is
        // false, so no call can be registered after this sweep.
        FailHeldCalls("The agent process exited before this tool call finished.");
        try { _timeout?.Dispose(); } catch { }
        try { _watchdog?.Dispose(); } catch { }
    }

    private static int SafeExitCode(Process p)
    {
        // Reports -1 when ExitCode cannot be read.
        try { return p.ExitCode; } catch { return -1; }
    }

    /// <summary>
    /// Each call drains what it returns, so the next Poll sees only newer lines, calls and stderr.
    /// It also refreshes the watchdog clock. exitCode stays null while the process runs.
    /// </summary>
    public string Poll()
    {
        lock (_gate)
        {
            _lastPollUtc = DateTime.UtcNow;
            string[] lines = _lines.ToArray();
            _lines.Clear();
            var calls = new List<object>();
            while (_newCalls.Count > 0)
            {
                HeldCall c = _newCalls.Dequeue();
                // input carries the arguments as a JSON string, not as a nested object.
                calls.Add(new { rpcId = c.RpcId, name = c.Name, input = c.ArgumentsJson });
            }
            string stderr = _stderr.ToString();
            _stderr.Clear();
            return JsonSerializer.Serialize(new
            {
                lines,
                toolCalls = calls,
                running = _running,
                exitCode = _exitCode,
                timedOut = _timedOut,
                stderr
            });
        }
    }

    // Called from the MCP loopback server when the harness invokes a tool.
    // Blocks (awaited) until the host process resolves the call.
    public Task<string> HoldToolCall(string name, string argumentsJson)
    {
        var call = new HeldCall
        {
            RpcId = Guid.NewGuid().ToString("N"),
            Name = name,
            ArgumentsJson = argumentsJson
        };
        lock (_gate)
        {
            // Answers at once with an error result instead of parking a call that nothing would
            // ever resolve.
            if (!_running || _disposed)
                return Task.FromResult(ErrorResult("The Telvirel turn that owned this tool has ended."));
            _held[call.RpcId] = call;
            _newCalls.Enqueue(call);
        }
        return call.Result.Task;
    }

    // Resolves a held call with a JSON-serialised MCP CallToolResult.
    public bool CompleteToolCall(string? rpcId, string resultJson)
    {
        // Returns false for an unknown or already resolved id; a null id is looked up as an empty
        // key, which no GUID-based RpcId equals.
        if (!_held.TryRemove(rpcId ?? "", out HeldCall? call)) return false;
        try
        {
            // Parsed only to validate; valid text passes through unchanged, because the MCP server
            // splices it raw into the JSON-RPC response.
            using var _ = JsonDocument.Parse(resultJson);
        }
        catch
        {
            resultJson = ErrorResult("Telvirel produced a tool result that was not valid JSON.");
        }
        call.Result.TrySetResult(resultJson);
        return true;
    }

    private void FailHeldCalls(string message)
    {
        // Takes a snapshot of the keys, and TryRemove means a racing CompleteToolCall and this
        // sweep never both resolve the same call; whichever removes it first wins.
        foreach (string id in _held.Keys.ToList())
            if (_held.TryRemove(id, out HeldCall? call))
                call.Result.TrySetResult(ErrorResult(message));
    }

    /// <summary>
    /// Builds an MCP CallToolResult shape with one text item and isError set.
    /// </summary>
    internal static string ErrorResult(string message)
        => JsonSerializer.Serialize(new
        {
            content = new[] { new { type = "text", text = message } },
            isError = true
        });

    public void Kill()
    {
        // Held calls are failed before the process check, so waiting MCP responses end even when
        // the process has already exited; Kill(true) also ends child processes.
        FailHeldCalls("Stopped by Telvirel.");
        var p = _process;
        if (p == null) return;
        try
        {
            if (p.HasExited) return;
            p.Kill(true);
        }
        catch { }
    }

    public bool FinishedLongerThan(TimeSpan age)
    {
        // False while the process is still running, because _finishedUtc is set only in OnExit.
        lock (_gate) return _finishedUtc.HasValue && DateTime.UtcNow - _finishedUtc.Value > age;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Once the flag is set, HoldToolCall and SendHeldInput refuse. Teardown then kills the
        // process, releases the timers and recursively deletes Dir.
        lock (_gate) _disposed = true;
        Kill();
        try { _timeout?.Dispose(); } catch { }
        try { _watchdog?.Dispose(); } catch { }
        try { _heldIdle?.Dispose(); } catch { }
        try { _process?.Dispose(); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
