using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelteTia;

/// <summary>
/// <para>
/// The engine behind the Connect panel's Agent tab.
/// </para>
/// <para>
/// This hosts an AI coding CLI and lets it work on the user's document. We spawn the CLI, hold
/// its STDIN/STDOUT pipes and hand it an MCP endpoint (<see cref="McpLoopbackServer"/>) for
/// everything touching the workbook. The page polls each session (<see cref="AgentCliSession.Poll"/>)
/// and completes the tool calls it reports.
/// </para>
/// <para>
/// <b>Executables are launched through their real interpreter, never through a shell.</b>
/// <see cref="CliLocator"/> resolves the executable and, for script shims, pairs it with the
/// interpreter it was written for.
/// </para>
/// </summary>
public sealed class AgentCliBridge
{
    /// <summary>Timeout used when the caller passes none.</summary>
    private const int DefaultTimeoutSeconds = 7200;

    /// <summary>Upper bound enforced regardless of what the caller passed.</summary>
    private const int MaxTimeoutSeconds = 21_600;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Live sessions this process opened, by token.</summary>
    private static readonly ConcurrentDictionary<string, AgentCliSession> Sessions = new();

    /// <summary>The sessions this instance started.</summary>
    private readonly ConcurrentDictionary<string, byte> _mine = new();

    /// <summary>
    /// <para>
    /// The working folder every session of every agent shares, substituted for <c>{{WORK}}</c>.
    /// </para>
    /// <para>
    /// Deliberately NOT under <c>AppData\Local\Temp</c>: anything cleaning Temp would take its
    /// contents with it.
    /// </para>
    /// </summary>
    private static string WorkFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telvirel", "agent-cli", "work");

