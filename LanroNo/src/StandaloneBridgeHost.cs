/*
 * Exposes one COM-visible object to WebView2 pages in the standalone host and forwards each page
 * call to one of several services: an analytical store, a background dataset fetcher, an agent
 * browser, standing-agent control, logon startup registration or the update installer. Every
 * public method runs its work inside a named wrapper (Wrap, WrapVoid, WrapAsync or the local
 * Guarded), and the operation name passed in is what appears in any error text. Several hooks are
 * static properties that other code assigns, and they are read at call time, so they may be set
 * before or after the bridge exists. Booleans cross the bridge as the lowercase strings "true" and
 * "false". The camelCase methods at the end only forward to the PascalCase ones.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using WelteTia;
using Microsoft.Web.WebView2.Core;

namespace LanroNo;

/// <summary>
/// Standalone host, bridge class exposed to the web pages as a dual COM interface.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class StandaloneBridgeHost : BridgeHostCore, IDisposable
{
    /// <summary>
    /// The store is built from the credential object below, so credentials registered through
    /// AnalyticsUseStorageCredentials land in the same instance the store holds.
    /// </summary>
    private readonly AnalyticalStore _analytics;
    /// <summary>
    /// Built on top of the analytical store, so fetched datasets go through the same store that the
    /// query methods read.
    /// </summary>
    private readonly DatasetFetcher _fetcher;
    private readonly AgentBrowser _browser;
    /// <summary>
    /// This field initializer runs before the constructor body, so the instance already exists when
    /// it is passed to the store.
    /// </summary>
    private readonly StorageCredentials _storageCredentials =
        new(TokenBridge.AcquireTokenSilentForHost);

    /// <summary>
    /// The store must be created before the fetcher, because the fetcher takes it as an argument.
    /// The optional log delegate goes only to the agent browser.
    /// </summary>
    public StandaloneBridgeHost(
        CoreWebView2 core,
        Func<IntPtr> hwnd,
        string agentBrowserDataFolder,
        Action<string>? log = null)
        : base(core, hwnd)
    {
        _analytics = new AnalyticalStore(_storageCredentials);
        // Gets the same silent token delegate the credential object uses, not a separate one.
        _fetcher = new DatasetFetcher(_analytics, TokenBridge.AcquireTokenSilentForHost);
        _browser = new AgentBrowser(agentBrowserDataFolder, log);
    }

    /// <summary>
    /// Identifies this host to the shared bridge core, which is why GetHostInfo can extend the base
    /// JSON rather than replace it.
    /// </summary>
    protected override string HostKind => "standalone";

    /// <summary>
    /// Static so App can wire it before or after the bridge exists. While it is null, every
    /// standing-agent call quietly does nothing or returns an empty or false default.
    /// </summary>
    public static LanroNo.Agents.IStandingAgentsControl? StandingAgentsControl { get; set; }

    /// <summary>Wired by MainWindow so the product chrome follows the theme
    /// the page selects.</summary>
    public static Action<string>? ThemeChanged { get; set; }

    /// <summary>
    /// If MainWindow has not wired ThemeChanged, the null-conditional call makes this a no-op.
    /// </summary>
    public void SetTheme(string theme) => WrapVoid("SetTheme", () => ThemeChanged?.Invoke(theme));

    public override string GetHostInfo() => Wrap("GetHostInfo", () =>
    {
        // If the base info is not a JSON object (for example the literal null, or an array), the
        // cast yields null and an empty object is used instead, so the keys below can still be
        // added.
        var info = System.Text.Json.Nodes.JsonNode.Parse(base.GetHostInfo())
                   as System.Text.Json.Nodes.JsonObject
                   ?? new System.Text.Json.Nodes.JsonObject();
        // Absolute per-user path, independent of the page's working directory.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telvirel", "DesktopApp");
        // Always added, pointing at standing-agents.json in the per-user folder built just above.
        info["standingAgentsRegistryPath"] = Path.Combine(folder, "standing-agents.json");
        // The override key is left out entirely while the static property is null, so pages should
        // test for its presence rather than for an empty value.
        if (ProjectFolderOverride != null)
            info["projectFolderOverride"] = ProjectFolderOverride;
        return info.ToJsonString();
    });

    /// <summary>
    /// Static, read on each GetHostInfo call, so a later assignment shows up the next time the page
    /// asks.
    /// </summary>
    public static string? ProjectFolderOverride { get; set; }

    // ---------- Standing agents ----------

    public string ListStandingAgents() => Wrap(nameof(ListStandingAgents),
        () => StandingAgentsControl?.ListStandingAgents() ?? "[]");

    /// <summary>
    /// The agent id and workspace pass through unchecked. Nothing runs while StandingAgentsControl
    /// is unset.
    /// </summary>
    public void RunStandingAgentNow(string workspace, string agentId)
        => WrapVoid(nameof(RunStandingAgentNow), () => StandingAgentsControl?.RunNow(workspace, agentId));

    /// <summary>Resume a needs-input run's conversation.</summary>
    public void ResumeStandingRun(string workspace, string agentId, string conversationId)
        => WrapVoid(nameof(ResumeStandingRun), () =>
            StandingAgentsControl?.ResumeRun(workspace, agentId, conversationId));

    /// <summary>
    /// Returns "false" when no control is wired, which the page cannot tell apart from a control
    /// that is not paused.
    /// </summary>
    public string GetStandingAgentsPaused() => Wrap(nameof(GetStandingAgentsPaused),
        () => (StandingAgentsControl?.Paused ?? false).ToString().ToLowerInvariant());

    /// <summary>
    /// Only the exact string "true" pauses. "True", "1" or "yes" all unpause.
    /// </summary>
    public void SetStandingAgentsPaused(string paused)
        => WrapVoid(nameof(SetStandingAgentsPaused),
            () => StandingAgentsControl?.SetPaused(paused == "true"));

    // ---------- DuckDB: in-process analytical engine ----------

    public string DuckDbPing() => Wrap(nameof(DuckDbPing), () =>
    {
        // A fresh in-memory database on each call, disposed on return, so the ping touches no
        // workspace data.
        using var con = new DuckDB.NET.Data.DuckDBConnection("Data Source=:memory:");
        con.Open();
        using var cmd = con.CreateCommand();
        // range(1000) always produces 1000 rows, so a reply of rows 1000 shows the query actually
        // executed end to end.
        cmd.CommandText = "SELECT version() AS v, count(*) AS n FROM range(1000)";
        using var r = cmd.ExecuteReader();
        r.Read();
        // The JSON is assembled by hand from the two columns.
        return $"{{\"version\":\"{r.GetString(0)}\",\"rows\":{r.GetInt64(1)}}}";
    });

    /// <summary>
    /// The rows text is passed through ChunkedTransfer.ResolveIfChunked before the store sees it.
    /// AnalyticsQuery and the browser fetch use the matching ReturnChunked on the way out.
    /// </summary>
    public Task<string> AnalyticsIngest(string workspacePath, string tableName, string rowsJson, string mode, string source)
        => WrapAsync(nameof(AnalyticsIngest), () =>
            _analytics.Ingest(workspacePath, tableName, ChunkedTransfer.ResolveIfChunked(rowsJson), mode, source)
        );

    /// <summary>
    /// A blank or whitespace-only typesJson is turned into null before the store sees it, so "" and
    /// "  " behave the same.
    /// </summary>
    public Task<string> AnalyticsIngestSource(
        string workspacePath, string tableName, string sourceUri, string format,
        string mode, string source, string typesJson
    ) => WrapAsync(nameof(AnalyticsIngestSource), () =>
        _analytics.IngestFromSource(
            workspacePath, tableName, sourceUri, format, mode, source,
            string.IsNullOrWhiteSpace(typesJson) ? null : typesJson)
    );

    public Task<string> AnalyticsQuery(string workspacePath, string sql, string maxRows)
        => WrapAsync(nameof(AnalyticsQuery), () =>
        {
            // maxRows arrives as a string. "500" gives a cap of 500, while "", "all" or a value
            // beyond the int range gives 0.
            var cap = int.TryParse(maxRows, out var n) ? n : 0;
            // The result text goes through ChunkedTransfer.ReturnChunked rather than being
            // returned directly.
            return ChunkedTransfer.ReturnChunked(_analytics.Query(workspacePath, sql, cap));
        });

    public Task<string> AnalyticsCreateTableAs(string workspacePath, string tableName, string sql, string source)
        => WrapAsync(nameof(AnalyticsCreateTableAs), () =>
            _analytics.CreateTableAs(workspacePath, tableName, sql, source)
        );

    /// <summary>Registers storage credentials for object-store scans.</summary>
    public string AnalyticsUseStorageCredentials(string envelopeJson)
        => Wrap(nameof(AnalyticsUseStorageCredentials),
            () => _storageCredentials.Register(envelopeJson));

    /// <summary>
    /// The destination path and format are passed unchanged to the store.
    /// </summary>
    public Task<string> AnalyticsExport(string workspacePath, string tableName, string destinationPath, string format)
        => WrapAsync(nameof(AnalyticsExport), () =>
            _analytics.Export(workspacePath, tableName, destinationPath, format)
        );

    /// <summary>Exports a table's rows as files, using a path column and a content column.</summary>
    public Task<string> AnalyticsExportFiles(
        string workspacePath, string tableName, string pathColumn,
        string contentColumn, string orderColumn, string destinationRoot, string lineEnding)
        => WrapAsync(nameof(AnalyticsExportFiles), () =>
            _analytics.ExportFiles(workspacePath, tableName, pathColumn, contentColumn,
                orderColumn, destinationRoot, lineEnding));

    /// <summary>
    /// Synchronous, so it can be called while an async ingest or query is still pending. The
    /// store's boolean result is lowercased.
    /// </summary>
    public string AnalyticsCancel() => Wrap(nameof(AnalyticsCancel),
        () => _analytics.Cancel().ToString().ToLowerInvariant());

    /// <summary>
    /// Both table calls are synchronous Wrap calls, unlike the async ingest and query methods
    /// above.
    /// </summary>
    public string AnalyticsListTables(string workspacePath)
        => Wrap(nameof(AnalyticsListTables), () => _analytics.ListTables(workspacePath));

    public string AnalyticsDropTable(string workspacePath, string tableName)
        => Wrap(nameof(AnalyticsDropTable), () => _analytics.DropTable(workspacePath, tableName));

    // ---------- Dataset fetch: background import ----------

    public string AnalyticsStartFetch(string workspacePath, string tableName, string optionsJson)
        => Wrap(nameof(AnalyticsStartFetch),
            () => _fetcher.Start(workspacePath, tableName, optionsJson));

    /// <summary>
    /// Takes the token that AnalyticsStartFetch returned, which lets the page poll for the outcome
    /// of the background import.
    /// </summary>
    public string AnalyticsGetFetchResult(string token)
        => Wrap(nameof(AnalyticsGetFetchResult),
            () => _fetcher.GetResult(token));

    // ---------- Agent browser ----------

    public Task<string> BrowseOpen(string url, string optionsJson)
        => Guarded(nameof(BrowseOpen), () => _browser.OpenAsync(url, optionsJson));

    /// <summary>
    /// The browser methods use Guarded, so a failure comes back as an {"error": "..."} string
    /// instead of a faulted task.
    /// </summary>
    public Task<string> BrowseSnapshot(string optionsJson)
        => Guarded(nameof(BrowseSnapshot), () => _browser.SnapshotAsync(optionsJson));

    public Task<string> BrowseAct(string optionsJson)
        => Guarded(nameof(BrowseAct), () => _browser.ActAsync(optionsJson));

    public Task<string> BrowseNetwork(string optionsJson)
        => Guarded(nameof(BrowseNetwork), () => _browser.NetworkAsync(optionsJson));

    public Task<string> BrowseShow(string optionsJson)
        => Guarded(nameof(BrowseShow), () => _browser.ShowForUserAsync(optionsJson));

    /// <summary>
    /// Close is synchronous and goes through Wrap, not Guarded.
    /// </summary>
    public string BrowseClose()
        => Wrap(nameof(BrowseClose), () => _browser.Close());

    /// <summary>
    /// The fetched content is awaited first and then passed through ReturnChunked, in the same way
    /// as query results.
    /// </summary>
    public Task<string> BrowseFetch(string url, string optionsJson)
        => Guarded(nameof(BrowseFetch), async () =>
            ChunkedTransfer.ReturnChunked(await _browser.FetchAsync(url, optionsJson))
        );

    /// <summary>Screenshot of the current page.</summary>
    public Task<string> BrowseScreenshot(string optionsJson)
        => Guarded(nameof(BrowseScreenshot), async () =>
            ChunkedTransfer.ReturnChunked(await _browser.ScreenshotAsync(optionsJson))
        );

    /// <summary>
    /// Reads and writes logon startup through static StartupRegistration calls, independent of any
    /// bridge instance.
    /// </summary>
    public string GetStartAtLogon() => Wrap(nameof(GetStartAtLogon),
        () => LanroNo.Agents.StartupRegistration.IsEnabled().ToString().ToLowerInvariant());

    /// <summary>
    /// Only the exact string "true" enables it, and anything else disables it.
    /// </summary>
    public void SetStartAtLogon(string enabled)
        => WrapVoid(nameof(SetStartAtLogon),
            () => LanroNo.Agents.StartupRegistration.SetEnabled(enabled == "true"));

    // ---------- Updates: apply through the running host ----------

    /// <summary>Set by App when this build has updates enabled.</summary>
    public static Func<Task<string?>>? InstallUpdate { get; set; }

    /// <summary>
    /// While UpdateService.Current is null, the page gets {"state":"off"} instead of an error.
    /// </summary>
    public string GetUpdateStatus() =>
        Wrap(nameof(GetUpdateStatus), () =>
            LanroNo.Updates.UpdateService.Current?.StatusJson() ?? "{\"state\":\"off\"}");

    /// <summary>
    /// InstallUpdate returns null on success and an error message otherwise. With no delegate
    /// wired, the fixed message is used instead.
    /// </summary>
    public Task<string> ApplyUpdate() => Guarded(nameof(ApplyUpdate), async () =>
    {
        var error = InstallUpdate is null ? "Updates are off in this build." : await InstallUpdate();
        // A failure is serialized as {"error": "..."}, the same shape Guarded produces, so the
        // page handles a refused update and a thrown exception the same way.
        return error is null ? "{\"ok\":true}" : JsonSerializer.Serialize(new { error });
    });

    /// <summary>
    /// The try block covers the await as well, so exceptions thrown synchronously inside fn and
    /// faults of the returned task both become JSON. For example, a failing BrowseOpen returns
    /// "[BrowseOpen] InvalidOperationException: &lt;message&gt;".
    /// </summary>
    private static async Task<string> Guarded(string op, Func<Task<string>> fn)
    {
        try { return await fn(); }
        catch (Exception ex) { return JsonSerializer.Serialize(new { error = $"[{op}] {ex.GetType().Name}: {ex.Message}" }); }
    }

    // ---------- camelCase aliases ----------

    public string duckDbPing() => DuckDbPing();
    /// <summary>
    /// Each alias calls the PascalCase method, so wrapping and the operation name in error text
    /// stay those of the PascalCase method.
    /// </summary>
    public Task<string> analyticsIngest(string workspacePath, string tableName, string rowsJson, string mode, string source)
        => AnalyticsIngest(workspacePath, tableName, rowsJson, mode, source);
    public Task<string> analyticsIngestSource(
        string workspacePath, string tableName, string sourceUri, string format,
        string mode, string source, string typesJson
    ) => AnalyticsIngestSource(workspacePath, tableName, sourceUri, format, mode, source, typesJson);
    public Task<string> analyticsQuery(string workspacePath, string sql, string maxRows)
        => AnalyticsQuery(workspacePath, sql, maxRows);
    public Task<string> analyticsCreateTableAs(string workspacePath, string tableName, string sql, string source)
        => AnalyticsCreateTableAs(workspacePath, tableName, sql, source);
    public string analyticsUseStorageCredentials(string envelopeJson)
        => AnalyticsUseStorageCredentials(envelopeJson);
    public Task<string> analyticsExport(string workspacePath, string tableName, string destinationPath, string format)
        => AnalyticsExport(workspacePath, tableName, destinationPath, format);
    public Task<string> analyticsExportFiles(
        string workspacePath, string tableName, string pathColumn,
        string contentColumn, string orderColumn, string destinationRoot, string lineEnding)
        => AnalyticsExportFiles(workspacePath, tableName, pathColumn, contentColumn,
            orderColumn, destinationRoot, lineEnding);
    public string analyticsCancel() => AnalyticsCancel();
    public string analyticsListTables(string workspacePath) => AnalyticsListTables(workspacePath);
    public string analyticsDropTable(string workspacePath, string tableName) => AnalyticsDropTable(workspacePath, tableName);
    public string analyticsStartFetch(string workspacePath, string tableName, string optionsJson)
        => AnalyticsStartFetch(workspacePath, tableName, optionsJson);
    public string analyticsGetFetchResult(string token) => AnalyticsGetFetchResult(token);

    /// <summary>
    /// Browser aliases keep the Guarded error handling of their targets, because they only forward.
    /// </summary>
    public Task<string> browseOpen(string url, string optionsJson) => BrowseOpen(url, optionsJson);
    public Task<string> browseSnapshot(string optionsJson) => BrowseSnapshot(optionsJson);
    public Task<string> browseAct(string optionsJson) => BrowseAct(optionsJson);
    public Task<string> browseNetwork(string optionsJson) => BrowseNetwork(optionsJson);
    public Task<string> browseShow(string optionsJson) => BrowseShow(optionsJson);
    public string browseClose() => BrowseClose();
    public Task<string> browseFetch(string url, string optionsJson) => BrowseFetch(url, optionsJson);
    public Task<string> browseScreenshot(string optionsJson) => BrowseScreenshot(optionsJson);
    /// <summary>
    /// Boolean-style setters keep the exact-"true" rule of the PascalCase methods they call.
    /// </summary>
    public string getStartAtLogon() => GetStartAtLogon();
    public void setStartAtLogon(string enabled) => SetStartAtLogon(enabled);
    public string listStandingAgents() => ListStandingAgents();
    public void runStandingAgentNow(string workspace, string agentId) => RunStandingAgentNow(workspace, agentId);
    public void resumeStandingRun(string workspace, string agentId, string conversationId) => ResumeStandingRun(workspace, agentId, conversationId);
    public string getStandingAgentsPaused() => GetStandingAgentsPaused();
    public void setStandingAgentsPaused(string paused) => SetStandingAgentsPaused(paused);
    /// <summary>
    /// The theme, update and standing-agent aliases forward the same way and add no handling of
    /// their own.
    /// </summary>
    public void setTheme(string theme) => SetTheme(theme);
    public string getUpdateStatus() => GetUpdateStatus();
    public Task<string> applyUpdate() => ApplyUpdate();

    /// <summary>
    /// Implemented explicitly, so Dispose is reachable only through an IDisposable reference. It
    /// shuts down the agent CLIs, then the browser, then the analytical store.
    /// </summary>
    void IDisposable.Dispose()
    {
        DisposeAgentClis();
        _browser.Dispose();
        _analytics.Dispose();
    }
}
