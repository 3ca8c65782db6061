using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using WelteTia;

namespace LanroNo.Agents;

/// <summary>
/// One standing-agent run in a hidden WebView2 page, on the UI thread. The page is the app's own
/// bundle with a bridge of its own; it reads what woke it from <c>window.telvirelStandingRun</c>
/// and answers with web messages: <c>ready</c>, <c>ack</c>, <c>reply</c>, <c>needs-human</c> and
/// finally <c>finished</c>, which becomes the run's result.
/// </summary>
internal sealed class RunPage : IDisposable
{
    /// <summary>Far off every screen, as the agent browser tucks its windows.</summary>
    private const double OffScreen = -32000;

    private readonly IAgentHostUi _hostUi;
    private readonly string _agentKey;
    private readonly Action<string> _log;
    private readonly Window _window;
    private readonly TaskCompletionSource<RunResult> _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CoreWebView2Controller? _controller;
    private StandaloneBridgeHost? _bridge;
    private Action<string>? _onReply;
    private Action<string>? _onAck;
    private bool _ready;
    private bool _disposed;

    private RunPage(IAgentHostUi hostUi, string agentKey, Action<string> log)
    {
        _hostUi = hostUi;
        _agentKey = agentKey;
        _log = log;
        // A tool window is never in the taskbar, and this one is never activated either.
        _window = new Window
        {
            Title = BrandingHelper.ProductName + " standing agent",
            Width = 1280,
            Height = 900,
            Left = OffScreen,
            Top = OffScreen,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        // WPF makes the first window it creates the application's main window; a run page's
        // window never keeps that role, so the real main window takes it when it is made.
        if (Application.Current?.MainWindow == _window)
            Application.Current.MainWindow = null;
        _window.Show();
    }

    /// <summary>The prepared page has loaded, said it is ready, and not ended since.</summary>
    public bool IsWarm => _ready && !_finished.Task.IsCompleted;

    /// <summary>
    /// Starts a page for the agent's request trigger ahead of its next request and returns at
    /// once; the page says <c>ready</c> when a request can be handed to it.
    /// </summary>
    public static RunPage Prepare(string distDir, string userDataFolder, string agentBrowserFolder,
                                  string workspacePath, string agentId, string triggerId,
                                  IAgentHostUi hostUi, string agentKey, Action<string> log)
    {
        var page = new RunPage(hostUi, agentKey, log);
        _ = page.StartAsync(distDir, userDataFolder, agentBrowserFolder,
                            Describe(workspacePath, agentId, null, "request", triggerId, null, null, null, null, null, warm: true));
        return page;
    }

    /// <summary>
    /// Hands the request to a warm page and waits for its result. Null, after closing the page,
    /// when the page is not warm, so the caller starts a fresh one.
    /// </summary>
    public static async Task<RunResult?> RunPreparedAsync(RunPage page, long firedAtMs, string requestJson,
                                                          TimeSpan hardTimeout, CancellationToken cancel,
                                                          Action<string>? onReply, Action<string>? onAck)
    {
        if (!page.IsWarm || page._controller == null)
        {
            page.Dispose();
            return null;
        }
        page._onReply = onReply;
        page._onAck = onAck;
        page._controller.CoreWebView2.PostWebMessageAsJson(new JsonObject
        {
            ["type"] = "request",
            ["firedAt"] = firedAtMs,
            ["request"] = Parse(requestJson)
        }.ToJsonString());
        return await page.WaitAsync(hardTimeout, cancel);
    }

    public static Task<RunResult> RunAsync(string distDir, string userDataFolder, string agentBrowserFolder,
                                           string workspacePath, string agentId, string triggerKind, string triggerId,
                                           long firedAtMs, TimeSpan hardTimeout, IAgentHostUi hostUi, string agentKey,
                                           Action<string> log, CancellationToken cancel, string? conversationId,
                                           string? pipelineId, string? failureJson, string? signalJson,
                                           string? requestJson, Action<string>? onReply, Action<string>? onAck)
    {
        var page = new RunPage(hostUi, agentKey, log) { _onReply = onReply, _onAck = onAck };
        _ = page.StartAsync(distDir, userDataFolder, agentBrowserFolder,
                            Describe(workspacePath, agentId, pipelineId, triggerKind, triggerId, firedAtMs,
                                     conversationId, failureJson, signalJson, requestJson, warm: false));
        return page.WaitAsync(hardTimeout, cancel);
    }

    /// <summary>
    /// The run ends with the page's <c>finished</c>, after hardTimeout as failed, or on cancel
    /// (the app quitting) as cancelled; the page is closed at every end.
    /// </summary>
    private async Task<RunResult> WaitAsync(TimeSpan hardTimeout, CancellationToken cancel)
    {
        try
        {
            using (cancel.Register(() => End("cancelled", "The Telvirel app quit before the run finished.")))
            {
                if (await Task.WhenAny(_finished.Task, Task.Delay(hardTimeout)) != _finished.Task)
                    End("failed", $"no result within {hardTimeout.TotalMinutes:0.#} minutes");
                return await _finished.Task;
            }
        }
        finally
        {
            Dispose();
        }
    }

    private async Task StartAsync(string distDir, string userDataFolder, string agentBrowserFolder, string runJson)
    {
        try
        {
            if (!Directory.Exists(distDir))
            {
                End("failed", "Could not find the Telvirel app bundle. Expected dist folder at: " + distDir);
                return;
            }
            var env = await WebView2EnvironmentFactory.GetOrCreateAsync(userDataFolder);
            var hwnd = new WindowInteropHelper(_window).Handle;
            if (_disposed) return;
            _controller = await env.CreateCoreWebView2ControllerAsync(hwnd);
            if (_disposed)
            {
                _controller.Close();
                return;
            }
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, 1280, 900);
            var core = _controller.CoreWebView2;
            core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess) End("failed", $"the page did not load: {e.WebErrorStatus}");
            };
            core.ProcessFailed += (_, e) =>
            {
                if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessExited)
                    End("failed", $"the page's {e.ProcessFailedKind} ({e.Reason})");
            };

            _bridge = new StandaloneBridgeHost(core, () => hwnd, agentBrowserFolder, _log);
            core.AddHostObjectToScript("telvirelBridge", _bridge);
            core.SetVirtualHostNameToFolderMapping("telvirel.local", distDir, CoreWebView2HostResourceAccessKind.DenyCors);
            // Added before navigating, so the run is described before the page's first script.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.telvirelStandingRun = " + runJson + ";");
            if (_disposed) return;
            core.Navigate("https://telvirel.local/standalone.html");
        }
        catch (Exception ex)
        {
            End("failed", ex.Message);
        }
    }

    private void OnMessage(string json)
    {
        JsonObject? message;
        try { message = JsonNode.Parse(json) as JsonObject; }
        catch { return; }
        if (message == null) return;
        switch (Str(message, "type"))
        {
            case "ready":
                _ready = true;
                break;
            case "ack":
                _onAck?.Invoke(Str(message, "text") ?? "");
                break;
            case "reply":
                _onReply?.Invoke(Str(message, "text") ?? "");
                break;
            case "needs-human":
                _hostUi.NeedsHuman(_agentKey, Str(message, "kind") ?? "", Str(message, "detail") ?? "");
                break;
            case "finished":
                _finished.TrySetResult(new RunResult(
                    Str(message, "outcome") ?? "failed",
                    Str(message, "summary") ?? "",
                    (message["neededHuman"] as JsonValue)?.TryGetValue<bool>(out var needed) == true && needed,
                    message["signals"]?.ToJsonString(),
                    Str(message, "conversationId")));
                break;
        }
    }

    private void End(string outcome, string summary)
    {
        if (_finished.TrySetResult(new RunResult(outcome, summary)))
            _log($"[run] {_agentKey}: {outcome}: {summary}");
    }

    /// <summary>Closes the page, its window and its bridge.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        End("cancelled", "The page was closed.");
        // The controller goes before its window does.
        try { _controller?.Close(); } catch { }
        try { _window.Close(); } catch { }
        try { (_bridge as IDisposable)?.Dispose(); } catch { }
        _controller = null;
        _bridge = null;
    }

    /// <summary>
    /// What woke the agent, as the page reads it: the JSON arguments as objects, not as text.
    /// </summary>
    private static string Describe(string workspacePath, string agentId, string? pipelineId, string triggerKind,
                                   string triggerId, long? firedAtMs, string? conversationId, string? failureJson,
                                   string? signalJson, string? requestJson, bool warm)
    {
        var run = new JsonObject
        {
            ["workspace"] = workspacePath,
            ["agentId"] = agentId,
            ["pipelineId"] = pipelineId,
            ["trigger"] = new JsonObject { ["kind"] = triggerKind, ["id"] = triggerId },
            ["firedAt"] = firedAtMs,
            ["conversationId"] = conversationId,
            ["failure"] = Parse(failureJson),
            ["signal"] = Parse(signalJson),
            ["request"] = Parse(requestJson)
        };
        if (warm) run["warm"] = true;
        return run.ToJsonString();
    }

    private static JsonNode? Parse(string? json) => string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json);

    private static string? Str(JsonObject o, string key)
        => (o[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
}