    /// <summary>
    /// Start an agent CLI session.
    /// </summary>
    /// <param name="requestJson">
    /// <c>{ exe, args[], env: {name: value}, envRemove: [name…], files: [{name, content}…], stdin }</c>
    /// — every string may use <c>{{MCP_URL}}</c>, <c>{{DIR}}</c> and <c>{{WORK}}</c>, which are
    /// replaced with the session's MCP endpoint, its folder and the shared working folder.
    /// <c>envRemove</c> is for variables a CLI would otherwise inherit.
    /// </param>
    /// <returns>
    /// <c>{ sessionId, mcpUrl, cliPath }</c> or <c>{ error }</c>.
    /// <c>cliPath</c> is the command the CLI was started with.
    /// </returns>
    public string StartAgentCli(string requestJson)
    {
        // Runs before a new session is registered, so sessions whose pane went away without
        // disposing them are reclaimed here at the latest.
        SweepStaleSessions();
        // Declared outside the try so the catch can unregister and dispose a session that was
        // registered before a later step threw.
        AgentCliSession? session = null;
        // Likewise the session folder, which is removed by hand if the request fails before a
        // session owns it.
        string? dir = null;
        try
        {
            // A literal "null" body deserializes to null, which is turned into an exception so it
            // is reported through the same error reply as any other bad request.
            var req = JsonSerializer.Deserialize<StartRequest>(requestJson ?? "{}", JsonOpts)
                      ?? throw new ArgumentException("Empty request.");
            if (string.IsNullOrWhiteSpace(req.Exe)) throw new ArgumentException("exe is required.");

            // A null result is an expected outcome rather than an exception, and the reply carries
            // notFound so the page can offer to install or to set a path.
            var located = CliLocator.Resolve(req.Exe);
            if (located is null)
                return JsonSerializer.Serialize(new { error = $"'{req.Exe}' was not found. Install it, or set the full path in Agent Settings.", notFound = true });

            // The token names the session's temp folder, its MCP endpoint and its key in Sessions,
            // so all three stay matched to each other.
            var token = NewToken();
            // Each session gets its own folder under Temp, unlike the shared working folder, so
            // nothing that must outlive the session should be written here.
            dir = Path.Combine(Path.GetTempPath(), "Telvirel", "agent-cli", token);
            Directory.CreateDirectory(dir);

            var mcpUrl = McpLoopbackServer.Instance.UrlFor(token);

            // Replacements run in this order, so a {{DIR}} that appears inside the MCP URL would
            // itself be replaced afterwards.
            string Subst(string? s) =>
                (s ?? "").Replace("{{MCP_URL}}", mcpUrl).Replace("{{DIR}}", dir).Replace("{{WORK}}", WorkFolder());

            // Without a working directory the CLI runs in its private session folder; a given one
            // may contain placeholders and is created if it is missing.
            var workDir = string.IsNullOrWhiteSpace(req.WorkingDirectory) ? dir : Subst(req.WorkingDirectory);
            Directory.CreateDirectory(workDir);

            foreach (var f in req.Files ?? [])
            {
                var name = f.Name ?? "";
                // Rejects empty names, any "..", and rooted paths, so that Path.Combine cannot
                // escape the session folder or replace it with an absolute path.
                if (name.Length == 0 || name.Contains("..") || Path.IsPathRooted(name))
                    throw new ArgumentException($"Invalid file name: '{name}'.");
                var path = Path.Combine(dir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // UTF-8 is written without a byte-order mark, so a JSON or config reader that
                // rejects a leading BOM still parses the file.
                File.WriteAllText(path, Subst(f.Content ?? ""), new UTF8Encoding(false));
            }

            // Shim scripts want their own interpreter as argv[0] (`node script.js`).
            var argv = located.PrefixArgs.Concat((req.Args ?? []).Select(Subst));
            // There is no shell, so only the quoting in QuoteArg separates the arguments, and a
            // value containing & or | reaches the CLI as plain text.
            var psi = new ProcessStartInfo
            {
                FileName = located.FileName,
                Arguments = string.Join(" ", argv.Select(QuoteArg)),
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,

                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Removals come before additions, so a variable that is both removed and set ends up
            // with the new value.
            foreach (var name in req.EnvRemove ?? [])
                psi.EnvironmentVariables.Remove(name);
            foreach (var kv in req.Env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[kv.Key] = Subst(kv.Value);

            // A missing or non-array "tools" becomes an empty list rather than a failed request.
            var toolsJson = req.Tools.ValueKind == JsonValueKind.Array
                ? req.Tools.GetRawText()
                : "[]";

            // Zero or a negative value means the default, and anything over the cap is clipped;
            // for example, 30000 becomes 21600 seconds (6 h), and 0 becomes 7200.
            var timeoutSecs = Math.Min(req.TimeoutSeconds > 0 ? req.TimeoutSeconds : DefaultTimeoutSeconds, MaxTimeoutSeconds);
            session = new AgentCliSession(token, dir, toolsJson, TimeSpan.FromSeconds(timeoutSecs));
            // Registered before the process starts, so the catch below can find and dispose it if
            // starting throws.
            Sessions[token] = session;
            _mine[token] = 0;
            if (req.HoldStdin)
            {
                session.StartHeld(psi, MaxHeldIdle);
                // No one-shot deadline from the start: a human-driven chat legitimately waits
                // between sends for as long as they like.
            }
            else
            {
                // One-shot mode: the whole stdin is written at once, and only this mode gets the
                // overall deadline.
                session.Start(psi, req.Stdin ?? "");
                session.ArmTimeout();
            }

            return JsonSerializer.Serialize(new { sessionId = token, mcpUrl, cliPath = located.Describe() });
        }
        catch (Exception ex)
        {
            // TryRemove guards against a second dispose if another caller has already removed the
            // session.
            if (session is not null && Sessions.TryRemove(session.Id, out _))
            {
                _mine.TryRemove(session.Id, out _);
                session.Dispose();
            }
            else if (session is null && dir is not null)
            {
                try { Directory.Delete(dir, true); } catch { }
            }
            return JsonSerializer.Serialize(new { error = $"{ex.GetType().Name}: {ex.Message}" });
        }
    }

    /// <summary>
    /// Send the user's next
    /// chat message to a CLI started with <c>HoldStdin</c>.
    /// </summary>
    public string SendAgentCliInput(string sessionId, string? text)
    {
        // A null id maps to "", which is never a token, so it returns the unknown-session error.
        if (!Sessions.TryGetValue(sessionId ?? "", out var session))
            return JsonSerializer.Serialize(new { error = "Unknown or already-disposed agent session." });
        var error = session.SendHeldInput(text ?? "");
        return error is null ? "{}" : JsonSerializer.Serialize(new { error });
    }

    /// <summary>
    /// Ask the CLI to forget one of its conversations. For Claude Code this deletes the stored
    /// <c>{sessionId}.jsonl</c> transcript, and the folder of the same name, from every project.
    /// </summary>
    public string ForgetAgentCliSession(string? cli, string? cliSessionId)
    {
        // Any other CLI is a no-op that reports zero removed, not an error.
        if (cli != "claude-code") return JsonSerializer.Serialize(new { removed = 0 });
        // Parsing as a GUID and reformatting it below keeps the id from carrying path separators
        // or "..", which would otherwise reach Directory.Delete.
        if (!Guid.TryParse(cliSessionId ?? "", out var guid))
            return JsonSerializer.Serialize(new { error = "Not a Claude Code session id." });

        var id = guid.ToString("D");
        // CLAUDE_CONFIG_DIR, when set and not blank, replaces the default ~/.claude as the root.
        var configHome = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        var projects = Path.Combine(
            string.IsNullOrWhiteSpace(configHome) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude") : configHome,
            "projects");
        var removed = 0;
        if (!Directory.Exists(projects)) return JsonSerializer.Serialize(new { removed });
        // The id is looked for in every project folder, since the same transcript name may appear
        // under any of them; removed counts both files and folders.
        foreach (var dir in Directory.GetDirectories(projects))
        {
            var transcript = Path.Combine(dir, id + ".jsonl");
            if (File.Exists(transcript)) { File.Delete(transcript); removed++; }
            var sessionFolder = Path.Combine(dir, id);
            if (Directory.Exists(sessionFolder)) { Directory.Delete(sessionFolder, recursive: true); removed++; }
        }
        return JsonSerializer.Serialize(new { removed });
    }

    /// <summary>
    /// Kill every CLI this component started, and forget them. The app calls this when a
    /// workbook closes or the task pane unloads, so no agent keeps working on a workbook the
    /// user just left.
    /// </summary>
    public void DisposeAll()
    {
        // Iterates over a copy of the keys, so removing entries during the loop is safe; only this
        // instance's sessions are killed, not other panes'.
        foreach (var id in _mine.Keys.ToList())
        {
            _mine.TryRemove(id, out _);
            if (Sessions.TryRemove(id, out var session))
                session.Dispose();
        }
    }

    public string PollAgentCli(string sessionId)
    {
        if (!Sessions.TryGetValue(sessionId ?? "", out var session))
            return JsonSerializer.Serialize(new { error = "Unknown or already-disposed agent session." });
        return session.Poll();
    }

    public string CompleteAgentToolCall(string sessionId, string? rpcId, string? resultJson)
    {
        if (!Sessions.TryGetValue(sessionId ?? "", out var session))
            return JsonSerializer.Serialize(new { error = "Unknown or already-disposed agent session." });
        // False means the rpc id is unknown or was already answered, so a second completion of the
        // same call is reported as an error.
        if (!session.CompleteToolCall(rpcId, resultJson))
            return JsonSerializer.Serialize(new { error = "That tool call is no longer waiting for a result." });
        return "{}";
    }

    public void StopAgentCli(string sessionId)
    {
        // Only kills the process; the session stays registered so it can still be polled for its
        // final output until it is disposed or swept.
        if (Sessions.TryGetValue(sessionId ?? "", out var session)) session.Kill();
    }

    public void DisposeAgentCli(string sessionId)
    {
        _mine.TryRemove(sessionId ?? "", out _);
        if (Sessions.TryRemove(sessionId ?? "", out var session)) session.Dispose();
    }

    /// <summary>
    /// The CLIs the auto-installer knows how to install, and the winget package each one ships as.
    /// </summary>
    private static readonly Dictionary<string, string> WingetIds = new(StringComparer.Ordinal)
    {
        ["claude-code"] = "Anthropic.ClaudeCode",
        ["copilot"] = "GitHub.Copilot",
        ["codex"] = "OpenAI.Codex",
    };

    private static readonly ConcurrentDictionary<string, CliInstallJob> Installs = new();

    /// <summary>
    /// Install an agent CLI with winget, in the background.
    /// </summary>
    /// <param name="cli">One of <c>claude-code</c>, <c>copilot</c>, <c>codex</c>.</param>
    /// <returns><c>{ installId }</c> or <c>{ error, tooltech }</c>.</returns>
    public string InstallAgentCli(string? cli)
    {
        try
        {
            // Finished installs are pruned here, since one whose result was never polled would
            // otherwise stay in the dictionary for good.
            foreach (var (key, j) in Installs)
                if (j.FinishedLongerThan(StaleSessionAge) && Installs.TryRemove(key, out var stale)) stale.Dispose();

            if (!WingetIds.TryGetValue(cli ?? "", out var packageId))
                return JsonSerializer.Serialize(new { error = $"Unknown agent CLI '{cli}'." });

            var winget = CliLocator.FindWinget();
            if (winget is null)
                return JsonSerializer.Serialize(new
                {
                    error = "Windows Package Manager (winget) is not available on this computer, so Telvirel cannot install it for you.",
                    tooltech = true,
                });

            // --id + --exact so nothing like "Anthropic.ClaudeCode.Beta" can match; both
            // agreements so a first-ever install never answers a prompt nobody can see.
            var args = new[]
            {
                "install", "--id", packageId, "--exact", "--source", "winget",
                "--silent", "--accept-package-agreements", "--accept-source-agreements",
            };
            var psi = new ProcessStartInfo
            {
                FileName = winget,
                // winget.exe is quoted and launched directly - same as any other CLI here.
                Arguments = string.Join(" ", args.Select(QuoteArg)),
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            var id = NewToken();
            var job = new CliInstallJob();
            // Started before being registered, so a Start that throws leaves no entry behind; the
            // catch then reports the error.
            job.Start(psi);
            Installs[id] = job;
            return JsonSerializer.Serialize(new { installId = id });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = $"{ex.GetType().Name}: {ex.Message}" });
        }
    }

    public string PollAgentCliInstall(string installId)
    {
        if (!Installs.TryGetValue(installId ?? "", out var job))
            return JsonSerializer.Serialize(new { error = "Unknown or already-finished install." });
        var s = job.Status();
        // The finished status is returned once and the job is removed, so polling again with the
        // same id gets "unknown install".
        if (!s.Running && Installs.TryRemove(installId, out var done)) done.Dispose();
        return JsonSerializer.Serialize(new { s.Running, s.Ok, s.ExitCode, s.Output });
    }

    private sealed class StartRequest
    {
        public string? Exe { get; set; }
        public List<string>? Args { get; set; }
        public Dictionary<string, string>? Env { get; set; }
        public List<string>? EnvRemove { get; set; }
        public List<StartFile>? Files { get; set; }
        public string? Stdin { get; set; }

        public bool HoldStdin { get; set; }

        public JsonElement Tools { get; set; }
        public int TimeoutSeconds { get; set; }

        public string? WorkingDirectory { get; set; }
    }

    private sealed class StartFile
    {
        public string? Name { get; set; }
        public string? Content { get; set; }
    }

    private sealed class SignInRequest
    {
        public string? Exe { get; set; }
        public List<string>? Args { get; set; }
    }

    /// <summary>
    /// <para>
    /// Run the CLI in its OWN <b>interactive</b> console for a proper sign-in.
    /// </para>
    /// <para>
    /// <c>UseShellExecute</c> gives the child a CONSOLE of its own, so the user sees the CLI's
    /// sign-in prompt and can act on it.
    /// </para>
    /// </summary>
    public string OpenAgentCliSignIn(string requestJson)
    {
        try
        {
            var req = JsonSerializer.Deserialize<SignInRequest>(requestJson ?? "{}", JsonOpts)
                      ?? throw new ArgumentException("Empty request.");
            if (string.IsNullOrWhiteSpace(req.Exe)) throw new ArgumentException("exe is required.");

            var located = CliLocator.Resolve(req.Exe);
            if (located is null)
                return JsonSerializer.Serialize(new { error = $"'{req.Exe}' was not found.", notFound = true });

            var args = located.PrefixArgs.Concat(req.Args ?? []);
            var psi = new ProcessStartInfo
            {
                FileName = located.FileName,
                Arguments = string.Join(" ", args.Select(QuoteArg)),
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = true,
            };
            // The process is disposed at once: the sign-in console runs on its own, and this code
            // never waits for it or reads its output.
            using (Process.Start(psi)) { }
            return JsonSerializer.Serialize(new { cliPath = located.Describe() });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = $"{ex.GetType().Name}: {ex.Message}" });
        }
    }

