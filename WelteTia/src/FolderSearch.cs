using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelteTia;

/// <summary>
/// Native search over real workspace folders. A Node agent reaching
/// through the desktop bridge would run one PowerShell Select-String
/// per file -- seconds per file and an unbounded exec. This does the
/// same walk in-process in milliseconds and returns a capped result
/// set, so the agent gets a complete answer or is told exactly why the
/// answer is partial.
/// </summary>
public static class FolderSearch
{
    // Guardrails are deliberate and user-visible. Silently dropping
    // files would make "no matches" mean nothing, so every limit is
    // echoed back in the response as `truncated` / skip counts.
    private const int MaxFilesVisited = 5000;
    /// <summary>
    /// 4L &lt;&lt; 20 is 4,194,304 bytes. Larger files are counted in skippedBinaryOrLarge and are
    /// never opened for reading.
    /// </summary>
    private const long MaxFileBytes = 4L << 20; // 4MB -- anything bigger is not a config file
    private const int MaxLineChars = 300;
    private const int MaxDepth = 12;
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    public sealed class Options
    {
        public string Query { get; set; } = "";
        public bool Regex { get; set; }
        public bool CaseSensitive { get; set; }
        public string Include { get; set; } = ""; // ";"- or ","-separated globs, e.g. "*.json;*.config"
        public int MaxResults { get; set; } = 100;
    }

    public static string Search(string root, Options o)
    {
        // An empty pattern would match every line, so an empty query is rejected instead of
        // returning the first maxResults lines.
        if (string.IsNullOrEmpty(o.Query)) throw new ArgumentException("A search text is required.");
        if (!Directory.Exists(root) && !File.Exists(root))
            throw new DirectoryNotFoundException($"There is nothing at {root}.");

        Regex pattern;
        try
        {
            var raw = o.Regex ? o.Query : Regex.Escape(o.Query);
            // The timeout applies to each IsMatch call, which means each line gets its own 250 ms
            // budget rather than the search as a whole.
            pattern = new Regex(raw, RegexOptions.CultureInvariant | (o.CaseSensitive ? 0 : RegexOptions.IgnoreCase), RegexTimeout);
        }
        catch (ArgumentException e)
        {
            // This error envelope has only an "error" key. Callers must check for it before
            // reading "matches".
            return JsonSerializer.Serialize(new { error = "Not a valid regular expression: " + e.Message });
        }

        // Include globs become case-insensitive regexes on the file name.
        var includes = (o.Include ?? "")
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase))
            .ToList();

        // MaxResults is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
        var maxResults = Math.Max(1, Math.Min(o.MaxResults, 500));
        var matches = new List<object>();
        int filesVisited = 0, skippedBig = 0;
        string? truncated = null;

        // Results report paths relative to the folder searched, so they
        // read as workspace paths. When a single file was searched the
        // base is its directory -- using the file itself as the base
        // would produce nonsense like `file.json\file.json`.
        var isFile = File.Exists(root);
        // GetDirectoryName returns null for a drive root and "" for a bare file name, so the root
        // itself becomes the base.
        var baseDir = isFile ? (Path.GetDirectoryName(root) is { Length: > 0 } dir ? dir : root) : root;
        foreach (var file in isFile ? new[] { root } : Walk(root, 0))
        {
            // truncated can be set inside the line loop (match cap or regex timeout), and this
            // stops the walk at the next file.
            if (truncated != null) break;
            // The include filter runs before the counter, so files it rejects do not use up the
            // MaxFilesVisited budget.
            if (includes.Count > 0 && !includes.Any(r => r.IsMatch(Path.GetFileName(file)))) continue;

            // The counter reaches MaxFilesVisited + 1 on the file that trips the limit. The
            // response clamps it back.
            if (++filesVisited > MaxFilesVisited)
            {
                truncated = $"Stopped after {MaxFilesVisited} files: narrow it with path or include.";
                break;
            }
            FileInfo info;
            string[] lines;
            try
            {
                info = new FileInfo(file);
                // Size and binary checks live INSIDE the read's try
                // block. Hoisting an unprotected info.Length into an
                // `if (info...)` condition lets a file that vanishes or
                // lacks read permission between Walk enumeration and
                // here throw out of Search, losing the whole
                // partial-results response.
                if (info.Length > MaxFileBytes || LooksBinary(file)) { skippedBig++; continue; }
                lines = File.ReadAllLines(file, Encoding.UTF8);
            }
            catch { skippedBig++; continue; }

            var rel = Relative(baseDir, file);
            for (var i = 0; i < lines.Length; i++)
            {
                bool hit;
                // A timeout on one line ends the whole search, not just the current file, because
                // truncated is set.
                try { hit = pattern.IsMatch(lines[i]); }
                catch (RegexMatchTimeoutException) { truncated = "The regular expression took too long on a line; simplify it."; break; }
                if (!hit) continue;
                var text = lines[i].Trim();
                matches.Add(new
                {
                    path = rel,
                    line = i + 1,
                    text = text.Length > MaxLineChars ? text[..MaxLineChars] + "…" : text,
                });
                // The cap is checked after the add, so the result holds exactly maxResults entries
                // when it trips.
                if (matches.Count >= maxResults) { truncated = $"Stopped at {maxResults} matches."; break; }
            }
        }

        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["matches"] = matches,
            ["filesSearched"] = Math.Min(filesVisited, MaxFilesVisited),
            ["skippedBinaryOrLarge"] = skippedBig,
            ["truncated"] = truncated,
        });
    }

    /// <summary>
    /// Walks files before subfolders, skipping hidden (dot-prefixed)
    /// folders, node_modules and reparse points. Deterministic order is
    /// part of the contract: "first N matches" must mean the same thing
    /// twice, or a panel refresh silently changes what gets searched.
    /// </summary>
    private static IEnumerable<string> Walk(string dir, int depth)
    {
        List<string> files;
        // C# forbids yield return inside a try that has a catch. The listing is therefore
        // materialized first, and a folder that cannot be listed yields nothing.
        try { files = Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { yield break; }
        foreach (var f in files) yield return f;
        // The root is depth 0. Files at depth MaxDepth are still returned, but no folders below
        // them are entered.
        if (depth >= MaxDepth) yield break;

        List<string> dirs;
        try { dirs = Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { yield break; }
        foreach (var d in dirs)
        {
            var name = Path.GetFileName(d);
            // Only folders are filtered by name. Dot-prefixed files are still searched.
            if (name.StartsWith(".", StringComparison.Ordinal) ||
                name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
            // A folder whose attributes cannot be read is skipped as well.
            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } // never follow links out of the workspace
            catch { continue; }
            foreach (var f in Walk(d, depth + 1)) yield return f;
        }
    }

    private static bool LooksBinary(string file)
    {
        // Only the first 8192 bytes are checked, and one NUL byte marks the file as binary. An
        // empty file reads n = 0 and counts as text.
        var buf = new byte[8192];
        using var fs = File.OpenRead(file);
        int n = fs.Read(buf, 0, buf.Length);
        for (int i = 0; i < n; i++) if (buf[i] == 0) return true;
        return false;
    }

    private static string Relative(string baseDir, string file)
    {
        // The trailing separator stops "C:\work" from matching "C:\workspace\a.json". A file
        // outside the base falls back to its bare file name.
        var b = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + "\\";
        var f = Path.GetFullPath(file);
        return f.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? f[b.Length..] : Path.GetFileName(f);
    }
}
