using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanroNo.Updates;

/// <summary>
/// Keeps the app current. Every 6 hours, the first time 30 seconds after start, it reads a small JSON
/// feed. When the feed names a version newer than this build, it downloads that build's MSI into the
/// updates directory and checks its size, SHA-256 and Authenticode signer. It then leaves the MSI
/// waiting. Nothing here installs anything while the app is running. <see cref="PrepareInstallAsync"/>
/// launches a hidden PowerShell helper. The helper waits for this process to exit, runs msiexec and
/// reopens the app afterwards.
///
/// The signer check means only a build signed by the same certificate as this one is accepted.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>Wait this long after startup before the first check, so the app's own startup does not contend.</summary>
    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// One shared client serves both the feed and the MSI download. The long timeout is there
    /// because a full installer download of up to 1 GiB runs through it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Refuse a feed entry that asks for more than this, before a byte is downloaded.</summary>
    const long MaxMsiBytes = 1L << 30;

    readonly string _feedUrl;
    readonly string _updatesDir;
    readonly string _ownExePath;
    readonly string _currentVersion;
    readonly Action<string> _log;
    readonly object _gate = new();
    /// <summary>
    /// Held for a whole check, download included. A second caller gives up at once instead of
    /// waiting, so two checks never write the same partial file.
    /// </summary>
    readonly SemaphoreSlim _checkLock = new(1, 1);

    System.Threading.Timer? _timer;

    /// <summary>"checking", "downloading" or null: what the check is doing right now.</summary>
    string? _busy;
    string? _busyVersion;
    /// <summary>The update whose MSI is downloaded and verified and waiting for the user; null when there is none.</summary>
    FeedRelease? _ready;
    string? _readyMsi;
    string? _error;
    DateTimeOffset? _checkedAt;
    /// <summary>The subject line this build is signed with, from its own file — the bar an update has to clear. Null until the first verification reads it.</summary>
    string? _ownSigner;

    public static UpdateService? Current { get; set; }

    /// <summary>The managed policy that turns update checks off: `DisableUpdateCheck` set to 1, either under
    /// HKLM or under HKCU.</summary>
    public static bool DisabledByPolicy(string installDirName)
    {
        string keyPath = $@"SOFTWARE\Telvirel\{installDirName}";
        foreach (Microsoft.Win32.RegistryKey? hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using Microsoft.Win32.RegistryKey? key = hive?.OpenSubKey(keyPath);
                object? disable = key?.GetValue("DisableUpdateCheck");
                if (disable != null && Convert.ToString(disable) == "1") return true;
            }
            catch { /* a missing or unreadable policy key is read as "not set" */ }
        }
        return false;
    }

    public UpdateService(string feedUrl, string updatesDir, string ownExePath, string currentVersion, Action<string> log)
    {
        _feedUrl = feedUrl;
        _updatesDir = updatesDir;
        _ownExePath = ownExePath;
        _currentVersion = currentVersion;
        _log = message => log("[updates] " + message);
    }

    public void Start()
    {
        _log($"checking {_feedUrl} (running {_currentVersion})");
        // A timer tick can overlap a manual check. The zero-wait lock in CheckAsync makes the
        // later one return without doing anything.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, FirstCheckDelay, CheckInterval);
    }

    /// <summary>JSON for the UI bridge: what the check is doing and what is waiting, if anything.</summary>
    public string StatusJson()
    {
        lock (_gate)
        {
            // Phase order: an active check wins, then a ready MSI, then an error, then idle. A
            // stale error stays hidden while an MSI is ready.
            string phase = _busy ?? (_ready != null ? "ready" : _error != null ? "error" : "idle");
            string? version = _busy == "downloading" ? _busyVersion : _ready?.Version;
            return JsonSerializer.Serialize(new { phase, current = _currentVersion, version, error = _error, checkedAt = _checkedAt?.ToString("o") });
        }
    }

    /// <summary>Ask the feed once. Never throws: a failed check is recorded and tried again next cycle.</summary>
    public async Task CheckAsync()
    {
        // A zero timeout means the lock is only tried. When it is taken, this returns false and
        // the caller gets back without a check.
        if (!await _checkLock.WaitAsync(0)) return; // a check or a download is already underway
        try
        {
            lock (_gate) _busy = "checking";
            FeedRelease release = await FetchFeedAsync();
            if (!SemVer.IsNewer(release.Version, _currentVersion))
            {
                lock (_gate) { _ready = null; _readyMsi = null; _error = null; }
                DeleteDownloadsExcept(null); // nothing pending any more; do not sit on a stale multi-MB download
                return;
            }
            lock (_gate)
            {
                // The same version is already downloaded and its file is still on disk, so nothing
                // is fetched again. The file is not re-verified here; PrepareInstallAsync does
                // that before install.
                if (_ready?.Version == release.Version && _readyMsi != null && File.Exists(_readyMsi)) { _error = null; return; }
                _busy = "downloading"; _busyVersion = release.Version;
            }
            string msi = await DownloadAndVerifyAsync(release);
            lock (_gate) { _ready = release; _readyMsi = msi; _error = null; }
            // The directory to keep is the version folder that holds the MSI. Any other folder
            // under the updates directory is removed, even one that is not a download.
            DeleteDownloadsExcept(Path.GetDirectoryName(msi)); // a newer version supersedes any older pending one
            _log($"{release.Version} downloaded and verified: {msi}");
        }
        catch (Exception e)
        {
            // Only the message is kept. The next successful check clears it, while a ready MSI
            // from earlier stays offered.
            lock (_gate) _error = e.Message;
            _log("check failed: " + e.Message);
        }
        finally
        {
            // _checkedAt is set even when a check fails or returns early, so the UI shows when the
            // feed was last tried.
            lock (_gate) { _busy = null; _busyVersion = null; _checkedAt = DateTimeOffset.Now; }
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Hand the verified MSI to a detached PowerShell helper. The helper waits for this process to exit,
    /// then runs msiexec and reopens the app. Returns null once the helper is started. Returns an error
    /// message when there is nothing to install or the MSI no longer verifies.
    /// </summary>
    public async Task<string?> PrepareInstallAsync(int processId)
    {
        FeedRelease? release; string? msi;
        lock (_gate) { release = _ready; msi = _readyMsi; }
        // The file can vanish between download and install, for example through a sweep or the
        // user. That case is reported instead of throwing.
        if (release == null || msi == null || !File.Exists(msi)) return "No update is ready to install.";

        // The helper started below would happily install whatever is sitting in the updates folder,
        // so re-check it here rather than trusting that the file is still what was verified earlier.
        try { await Task.Run(() => Verify(msi, release)); }
        catch (Exception e)
        {
            lock (_gate) { _ready = null; _readyMsi = null; _error = e.Message; } // do not offer this one again
            return "The downloaded update did not verify, so it was not installed: " + e.Message;
        }

        string logPath = Path.Combine(_updatesDir, "install.log");
        // Both paths end up inside a single-quoted PowerShell literal through Ps. The double
        // quotes are for msiexec's own argument parsing.
        string msiArgs = $"/i \"{msi}\" /passive /norestart /l*v \"{logPath}\"";
        // Wait for this process to exit, run the MSI to completion, then reopen the app.
        string script =
            $"try {{ Wait-Process -Id {processId} -Timeout 180 -ErrorAction Stop }} catch {{ }}; " +
            $"Start-Process -FilePath 'msiexec.exe' -ArgumentList {Ps(msiArgs)} -Wait; " +
            $"Start-Process -FilePath {Ps(_ownExePath)}";

        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as its own argument, so the script does not need a second
        // round of Windows command-line quoting.
        foreach (string arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", script })
            start.ArgumentList.Add(arg);
        Process.Start(start);
        _log($"installing {release.Version} after exit (log: {logPath})");
        return null;
    }

    /// <summary>PowerShell single-quoted literal, with any apostrophes doubled.</summary>
    internal static string Ps(string s) => "'" + s.Replace("'", "''") + "'";

    async Task<FeedRelease> FetchFeedAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _feedUrl);
        // no-cache asks caches along the way to revalidate. A stale cached feed would otherwise
        // hide a new release for a whole cycle.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"update feed returned HTTP {(int)response.StatusCode}");
        return FeedRelease.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Download into a version-named folder, then check size, SHA-256 and signer before it is kept.</summary>
    async Task<string> DownloadAndVerifyAsync(FeedRelease release)
    {
        // Any character outside letters, digits, dot and hyphen becomes '-'. This keeps a
        // build-metadata '+' or a path separator from the feed out of the folder name. Example:
        // "1.2.3+b/7" gives "1.2.3-b-7".
        string folder = Path.Combine(_updatesDir, Regex.Replace(release.Version, "[^A-Za-z0-9.\\-]", "-"));
        Directory.CreateDirectory(folder);
        string final = Path.Combine(folder, release.FileName);

        if (File.Exists(final))
        {
            // If verification fails, the leftover is deleted and downloaded again from scratch.
            // Partial files are never resumed.
            try { Verify(final, release); return final; } // an earlier download that is in fact complete
            catch { File.Delete(final); }
        }

        string partial = final + ".partial";
        using (HttpResponseMessage response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"update download returned HTTP {(int)response.StatusCode}");
            await using Stream body = await response.Content.ReadAsStreamAsync();
            // File.Create truncates any .partial left from an interrupted run.
            await using FileStream file = File.Create(partial);
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                total += read;
                // This stops streaming as soon as the server sends more than promised. The size
                // cap then holds even without a Content-Length. A short file is caught by Verify.
                if (total > release.Size) throw new InvalidDataException("update download is larger than the feed says");
                await file.WriteAsync(buffer.AsMemory(0, read));
            }
        }
        // Only a fully verified file is renamed to the final name. A file under the final name was
        // therefore complete when it was written.
        try { Verify(partial, release); }
        catch { File.Delete(partial); throw; }
        File.Move(partial, final, overwrite: true);
        return final;
    }

    /// <summary>Everything the feed promises about the file, or an exception naming the first broken promise.</summary>
    void Verify(string path, FeedRelease release)
    {
        long size = new FileInfo(path).Length;
        if (size != release.Size) throw new InvalidDataException($"update is {size} bytes, the feed says {release.Size}");
        string hash;
        // The feed hash is lower-cased in Parse and this one is lower-cased here, so the two
        // compare as plain strings.
        using (FileStream file = File.OpenRead(path)) hash = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        if (hash != release.Sha256) throw new InvalidDataException("update SHA-256 does not match the feed");

        string ownSigner = OwnSigner();
        string? signer = Authenticode.VerifiedSigner(path, out string outcome);
        if (signer == null) throw new InvalidDataException("update " + outcome);
        // The signer subject strings must be exactly equal, ordinal and case-sensitive.
        if (!string.Equals(signer, ownSigner, StringComparison.Ordinal))
            throw new InvalidDataException($"update is signed by \"{signer}\", this app by \"{ownSigner}\"");
    }

    /// <summary>This build's own signer. An unsigned build cannot verify an update, so every verification fails.</summary>
    string OwnSigner()
    {
        // Cached after the first successful read. A failure is not cached, so an unsigned build
        // reads its own file again on every verification.
        lock (_gate) if (_ownSigner != null) return _ownSigner;
        string? signer = Authenticode.VerifiedSigner(_ownExePath, out string outcome);
        if (signer == null) throw new InvalidOperationException("this build is not signed (" + outcome + "), so it cannot verify an update");
        lock (_gate) _ownSigner = signer;
        return signer;
    }

    void DeleteDownloadsExcept(string? keepDir)
    {
        try
        {
            if (!Directory.Exists(_updatesDir)) return;
            foreach (string dir in Directory.GetDirectories(_updatesDir))
            {
                // Paths come from GetDirectories on the same root as Path.GetDirectoryName(msi).
                // The comparison is case-insensitive to match Windows paths.
                if (string.Equals(dir, keepDir, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(dir, recursive: true); }
                catch { /* in use; swept next time */ }
            }
        }
        catch { }
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// The published feed: <c>version</c> is semver without the leading "v"; <c>url</c> has to be https;
    /// <c>size</c> and <c>sha256</c> are what the downloaded file has to match.
    /// </summary>
    sealed record FeedRelease(string Version, string Url, string FileName, long Size, string Sha256)
    {
        public static FeedRelease Parse(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // A missing property throws KeyNotFoundException and a wrong JSON type throws
            // InvalidOperationException. CheckAsync records either one as the check error.
            string version = root.GetProperty("version").GetString() ?? "";
            string url = root.GetProperty("url").GetString() ?? "";
            long size = root.GetProperty("size").GetInt64();
            string sha256 = (root.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();

            if (!SemVer.TryParse(version, out _)) throw new InvalidDataException($"update feed version '{version}' is not semver");
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("update feed url is not https");
            // The file name comes from the URL path, not from the feed. The regex allows no
            // separators, so it cannot leave the version folder.
            string fileName = Path.GetFileName(uri.AbsolutePath);
            if (!Regex.IsMatch(fileName, @"^[A-Za-z0-9.\-]+\.msi$")) throw new InvalidDataException($"update feed file '{fileName}' is not an .msi");
            // A zero or negative size is refused, as is anything above 1 GiB (1L << 30 =
            // 1,073,741,824 bytes).
            if (size <= 0 || size > MaxMsiBytes) throw new InvalidDataException($"update feed size {size} is out of range");
            if (!Regex.IsMatch(sha256, "^[0-9a-f]{64}$")) throw new InvalidDataException("update feed sha256 is malformed");
            return new(version, url, fileName, size, sha256);
        }
    }
}

/// <summary>Just enough semver (MAJOR.MINOR.PATCH, optional pre-release) to compare the feed's version against this build's; no new dependency for it.</summary>
internal static class SemVer
{
    /// <summary>
    /// Build metadata after '+' is matched but never captured, so "1.2.3+a" and "1.2.3+b" compare
    /// as equal.
    /// </summary>
    static readonly Regex Pattern = new(@"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.\-]+))?(?:\+.*)?$");

    public static bool TryParse(string version, out (long[] Core, string[] Pre) parsed)
    {
        parsed = default;
        Match match = Pattern.Match(version.Trim());
        if (!match.Success) return false;
        // long.Parse can throw OverflowException for a component of more than 19 digits, even
        // after the regex has matched.
        parsed = (new[] { long.Parse(match.Groups[1].Value), long.Parse(match.Groups[2].Value), long.Parse(match.Groups[3].Value) },
                  match.Groups[4].Success ? match.Groups[4].Value.Split('.') : Array.Empty<string>());
        return true;
    }

    public static bool IsNewer(string candidate, string current)
    {
        // An unparseable version on either side counts as "not newer". A bad current version
        // therefore never triggers a download.
        return TryParse(candidate, out var a) && TryParse(current, out var b) && Compare(a, b) > 0;
    }

    static int Compare((long[] Core, string[] Pre) a, (long[] Core, string[] Pre) b)
    {
        for (int i = 0; i < 3; i++) if (a.Core[i] != b.Core[i]) return a.Core[i].CompareTo(b.Core[i]);

        // A release outranks every pre-release of the same version; two pre-releases compare field by field.
        if (a.Pre.Length == 0 || b.Pre.Length == 0) return b.Pre.Length.CompareTo(a.Pre.Length);
        for (int i = 0; i < Math.Min(a.Pre.Length, b.Pre.Length); i++)
        {
            bool aNum = long.TryParse(a.Pre[i], out long an);
            bool bNum = long.TryParse(b.Pre[i], out long bn);
            // A numeric field ranks below an alphanumeric one. Two numeric fields compare by
            // value, so rc.10 is newer than rc.9.
            int c = aNum && bNum ? an.CompareTo(bn) : aNum ? -1 : bNum ? 1 : string.CompareOrdinal(a.Pre[i], b.Pre[i]);
            if (c != 0) return c;
        }
        // All shared fields are equal, so the longer list wins. Example: 1.0.0-a.1 is newer than
        // 1.0.0-a.
        return a.Pre.Length.CompareTo(b.Pre.Length);
    }
}
