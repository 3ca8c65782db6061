using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WelteTia;

namespace LanroNo;

/// <summary>
/// Pulls a dataset from an HTTP endpoint, optionally behind an OAuth sign-in, and lands it
/// as a table, paging through the source as configured.
/// </summary>
public sealed class DatasetFetcher
{
    const int DefaultPageSize = 1000;
    const int DefaultMaxPages = 100;

    readonly AnalyticalStore _store;
    readonly Func<string, string, string, bool, Task<string>> _tokenProvider;
    /// <summary>
    /// Keyed by poll token; each entry pairs the running work with its start time for eviction and
    /// its live counters.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (Task<string> Work, DateTime Started, Progress Progress)> _pending = new();

    // A fetch can run for minutes. Start/GetResult keep the work in this process across
    // calls so a board can poll.

    public DatasetFetcher(AnalyticalStore store, Func<string, string, string, bool, Task<string>>? tokenProvider = null)
    { _store = store; _tokenProvider = tokenProvider!; }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    // How long a finished fetch waits for its caller to fetchResult before the point is reused.
    // Without this, a fetch whose caller gave up kept its table and byte counters forever.
    static readonly TimeSpan PendingRetention = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Begin a fetch and return immediately with a token to poll via <c>fetchResult</c>.
    /// The fetch runs on the host and stages into its own temp table, so it keeps writing
    /// and survives notebook reloads and the 120s host call limit; the caller observes
    /// progress through <see cref="GetResult"/> instead of holding an <c>await</c> open.
    /// </summary>
    public string Start(string workspacePath, string tableName, string optionsJson)
    {
        EvictStale();
        var token = Guid.NewGuid().ToString("N");
        var progress = new Progress();
        // Runs on the thread pool so Start returns at once; the token is a fresh GUID, so entries
        // never collide.
        _pending[token] = (Task.Run(() => FetchInto(workspacePath, tableName, optionsJson, progress)), DateTime.UtcNow, progress);
        return token;
    }

    /// <summary>
    /// Only completed fetches older than the retention are dropped; a fetch still running is kept
    /// however old it is.
    /// </summary>
    void EvictStale()
    {
        var cutoff = DateTime.UtcNow - PendingRetention;
        foreach (var entry in _pending)
            if (entry.Value.Work.IsCompleted && entry.Value.Started < cutoff)
                _pending.TryRemove(entry.Key, out _);
    }

    /// <summary>
    /// Poll a fetch started with <see cref="Start"/>: <c>{done:false}</c> while it is
    /// still running, otherwise done-or-failed (surfaced as <c>{error}</c>).
    /// </summary>
    public string GetResult(string token)
    {
        if (!_pending.TryGetValue(token, out var entry))
            return JsonSerializer.Serialize(new { error = "Unknown or already-consumed fetch token." });
        if (!entry.Work.IsCompleted)
            return JsonSerializer.Serialize(new
            {
                done = false,
                rows = Interlocked.Read(ref entry.Progress.Rows),
                bytes = Interlocked.Read(ref entry.Progress.Bytes),
                pages = entry.Progress.Pages
            });
        // A finished result is handed out once; a second poll with the same token gets the
        // unknown-token error.
        _pending.TryRemove(token, out _);
        if (entry.Work.IsFaulted)
            return JsonSerializer.Serialize(new { error = entry.Work.Exception?.GetBaseException().Message ?? "Fetch failed." });
        return entry.Work.Result;
    }

    /// <summary>
    /// Live counters for one fetch, updated as pages land. <c>Interlocked.Read</c> gives
    /// the long fields a tear-free shot; <see cref="GetResult"/> is the only reader and
    /// the writer is one task, so no lock is needed.
    /// </summary>
    public sealed class Progress
    {
        public long Rows;
        public long Bytes;
        public int Pages;
    }

    sealed record FetchAuth(string ClientId, string TenantId, string Scope);

