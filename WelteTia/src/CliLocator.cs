using System.IO;
using System.Text.RegularExpressions;

namespace WelteTia;

/// <summary>
/// Turn a CLI name into something <c>Process.Start</c> can actually run.
/// </summary>
/// <remarks>
/// The traps, all of which <c>UseShellExecute=false</c> returns as errors that do NOT name the
/// cause:
/// <list type="bullet">
/// <item><description>
/// An npm package's own <c>.cmd</c>/<c>.ps1</c> shims are not executables: they re-invoke
/// <c>node</c> with <c>&amp;</c>/<c>%*</c>, which only exist in cmd.exe or PowerShell. To start
/// one without a shell we read the shim, take its target, and pair it with the interpreter the
/// shim was written for.
/// </description></item>
/// <item><description>
/// This process's environment is snapshotted when it starts: an npm install made after the
/// host started is simply absent from it. The user and machine PATH are therefore re-read at
/// lookup time.
/// </description></item>
/// </list>
/// </remarks>
internal sealed class CliLocator
{
    /// <summary>Quoted string paths in a cmd shim: <c>"%dp0%\..\@scope\pkg\bin\cli.js"</c>.</summary>
    private static readonly Regex ShimTarget = new(@"""%(?:~)?dp0%?\\([^""]+?\.(?:js|mjs|cjs|exe))""",
        RegexOptions.IgnoreCase);

    /// <summary>The executable to start.</summary>
    public string FileName { get; private set; } = "";

    /// <summary>Arguments that go before the caller's own, such as a script for its interpreter.</summary>
    public string[] PrefixArgs { get; private set; } = [];

    /// <summary>The resolved command as it is shown to the user.</summary>
    public string Describe() => PrefixArgs.Length == 0 ? FileName : $"{FileName} {string.Join(" ", PrefixArgs)}";

    /// <summary>
    /// Resolve a bare command name (or an absolute path) to <see cref="CliLocator"/>.
    /// </summary>
    /// <returns><c>null</c> when no such CLI is installed anywhere we know to look.</returns>
    public static CliLocator? Resolve(string exe)
    {
        // An absolute path is the user's explicit override: honour it exactly.
        if (Path.IsPathRooted(exe))
            return File.Exists(exe) ? FromFile(exe) : null;

        // Never pick up VS Code's own Copilot shim - see IsVsCodeCopilotShim.
        foreach (var dir in SearchDirs())
        {
            // Directories ending in copilot-shim are skipped, so the search goes on to later
            // directories.
            if (IsVsCodeCopilotShim(dir)) continue;
            // .exe is tried before .cmd in each directory; a shim that yields no target falls
            // through to the next candidate.
            foreach (var ext in new[] { ".exe", ".cmd" })
            {
                string candidate;
                // Path.Combine can throw on a malformed PATH entry; that directory is skipped.
                try { candidate = Path.Combine(dir, exe + ext); } catch { continue; }
                if (!File.Exists(candidate)) continue;

                var found = FromFile(candidate);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// VS Code's <c>copilot-shim</c> directory, which never holds the real CLI.
    /// </summary>
    private static bool IsVsCodeCopilotShim(string dir) =>
        dir.TrimEnd('\\', '/').EndsWith(@"\copilot-shim", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turn an executable path into a launch target. A binary launches directly; a <c>.cmd</c>
    /// shim is read for the file it starts, and a script target is paired with <c>node.exe</c>.
    /// </summary>
    private static CliLocator? FromFile(string path)
    {
        // A real binary launches directly.
        if (!path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
            return new CliLocator { FileName = path };

        // Shim paths are relative to the shim's own folder, which is what %dp0% expands to.
        var shimDir = Path.GetDirectoryName(path)!;

        // Use the FIRST existing path the shim names, other than node.exe itself.
        var target = ShimTarget.Matches(File.ReadAllText(path))
            .Select(m => Path.Combine(shimDir, m.Groups[1].Value))
            .FirstOrDefault(p => !string.Equals(Path.GetFileName(p), "node.exe", StringComparison.OrdinalIgnoreCase)
                                 && File.Exists(p));
        // A shim whose target cannot be found is treated as no match, so Resolve keeps searching.
        if (target is null) return null;

        if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return new CliLocator { FileName = target };

        // A script target needs an interpreter. Prefer the one the shim shipped with; fall back
        // to whatever `node` is on PATH.
        var sibling = Path.Combine(shimDir, "node.exe");
        // With no node.exe anywhere, the script cannot be launched, and the result is null, the
        // same as not installed.
        var node = File.Exists(sibling) ? sibling : FindOnPath("node.exe");
        return node is null ? null : new CliLocator { FileName = node, PrefixArgs = [target] };
    }

    /// <summary>
    /// The first search directory that holds <paramref name="file"/>, or <c>null</c>.
    /// </summary>
    private static string? FindOnPath(string file)
    {
        foreach (var dir in SearchDirs())
        {
            try
            {
                var candidate = Path.Combine(dir, file);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* bad PATH entry - keep looking */ }
        }
        return null;
    }

    /// <summary>
    /// Every directory to look in, in order: this process's PATH, the user and machine PATH as
    /// stored now, then the usual install locations of npm, Claude Code, WinGet and Node.
    /// </summary>
    private static IEnumerable<string> SearchDirs()
    {
        // The process PATH comes first, so it wins over the stored values; directories may repeat
        // across the sources.
        foreach (var dir in PathDirs(Environment.GetEnvironmentVariable("PATH")))
            yield return dir;

        foreach (EnvironmentVariableTarget target in new[] { EnvironmentVariableTarget.User,
                                                             EnvironmentVariableTarget.Machine })
        {
            string? persisted = null;
            // Reading the stored PATH may throw; the catch lets the search go on with the
            // remaining sources.
            try { persisted = Environment.GetEnvironmentVariable("PATH", target); }
            catch { /* unreadable - the other scope and the fallback still serve */ }

            foreach (var dir in PathDirs(persisted))
                yield return dir;
        }

        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        yield return Path.Combine(roaming, "npm");                                           // npm.cmd's own global prefix
        yield return Path.Combine(profile, ".local", "bin");                                 // Claude Code's own installer

        // WinGet "Links": where a portable install's command shims are registered.
        yield return Path.Combine(localAppData, "Microsoft", "WinGet", "Links");

        // 64-bit Program Files, where the Node installer places nodejs.
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);          // NOT ProgramFiles(x86)
        yield return Path.Combine(pf, "nodejs");                                             // Node's MSI, and the WinGet package that installs Node
    }

    /// <summary>
    /// Every entry from <paramref name="path"/> with quotes trimmed and Windows env-var
    /// expansion applied.
    /// </summary>
    private static IEnumerable<string> PathDirs(string? path) =>
        (path ?? "").Split(Path.PathSeparator, StringSplitOptions.None)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => Environment.ExpandEnvironmentVariables(s.Trim().Trim('"')));

    /// <summary>
    /// Where winget is for the install button: the first search directory that holds it, else
    /// the per-user alias under <c>%LOCALAPPDATA%\Microsoft\WindowsApps</c>. Returns <c>null</c>
    /// when neither exists.
    /// </summary>
    public static string? FindWinget()
    {
        // The WindowsApps alias is tried only when no search directory holds winget.
        if (FindOnPath("winget.exe") is { } onPath) return onPath;

        var alias = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(alias) ? alias : null;
    }
}