    /// <summary>
    /// Looks up by token across the whole process, not only this instance's sessions.
    /// </summary>
    internal static AgentCliSession? FindSession(string token) =>
        Sessions.TryGetValue(token, out var s) ? s : null;

    /// <summary>
    /// <see cref="Sessions"/> is process-wide, so it outlives the task pane that
    /// started a CLI. Sessions (and installs) that finished longer ago than this are removed
    /// and disposed.
    /// </summary>
    private static readonly TimeSpan StaleSessionAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a CLI started with <c>HoldStdin</c> may sit idle between messages.
    /// </summary>
    private static readonly TimeSpan MaxHeldIdle = TimeSpan.FromHours(2);

    private static void SweepStaleSessions()
    {
        // ConcurrentDictionary enumeration tolerates concurrent removal; TryRemove makes sure only
        // one sweeper disposes a given session.
        foreach (var (id, session) in Sessions)
            if (session.FinishedLongerThan(StaleSessionAge) && Sessions.TryRemove(id, out var dead))
                dead.Dispose();
    }

    private static string NewToken()
    {
        // 32 random bytes become a 64-character lowercase hex token, used both as a folder name
        // and in the URL.
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Quote one argument the way the Windows CRT reads <c>argv</c> back out of a command line:
    /// a space splits it, a <c>"</c> ends a quoted span, and a run of backslashes is literal
    /// unless it is CLOSED by a <c>"</c> - in which case every second one is.
    /// </summary>
    internal static string QuoteArg(string arg)
    {
        // Arguments without whitespace or quotes pass unchanged; an empty argument is still quoted
        // as "" so it is not dropped.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return arg;

        var sb = new StringBuilder("\"");
        var pendingBackslashes = 0;
        foreach (var c in arg)
        {
            switch (c)
            {
                case '\\':
                    pendingBackslashes++;
                    break;
                case '"':
                    // Backslashes before a quote are doubled, and one more escapes the quote: a\"b
                    // becomes "a\\\"b".
                    sb.Append('\\', pendingBackslashes * 2 + 1).Append('"');
                    pendingBackslashes = 0;
                    break;
                default:
                    sb.Append('\\', pendingBackslashes).Append(c);
                    pendingBackslashes = 0;
                    break;
            }
        }
        // Trailing backslashes are doubled because the closing quote follows them: C:\dir\ becomes
        // "C:\dir\\".
        sb.Append('\\', pendingBackslashes * 2).Append('"');
        return sb.ToString();
    }
}
