/*
 * Drives an embedded browser window for an agent: public calls open a page, act on it, read it,
 * list its network traffic, take screenshots, hand it to the user, or fetch an address with the
 * same signed-in profile, and each returns a JSON string with errors in an "error" field. Opening
 * or acting navigates, waits in SettleAsync until the navigation flag, the DevTools-fed request
 * counters and the page's text length go quiet, waits for downloads, then returns a snapshot. Each
 * snapshot records the page address as the agent's baseline, so a later call can tell when the
 * user or the page moved elsewhere. Page errors, refused requests and blocked navigations collect
 * between calls, are reported once and then cleared. A second off-screen view, with scripts
 * disabled and behind a one-slot lock, serves FetchAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelteTia;
using Microsoft.Web.WebView2.Core;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace LanroNo;

public sealed class AgentBrowser : IDisposable
{
    /// <summary>
    /// Sizes in device-independent units; InitialPlacement caps each at ninety per cent of the work
    /// area, so a 1000-unit-high area gives a height of 900 and a 900-unit one gives 810.
    /// </summary>
    private const double DefaultWidth = 1280;
    private const double DefaultHeight = 900;
    /// <summary>
    /// Upper bound on recorded requests; when it is reached, OnRequest drops the oldest entry
    /// before adding the new one, so the list keeps the latest 500.
    /// </summary>
    private const int MaxNetworkEntries = 500;
    /// <summary>
    /// Default ceiling for SettleAsync after opening or acting; callers may pass settleMs, clamped
    /// to 0..60000, and 0 skips the wait entirely.
    /// </summary>
    private const int DefaultSettleMs = 8000;
    /// <summary>
    /// Used twice in SettleAsync: the network must be idle this long, and the text length must then
    /// stay unchanged this long.
    /// </summary>
    private const int QuietWindowMs = 500;
    /// <summary>
    /// A page with fewer visible characters than this is treated as possibly still rendering, and
    /// only counts as settled once BootGraceMs has passed.
    /// </summary>
    private const int NearEmptyChars = 80;
    private const int BootGraceMs = 4000;
    /// <summary>
    /// A request older than this no longer counts as pending, so streams and long polls don't block
    /// settling; it is also the extra wait given to a page that timed out.
    /// </summary>
    private const int LongLivedMs = 3000;
    /// <summary>
    /// 200 MB, that is 209,715,200 bytes; checked once against the announced size and again on
    /// every progress event.
    /// </summary>
    private const long MaxDownloadBytes = 200L * 1024 * 1024;
    /// <summary>
    /// Ceiling for WaitForDownloadsAsync, and also the top of the settleMs range.
    /// </summary>
    private const int DownloadWaitMs = 60_000;

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _userDataFolder;
    private readonly Action<string> _log;
    private Window? _window;
    private Border? _host;

    // Minimizing and closing move the window off-screen instead, so the page and its downloads are still there for
    // the next action. The place is kept.
    private const double TuckedPosition = -32000;
    /// <summary>
    /// True while the window sits at TuckedPosition; _shownLeft and _shownTop then hold where
    /// Reveal puts it back.
    /// </summary>
    private bool _tucked;
    private double _shownLeft;
    private double _shownTop;
    private CoreWebView2Controller? _controller;
    private CoreWebView2? _core;

    private CoreWebView2Environment? _env;
    private string? _agentUrl; // what the agent was last shown, so anything the user did since can be reported
    private string? _downloadFolder;
    /// <summary>
    /// Environment.TickCount64 of the last network, navigation or download event; SettleAsync
    /// measures quiet time against it.
    /// </summary>
    private long _lastNetworkActivity;
    /// <summary>
    /// Set by NavigationStarting and cleared by NavigationCompleted in the agent view; while it is
    /// true SettleAsync never counts the page as settled.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// Set only inside CloseWindow, so the Closing handler lets that close through instead of
    /// tucking the window.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Null means no restriction; otherwise navigations, downloads and (with a served folder)
    /// resources must start with one of these normalized prefixes.
    /// </summary>
    private string[]? _allowedPrefixes;
    /// <summary>
    /// The last navigation or download refused by the prefixes; the next snapshot reports it once
    /// and clears it.
    /// </summary>
    private string? _blockedUrl;
    private string? _servedFolder;
    /// <summary>
    /// True while a folder is served; OnResourceRequested refuses only in this state.
    /// </summary>
    private bool _blockOutside;
    /// <summary>
    /// Tracks whether the catch-all resource filter is registered, so ServeFolder adds or removes
    /// it at most once per change.
    /// </summary>
    private bool _resourceFilterAdded;
    /// <summary>
    /// Replaced before each Navigate call; the NavigationCompleted handler completes whichever
    /// instance is current, and TrySetResult ignores any later completion.
    /// </summary>
    private TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>? _navigationDone;
    private const int MaxReportedProblems = 15; // each list, per chat message, so nothing one page does fills a turn

    /// <summary>
    /// Request id to entry; _networkOrder holds the same ids in arrival order, and both are added
    /// to and cleared together, so every id in the order list is in the dictionary.
    /// </summary>
    private readonly Dictionary<string, NetworkEntry> _network = [];
    private readonly List<string> _networkOrder = [];
    /// <summary>
    /// Request id to the tick it started; OnFinished removes it, and ActiveRequests ignores entries
    /// older than LongLivedMs.
    /// </summary>
    private readonly Dictionary<string, long> _inflight = [];
    /// <summary>
    /// Only cleared when the window closes; callers take its Count as "before" and report entries
    /// from that index on.
    /// </summary>
    private readonly List<DownloadEntry> _downloads = [];
    private readonly List<string> _pageErrors = [];
    private readonly List<string> _blockedRequests = [];

    /// <summary>
    /// <see cref="FetchAsync"/> keeps a page of its own so that requests carry the agent's session and
    /// sign-in, and runs one request at a time on it — so two concurrent fetches must not both wait.
    /// </summary>
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    /// <summary>
    /// Both the visible view and the fetch view open this profile in the same user-data folder,
    /// which is how a fetch carries the agent's cookies and sign-in.
    /// </summary>
    private const string ProfileName = "Agent";

    /// <summary>
    /// Most captures one screenshot call composes, whether stepping slides or scrolling the page.
    /// </summary>
    private const int MaxFrames = 8;
    private const int SlideSettleMs = 1200;

    /// <summary>
    /// Returns "slides|activeIndex|steps": the number of kv-slide elements, the index of the one
    /// with an active attribute (-1 if none), and that slide's seen or active kv-step count; for
    /// example "5|2|1".
    /// </summary>
    private const string DeckStateScript =
        "(() => { const s = [...document.querySelectorAll('kv-slide')]; const a = s.findIndex(x => x.hasAttribute('active')); const st = a < 0 ? 0 : s[a].querySelectorAll('kv-step[seen], kv-step[active]').length; return `${s.length}|${a}|${st}`; })()";

    /// <summary>
    /// A null log becomes a no-op, so the rest of the class calls _log without checks.
    /// </summary>
    public AgentBrowser(string userDataFolder, Action<string>? log = null)
    {
        _userDataFolder = userDataFolder;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Every call sets the allowed prefixes anew from its own options, so omitting allowedPrefixes
    /// removes any earlier restriction.
    /// </summary>
    public async Task<string> OpenAsync(string url, string? optionsJson)
    {
        var options = ParseOptions(optionsJson);
        _allowedPrefixes = ReadPrefixes(options);
        _blockedUrl = null;
        // file: addresses pass only when prefixes are given; then IsAllowed below still requires
        // them to match a prefix.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !(uri.Scheme is "http" or "https" || uri.Scheme == "file" && _allowedPrefixes is not null)
            || uri is null)
            return Error($"Only absolute http/https URLs can be opened, got: {url}");
        if (!IsAllowed(uri.AbsoluteUri))
            return Error("With the web browser switched off, only this workspace's own outputs can be opened, not " +
                         $"{url}.");

        // The view must exist before ServeFolder, which does nothing while _core is null.
        await EnsureStartedAsync();
        ServeFolder(GetString(options, "serveFolder"));
        Reveal(false); // to hand the user a page they must read, use browse_show_for_user
        // The network log, page errors and refused requests restart here, so what the snapshot
        // reports belongs to this page.
        ClearNetwork();
        _pageErrors.Clear();
        _blockedRequests.Clear();
        SetDownloadFolder(options);
        // Downloads from index "before" on are the ones this navigation caused.
        var before = _downloads.Count;
        _agentUrl = null; // this is the new page: what was captured before is a different page's record of it

        // A different fragment on the same page is a navigation to itself, which completes only late or
        // not at all. Get off the page first, then take the request.
        if (_core!.Source is { } current && uri.Fragment.Length > 0
            && WithoutFragment(current) == WithoutFragment(uri.AbsoluteUri))
        {
            // Waits at most five seconds for the blank page; a timeout is ignored and the real
            // navigation goes ahead regardless.
            _navigationDone = new();
            _core.Navigate("about:blank");
            await Task.WhenAny(_navigationDone.Task, Task.Delay(5_000));
        }

        _navigationDone = new();
        _core.Navigate(uri.AbsoluteUri);
        // Timeout defaults to 30 s and is clamped to 1..120 s; a value of 500 becomes 1000.
        var timeoutMs = GetInt(options, "timeoutMs", 30_000, 1_000, 120_000);
        // Task.WhenAny returns the delay task when the timer wins, so inequality with the
        // navigation task means it timed out.
        if (await Task.WhenAny(_navigationDone.Task, Task.Delay(timeoutMs)) != _navigationDone.Task)
        {
            // A page that never finishes loading is still worth reading: give it a moment, then report what it
            // shows rather than turning a reading that worked into an error.
            await SettleAsync(LongLivedMs);
            return await SnapshotJsonAsync(options, null, note:
                $"The page had not finished loading after {timeoutMs / 1000}s; this is what it showed by then.",
                downloadsSince: before);
        }
        // Safe to read .Result here: the comparison above proved this task finished.
        var nav = _navigationDone.Task.Result;
        if (!nav.IsSuccess)
        {
            // A URL that answers with a file aborts the navigation - the request turns into a download.
            // Give the download a moment to be recorded before looking for it.
            if (nav.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
                await Task.Delay(500);
            // A new download entry means the navigation became a file download; that counts as
            // success, and the result reports the download instead of an error.
            if (_downloads.Count > before)
            {
                await WaitForDownloadsAsync(before);
                return new JsonObject
                {
                    ["url"] = _core.Source,
                    ["note"] =
                        "That URL is a file, so it was downloaded rather than opened. The page shown is unchanged.",
                    ["downloads"] = DownloadsSince(before)
                }.ToJsonString(Json);
            }
            return Error($"Navigation failed: {nav.WebErrorStatus} (http {nav.HttpStatusCode}).");
        }

        // A non-null result is a sentence saying why the page had not settled, which the snapshot
        // carries as "unsettled".
        var unsettled = await SettleAsync(GetInt(options, "settleMs", DefaultSettleMs, 0, DownloadWaitMs));
        await WaitForDownloadsAsync(before);
        return await SnapshotJsonAsync(options, nav.HttpStatusCode, unsettled: unsettled, downloadsSince: before);
    }

    /// <summary>
    /// Reads the current page without navigating, adding a note if the address changed since the
    /// agent's last snapshot.
    /// </summary>
    public async Task<string> SnapshotAsync(string? optionsJson)
    {
        if (_core is null) return NotOpen();
        return await SnapshotJsonAsync(ParseOptions(optionsJson), null, note: MovedByUserNote());
    }

    /// <summary>
    /// Runs one user-like action against an element ref from the latest snapshot, then settles and
    /// returns a fresh snapshot, like OpenAsync does after loading.
    /// </summary>
    public async Task<string> ActAsync(string? optionsJson)
    {
        if (_core is null) return NotOpen();
        var options = ParseOptions(optionsJson);
        var action = (GetString(options, "action") ?? "").ToLowerInvariant();
        var @ref = GetString(options, "ref");
        var text = GetString(options, "text") ?? "";
        // Only a JSON true counts; a string "true", a number or a missing key all give false.
        var consent = options.TryGetPropertyValue("consent", out var c) && c is JsonValue cv &&
                      cv.TryGetValue<bool>(out var cb) && cb;
        // Lower-casing above makes "Click" and "CLICK" match; anything else is refused before the
        // window is revealed or any state changes.
        if (action is not ("click" or "press" or "hover" or "type" or "back" or "select" or "scroll"
            or "rightclick"))
        {
            return Error($"Unknown action '{action}'. Use click, type, select, press, hover, rightclick, scroll " +
                         "or back.");
        }

        // Whatever the user did since the agent last acted is reported once, now that the turn has started again.
        Reveal(false);
        // Taken before the action so it compares against the last snapshot, not the page the
        // action leads to.
        var movedNote = MovedByUserNote();

        SetDownloadFolder(options);
        var before = _downloads.Count;
        if (action == "back")
        {
            // Refused when history is empty, so no settle runs on an unchanged page.
            if (!_core.CanGoBack) return Error("There is no previous page in this session.");
            _core.GoBack();
        }
        else if (action == "scroll" && string.IsNullOrEmpty(@ref))
        {
            // Scrolls by ninety per cent of the viewport so some content stays in view; an
            // 800-pixel-high window moves 720 pixels.
            await _core.ExecuteScriptAsync("window.scrollBy(0, Math.round(window.innerHeight * 0.9))");
        }
        else
        {
            if (string.IsNullOrEmpty(@ref)) return Error($"'{action}' needs a ref from the latest snapshot.");
            // The script works on the page and returns a JSON object; its "x"/"y", "error" and
            // "requiresConsent" fields drive the steps below.
            var script = AgentBrowserScripts.Act(@ref, action, text, consent);
            var result = ParseScriptResult(await _core.ExecuteScriptAsync(script));
            if (result is null) return Error("The page returned nothing for that action.");
            // An error or a consent request ends the call here, without settling, and the script's
            // object goes back to the caller with the moved note attached.
            if (result["error"] is not null || result["requiresConsent"] is not null)
            {
                if (movedNote is not null) result["note"] = movedNote;
                return result.ToJsonString(Json);
            }

            // The script reports the element's coordinates, and a DevTools mouse-move to that
            // point is sent on top of what it did itself.
            if (action == "hover" && result["x"] is { } hx && result["y"] is { } hy)
            {
                // Hover effects (CSS :hover, many toolbar buttons) need a real mouse-move event.
                await _core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    JsonSerializer.Serialize(new { type = "mouseMoved", x = hx.GetValue<double>(), y = hy.GetValue<double>() }));
            }
        }

        // A short pause so a navigation or request the action started has begun before SettleAsync
        // starts watching for quiet.
        await Task.Delay(250);
        var unsettled = await SettleAsync(GetInt(options, "settleMs", DefaultSettleMs, 0, DownloadWaitMs));
        await WaitForDownloadsAsync(before);
        return await SnapshotJsonAsync(options, null, note: movedNote, unsettled: unsettled, downloadsSince: before);
    }

    /// <summary>
    /// Lists recorded requests in arrival order, optionally filtered by URL text, with masked
    /// headers and, on request, bodies read back through DevTools.
    /// </summary>
    public async Task<string> NetworkAsync(string? optionsJson)
    {
        if (_core is null) return NotOpen();
        var options = ParseOptions(optionsJson);
        // Without "all", only XHR, Fetch, Document, EventSource and WebSocket entries are kept;
        // images, scripts and the like are hidden.
        var all = options.TryGetPropertyValue("all", out var allNode) && allNode is JsonValue av &&
                  av.TryGetValue<bool>(out var ab) && ab;
        var contains = GetString(options, "urlContains");
        var includeBodies = options.TryGetPropertyValue("includeBodies", out var ib) && ib is JsonValue iv &&
                            iv.TryGetValue<bool>(out var b) && b;
        // bodyChars defaults to 1500 (100..20000) and limit to 60 (1..500).
        var bodyChars = GetInt(options, "bodyChars", 1500, 100, 20_000);
        var limit = GetInt(options, "limit", 60, 1, 500);

        // Filtering is done on the full list first, so "total" counts every match and "shown" only
        // those kept by the limit.
        var selected = _networkOrder.Select(id => (id, _network[id]))
                        .Where(x => all || x.Item2.ResourceType is "XHR" or "Fetch" or "Document"
                                                                or "EventSource" or "WebSocket")
                        .Where(x => contains is null ||
                                    x.Item2.Url.Contains(contains, StringComparison.OrdinalIgnoreCase))
                        .ToList();
        var items = new JsonArray();
        // TakeLast keeps the newest matches: with 200 matches and limit 60, the last 60 are listed
        // and total stays 200.
        foreach (var (id, entry) in selected.TakeLast(limit))
        {
            var item = new JsonObject
            {
                ["method"] = entry.Method,
                ["url"] = entry.Url,
                ["type"] = entry.ResourceType,
                ["status"] = entry.Status,
                ["mimeType"] = entry.MimeType,
                ["bytes"] = entry.Bytes
            };
            if (entry.Failed) item["failed"] = entry.FailureText ?? "failed";
            // Request bodies are cut to 1000 characters with Crop, which appends the full length.
            if (entry.PostData is not null) item["postData"] = Crop(entry.PostData, 1000);
            if (entry.RequestHeaders.Count > 0)
                item["requestHeaders"] = new JsonObject(entry.RequestHeaders.Select(h =>
                    new KeyValuePair<string, JsonNode?>(h.Key, h.Value)));
            // Bodies are fetched only for successful XHR or Fetch responses, one DevTools call
            // each, so a large limit with includeBodies costs one round trip per item.
            if (includeBodies && entry.ResourceType is "XHR" or "Fetch" && entry.Status is >= 200 and < 300)
                item["body"] = await TryGetBodyAsync(id, bodyChars);
            items.Add(item);
        }

        var result = new JsonObject
        {
            ["pageUrl"] = _core.Source,
            ["total"] = selected.Count,
            ["shown"] = items.Count,
            ["filter"] = all ? "all" : "XHR/Fetch/Document",
            ["requests"] = items
        };
        if (MovedByUserNote() is { } note) result["note"] = note;
        return result.ToJsonString(Json);
    }

    /// <summary>
    /// Optionally opens a URL first with the same options, then brings the window forward and tells
    /// the agent to wait for the user.
    /// </summary>
    public async Task<string> ShowForUserAsync(string? optionsJson)
    {
        var options = ParseOptions(optionsJson);
        var url = GetString(options, "url");
        if (_core is null && url is null) return NotOpen();
        if (url is not null)
        {
            var opened = await OpenAsync(url, optionsJson);
            // An open that failed is passed back unchanged and the window is not brought forward.
            if (JsonNode.Parse(opened) is JsonObject obj && obj["error"] is not null) return opened;
        }

        Reveal(activate: true);
        return new JsonObject
        {
            ["shown"] = true,
            ["url"] = _core!.Source,
            ["next"] =
                "The browser window is now in front of the user. Ask them to sign in (or do whatever the page " +
                "needs from them) and to tell you when they are done, then continue with browse_snapshot. Stop " +
                "here until they reply — do not poll."
        }.ToJsonString(Json);
    }

    /// <summary>
    /// Puts a tucked window back where it was shown; with activate false the window returns but is
    /// not focused.
    /// </summary>
    private void Reveal(bool activate)
    {
        if (_window is null) return;
        if (_tucked)
        {
            _window.Left = _shownLeft;
            _window.Top = _shownTop;
            _window.ShowInTaskbar = true;
            _tucked = false;
        }

        if (activate) _window.Activate();
    }

    /// <summary>
    /// Remembers the current position and moves the window far off-screen and out of the taskbar;
    /// the page keeps running because the environment flags stop occluded-window throttling.
    /// </summary>
    private void Tuck()
    {
        if (_window is null || _tucked) return;
        _shownLeft = _window.Left;
        _shownTop = _window.Top;
        _window.ShowInTaskbar = false;
        _window.Left = TuckedPosition;
        _window.Top = TuckedPosition;
        _tucked = true;
    }

    /// <summary>
    /// Where the browser window starts: beside the main window when it fits on the same screen, otherwise at the
    /// right edge of that screen's work area, at most ninety per cent of it in either direction.
    /// </summary>
    private static (double Left, double Top, double Width, double Height) InitialPlacement()
    {
        // Falls back to the primary work area when there is no main window.
        var area = SystemParameters.WorkArea;
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is not null)
        {
            // The owner's own screen, converted from pixels to the DIPs the window is placed in.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle).WorkingArea;
            var scale = VisualTreeHelper.GetDpi(owner);
            // Screen gives pixels, so dividing by the DPI scale gives DIPs; a 2880-pixel-wide
            // screen at 150 per cent becomes 1920 units.
            area = new Rect(screen.Left / scale.DpiScaleX, screen.Top / scale.DpiScaleY,
                screen.Width / scale.DpiScaleX, screen.Height / scale.DpiScaleY);
        }

        var width = Math.Min(DefaultWidth, area.Width * 0.9);
        var height = Math.Min(DefaultHeight, area.Height * 0.9);

        // Default is right-aligned and vertically centred: on a 1920 by 1040 area this gives 1280
        // by 900 at left 640, top 70.
        var left = area.Right - width;
        var top = area.Top + (area.Height - height) / 2.0;

        if (owner is not null && owner.WindowState == WindowState.Normal)
        {
            var ownerRight = owner.Left + owner.ActualWidth;
            // Goes beside the owner only when the whole width fits: owner right edge 700 plus 1280
            // is 1980, past 1920, so left stays 640.
            if (ownerRight + width <= area.Right) left = ownerRight;
            // The top follows the owner's but is clamped so the window stays on screen; on a
            // 1040-high area with height 900 the top falls between 0 and 140.
            top = Math.Max(area.Top, Math.Min(owner.Top, area.Bottom - height));
        }

        return (left, top, width, height);
    }

    /// <summary>
    /// The browser's content is a child HWND sized through <see cref="CoreWebView2Controller.Bounds"/> — it never
    /// learns the window's DPI from the WPF layer — so the page is rasterised at the wrong scale until these are
    /// kept in step with the screen the window is actually on.
    /// </summary>
    private void UpdateBounds()
    {
        if (_controller is null || _window is null || _host is null) return;
        var dpi = VisualTreeHelper.GetDpi(_window);
        // DIPs are multiplied by the window's scale: a 1000 by 700 host at 150 per cent gives 1500
        // by 1050 pixels.
        _controller.Bounds = new System.Drawing.Rectangle(0, 0,
            (int)Math.Round(_host.ActualWidth * dpi.DpiScaleX),
            (int)Math.Round(_host.ActualHeight * dpi.DpiScaleY));
    }

    private string? MovedByUserNote()
    {
        // No note when there is no baseline yet, as after OpenAsync clears it, or when the address
        // still matches.
        if (_core is null || _agentUrl is null || _core.Source == _agentUrl) return null;
        return $"The page changed since your last action, from {_agentUrl} to {_core.Source} — most likely the " +
               "user, who can see and use this window (otherwise the page itself). Work from what is on the page " +
               "now, and do not undo what they did.";
    }

    /// <summary>
    /// Closes only the visible window; the fetch view stays until Dispose.
    /// </summary>
    public string Close()
    {
        CloseWindow();
        return "{\"closed\":true}";
    }

    public void Dispose()
    {
        CloseWindow();
        DisposeFetcher();
    }

    /// <summary>
    /// Drops the view and everything tied to it; the next OpenAsync builds a fresh window through
    /// EnsureStartedAsync because _core is null again.
    /// </summary>
    private void CloseWindow()
    {
        // Must be set before _window.Close, or the Closing handler would cancel the close and tuck
        // the window instead.
        _disposing = true;
        // The controller goes before its window does.
        try { _controller?.Close(); } catch { }
        try { _window?.Close(); } catch { }
        _controller = null;
        _core = null;
        _window = null;
        _host = null;
        _tucked = false;
        _agentUrl = null;
        // The mapping and the filter belonged to the closed browser; the next one sets its own.
        _servedFolder = null;
        _resourceFilterAdded = false;
        // Download entries go too, so "before" counts taken after this start again from zero.
        _downloads.Clear();
        _disposing = false;
        ClearNetwork();
    }

    private static Task<CoreWebView2Environment> CreateEnvironmentAsync(string userDataFolder)
    {
        // The flags keep the page rendering and its timers running while the window is covered or off-screen;
        // single sign-on lets company sign-in use the Windows account.
        var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments:
            "--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows " +
            "--disable-renderer-backgrounding --disable-background-timer-throttling")
        {
            AllowSingleSignOnUsingOSPrimaryAccount = true
        };
        // A null browser folder asks for the installed runtime.
        return CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
    }

    // ------------------------------------------------------------------
    // One-shot request for the agent's own page, using the agent's session.
    // ------------------------------------------------------------------
    //
    // The web fetch tool fetches anonymously. A page can answer that fetch
    // with an empty body or a sign-in page; this page is already signed in,
    // and its requests are shaped the way a page's are.

    private Window? _fetchWindow;
    /// <summary>
    /// State of the off-screen fetch view, created lazily by EnsureFetcherAsync and reset by
    /// DisposeFetcher.
    /// </summary>
    private CoreWebView2Environment? _fetchEnv;
    private CoreWebView2Controller? _fetchController;
    private CoreWebView2? _fetchCore;
    /// <summary>
    /// Set by the fetch view's DownloadStarting handler; FetchAsync clears it before each request
    /// and checks it after.
    /// </summary>
    private bool _fetchDownloadRefused;
    /// <summary>
    /// 50 MB cap on a fetched body; ReadBodyAsync stops reading there and marks the result
    /// truncated.
    /// </summary>
    private const int MaxFetchBytes = 50 * 1024 * 1024;

    /// <summary>
    /// Requests an address with the agent's signed-in session and returns the response as text.
    /// </summary>
    public async Task<string> FetchAsync(string url, string? optionsJson)
    {
        // Validation, header building and option parsing all happen before the lock, so a bad
        // request fails without waiting for another fetch.
        var options = ParseOptions(optionsJson);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            return Error($"Only absolute http/https addresses can be requested, got: {url}");

        var method = (GetString(options, "method") ?? "GET").ToUpperInvariant();
        if (method is not ("GET" or "POST"))
            return Error($"Method must be GET or POST, got: {method}");
        var body = method == "POST" ? GetString(options, "body") : null;
        var timeoutMs = GetInt(options, "timeoutMs", 30_000, 1_000, 300_000);

        var headers = new StringBuilder();
        if (options["headers"] is JsonObject headerNodes)
        {
            foreach (var (name, node) in headerNodes)
            {
                // String values are used as they are; other JSON values use their JSON text, so 5
                // becomes "5" and true becomes "true".
                var value = node is JsonValue jv && jv.TryGetValue<string>(out var s)
                    ? s ?? "" : node?.ToJsonString() ?? "";
                // A CR or LF could start another header line in the raw header block, and a colon
                // in the name would split it, so either ends the call.
                if (name.IndexOfAny(['\r', '\n', ':']) >= 0 || value.IndexOfAny(['\r', '\n']) >= 0)
                    return Error($"Header \"{name}\" is not valid.");
                // A cookie header is skipped; the profile's own cookies go with the request.
                if (name.Equals("cookie", StringComparison.OrdinalIgnoreCase)) continue;
                headers.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        await _fetchLock.WaitAsync();
        try
        {
            await EnsureFetcherAsync();
            var core = _fetchCore!;
            // Reset per request because the same view serves every fetch.
            _fetchDownloadRefused = false;

            // Starts as the requested address and follows each redirect through
            // NavigationStarting.
            string? expected = uri.AbsoluteUri;
            CoreWebView2WebResourceResponseView? documentResponse = null;
            string? responseUrl = null;
            Task<Stream>? content = null;
            var done = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // The URL this navigation will end at — for a page that answers with a redirect it is
            // the second navigation's URL, not the one asked for.
            void onStarting(object? sender, CoreWebView2NavigationStartingEventArgs e) => expected = e.Uri;
            // The first non-redirect response whose address, ignoring fragment and case, matches
            // the navigation's current target is taken as the document; later responses such as
            // frames are ignored.
            void onResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                // A redirect's own answer is never the document; the one after it is.
                if (documentResponse is not null
                    || e.Response.StatusCode is >= 300 and < 400
                    || !string.Equals(WithoutFragment(e.Request.Uri), WithoutFragment(expected!), StringComparison.OrdinalIgnoreCase))
                    return;
                documentResponse = e.Response;
                responseUrl = e.Request.Uri;
                // The body read starts at once, while the response is still at hand; ReadBodyAsync
                // awaits it after navigation completes.
                content = e.Response.GetContentAsync();
            }
            void onLoaded(object? sender, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e);

            core.NavigationStarting += onStarting;
            core.WebResourceResponseReceived += onResponse;
            core.NavigationCompleted += onLoaded;
            try
            {
                // A POST body is sent as UTF-8 bytes; GET sends no body even if one was given.
                Stream? postData = body is null ? null : new MemoryStream(Encoding.UTF8.GetBytes(body));
                var request = _fetchEnv!.CreateWebResourceRequest(uri.AbsoluteUri, method, postData,
                    headers.ToString());
                core.NavigateWithWebResourceRequest(request);

                // On timeout the navigation is stopped so the next fetch starts from an idle view.
                if (await Task.WhenAny(done.Task, Task.Delay(timeoutMs)) != done.Task)
                {
                    core.Stop();
                    return Error($"No answer from {uri.Host} within {timeoutMs / 1000} s.");
                }
                if (_fetchDownloadRefused)
                    return Error("That address answers with a file download. This node reads pages and data, not " +
                                 "downloads.");
                var nav = done.Task.Result;
                // No matched response means nothing usable arrived, so the navigation's error
                // status is reported.
                if (documentResponse is null)
                    return Error($"The request to {uri.Host} failed: {nav.WebErrorStatus}.");

                var contentType = documentResponse.Headers.Contains("Content-Type")
                    ? documentResponse.Headers.GetHeader("Content-Type")
                    : null;
                var (text, truncated) = await ReadBodyAsync(content, contentType);
                // The matched response's address is the final one; core.Source is used only when
                // none was recorded.
                var final = responseUrl ?? core.Source;
                return new JsonObject
                {
                    ["status"] = documentResponse.StatusCode,
                    ["url"] = uri.AbsoluteUri,
                    ["finalUrl"] = final,
                    ["redirected"] = !string.Equals(
                        WithoutFragment(final), WithoutFragment(uri.AbsoluteUri), StringComparison.Ordinal),
                    ["contentType"] = contentType,
                    ["body"] = text,
                    ["truncated"] = truncated
                }.ToJsonString(Json);
            }
            finally
            {
                // Handlers are detached even on early returns, so the next request starts with
                // only its own.
                core.NavigationStarting -= onStarting;
                core.WebResourceResponseReceived -= onResponse;
                core.NavigationCompleted -= onLoaded;
            }
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    // Decodes with the encoding the response itself declares — many pages are
    // not UTF-8, and mojibake is worse than no text.
    private static async Task<(string? Text, bool Truncated)> ReadBodyAsync(Task<Stream>? content,
        string? contentType)
    {
        // A failed body read gives a null text, not an error, so the status and headers still get
        // reported.
        Stream? stream;
        try { stream = content is null ? null : await content; }
        catch (Exception) { stream = null; }
        if (stream is null) return (null, false);

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        var truncated = false;
        while ((read = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
        {
            // With 49.98 MB already stored and an 80 KB read, only the remaining room is written,
            // truncated becomes true and reading stops.
            var room = MaxFetchBytes - (int)buffer.Length;
            if (read > room)
            {
                buffer.Write(chunk, 0, room);
                truncated = true;
                break;
            }
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer avoids a copy; only the first Length bytes are valid, which is why the length
        // is passed.
        return (CharsetOf(contentType).GetString(buffer.GetBuffer(), 0, (int)buffer.Length), truncated);
    }

    /// <summary>
    /// For "text/html; charset=\"iso-8859-1\"; x" the name becomes iso-8859-1; no charset or an
    /// unknown name falls back to UTF-8.
    /// </summary>
    private static Encoding CharsetOf(string? contentType)
    {
        var i = contentType?.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) ?? -1;
        if (i < 0) return Encoding.UTF8;
        var name = contentType![(i + "charset=".Length)..].Split(';')[0].Trim().Trim('"');
        try { return Encoding.GetEncoding(name); }
        catch { return Encoding.UTF8; }
    }

    /// <summary>
    /// Builds the view once; a process failure disposes it, and the next fetch builds a fresh one.
    /// </summary>
    private async Task EnsureFetcherAsync()
    {
        if (_fetchCore is not null) return;

        _fetchWindow = new Window
        {
            Title = BrandingHelper.ProductName + " signed-in requests",
            Width = 800,
            Height = 600
        };
        // Placed off-screen, not activated and kept out of the taskbar, so it stays out of the
        // user's way while still hosting a live view.
        _fetchWindow.Left = TuckedPosition;
        _fetchWindow.Top = TuckedPosition;
        _fetchWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        _fetchWindow.WindowStyle = WindowStyle.ToolWindow;
        _fetchWindow.ShowInTaskbar = false;
        _fetchWindow.ShowActivated = false;
        _fetchWindow.Show();

        var hwnd = new WindowInteropHelper(_fetchWindow).Handle;
        Directory.CreateDirectory(_userDataFolder);
        // Same folder and profile as the visible view, which is what shares the signed-in session.
        _fetchEnv = await CreateEnvironmentAsync(_userDataFolder);
        var options = _fetchEnv.CreateCoreWebView2ControllerOptions();
        options.ProfileName = ProfileName;
        _fetchController = await _fetchEnv.CreateCoreWebView2ControllerAsync(hwnd, options);
        _fetchController.Bounds = new System.Drawing.Rectangle(0, 0, 800, 600);
        var core = _fetchController.CoreWebView2;

        var settings = core.Settings;
        // Scripts are off, so the fetched page's own code never runs and the body is what the
        // server sent.
        settings.IsScriptEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = false;

        // Only http, https and about: addresses may load; any other scheme is cancelled.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
        };
        // Marking it handled without navigating drops popups entirely.
        core.NewWindowRequested += (_, e) => { e.Handled = true; };
        core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; };
        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
            _fetchDownloadRefused = true;
        };

        // This page loads no images, media, fonts, stylesheets or scripts.
        foreach (var context in new[]
        {
            CoreWebView2WebResourceContext.Image,
            CoreWebView2WebResourceContext.Media,
            CoreWebView2WebResourceContext.Font,
            CoreWebView2WebResourceContext.Stylesheet,
            CoreWebView2WebResourceContext.Script
        })
            core.AddWebResourceRequestedFilter("*", context);
        var env = _fetchEnv;
        // Every image, media, font, stylesheet or script request gets an empty 204, so only the
        // document itself is fetched from the network.
        core.WebResourceRequested += (_, e) =>
            e.Response = env.CreateWebResourceResponse(null, 204, "No Content", "");

        // The view is dropped after logging, so later fetches rebuild it rather than using a dead
        // view.
        core.ProcessFailed += (_, e) =>
        {
            _log($"signed-in request view failed: {e.ProcessFailedKind} {e.Reason}");
            DisposeFetcher();
        };

        _fetchCore = core;
    }

    /// <summary>
    /// Each close is wrapped because a failed view may already be gone; the fields are cleared
    /// regardless so EnsureFetcherAsync starts over.
    /// </summary>
    private void DisposeFetcher()
    {
        try { _fetchController?.Close(); }
        catch { }
        try { _fetchWindow?.Close(); }
        catch { }
        _fetchController = null;
        _fetchCore = null;
        _fetchEnv = null;
        _fetchWindow = null;
    }

    /// <summary>
    /// Builds the visible window and its view once; later calls return at once until CloseWindow or
    /// a browser-process failure clears _core.
    /// </summary>
    private async Task EnsureStartedAsync()
    {
        if (_core is not null) return;
        var (left, top, width, height) = InitialPlacement();

        _host = new Border();
        _window = new Window
        {
            Title = BrandingHelper.ProductName + " agent browser",
            Content = _host,
            Width = width,
            Height = height,
            Left = left,
            Top = top,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = true,
            ShowActivated = false
        };
        _window.Closing += (_, e) =>
        {
            // Closing would dispose the browser for the rest of the turn: move it away instead, and let the next action
            // bring it back along with everything the page still was.
            if (_disposing) return;
            e.Cancel = true;
            Tuck();
        };
        // Minimizing tucks the window away too, so the page and its downloads stay where the next action finds them.
        _window.StateChanged += (_, _) =>
        {
            // Setting the state back to Normal before tucking means a later Reveal shows an
            // ordinary window, not a minimized one.
            if (_window!.WindowState != WindowState.Minimized) return;
            _window.WindowState = WindowState.Normal;
            Tuck();
        };
        // Both events resize the view, since its pixel size depends on the host's size and on the
        // screen's DPI.
        _host.SizeChanged += (_, _) => UpdateBounds();
        _window.DpiChanged += (_, _) => UpdateBounds();
        // The window handle the view is created on exists only once the window has been shown.
        _window.Show();

        // The agent's page uses its own profile inside the user-data folder.
        var hwnd = new WindowInteropHelper(_window).Handle;
        Directory.CreateDirectory(_userDataFolder);
        _env = await CreateEnvironmentAsync(_userDataFolder);
        var options = _env.CreateCoreWebView2ControllerOptions();
        options.ProfileName = ProfileName;
        _controller = await _env.CreateCoreWebView2ControllerAsync(hwnd, options);
        UpdateBounds();
        // UpdateBounds runs first so the view becomes visible at its proper size.
        _controller.IsVisible = true;
        var core = _controller.CoreWebView2;

        core.DocumentTitleChanged += (_, _) =>
        {
            if (_window is not null)
                _window.Title = BrandingHelper.ProductName + " agent browser — " + core.DocumentTitle;
        };

        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false; // no alert()/confirm() popups to block the page
        settings.AreDevToolsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            var aboutPage = e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
            var httpish = e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            var localFile = _allowedPrefixes is not null &&
                            e.Uri.StartsWith("file:///", StringComparison.OrdinalIgnoreCase);

            // Refused if the scheme is none of about, http(s) or (with prefixes) file, or if a
            // non-about address fails the prefixes; the address is only recorded for reporting
            // when prefixes are active.
            if (!(aboutPage || httpish || localFile) || !aboutPage && !IsAllowed(e.Uri))
            {
                if (_allowedPrefixes is not null) _blockedUrl = e.Uri;
                e.Cancel = true;
                return;
            }

            // The flag and tick mark activity so SettleAsync waits for this navigation to
            // complete.
            _navigating = true;
            Touch();
        };
        core.NavigationCompleted += (_, e) =>
        {
            _navigating = false;
            Touch();
            _navigationDone?.TrySetResult(e);
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Pages call window.open and use target=_blank constantly;
            // follow in place rather than blocking the flow.
            e.Handled = true;
            // Both http and https start with "http"; other schemes from window.open are dropped.
            if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) core.Navigate(e.Uri);
        };
        core.DownloadStarting += (_, e) => OnDownloadStarting(e);
        core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; };
        core.ProcessFailed += (_, e) =>
        {
            _log($"agent browser process failed: {e.ProcessFailedKind} {e.Reason} exit={e.ExitCode} " +
                 $"{e.ProcessDescription}");
            // Only a lost browser process disposes everything; renderer failures are logged and
            // the view is kept.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Dispose();
        };

        // DevTools network events are sent only after Network.enable, so this comes before
        // subscribing; these feed _network, _inflight and the activity tick.
        await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
        core.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent")
            .DevToolsProtocolEventReceived += (_, e) => OnRequest(e.ParameterObjectAsJson);
        core.GetDevToolsProtocolEventReceiver("Network.responseReceived")
            .DevToolsProtocolEventReceived += (_, e) => OnResponse(e.ParameterObjectAsJson);
        core.GetDevToolsProtocolEventReceiver("Network.loadingFinished")
            .DevToolsProtocolEventReceived += (_, e) => OnFinished(e.ParameterObjectAsJson, failed: false);
        core.GetDevToolsProtocolEventReceiver("Network.loadingFailed")
            .DevToolsProtocolEventReceived += (_, e) => OnFinished(e.ParameterObjectAsJson, failed: true);

        // Runtime.enable is what makes exceptions and console calls arrive as events.
        await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
        await core.CallDevToolsProtocolMethodAsync("Log.enable", "{}"); // CSP and mixed-content problems
        core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown")
            .DevToolsProtocolEventReceived += (_, e) => OnPageProblem(e.ParameterObjectAsJson, "exception");
        core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled")
            .DevToolsProtocolEventReceived += (_, e) => OnPageProblem(e.ParameterObjectAsJson, "console");
        core.GetDevToolsProtocolEventReceiver("Log.entryAdded")
            .DevToolsProtocolEventReceived += (_, e) => OnPageProblem(e.ParameterObjectAsJson, "log");

        // Always subscribed, but requests reach it only while ServeFolder has added the catch-all
        // filter.
        core.WebResourceRequested += OnResourceRequested;

        _core = core;
    }

    /// <summary>
    /// Polls every 150 ms until the page counts as settled (returns null) or maxMs runs out
    /// (returns why not).
    /// </summary>
    private async Task<string?> SettleAsync(int maxMs)
    {
        var cap = Stopwatch.StartNew();
        int? lastLength = null;
        long stableSince = 0;
        var busy = "still loading";

        while (cap.ElapsedMilliseconds < maxMs)
        {
            var now = cap.ElapsedMilliseconds;
            // Milliseconds since the last Touch, from any request, response, finish, navigation or
            // download event.
            var quiet = Environment.TickCount64 - _lastNetworkActivity;
            var pending = ActiveRequests();
            // Up to two fresh pending requests are tolerated; older ones were already left out by
            // ActiveRequests.
            if (!_navigating && pending <= 2 && quiet >= QuietWindowMs)
            {
                var length = await TextLengthAsync();
                // A new length restarts the stability clock; only an unchanged length for
                // QuietWindowMs can end the loop, and then a page under 80 characters still waits
                // until 4 s have passed.
                if (length != lastLength)
                {
                    lastLength = length;
                    stableSince = now;
                }
                else if (now - stableSince >= QuietWindowMs)
                {
                    // A nearly empty page may still be rendering; it counts as settled once the boot grace is over.
                    if (length >= NearEmptyChars || now >= BootGraceMs) return null;
                }

                // Remembers why the page was still busy, so the timeout message can say so.
                busy = length < NearEmptyChars ? "the page is still nearly empty" : "the page text was still changing";
            }
            else
            {
                busy = _navigating ? "still navigating" : $"{pending} requests still in flight";
            }

            await Task.Delay(150);
        }

        // maxMs is in whole seconds in the text: 8000 reads as "8s", and a 500 ms cap reads as
        // "0s".
        return $"Read after {maxMs / 1000}s without the page settling ({busy}); it may not be finished.";
    }

    /// <summary>
    /// With requests started 100 ms, 2 s and 5 s ago, this returns 2.
    /// </summary>
    private int ActiveRequests()
    {
        var now = Environment.TickCount64;
        return _inflight.Values.Count(started => now - started < LongLivedMs);
    }

    /// <summary>
    /// The length of document.body.innerText; a missing body, an unparsable result or a script
    /// failure all count as 0.
    /// </summary>
    private async Task<int> TextLengthAsync()
    {
        try
        {
            var raw = await _core!.ExecuteScriptAsync("document.body ? document.body.innerText.length : 0");
            return int.TryParse(raw, out var n) ? n : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Builds the reply shared by opening, reading and acting; it also consumes the one-time
    /// reports and sets the baseline for MovedByUserNote.
    /// </summary>
    private async Task<string> SnapshotJsonAsync(JsonObject options, int? httpStatus, string? note = null,
        string? unsettled = null, int? downloadsSince = null)
    {
        // maxChars defaults to 12000 and is clamped to 1000..60000 before it goes into the page
        // script.
        var maxChars = GetInt(options, "maxChars", 12_000, 1_000, 60_000);
        var result = ParseScriptResult(await _core!.ExecuteScriptAsync(AgentBrowserScripts.Snapshot(maxChars)));
        if (result is null) return Error("Could not read the page.");

        if (httpStatus is not null) result["httpStatus"] = httpStatus.Value;
        // Counts only XHR and Fetch entries among those recorded.
        result["networkRequests"] = _networkOrder.Count(IsPageRequest);
        if (note is not null) result["note"] = note;
        // Reported once, then cleared, so the next snapshot doesn't repeat it.
        if (_blockedUrl is not null)
        {
            result["blocked"] = "The page tried to go to " + _blockedUrl +
                                ", which is outside this workspace's own outputs; it was stopped. Turning on " +
                                "\"Allow the web browser\" would allow it.";
            _blockedUrl = null;
        }
        if (unsettled is not null) result["unsettled"] = unsettled;
        // Only downloads started since the caller's index are listed.
        if (downloadsSince is { } since && _downloads.Count > since)
            result["downloads"] = DownloadsSince(since);
        // Errors gathered since the last snapshot are handed over and cleared, so each is reported
        // once.
        if (_pageErrors.Count > 0)
        {
            result["pageErrors"] = new JsonArray(_pageErrors.Select(s => JsonValue.Create(s)).ToArray());
            _pageErrors.Clear();
        }
        if (_blockedRequests.Count > 0)
        {
            result["blockedRequests"] = new JsonArray(_blockedRequests.Select(s => JsonValue.Create(s)).ToArray());
            result["blockedNote"] = "This project page asked for these from outside its own folder; they were " +
                                    "refused, as they will be once it is published. Bundle what it needs into the " +
                                    "folder.";
            _blockedRequests.Clear();
        }

        // The address this snapshot showed becomes the baseline a later call compares against.
        _agentUrl = _core.Source;
        return result.ToJsonString(Json);
    }

    /// <summary>
    /// Handles a DevTools requestWillBeSent event; a repeated id, as happens on redirects,
    /// overwrites its entry but keeps its place in the order.
    /// </summary>
    private void OnRequest(string json)
    {
        try
        {
            var obj = JsonNode.Parse(json)!.AsObject();
            var id = obj["requestId"]!.GetValue<string>();
            var request = obj["request"]!.AsObject();
            if (!_network.ContainsKey(id))
            {
                // When full, the oldest id is removed from both collections so they stay in step.
                if (_networkOrder.Count >= MaxNetworkEntries)
                {
                    _network.Remove(_networkOrder[0]);
                    _networkOrder.RemoveAt(0);
                }
                _networkOrder.Add(id);
            }

            // A new entry replaces any old one, so status and size from an earlier redirect hop
            // are not carried over.
            _network[id] = new NetworkEntry
            {
                Url = request["url"]?.GetValue<string>() ?? "",
                Method = request["method"]?.GetValue<string>() ?? "",
                ResourceType = obj["type"]?.GetValue<string>() ?? "Other",
                PostData = request["postData"]?.GetValue<string>(),
                RequestHeaders = SafeHeaders(request["headers"] as JsonObject)
            };
            // Marks the request pending from now; it stays so until loadingFinished or
            // loadingFailed arrives.
            _inflight[id] = Environment.TickCount64;
            Touch();
        }
        catch
        {
            // A malformed event must not break tool calls.
        }
    }

    /// <summary>
    /// Adds status and MIME type to a known request; responses for ids no longer recorded are
    /// ignored.
    /// </summary>
    private void OnResponse(string json)
    {
        try
        {
            var obj = JsonNode.Parse(json)!.AsObject();
            if (!_network.TryGetValue(obj["requestId"]!.GetValue<string>(), out var entry)) return;
            var response = obj["response"]!.AsObject();
            entry.Status = response["status"]?.GetValue<int>();
            entry.MimeType = response["mimeType"]?.GetValue<string>();
            Touch();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ends the pending state whether or not the id is still recorded, so evicted requests don't
    /// keep SettleAsync waiting.
    /// </summary>
    private void OnFinished(string json, bool failed)
    {
        try
        {
            var obj = JsonNode.Parse(json)!.AsObject();
            var id = obj["requestId"]!.GetValue<string>();
            _inflight.Remove(id);
            if (_network.TryGetValue(id, out var entry))
            {
                if (failed)
                {
                    entry.Failed = true;
                    entry.FailureText = obj["errorText"]?.GetValue<string>();
                }
                else
                {
                    // The size is the encoded byte count DevTools reports, before any
                    // decompression.
                    entry.Bytes = obj["encodedDataLength"]?.GetValue<double>();
                }
            }

            Touch();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Asks DevTools for the stored response body; binary bodies are not returned, and a failure
    /// yields a message instead of an error.
    /// </summary>
    private async Task<JsonNode?> TryGetBodyAsync(string requestId, int maxChars)
    {
        try
        {
            var raw = await _core!.CallDevToolsProtocolMethodAsync("Network.getResponseBody",
                JsonSerializer.Serialize(new { requestId }));
            var body = JsonNode.Parse(raw)!.AsObject();
            if (body["base64Encoded"]?.GetValue<bool>() == true) return "(binary body omitted)";
            return Crop(body["body"]?.GetValue<string>() ?? "", maxChars);
        }
        catch
        {
            return "(body no longer available — reload the page and ask again)";
        }
    }

    /// <summary>
    /// Substrings, not names: any header whose lower-case name contains one of these has its value
    /// withheld.
    /// </summary>
    private static readonly string[] SensitiveHeaderParts =
        ["authorization", "cookie", "token", "api-key", "apikey", "secret", "signature", "session"];

    /// <summary>
    /// Leaves out headers every browser request carries, masks sensitive ones and crops the rest to
    /// 200 characters.
    /// </summary>
    private static Dictionary<string, string> SafeHeaders(JsonObject? headers)
    {
        var result = new Dictionary<string, string>();
        if (headers is null) return result;
        foreach (var (name, node) in headers)
        {
            var lower = name.ToLowerInvariant();
            if (lower is "user-agent" or "referer" or "origin" or "accept-language" or "accept-encoding" ||
                lower.StartsWith("sec-"))
                continue;
            // "X-Api-Key" lower-cases to "x-api-key", which contains "api-key", so only its
            // presence is shown.
            result[name] = SensitiveHeaderParts.Any(lower.Contains)
                ? "[present, value withheld]"
                : Crop(node?.ToString() ?? "", 200);
        }

        return result;
    }

    /// <summary>
    /// Refuses every download while prefixes are active; otherwise records the download, enforces
    /// the size limit and redirects the file to a chosen folder.
    /// </summary>
    private void OnDownloadStarting(CoreWebView2DownloadStartingEventArgs e)
    {
        // With the web browser switched off, nothing is downloaded.
        if (_allowedPrefixes is not null)
        {
            _blockedUrl = e.DownloadOperation.Uri;
            e.Cancel = true;
            return;
        }

        var operation = e.DownloadOperation;
        // The name comes from the browser's proposed path, then invalid characters are replaced.
        var name = SafeFileName(Path.GetFileName(e.ResultFilePath));
        var entry = new DownloadEntry
        {
            Name = name, Url = operation.Uri, MimeType = operation.MimeType, StartedAt = DateTimeOffset.Now
        };
        _downloads.Add(entry);
        Touch();

        // Checked only when the size is known up front; unknown sizes are caught by the progress
        // handler below.
        if (operation.TotalBytesToReceive is { } total && total > MaxDownloadBytes)
        {
            e.Cancel = true;
            entry.State = "refused";
            // Whole megabytes by integer division: a 314,572,800-byte file reads "300 MB is over
            // the 200 MB limit".
            entry.Reason = $"{total / 1_048_576} MB is over the {MaxDownloadBytes / 1_048_576} MB limit";
            return;
        }

        // Order of choice: the caller's folder, then the folder the browser proposed, then the
        // user profile.
        var folder = _downloadFolder ?? Path.GetDirectoryName(e.ResultFilePath)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Directory.CreateDirectory(folder);
        // An existing file is never overwritten; UniquePath numbers the new one instead.
        entry.Path = UniquePath(folder, name);
        e.ResultFilePath = entry.Path; // never the browser-managed temp path
        // Handled means the browser shows no download UI of its own for this file.
        e.Handled = true;

        // Sets the reason before cancelling; the Interrupted branch below then keeps it instead of
        // the browser's reason.
        operation.BytesReceivedChanged += (_, _) =>
        {
            if (operation.BytesReceived > MaxDownloadBytes && entry.State == "in progress")
            {
                entry.Reason = $"over the {MaxDownloadBytes / 1_048_576} MB limit";
                operation.Cancel();
            }
        };
        operation.StateChanged += (_, _) =>
        {
            if (operation.State == CoreWebView2DownloadState.Completed)
            {
                entry.State = "completed";
                entry.CompletedAt = DateTimeOffset.Now;
                try
                {
                    // The size on disk is preferred; if the file can't be read, the count of bytes
                    // received is used.
                    entry.Bytes = new FileInfo(entry.Path).Length;
                }
                catch
                {
                    entry.Bytes = operation.BytesReceived;
                }
            }
            else if (operation.State == CoreWebView2DownloadState.Interrupted)
            {
                entry.State = "interrupted";
                // ??= keeps a reason set earlier, such as the size limit, over the browser's
                // interrupt reason.
                entry.Reason ??= operation.InterruptReason.ToString();
            }

            Touch();
        };
    }

    /// <summary>Waits, with a ceiling, for downloads that began since <paramref name="since"/>.</summary>
    private async Task WaitForDownloadsAsync(int since)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 200 ms and stops when none of the new downloads is still in progress or
        // after 60 s, whichever comes first.
        while (_downloads.Skip(since).Any(d => d.State == "in progress") && clock.ElapsedMilliseconds < DownloadWaitMs)
            await Task.Delay(200);
    }

    /// <summary>
    /// One object per download since the index; path, size and completion time appear only for
    /// completed ones.
    /// </summary>
    private JsonArray DownloadsSince(int since)
    {
        var array = new JsonArray();
        foreach (var d in _downloads.Skip(since))
        {
            var node = new JsonObject
            {
                ["name"] = d.Name,
                ["state"] = d.State,
                ["url"] = d.Url,
                ["mimeType"] = d.MimeType,
                ["startedAt"] = d.StartedAt.ToString("o")
            };
            if (d.State == "completed")
            {
                node["path"] = d.Path;
                node["bytes"] = d.Bytes;
                node["completedAt"] = d.CompletedAt?.ToString("o");
            }

            if (d.State == "in progress") node["reason"] = $"still downloading after {DownloadWaitMs / 1000}s";
            // A recorded reason replaces the "still downloading" text set just above.
            if (d.Reason is not null) node["reason"] = d.Reason;
            array.Add(node);
        }

        return array;
    }

    /// <summary>
    /// Read on every call, so a call without a valid fully qualified downloadFolder goes back to
    /// the browser's folder.
    /// </summary>
    private void SetDownloadFolder(JsonObject options)
    {
        var folder = GetString(options, "downloadFolder");
        _downloadFolder = !string.IsNullOrWhiteSpace(folder) && Path.IsPathFullyQualified(folder) ? folder : null;
    }

    // Whatever the page names the file, it is saved under a name Windows can hold.
    private static string SafeFileName(string name)
    {
        // "a:b?.pdf" becomes "a_b_.pdf"; a name that ends up blank becomes "download".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "download" : name;
    }

    /// <summary>
    /// Adds a counter before the extension until the name is free: "report.pdf", then "report
    /// (2).pdf", then "report (3).pdf".
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var n = 2;
        while (File.Exists(path)) path = Path.Combine(folder, $"{stem} ({n++}){extension}");
        return path;
    }

    /// <summary>
    /// The host name the served folder is mapped to in ServeFolder and cleared from in
    /// CloseWindow's successor view.
    /// </summary>
    private const string WorkspaceHost = "telvirel-workspace.local";

    /// <summary>Maps the folder pages may reach at a stable host name, so links between project files keep working.</summary>
    private void ServeFolder(string? folder)
    {
        // Does nothing before the view exists, which is why OpenAsync calls it after
        // EnsureStartedAsync.
        if (_core is null) return;
        var active = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder);
        // Remaps only when the folder differs, ignoring case; the same folder again leaves the
        // mapping as it is.
        if (active && !string.Equals(_servedFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            if (_servedFolder is not null) _core.ClearVirtualHostNameToFolderMapping(WorkspaceHost);
            _core.SetVirtualHostNameToFolderMapping(WorkspaceHost, folder!, CoreWebView2HostResourceAccessKind.DenyCors);
            _servedFolder = folder;
        }
        else if (!active && _servedFolder is not null)
        {
            _core.ClearVirtualHostNameToFolderMapping(WorkspaceHost);
            _servedFolder = null;
        }

        // Outside requests are refused only while a folder is served, even if prefixes are set.
        _blockOutside = active;

        // Observing every resource is what lets an outside one be refused, which is the behaviour that matters once
        // a project is published.
        if (active && !_resourceFilterAdded)
        {
            _core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _resourceFilterAdded = true;
        }
        else if (!active && _resourceFilterAdded)
        {
            _core.RemoveWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _resourceFilterAdded = false;
        }
    }

    /// <summary>
    /// Answers a request outside the prefixes with a 403 instead of letting it reach the network;
    /// with no prefixes IsAllowed passes everything.
    /// </summary>
    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!_blockOutside || _env is null) return;
        var url = e.Request.Uri;
        // Inline data, blob and about addresses never leave the page, so they are always let
        // through.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || IsAllowed(url)) return;
        e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked", "Content-Type: text/plain");
        var shown = Crop(url, 200);
        // Keeps at most 15 distinct addresses, each cropped to 200 characters, until the next
        // snapshot clears them.
        if (_blockedRequests.Count < MaxReportedProblems && !_blockedRequests.Contains(shown))
            _blockedRequests.Add(shown);
    }

    /// <summary>Logs what the page itself reports as wrong — errors, CSP violations, mixed content.</summary>
    private void OnPageProblem(string json, string kind)
    {
        try
        {
            // Once 15 problems are held, more are dropped until a snapshot clears the list.
            if (_pageErrors.Count >= MaxReportedProblems) return;
            var obj = JsonNode.Parse(json)!.AsObject();
            string? text = null;
            if (kind == "exception")
            {
                var details = obj["exceptionDetails"]?.AsObject();
                text = details?["exception"]?["description"]?.GetValue<string>() ?? details?["text"]?.GetValue<string>();
                if (text is not null && details?["lineNumber"]?.GetValue<int>() is { } line)
                    text += $" (line {line + 1})";
            }
            else if (kind == "console")
            {
                // Console is real output pages use for debugging; only
                // errors and failed assertions count here.
                if (obj["type"]?.GetValue<string>() is not ("error" or "assert")) return;
                // Each argument contributes its value, or its description when it has no value,
                // and they are joined with spaces.
                text = string.Join(" ", ((obj["args"] as JsonArray) ?? new JsonArray()).Select(a =>
                    a?["value"]?.ToString() ?? a?["description"]?.GetValue<string>() ?? ""));
            }
            else
            {
                var entry = obj["entry"]?.AsObject();
                if (entry?["level"]?.GetValue<string>() != "error") return;
                text = entry["text"]?.GetValue<string>();
                // Only error-level log entries count, with the source address cropped to 120
                // characters.
                if (entry["url"]?.GetValue<string>() is { Length: > 0 } url) text += " (" + Crop(url, 120) + ")";
            }

            if (string.IsNullOrWhiteSpace(text)) return;
            var shown = Crop(text.Trim(), 400);
            // Identical texts are stored once, so a repeating error takes a single slot.
            if (!_pageErrors.Contains(shown))
                _pageErrors.Add(shown);
        }
        catch
        {
            // A malformed event must not break tool calls.
        }
    }

    /// <summary>
    /// Clears the request log together with the pending set, so an old request can't keep a new
    /// page looking busy.
    /// </summary>
    private void ClearNetwork()
    {
        _network.Clear();
        _networkOrder.Clear();
        _inflight.Clear();
    }

    /// <summary>
    /// Every network, navigation and download event calls this, restarting SettleAsync's quiet
    /// period.
    /// </summary>
    private void Touch() => _lastNetworkActivity = Environment.TickCount64;

    /// <summary>
    /// ExecuteScriptAsync returns the script's result as JSON text; anything that isn't a JSON
    /// object gives null.
    /// </summary>
    private static JsonObject? ParseScriptResult(string raw)
    {
        try
        {
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Empty, invalid or non-object JSON all give an empty object, so lookups fall back to defaults
    /// instead of throwing.
    /// </summary>
    private static JsonObject ParseOptions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns only JSON strings; a number or boolean under the key gives null.
    /// </summary>
    private static string? GetString(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var node) && node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// An integer is clamped, a fraction is truncated toward zero then clamped, anything else gives
    /// the fallback: 2.7 becomes 2, and "abc" or a missing key gives the fallback.
    /// </summary>
    private static int GetInt(JsonObject o, string key, int fallback, int min, int max)
    {
        if (!o.TryGetPropertyValue(key, out var node) || node is not JsonValue v) return fallback;
        if (v.TryGetValue<int>(out var i)) return Math.Clamp(i, min, max);
        if (v.TryGetValue<double>(out var d)) return Math.Clamp((int)d, min, max);
        return fallback;
    }

    /// <summary>
    /// "abcdef" with max 3 becomes "abc… [6 chars]"; the appended length is the original one.
    /// </summary>
    private static string Crop(string s, int max) => s.Length <= max ? s : s[..max] + $"… [{s.Length} chars]";

    /// <summary>
    /// Errors share the relaxed encoder, so their text stays readable.
    /// </summary>
    private static string Error(string message) => JsonSerializer.Serialize(new { error = message }, Json);

    // -- Web browser being switched off ---------------------------------------

    /// <summary>
    /// With the web browser switched off, the caller passes the address prefixes a page may reach — the
    /// workspace's own outputs. Without them, everything is allowed.
    /// </summary>
    private static string[]? ReadPrefixes(JsonObject options)
    {
        // A missing key or a non-array means no restriction; an empty array, or one with only
        // blank entries, gives an empty list, which allows nothing.
        if (!options.TryGetPropertyValue("allowedPrefixes", out var node) || node is not JsonArray list) return null;
        return list.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => Normalize(s!))
            .ToArray();
    }

    private bool IsAllowed(string address)
    {
        if (_allowedPrefixes is null) return true;
        var normalized = Normalize(address);
        return _allowedPrefixes.Any(p => normalized.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A parsable absolute address gets its canonical form, with a lower-case scheme and host and
    /// spaces escaped as %20; anything else is compared as written.
    /// </summary>
    private static string Normalize(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : address;

    // -- Screenshots ----------------------------------------------------------

    public async Task<string> ScreenshotAsync(string? optionsJson)
    {
        // frames chooses the mode: "slides", "page" or "motion", with anything else taking a
        // single capture of the current view.
        if (_core is null) return NotOpen();
        var options = ParseOptions(optionsJson);
        var frames = GetString(options, "frames")?.ToLowerInvariant() ?? "view";
        Reveal(false);
        // A pause after Reveal, before any capture is taken.
        await Task.Delay(400);

        string? note = null;
        List<(string Label, byte[] Image)> shots;
        if (frames == "slides")
        {
            shots = await SlideFramesAsync();
            if (shots.Count == 0)
            {
                note = "This page has no slides, so it was captured top to bottom instead.";
                shots = await PageFramesAsync();
            }
        }
        else if (frames == "page")
        {
            shots = await PageFramesAsync();
        }
        else if (frames == "motion")
        {
            shots = await MotionFramesAsync();
        }
        else
        {
            shots = [("", await CaptureAsync())];
        }

        // Any empty image fails the whole call, so a partial set is never returned.
        if (shots.Count == 0 || shots.Any(s => s.Image.Length == 0))
            return Error("The page could not be captured.");

        // A screenshot also sets the baseline, like a snapshot does.
        _agentUrl = _core.Source;
        // One frame is sent as taken; several go through ContactSheet.Compose, and the labels
        // follow in "frames" in capture order.
        var result = new JsonObject
        {
            ["url"] = _core.Source,
            ["title"] = _core.DocumentTitle,
            ["__image"] = new JsonObject
            {
                ["mediaType"] = "image/jpeg",
                ["base64"] = Convert.ToBase64String(shots.Count == 1 ? shots[0].Image : ContactSheet.Compose(shots))
            }
        };
        if (shots.Count > 1)
            result["frames"] = new JsonArray(shots.Select(s => (JsonNode?)s.Label).ToArray());
        if (note is not null) result["note"] = note;
        return result.ToJsonString(Json);
    }

    /// <summary>
    /// A JPEG of what the view currently shows, read back from the stream.
    /// </summary>
    private async Task<byte[]> CaptureAsync()
    {
        using var stream = new MemoryStream();
        await _core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, stream);
        return stream.ToArray();
    }

    private async Task<string> ScriptAsync(string script) => await _core!.ExecuteScriptAsync(script);

    /// <summary>
    /// Sends a synthetic keydown to the focused element, or the body; callers pass fixed key names
    /// such as Home and ArrowRight.
    /// </summary>
    private Task<string> PressAsync(string key) =>
        ScriptAsync("(document.activeElement || document.body).dispatchEvent(new KeyboardEvent('keydown', " +
                    $"{{ key: '{key}', code: '{key}', bubbles: true, cancelable: true }}))");

    /// <summary>Steps through a slide deck from the start, one capture per slide or step.</summary>
    private async Task<List<(string Label, byte[] Image)>> SlideFramesAsync()
    {
        // Returns nothing for a page with fewer than two slides, so ScreenshotAsync falls back to
        // page frames.
        var shots = new List<(string Label, byte[] Image)>();
        // The script result is a JSON string, so it is deserialized before splitting.
        var state = JsonSerializer.Deserialize<string>(await ScriptAsync(DeckStateScript)) ?? "0|-1|0";
        var slides = int.TryParse(state.Split('|')[0], out var count) ? count : 0;
        if (slides < 2) return shots;

        // Home moves to the start; every state read waits SlideSettleMs first so transitions have
        // finished.
        await PressAsync("Home");
        string? previous = null;
        while (shots.Count < MaxFrames)
        {
            await Task.Delay(SlideSettleMs);
            state = JsonSerializer.Deserialize<string>(await ScriptAsync(DeckStateScript)) ?? "";
            // An unchanged state means ArrowRight moved nothing, so the end of the deck was
            // reached.
            if (state == previous) break;

            var parts = state.Split('|');
            // The active index is zero-based: "5|2|1" is labelled "slide 3 of 5, step 1", and
            // "5|0|0" is "slide 1 of 5".
            var slide = int.TryParse(parts.ElementAtOrDefault(1), out var active) ? active + 1 : 0;
            var step = int.TryParse(parts.ElementAtOrDefault(2), out var steps) ? steps : 0;
            var label = $"slide {slide} of {slides}{(step > 0 ? $", step {step}" : "")}";
            shots.Add((label, await CaptureAsync()));
            previous = state;
            await PressAsync("ArrowRight");
        }

        // Home again at the end, so the deck is left at its start.
        await PressAsync("Home");
        return shots;
    }

    /// <summary>Scrolls the page's main scroller one view at a time, one capture per view.</summary>
    private async Task<List<(string Label, byte[] Image)>> PageFramesAsync()
    {
        // Picks the element with the most hidden height, among the document scroller and elements
        // whose overflow scrolls, and keeps it on window for the scroll steps below.
        var measured = (JsonSerializer.Deserialize<string>(await ScriptAsync(
            "(() => { const all = [document.scrollingElement, ...document.querySelectorAll('*')].filter(e => e && e.scrollHeight > e.clientHeight + 4 && (e === document.scrollingElement || /(auto|scroll)/.test(getComputedStyle(e).overflowY))); const s = all.sort((x, y) => (y.scrollHeight - y.clientHeight) - (x.scrollHeight - x.clientHeight))[0] || null; window.__kvShotScroller = s; return s ? `${s.scrollHeight}|${s.clientHeight}` : '0|0'; })()"))
            ?? "0|0").Split('|');
        var height = int.TryParse(measured[0], out var h) ? h : 0;
        var view = int.TryParse(measured[1], out var v) ? v : 0;
        if (height <= 0 || view <= 0)
            return [("the whole page fits the window", await CaptureAsync())];

        // A 5000-high page in a 900 view needs ceil(5.56) = 6 frames; a 10000-high one would need
        // 12 and is cut to 8.
        var count = Math.Min(MaxFrames, (int)Math.Ceiling((double)height / view));
        var shots = new List<(string Label, byte[] Image)>();
        for (var i = 0; i < count; i++)
        {
            // Each frame scrolls exactly one view height further: 0, 900, 1800 and so on.
            await ScriptAsync($"window.__kvShotScroller && (window.__kvShotScroller.scrollTop = {i * view})");
            await Task.Delay(600);
            // Only when the frame cap cut the page short does the last label say so: 8 frames of
            // 900 cover 7200 of 10000.
            var label = $"{i + 1} of {count}{(i == count - 1 && count * view < height ? " (the page goes on)" : "")}";
            shots.Add((label, await CaptureAsync()));
        }

        // The scroller is put back at the top afterwards.
        await ScriptAsync("window.__kvShotScroller && (window.__kvShotScroller.scrollTop = 0)");
        return shots;
    }

    /// <summary>Captures the page at fixed moments, to show what moves on it.</summary>
    private async Task<List<(string Label, byte[] Image)>> MotionFramesAsync()
    {
        var shots = new List<(string Label, byte[] Image)>();
        var clock = Stopwatch.StartNew();
        // Times count from the start, not between frames, so a slow capture shortens the next wait
        // rather than delaying every later frame.
        foreach (var at in new[] { 0, 800, 2000, 4000 })
        {
            // A capture that ran past the next moment leaves a negative wait, and the next capture
            // is taken at once.
            var wait = at - (int)clock.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay(wait);
            shots.Add(($"{at / 1000d:0.#} s", await CaptureAsync()));
        }

        return shots;
    }

    private static string WithoutFragment(string address)
    {
        var hash = address.IndexOf('#');
        return hash >= 0 ? address[..hash] : address;
    }

    private static string NotOpen() => Error("No page is open. Call browse_open with a URL first.");

    /// <summary>
    /// Relies on every id in _networkOrder also being a key in _network, which OnRequest and
    /// ClearNetwork keep true.
    /// </summary>
    private bool IsPageRequest(string id) => _network[id].ResourceType is "XHR" or "Fetch";

    /// <summary>
    /// One recorded request, filled in stages: OnRequest sets the address, method, type and
    /// headers, OnResponse the status and type, OnFinished the size or failure.
    /// </summary>
    private sealed class NetworkEntry
    {
        public int? Status;
        public string? MimeType;
        /// <summary>
        /// Encoded byte count from loadingFinished; null until the request finishes, and stays null
        /// if it fails.
        /// </summary>
        public double? Bytes;
        public string? PostData;
        public bool Failed;
        public string? FailureText;
        public string Url = "";
        public string Method = "";
        public string ResourceType = "";
        public Dictionary<string, string> RequestHeaders = [];
    }

    /// <summary>
    /// One download; State starts as "in progress" and moves to "completed", "interrupted" or
    /// "refused".
    /// </summary>
    private sealed class DownloadEntry
    {
        public string? MimeType;
        public DateTimeOffset StartedAt;
        public DateTimeOffset? CompletedAt;
        /// <summary>
        /// Set only when the download completes; zero until then.
        /// </summary>
        public long Bytes;
        public string? Reason;
        public string Name = "";
        public string Path = "";
        public string Url = "";
        public string State = "in progress";
    }
}
