using System.Diagnostics;
using Timer = System.Threading.Timer;

namespace WelteTia;

/// <summary>
/// <para>
/// Runs the auto CLI installer (<c>winget install --id X</c>) as a NON-BLOCKING background process
/// and <b>remembers its outcome</b>.
/// </para>
/// <para>
/// The install runs on its own, the page polls for its last output lines and, once it has
/// finished, for its exit code.
/// </para>
/// </summary>
internal sealed class CliInstallJob : IDisposable
{
    /// <summary>
    /// winget exit codes that mean the package is already there: no applicable update, and
    /// already installed. Neither is treated as a failure.
    /// </summary>
    private const int UpdateNotApplicable = unchecked((int)0x8A15002B);
    private const int PackageAlreadyInstalled = unchecked((int)0x8A150061);

    private readonly object _gate = new();
    private readonly LinkedList<string> _lines = new();
    private Process? _process;
    private int? _exitCode;
    private DateTime? _finishedAt;
    private Timer? _timeout;

    private const int MaxLines = 40;

    /// <summary>
    /// An install that has run this long is treated as hung and killed. A normal winget install
    /// finishes well inside this.
    /// </summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(15);

    /// <summary>Start <paramref name="psi"/> (already redirecting both streams) and return at once.</summary>
    public void Start(ProcessStartInfo psi)
    {
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        proc.OutputDataReceived += (_, e) => Add(e.Data);
        proc.ErrorDataReceived += (_, e) => Add(e.Data);
        proc.Exited += (_, _) =>
        {
            // Exited can fire before the async reader has drained the last lines; WaitForExit()
            // returns immediately here (the process is gone) and its parameterless overload is
            // what flushes the async outputs. This callback runs on a thread-pool thread, so the
            // wait holds up nothing.
            try { proc.WaitForExit(); } catch { }
            lock (_gate)
            {
                // ExitCode can throw if the process object is unusable; -1 then stands for an
                // unknown failure, which Status reports as not ok.
                try { _exitCode = proc.ExitCode; } catch { _exitCode = -1; }
                // Setting _finishedAt is what marks the job as done for Status and for the stale
                // sweep.
                _finishedAt = DateTime.UtcNow;
            }
        };

        _process = proc;
        // The handlers are attached before Start so no early output or exit is missed; the reads
        // can only begin once the process has started.
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // A hung installer must not leave the install running forever with no failure report.
        _timeout = new Timer(_ =>
        {
            // The kill raises Exited, which records the exit code, so a timed-out install finishes
            // as a failure. An install that has already finished is left as it ended.
            try { if (proc.HasExited) return; proc.Kill(); } catch { }
            Add("Stopped: the install took longer than 15 minutes.");
        }, null, MaxDuration, Timeout.InfiniteTimeSpan);
    }

    private void Add(string? data)
    {
        if (data is null) return;
        // An installer repaints its progress bar with CR-only rewrites, so one line can carry
        // many frames: keep only the last non-blank one.
        var pieces = data.Split('\r').Select(s => s.Trim()).ToArray();
        // A line with only carriage returns or blanks becomes "" and is dropped by the letter
        // check below.
        var line = pieces.LastOrDefault(s => s.Length > 0) ?? "";
        // A line without letters is only a progress ticker.
        if (!line.Any(char.IsLetter)) return;
        lock (_gate)
        {
            // Only the last 40 lines are kept, the oldest dropped first, which bounds the memory
            // used by a chatty installer.
            _lines.AddLast(line);
            while (_lines.Count > MaxLines) _lines.RemoveFirst();
        }
    }

    /// <summary>A snapshot: whether it is still running, and the outcome if it finished.</summary>
    public Snapshot Status()
    {
        lock (_gate)
        {
            var running = _finishedAt is null;
            // Success is exit code 0 or either already-present code; while still running, ok is
            // always false.
            var ok = !running && (_exitCode == 0
                                 || _exitCode == UpdateNotApplicable
                                 || _exitCode == PackageAlreadyInstalled);
            return new Snapshot(running, ok, _exitCode, string.Join("\n", _lines));
        }
    }

    /// <summary>True once the install finished more than <paramref name="age"/> ago.</summary>
    public bool FinishedLongerThan(TimeSpan age)
    {
        lock (_gate) return _finishedAt is { } f && DateTime.UtcNow - f > age;
    }

    public void Dispose()
    {
        // The timer is disposed first so it cannot fire against a process that is being disposed.
        _timeout?.Dispose();
        try { if (_process is { HasExited: false }) _process.Kill(); } catch { }
        _process?.Dispose();
    }

    public readonly struct Snapshot(bool running, bool ok, int? exitCode, string output)
    {
        public bool Running { get; } = running;
        public bool Ok { get; } = ok;
        public int? ExitCode { get; } = exitCode;
        public string Output { get; } = output;
    }
}
