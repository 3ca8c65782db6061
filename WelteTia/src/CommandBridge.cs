/*
 * Runs shell commands as hidden child processes and lets a caller drive them through JSON strings
 * and polling. StartCommand validates a JSON request, builds start info (PowerShell through a temp
 * UTF-8 script, or cmd with a code page switch), starts the process and stores a CommandSession
 * under a new id. Each session's background pumps drain stdout and stderr into capped buffers, and
 * ReadCommandOutput returns and clears what built up since the previous read, along with running,
 * exit and timeout state. Sessions stay in the shared dictionary until DisposeCommand removes them
 * or a later StartCommand sweeps those finished over five minutes ago.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WelteTia
{
    /// <summary>
    /// Poll-based host for shell commands (StartCommand / ReadCommandOutput / StopCommand):
    /// runs PowerShell or cmd as child processes and buffers their output between polls.
    /// </summary>
    public sealed class CommandBridge
    {
        /// <summary>
        /// Keyed by the id StartCommand returns; for an unknown id, ReadCommandOutput returns an
        /// error payload, WriteCommandInput throws, and Close, Stop and Dispose do nothing.
        /// </summary>
        private readonly ConcurrentDictionary<string, CommandSession> _sessions =
            new ConcurrentDictionary<string, CommandSession>();

        /// <summary>
        /// Case-insensitive, so request keys such as "command" or "timeoutSeconds" bind to the
        /// PascalCase properties below.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Counted in UTF-8 bytes, separately for stdout and stderr, over the whole session rather
        /// than per read; a request value of zero or less falls back to it.
        /// </summary>
        private const long DefaultMaxOutputBytes = 1048576; // 1 MB per stream

        private const int DefaultTimeoutSeconds = 60;
        /// <summary>
        /// Requested timeouts are clamped to this: 1800 seconds is 30 minutes, so a request of 3600
        /// runs with 1800.
        /// </summary>
        private const int MaxTimeoutSeconds = 1800;
        private static readonly TimeSpan StaleSessionAge = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Deserialization target; numeric fields missing from the JSON stay 0 and so pick the
        /// defaults in StartCommand.
        /// </summary>
        private sealed class CommandStartRequest
        {
            public string Shell { get; set; }
            public string Command { get; set; }
            public string WorkingDirectory { get; set; }
            public int TimeoutSeconds { get; set; }
            public string Stdin { get; set; }
            public long MaxOutputBytes { get; set; }
        }

        public string StartCommand(string requestJson)
        {
            // Stale sessions are reclaimed only here, so nothing is swept while no new command is
            // started.
            SweepStaleSessions();
            string scriptPath = null; // temp .ps1 (PowerShell only) — removed once the session is done
            try
            {
                // A null argument is read as "{}", which has no command and fails the next check;
                // the JSON literal null deserializes to null and throws here.
                var req = JsonSerializer.Deserialize<CommandStartRequest>(requestJson ?? "{}", JsonOpts)
                          ?? throw new ArgumentException("Empty request.");
                if (string.IsNullOrWhiteSpace(req.Command))
                    throw new ArgumentException("command is required.");

                // A blank working directory means the user profile folder; any other value must
                // already exist before a script is written or a process started.
                var wd = string.IsNullOrWhiteSpace(req.WorkingDirectory)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : req.WorkingDirectory;
                if (!Directory.Exists(wd))
                    throw new DirectoryNotFoundException("Working directory does not exist: " + wd);

                // Zero or negative means the default: 0 gives 60 seconds, 90 stays 90, 5000
                // becomes 1800.
                int timeout = req.TimeoutSeconds > 0 ? req.TimeoutSeconds : DefaultTimeoutSeconds;
                if (timeout > MaxTimeoutSeconds) timeout = MaxTimeoutSeconds;

                long maxOutput = req.MaxOutputBytes > 0 ? req.MaxOutputBytes : DefaultMaxOutputBytes;

                // scriptPath is set through the out parameter before Process.Start, so the catch
                // below can delete the script if starting fails.
                var psi = BuildStartInfo(req.Shell ?? "", req.Command, wd, out scriptPath);
                var session = new CommandSession(maxOutput) { ScriptPath = scriptPath };

                var process = new Process { StartInfo = psi };
                process.Start();
                session.Process = process;
                // Pumps start immediately after Start so a chatty child cannot fill its redirected
                // pipe buffers and stall waiting for a reader.
                session.StartPumps();
                // The timeout counts from process start, not from when the request arrived.
                session.ArmTimeout(TimeSpan.FromSeconds(timeout));

                if (!string.IsNullOrEmpty(req.Stdin))
                {
                    // Stdin errors are swallowed so the session is still registered and its id
                    // returned.
                    try { session.WriteInput(req.Stdin); } catch { /* surfaced via output */ }
                }

                var sessionId = Guid.NewGuid().ToString("N");
                _sessions[sessionId] = session;
                return JsonSerializer.Serialize(new { sessionId = sessionId });
            }
            catch (Exception ex)
            {
                // The script is otherwise only removed by session.Dispose, so a validation / process-start
                // failure must remove it here or `%TEMP%\Telvirel\commands` grows without bound.
                TryDelete(scriptPath);
                // Failures come back as a JSON object naming the exception type, e.g.
                // {"error":"ArgumentException: command is required."}, instead of being thrown to
                // the bridge caller.
                return JsonSerializer.Serialize(new
                {
                    error = ex.GetType().Name + ": " + ex.Message,
                });
            }
        }

        private static void TryDelete(string path)
        {
            // Null when the request failed before a PowerShell script was written, or when the
            // shell is cmd.
            if (path == null) return;
            try { File.Delete(path); } catch { /* best-effort (held/locked, already gone) */ }
        }

        public string ReadCommandOutput(string sessionId)
        {
            // Same shape as a real snapshot, with running false plus an error field, so a poller
            // can stop without special parsing.
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return JsonSerializer.Serialize(new
                {
                    stdout = "",
                    stderr = "",
                    running = false,
                    exitCode = (int?)null,
                    timedOut = false,
                    truncated = false,
                    idleMs = 0L,
                    error = "Unknown or already-disposed command session.",
                });
            }

            // Read drains the buffers, so each piece of output is returned by exactly one
            // ReadCommandOutput call.
            var snap = session.Read();
            return JsonSerializer.Serialize(new
            {
                stdout = snap.Stdout,
                stderr = snap.Stderr,
                running = snap.Running,
                exitCode = snap.ExitCode,
                timedOut = snap.TimedOut,
                truncated = snap.Truncated,
                idleMs = snap.IdleMs,
            });
        }

        public void WriteCommandInput(string sessionId, string text)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
                throw new InvalidOperationException("Unknown or already-disposed command session.");
            // The text is sent as UTF-8 bytes with no newline appended; callers supply their own
            // line endings.
            session.WriteInput(text ?? "");
        }

        public void CloseCommandInput(string sessionId)
        {
            // Closing stdin gives the child end of input, which programs that read until EOF need
            // before they finish.
            if (_sessions.TryGetValue(sessionId, out var session))
                session.CloseInput();
        }

        public void StopCommand(string sessionId)
        {
            // The session stays registered after a kill, so its last output and exit code can
            // still be read until DisposeCommand.
            if (_sessions.TryGetValue(sessionId, out var session))
                session.Kill();
        }

        public void DisposeCommand(string sessionId)
        {
            // Removing first means repeated calls are harmless: only the caller whose TryRemove
            // succeeds disposes the session.
            if (_sessions.TryRemove(sessionId, out var session))
                session.Dispose();
        }

        /// <summary>
        /// Disposes every session that finished more than StaleSessionAge ago, so sessions whose caller
        /// never calls DisposeCommand do not stay in _sessions for the life of the process.
        /// Sessions that are still running are left alone.
        /// </summary>
        private void SweepStaleSessions()
        {
            // ConcurrentDictionary allows removal while enumerating, and TryRemove keeps two
            // sweeps from disposing the same session.
            foreach (var pair in _sessions)
            {
                // Running sessions have no finish time and are never swept, however long they run.
                if (!pair.Value.FinishedLongerThan(StaleSessionAge)) continue;
                if (_sessions.TryRemove(pair.Key, out var stale))
                    stale.Dispose();
            }
        }

        private static ProcessStartInfo BuildStartInfo(string shell, string command, string workingDirectory, out string scriptPath)
        {
            scriptPath = null;
            var psi = new ProcessStartInfo
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            // Trimmed and case-insensitive: " PWSH " selects PowerShell 7, while an empty shell
            // reaches the default branch and throws.
            switch ((shell ?? "").Trim().ToLowerInvariant())
            {
                case "powershell":
                case "pwsh":
                    // pwsh is looked up on PATH here so a missing install fails with a clear
                    // FileNotFoundException; powershell.exe is passed by name.
                    psi.FileName = (shell ?? "").Trim().ToLowerInvariant() == "pwsh"
                        ? ResolvePwshPath()
                        : "powershell.exe";
                    // -File rather than -Command: the command body is written to a temp .ps1 prefixed with a
                    // UTF-8 console setup, so non-ASCII paths/content are not mangled on the command line.
                    // The script is deleted when the session is disposed.
                    scriptPath = WriteTempScript(Utf8PowerShell(command));
                    // -ExecutionPolicy Bypass lets the unsigned temp script run whatever the
                    // machine policy, and -NoProfile keeps profile scripts out of the output.
                    psi.Arguments =
                        "-NoProfile -ExecutionPolicy Bypass " +
                        "-File \"" + scriptPath + "\"";
                    break;
                case "cmd":
                    psi.FileName = "cmd.exe";
                    // /d skips AutoRun commands, and /s with the outer quotes makes cmd strip only
                    // the first and last quote, so quotes inside the command survive; chcp 65001
                    // switches the console to UTF-8 to match the decoders above. E.g. dir "C:\My
                    // Files" becomes /d /s /c "chcp 65001>nul & dir "C:\My Files"".
                    psi.Arguments = "/d /s /c \"chcp 65001>nul & " + command + "\"";
                    break;
                default:
                    throw new ArgumentException("Unsupported shell: '" + shell + "'. Use 'powershell', 'pwsh' or 'cmd'.");
            }

            return psi;
        }

        /// <summary>Prefixes the body with UTF-8 console input/output and pipe encodings, so the script and
        /// the programs it runs write UTF-8.</summary>
        private static string Utf8PowerShell(string command) =>
            "[Console]::OutputEncoding = [Console]::InputEncoding = [Text.Encoding]::UTF8; $OutputEncoding = [Text.Encoding]::UTF8\n" +
            command;

        private static string WriteTempScript(string content)
        {
            var dir = Path.Combine(Path.GetTempPath(), "Telvirel", "commands");
            Directory.CreateDirectory(dir);
            // A fresh GUID name means concurrent commands never share a script file.
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(path, content, new UTF8Encoding(true)); // BOM: PowerShell 5.1 honours it for .ps1
            return path;
        }

        /// <summary>Looks up pwsh.exe (PowerShell 7) in the PATH directories.</summary>
        private static string ResolvePwshPath()
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                // Path.Combine can throw on a PATH entry with invalid characters; the empty catch
                // skips that entry and keeps searching.
                try
                {
                    var candidate = Path.Combine(dir.Trim(), "pwsh.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch
                {
                }
            }

            // Thrown before any script is written, so StartCommand's catch has nothing to delete
            // and returns this message as the error.
            throw new FileNotFoundException(
                "pwsh (PowerShell 7+) was not found on PATH. Install PowerShell 7, or use shell: \"powershell\" instead.");
        }

        /// <summary>
        /// One in-flight command: the child process plus pumps draining its stdout/stderr into
        /// thread-safe accumulators that Read() flushes between calls.
        /// </summary>
        private sealed class CommandSession : IDisposable
        {
            /// <summary>
            /// Guards every mutable field below; the pump task, the timeout timer and Read all take
            /// it.
            /// </summary>
            private readonly object _gate = new object();
            private readonly StringBuilder _pendingStdout = new StringBuilder();
            private readonly StringBuilder _pendingStderr = new StringBuilder();
            private readonly long _maxOutputBytes;
            private long _stdoutBytes;
            private long _stderrBytes;
            private bool _stdoutTruncated;
            private bool _stderrTruncated;
            private int? _exitCode;
            private bool _timedOut;
            /// <summary>
            /// Creation time counts as the last output, so a silent process reports idleMs measured
            /// from session creation.
            /// </summary>
            private DateTime _lastOutputUtc = DateTime.UtcNow;
            private DateTime? _finishedUtc;
            private Timer _timeoutTimer;
            /// <summary>
            /// True from construction; only OnFinished clears it.
            /// </summary>
            private bool _running = true;
            private bool _disposed;

            public Process Process { get; set; }
            public string ScriptPath { get; set; }   // temp .ps1 (script path) — removed on Dispose

            public CommandSession(long maxOutputBytes)
            {
                _maxOutputBytes = maxOutputBytes;
            }

            public void StartPumps()
            {
                var process = Process ?? throw new InvalidOperationException("Process not started.");

                // Runs on the thread pool so StartCommand returns at once; OnFinished is reached
                // only after both streams reach EOF.
                Task.Run(async () =>
                {
                    var outPump = PumpAsync(process.StandardOutput, AppendStdout);
                    var errPump = PumpAsync(process.StandardError, AppendStderr);
                    await Task.WhenAll(outPump, errPump).ConfigureAwait(false);
                    // Any failure here leaves SafeExitCode to report -1 when ExitCode cannot be
                    // read.
                    try { process.WaitForExit(); } catch { }
                    OnFinished(SafeExitCode(process));
                });
            }

            private static async Task PumpAsync(StreamReader reader, Action<string> onChunk)
            {
                var buffer = new char[4096];
                try
                {
                    while (true)
                    {
                        // Returns whatever is available, up to 4096 chars, so output arrives in
                        // arbitrary pieces rather than lines.
                        int read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                        if (read <= 0) break;
                        onChunk(new string(buffer, 0, read));
                    }
                }
                catch
                {
                    // Stream closed; just exit the pump.
                }
            }

            private static int SafeExitCode(Process process)
            {
                try { return process.ExitCode; } catch { return -1; }
            }

            public void ArmTimeout(TimeSpan timeout)
            {
                // The infinite period makes the timer fire once; if the process already finished,
                // the callback returns, so timedOut is set only when the timeout ends a running
                // command.
                _timeoutTimer = new Timer(_ =>
                {
                    lock (_gate)
                    {
                        if (!_running) return;
                        _timedOut = true;
                    }
                    // Called outside the lock, so the pumps can keep taking _gate while the
                    // process tree is being killed.
                    Kill();
                }, null, timeout, Timeout.InfiniteTimeSpan);
            }

            private void AppendStdout(string text) => Append(_pendingStdout, ref _stdoutBytes, ref _stdoutTruncated, text);
            private void AppendStderr(string text) => Append(_pendingStderr, ref _stderrBytes, ref _stderrTruncated, text);

            private void Append(StringBuilder sb, ref long byteCount, ref bool truncated, string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                lock (_gate)
                {
                    _lastOutputUtc = DateTime.UtcNow;
                    // Output past the cap still refreshes _lastOutputUtc, so idleMs shows a
                    // truncated process is still producing output.
                    if (truncated) return; // cap reached — drop the rest, the process keeps running
                    sb.Append(text);
                    byteCount += Encoding.UTF8.GetByteCount(text);
                    if (byteCount > _maxOutputBytes)
                    {
                        truncated = true;
                        // The byte overflow is cut as chars: cap 10 with 8 bytes counted, a 5-char
                        // ASCII chunk makes 13, so 3 chars go and 10 bytes remain. Math.Min covers
                        // text already drained by Read, and with multi-byte characters more than
                        // the overflow is removed.
                        int overflow = (int)Math.Min(sb.Length, byteCount - _maxOutputBytes);
                        sb.Length -= overflow;
                    }
                }
            }

            private void OnFinished(int exitCode)
            {
                lock (_gate)
                {
                    // Exit code, running flag and finish time change together under the lock, so
                    // Read never sees running false without an exit code.
                    _exitCode = exitCode;
                    _running = false;
                    _finishedUtc = DateTime.UtcNow;
                }
                // Disposing the timer cancels a pending timeout; a callback already running sees
                // _running false and returns.
                try { _timeoutTimer?.Dispose(); } catch { }
            }

            public Snapshot Read()
            {
                lock (_gate)
                {
                    var stdout = _pendingStdout.ToString();
                    _pendingStdout.Clear();
                    var stderr = _pendingStderr.ToString();
                    _pendingStderr.Clear();

                    // Milliseconds since the last chunk; output 2.5 seconds ago gives 2500.
                    var idle = (long)(DateTime.UtcNow - _lastOutputUtc).TotalMilliseconds;
                    // The two truncation flags are merged, so the caller cannot tell which stream
                    // hit the cap.
                    return new Snapshot(stdout, stderr, _running, _exitCode, _timedOut, _stdoutTruncated || _stderrTruncated, idle);
                }
            }

            public void WriteInput(string text)
            {
                var process = Process ?? throw new InvalidOperationException("Process is not running.");
                if (process.HasExited) throw new InvalidOperationException("Process has already exited.");
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                // Writes to the base stream so the bytes are exactly the UTF-8 encoding above,
                // whatever encoding the StandardInput writer uses.
                var stream = process.StandardInput.BaseStream;
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            public void CloseInput()
            {
                try { Process?.StandardInput.Close(); } catch { }
            }

            public void Kill()
            {
                var process = Process;
                if (process == null) return;
                try
                {
                    if (process.HasExited) return;
                    // Ending the whole tree also stops programs the shell launched, which could
                    // otherwise hold the pipes open and keep the pumps from reaching EOF.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already gone — nothing to kill.
                }
            }

            /// <summary>True once the session reached a terminal state more than <paramref name="age"/> ago.</summary>
            public bool FinishedLongerThan(TimeSpan age)
            {
                lock (_gate)
                    return _finishedUtc.HasValue && (DateTime.UtcNow - _finishedUtc.Value) > age;
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // Kill runs before the Process is disposed, since it needs the live Process
                // object.
                Kill();
                try { _timeoutTimer?.Dispose(); } catch { }
                try { Process?.Dispose(); } catch { }
                TryDelete(ScriptPath);  // the temp PowerShell script, if any — no longer needed
            }

            /// <summary>
            /// An immutable copy taken under the lock, so ReadCommandOutput serializes it without
            /// holding _gate.
            /// </summary>
            public readonly struct Snapshot
            {
                public Snapshot(string stdout, string stderr, bool running, int? exitCode, bool timedOut, bool truncated, long idleMs)
                {
                    Stdout = stdout;
                    Stderr = stderr;
                    Running = running;
                    ExitCode = exitCode;
                    TimedOut = timedOut;
                    Truncated = truncated;
                    IdleMs = idleMs;
                }

                public string Stdout { get; }
                public string Stderr { get; }
                public bool Running { get; }
                public int? ExitCode { get; }
                public bool TimedOut { get; }
                public bool Truncated { get; }
                public long IdleMs { get; }
            }
        }
    }
}