    /// <summary>Fetches every page into a staging table, then commits it as the named table.</summary>
    /// <param name="progress">The owning fetch's live counters; optional, so a caller with
    /// nothing to observe pays nothing.</param>
    /// <remarks>
    /// Progress is counted in committed rows and response bytes as well as pages.
    /// </remarks>
    public async Task<string> FetchInto(string workspacePath, string tableName, string optionsJson, Progress? progress = null)
    {
        using var options = JsonDocument.Parse(optionsJson);
        var root = options.RootElement;

        var urlTemplate = GetString(root, "url") ?? throw new ArgumentException("A url is required.");
        // Optional: leave it empty when the endpoint returns the array itself.
        var rowsPath = GetString(root, "rowsPath") ?? string.Empty;
        var writeMode = GetString(root, "mode") ?? "append";
        var source = GetString(root, "source") ?? urlTemplate;

        // A missing "paging" object becomes a default element, and the readers below then return
        // null, so every paging setting falls back to its default.
        var paging = root.TryGetProperty("paging", out var p) ? p : default;
        var pagingMode = GetString(paging, "mode") ?? "none";
        var pageSize = GetInt(paging, "pageSize") ?? DefaultPageSize;
        var maxPages = GetInt(paging, "maxPages") ?? DefaultMaxPages;
        // Pages start at 1 unless configured; offsets always start at 0.
        var page = GetInt(paging, "startPage") ?? 1;
        var nextLinkPath = GetString(paging, "nextLinkPath") ?? "@odata.nextLink";

        var headers = new List<KeyValuePair<string, string>>();
        if (root.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object)
            foreach (var kv in h.EnumerateObject())
                headers.Add(new KeyValuePair<string, string>(kv.Name, kv.Value.ToString()));

        FetchAuth? auth = null;
        if (root.TryGetProperty("auth", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            auth = new FetchAuth(
                GetString(a, "clientId") ?? throw new ArgumentException("auth.clientId is required."),
                GetString(a, "tenantId") ?? throw new ArgumentException("auth.tenantId is required."),
                GetString(a, "scope") ?? throw new ArgumentException("auth.scope is required."));
            if (_tokenProvider is null) throw new InvalidOperationException("This host cannot sign in on behalf of a fetch.");
            // A stale fixed Authorization header would shadow the bearer token added later.
            headers.RemoveAll(kv => kv.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase));
        }

        long totalRows = 0;
        var pagesFetched = 0;
        var offset = 0;
        var url = Substitute(urlTemplate, offset, pageSize, page);
        var stoppedBecause = "completed";

        // Write to a throwaway table and swap it in only once every page has landed.
        // A host recycle or a tool timeout part-way through a long fetch must not destroy
        // a good table and leave only a fragment.
        var staging = AnalyticalStore.NewStagingTable();
        try
        {
            // maxPages caps requests even when the source keeps returning full pages or next
            // links.
            while (url is not null && pagesFetched < maxPages)
            {
                // midLoad only changes the wording of a 401 error: after the first page, an
                // expired fixed token is the likely cause.
                var body = await GetPage(url, headers, auth, midLoad: pagesFetched > 0).ConfigureAwait(false);
                if (progress is not null) Interlocked.Add(ref progress.Bytes, Encoding.UTF8.GetByteCount(body));

                using var doc = JsonDocument.Parse(body);
                var rows = Navigate(doc.RootElement, rowsPath);

                if (rows.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException(
                        $"Expected a JSON array at \"{(rowsPath.Length == 0 ? "the response root" : rowsPath)}\" " +
                        $"but found {rows.ValueKind}. Set Rows Path to the field holding the array.");

                var count = rows.GetArrayLength();
                pagesFetched++;
                if (progress is not null) progress.Pages = pagesFetched;

                // A page can legitimately hold zero matches (a filtered query). Stop without failing.
                if (count > 0)
                {
                    _store.Stage(workspacePath, staging, rows.GetRawText());
                    totalRows += count;
                    if (progress is not null) Interlocked.Add(ref progress.Rows, count);
                }
                else if (pagesFetched == 1)
                {
                    // A genuinely empty endpoint must still leave a table behind, or the caller cannot query it.
                    _store.Stage(workspacePath, staging, "[]");
                }
                // An empty page always ends the loop, even when a next link or further offsets are
                // present.
                if (count == 0) { stoppedBecause = "empty page"; break; }

                // Offset paging moves by pageSize each time: with pageSize 1000 the second request
                // uses offset 1000.
                url = pagingMode switch
                {
                    "offset" => Substitute(urlTemplate, offset += pageSize, pageSize, page),
                    "page" => Substitute(urlTemplate, offset, pageSize, ++page),
                    "nextLink" => GetString(Navigate(doc.RootElement, nextLinkPath)),
                    _ => null
                };
                // A next link missing from the response, or not a string, ends paging the same way
                // as mode "none".
                if (url is null) stoppedBecause = pagingMode == "none" ? "single page" : "no further pages";

                // A short page means the source is exhausted. Saves a pointless request per loop.
                if (pagingMode is "offset" or "page" && count < pageSize) { stoppedBecause = "short page"; break; }
            }

            // Only reported when the cap cut off a URL still waiting; a last page that ended
            // naturally keeps its own reason.
            if (pagesFetched >= maxPages && url is not null && stoppedBecause == "completed") stoppedBecause = $"reached the {maxPages} page limit";

            // Only now does the previous table go.
            _store.Commit(workspacePath, staging, tableName, writeMode, source);
        }
        catch
        {
            // Any failure, including a cancellation or a bad page, drops the staging table and
            // leaves the committed table as it was.
            _store.Abort(workspacePath, staging);
            throw;
        }

        return JsonSerializer.Serialize(new { table = tableName, rows = totalRows, pages = pagesFetched, stoppedBecause });
    }

    async Task<string> GetPage(string url, List<KeyValuePair<string, string>> headers, FetchAuth? auth, bool midLoad)
    {
        if (auth is null)
        {
            // Without auth there is no renewal, so a 401 fails at once with advice instead of
            // retrying.
            var (status, body) = await Send(url, headers, null).ConfigureAwait(false);
            if (status == 401)
                throw new InvalidOperationException(
                    $"HTTP 401 from {url}: {Crop(body)} " +
                    (midLoad ? "This failed partway through, so a token passed as a header most likely expired. "
                             : "No sign-in was configured for this fetch. ") +
                    "Use OAuth sign-in instead of a fixed Authorization header, so the loader can renew the token.");
            return EnsureSuccess(url, status, body);
        }

        var token = await Token(auth, forceRefresh: false).ConfigureAwait(false);
        var (s1, b1) = await Send(url, headers, token).ConfigureAwait(false);
        if (s1 != 401) return EnsureSuccess(url, s1, b1);

        // One renewal and one retry, because the cache does not know the provider already
        // rejected the token. Two rejections in a row is an account or scope problem.
        token = await Token(auth, forceRefresh: true).ConfigureAwait(false);
        var (s2, b2) = await Send(url, headers, token).ConfigureAwait(false);
        if (s2 == 401)
            throw new InvalidOperationException(
                $"HTTP 401 from {url} even with a freshly issued token, so this is not an expired sign-in: " +
                $"the account lacks access to this API, or the scope \"{auth.Scope}\" is wrong. {Crop(b2)}");
        return EnsureSuccess(url, s2, b2);
    }

    Task<string> Token(FetchAuth auth, bool forceRefresh) =>
        _tokenProvider(auth.ClientId, auth.TenantId, auth.Scope, forceRefresh);

    static async Task<(int Status, string Body)> Send(string url, List<KeyValuePair<string, string>> headers, string? bearer)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var kv in headers) request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return ((int)response.StatusCode, body);
    }

    static string EnsureSuccess(string url, int status, string body)
    {
        if (status is < 200 or > 299)
            throw new InvalidOperationException($"HTTP {status} from {url}: {Crop(body)}");
        return body;
    }

    /// <summary>
    /// Keeps error messages short: 400 characters of the body, then an ellipsis.
    /// </summary>
    static string Crop(string body) => body.Length <= 400 ? body : body[..400] + "…";

    /// <summary>
    /// Only the literal placeholders are replaced; a template without them fetches the same URL
    /// each time, so offset and page modes then rely on short or empty pages to stop.
    /// </summary>
    static string Substitute(string template, int offset, int limit, int page) =>
        template
            .Replace("{offset}", offset.ToString(CultureInfo.InvariantCulture))
            .Replace("{limit}", limit.ToString(CultureInfo.InvariantCulture))
            .Replace("{page}", page.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// An empty path returns the element itself; a missing segment, or passing through a
    /// non-object, yields a default element that callers see as neither array nor string.
    /// </summary>
    static JsonElement Navigate(JsonElement element, string path)
    {
        if (string.IsNullOrEmpty(path)) return element;
        // A property whose name itself holds dots (such as "@odata.nextLink") wins over a nested path.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(path, out var whole))
            return whole;
        // Case-sensitive: JSON object property names are case-sensitive in JavaScript.
        foreach (var segment in path.Split('.'))
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(segment, out var next))
                return default;
            element = next;
        }
        return element;
    }

    static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    static string? GetString(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// A number that is not a whole value or that exceeds Int32 makes GetInt32 throw instead of
    /// falling back to the default.
    /// </summary>
    static int? GetInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt32() : null;
}
