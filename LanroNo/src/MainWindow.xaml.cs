/*
 * Hosts a WebView2 page inside a WPF window and writes its lifecycle to a per-session host log.
 * The constructor restores the saved light or dark theme and registers a static callback that
 * applies and saves later theme changes. OnLoaded creates the WebView2 environment and copies page
 * console output into the log. It then exposes the bridge object to script and navigates either to
 * the bundled dist folder or to an inline error page. Closing either hides the window or notifies
 * the page, disposes the bridge and shuts the application down.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace LanroNo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until OnLoaded gets past WebView2 setup, so OnClosing must tolerate a missing
    /// bridge.
    /// </summary>
    private StandaloneBridgeHost? _bridge;
    private readonly string _appDataDir;
    private readonly string _hostLogPath;
    /// <summary>
    /// Set only by PrepareRealClose; it bypasses hide-on-close and also skips the Shutdown call at
    /// the end of OnClosing.
    /// </summary>
    private bool _forceRealClose;

    // Returning true makes closing the window hide it instead of shutting down.
    public System.Func<bool>? ShouldHideOnClose { get; set; }

    /// <summary>
    /// Must be called before Close() for the close to go through even when ShouldHideOnClose would
    /// return true.
    /// </summary>
    public void PrepareRealClose() => _forceRealClose = true;

    /// <summary>
    /// With PreserveSig the HRESULT comes back as an int, which ApplyTitleBar ignores.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// After ApplyTheme this is only ever "dark" or "light".
    /// </summary>
    private string _theme = "light";

    public MainWindow()
    {
        InitializeComponent();
        Title = WelteTia.BrandingHelper.ProductName;
        SetTitleBarIconFromExe();
        // Holds host.log, theme.txt, the WebView2 user data folder and the AgentBrowser folder
        // handed to the bridge.
        _appDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Telvirel", "DesktopApp", "Standalone");
        _hostLogPath = System.IO.Path.Combine(_appDataDir, "host.log");
        // No window handle exists yet, so ApplyTitleBar returns early here; the SourceInitialized
        // handler below reapplies the title bar once the handle exists.
        ApplyTheme(ReadSavedTheme());
        SourceInitialized += (_, _) => ApplyTitleBar(_theme);
        // The callback is static on the bridge type, so the most recently constructed window
        // receives it; BeginInvoke marshals the work onto this window's dispatcher before any
        // brush or WebView is touched.
        StandaloneBridgeHost.ThemeChanged = theme => Dispatcher.BeginInvoke(() =>
        {
            ApplyTheme(theme);
            // A failed save is ignored, so the theme still applies for this session but is not
            // restored on the next start.
            try { System.IO.Directory.CreateDirectory(_appDataDir); System.IO.File.WriteAllText(ThemePath, theme); } catch { }
        });
    }

    private string ThemePath => System.IO.Path.Combine(_appDataDir, "theme.txt");

    private string ReadSavedTheme()
    {
        // The comparison is exact after trimming, so "Dark", any other text, a missing file or a
        // read error all give "light".
        try { return System.IO.File.Exists(ThemePath) && System.IO.File.ReadAllText(ThemePath).Trim() == "dark" ? "dark" : "light"; }
        catch { return "light"; }
    }

    private void ApplyTheme(string theme)
    {
        // Normalises input, so a null or "Dark" value becomes "light".
        _theme = theme == "dark" ? "dark" : "light";
        var color = _theme == "dark" ? System.Windows.Media.Color.FromRgb(0x11, 0x13, 0x15) : System.Windows.Media.Color.FromRgb(0xF3, 0xF4, 0xF2);
        Background = new System.Windows.Media.SolidColorBrush(color);
        // Keeps the WebView's own background the same colour as the window behind the page.
        WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
        ApplyTitleBar(_theme);
    }

    private void ApplyTitleBar(string theme)
    {
        // Handle is zero before SourceInitialized, which is why this is a no-op on the
        // constructor's call.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == System.IntPtr.Zero) return;
        // The value is passed by reference with size 4, the size of an int; any interop failure is
        // swallowed.
        int dark = theme == "dark" ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, 20, ref dark, 4); } catch { }
    }

    private void SetTitleBarIconFromExe()
    {
        try
        {
            // MainModule can be null; any exception from the process or icon APIs leaves the
            // default window icon.
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (exePath is null) return;
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon is null) return;

            Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    /// <summary>
    /// Logging swallows its own errors so it can be called from event handlers and catch blocks
    /// without throwing.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_appDataDir);
            System.IO.File.AppendAllText(_hostLogPath, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{System.Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// As an async void event handler, every failure is caught inside so none reaches the
    /// dispatcher unhandled.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Truncates the log on each load, so host.log holds only the current session.
            try { System.IO.File.WriteAllText(_hostLogPath, string.Empty); } catch { }
            Log($"starting {WelteTia.BrandingHelper.ProductName} {typeof(MainWindow).Assembly.GetName().Version}");
            var env = await WebView2EnvironmentFactory.GetOrCreateAsync(System.IO.Path.Combine(_appDataDir, "WebView2"));
            await WebView.EnsureCoreWebView2Async(env);
            var core = WebView.CoreWebView2;
            Log("WebView2 runtime " + env.BrowserVersionString);
            // The handler runs on every completed navigation, not only the first, so smoke hooks
            // start again after each successful one.
            core.NavigationCompleted += (_, args) =>
            {
                Log(args.IsSuccess ? $"navigation completed (http {args.HttpStatusCode})" : $"navigation FAILED: {args.WebErrorStatus}");
                // Smoke hooks only run when smoke options were supplied; they
                // never run for a normal user launch.
                if (args.IsSuccess && App.Smoke.Any) _ = RunSmokeHooksAsync(core);
            };
            core.ProcessFailed += (_, args) => Log($"WebView2 process failed: {args.ProcessFailedKind} {args.Reason} {args.ProcessDescription}");
            // Awaited before navigation so that console output from the page's first scripts is
            // captured.
            await MirrorConsoleToLog(core);

            // The handle is passed as a delegate so the bridge reads it when needed rather than at
            // construction.
            _bridge = new StandaloneBridgeHost(core, () => WebView.Handle, System.IO.Path.Combine(_appDataDir, "AgentBrowser"), Log);
            // The bridge is exposed to script under the name telvirelBridge before navigation, so
            // the page can use it from its first script.
            core.AddHostObjectToScript("telvirelBridge", _bridge);

            var agentUiDistPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "dist");
            if (System.IO.Directory.Exists(agentUiDistPath))
            {
                // Maps the dist folder to a virtual https host, so the Navigate call below serves
                // standalone.html from disk.
                core.SetVirtualHostNameToFolderMapping(
                    "telvirel.local",
                    agentUiDistPath,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
                Log("navigating to bundle at " + agentUiDistPath);
                core.Navigate("https://telvirel.local/standalone.html");
            }
            else
            {
                Log("bundle missing: " + agentUiDistPath);
                core.NavigateToString(ErrorPage(
                    "Could not find the Telvirel app bundle.",
                    "Expected dist folder at: " + agentUiDistPath));
            }
        }
        catch (System.Exception ex)
        {
            Log($"initialise failed: {ex}");
            // If WebView2 got far enough to exist, the error is shown in the page; otherwise a
            // message box is the only visible signal.
            if (WebView.CoreWebView2 != null)
                WebView.CoreWebView2.NavigateToString(ErrorPage("Telvirel failed to initialise.", ex.Message));
            else
                System.Windows.MessageBox.Show("Telvirel failed to load:\n\n" + ex.Message, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // Runs the smoke test's inject script and captures a screenshot once the page has
    // had a moment to boot, entirely inside the host process.
    private async System.Threading.Tasks.Task RunSmokeHooksAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var o = App.Smoke;
        try
        {
            // Waits DelayMs after navigation before running anything.
            await System.Threading.Tasks.Task.Delay(o.DelayMs);
            if (o.ScriptPath != null)
            {
                Log("smoke script result: " + await core.ExecuteScriptAsync(System.IO.File.ReadAllText(o.ScriptPath)));
                // A script that sets `window.__smokeDone` keeps running in the
                // background; wait for that before capturing.
                var hasDoneFlag = await core.ExecuteScriptAsync("typeof window.__smokeDone !== 'undefined'") == "true";
                if (hasDoneFlag)
                {
                    // Polls every 250 ms until the flag is true or time runs out; for example,
                    // ScriptTimeoutMs of 5000 allows about 20 polls.
                    var deadline = System.DateTime.UtcNow.AddMilliseconds(o.ScriptTimeoutMs);
                    while (System.DateTime.UtcNow < deadline && await core.ExecuteScriptAsync("window.__smokeDone === true") != "true")
                        await System.Threading.Tasks.Task.Delay(250);
                    // A timeout is only logged; the screenshot is still taken.
                    if (System.DateTime.UtcNow >= deadline)
                        Log($"smoke script still running after {o.ScriptTimeoutMs} ms; continuing with the hooks");
                    await System.Threading.Tasks.Task.Delay(500);
                }
                else await System.Threading.Tasks.Task.Delay(1000);
            }
            if (o.ScreenshotPath != null)
            {
                // The file is created or overwritten before capture, so a failed capture can leave
                // an empty file; the exception goes to the catch below.
                using (var stream = System.IO.File.Create(o.ScreenshotPath))
                {
                    await core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                }
                Log("screenshot saved: " + o.ScreenshotPath);
            }
        }
        catch (System.Exception ex)
        {
            Log("smoke hooks failed: " + ex.Message);
        }

        // Sits outside the try, so ExitAfter shuts the app down even when the script or screenshot
        // failed.
        if (o.ExitAfter)
            System.Windows.Application.Current.Shutdown();
    }

    // Routes the page's console output into the host log, since the standalone
    // window's DevTools are not reachable from outside the process.
    private async System.Threading.Tasks.Task MirrorConsoleToLog(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        try
        {
            // The Runtime domain must be enabled before consoleAPICalled and exceptionThrown
            // events are delivered.
            await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
            core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += (_, args) =>
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(args.ParameterObjectAsJson);
                    var root = doc.RootElement;
                    // A missing type counts as "log"; any other type, such as debug, is dropped.
                    var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? "log" : "log";
                    if (type != "error" && type != "warning" && type != "log" && type != "info")
                        return;
                    var parts = new System.Collections.Generic.List<string>();
                    if (root.TryGetProperty("args", out var arguments))
                    {
                        foreach (var arg in arguments.EnumerateArray())
                        {
                            // Primitive arguments carry "value" and objects carry "description";
                            // for example, console.log("a", 1) is logged as "console.log: a 1".
                            if (arg.TryGetProperty("value", out var value)) parts.Add(value.ToString());
                            else if (arg.TryGetProperty("description", out var description)) parts.Add(description.GetString() ?? "");
                        }
                    }
                    Log("console." + type + ": " + string.Join(" ", parts));
                }
                catch { }
            };
            core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived += (_, args) =>
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(args.ParameterObjectAsJson);
                    // GetProperty throws when exceptionDetails is absent, and the empty catch then
                    // drops that event.
                    var detail = doc.RootElement.GetProperty("exceptionDetails");
                    var text = detail.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                    var description = detail.TryGetProperty("exception", out var ex) && ex.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                    Log("uncaught: " + text + " " + description);
                }
                catch { }
            };
        }
        catch (System.Exception ex)
        {
            Log("console mirroring unavailable: " + ex.Message);
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A null ShouldHideOnClose counts as false, so the window really closes.
        if (!_forceRealClose && (ShouldHideOnClose?.Invoke() ?? false))
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Tells the page the host is closing; failures are ignored so shutdown continues.
        try { WebView.CoreWebView2?.PostWebMessageAsString("{\"type\":\"host-closing\"}"); }
        catch { }
        try { (_bridge as System.IDisposable)?.Dispose(); } catch { }
        // After PrepareRealClose the window closes without calling Shutdown here.
        if (!_forceRealClose) System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>
    /// Heading and detail are both HTML-encoded; the $$ raw string keeps the CSS braces literal and
    /// uses double braces for interpolation.
    /// </summary>
    private static string ErrorPage(string heading, string detail) => $$"""
        <!DOCTYPE html>
        <html><head><meta charset="utf-8">
        <style>
          body { font-family: Segoe UI, sans-serif; background: #1e1e2e; color: #cdd6f4;
                 display: flex; flex-direction: column; align-items: center; justify-content: center;
                 height: 100vh; margin: 0; padding: 24px; box-sizing: border-box; text-align: center; }
          h2  { color: #f38ba8; margin-bottom: 12px; }
          pre { background: #313244; padding: 12px; border-radius: 6px; font-size: 12px;
                white-space: pre-wrap; word-break: break-word; max-width: 100%; color: #a6adc8; }
        </style></head>
        <body>
          <h2>&#9888; {{System.Net.WebUtility.HtmlEncode(heading)}}</h2>
          <pre>{{System.Net.WebUtility.HtmlEncode(detail)}}</pre>
        </body></html>
        """;
}
