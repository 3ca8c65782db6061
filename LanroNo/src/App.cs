using System.Windows;
using LanroNo.Agents;
using LanroNo.Updates;

namespace LanroNo;

/// <summary>
/// The small always-on kernel. It owns the tray, the single-instance gate and the
/// standing-agent scheduler.
/// </summary>
public class App : Application
{
    /// <summary>
    /// An empty value switches update checks off entirely; StartUpdateChecks tests its length
    /// before anything else.
    /// </summary>
    const string UpdateManifestUrl = "https://updates.example/downloads/desktop/prod/latest.json";

    /// <summary>
    /// Set once in OnStartup from the "--background" switch, matched case-insensitively, before the
    /// single-instance gate decides anything.
    /// </summary>
    public static bool BackgroundMode { get; private set; }

    /// <summary>
    /// Starts as defaults so readers never see null, even before OnStartup has parsed the
    /// arguments.
    /// </summary>
    public static SmokeOptions Smoke { get; private set; } = new();

    [STAThread]
    public static void Main() => new App().Run();

    SingleInstanceGate? _instanceGate;
    TrayHost? _tray;
    AgentScheduler? _scheduler;
    MainWindow? _main;
    string _appDataDir = "";
    /// <summary>
    /// A no-op until OnStartup knows the app data folder, so early calls are harmless.
    /// </summary>
    Action<string> _log = static _ => { };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The tray is the app's lifetime; the window is just one face of it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Smoke = SmokeOptions.Parse(e.Args);

        BackgroundMode = Array.Exists(e.Args,
            a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase));

        _instanceGate = new SingleInstanceGate("DesktopApp");
        if (!_instanceGate.IsPrimary)
        {
            // A logon launch that finds a copy already running must not pop its window up:
            // the tray is the instance. An explicit open does, because that IS a request to
            // show it.
            if (!BackgroundMode) _instanceGate.SignalExistingInstance();
            _instanceGate.Dispose();
            Shutdown();
            return;
        }
        // The activation callback arrives off the UI thread, so it is marshalled through the
        // dispatcher before touching windows.
        _instanceGate.ListenForActivation(() => Dispatcher.BeginInvoke(ShowMainWindow));

        // Host-tier state.
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telvirel", "DesktopApp");
        _appDataDir = Path.Combine(appData, "Standalone");
        var hostLogPath = Path.Combine(_appDataDir, "host.log");
        // Creates the folder on every write, so logging still works if the folder is removed while
        // the app runs.
        _log = message =>
        {
            try
            {
                Directory.CreateDirectory(_appDataDir);
                File.AppendAllText(hostLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch { /* a logging failure must never take the app down */ }
        };

        var distRoot = Path.Combine(AppContext.BaseDirectory, "dist");
        var agentsFile = Path.Combine(appData, "standing-agents.json");

        _tray = new TrayHost(this, _log);
        // The scheduler needs the tray and the tray needs the scheduler, so the tray is built
        // first and attached afterwards.
        _scheduler = new(_tray, agentsFile, _appDataDir, distRoot, _log);
        _tray.AttachScheduler(_scheduler);
        StandaloneBridgeHost.StandingAgentsControl = _scheduler;
        StandaloneBridgeHost.ProjectFolderOverride = Smoke.ProjectFolder;
        // A smoke run supplies its own project. Background scheduling there would start
        // real agents against projects the run did not choose.
        if (Smoke.ProjectFolder is null) _scheduler.Start();
        _tray.RefreshVisibility();
        StartUpdateChecks();

        if (BackgroundMode)
        {
            _tray.SetIconVisible(true);
            _log("[supervisor] starting in background (tray only)");
        }
        else
        {
            ShowMainWindow();
        }
        // Deliberately no eager engine warm-up: where an engine's presence is visible
        // state, ask one for it at the moment you need to know.
    }

    void StartUpdateChecks()
    {
        // Smoke runs never check for updates: a swap mid-run would replace the exe under the
        // script.
        if (UpdateManifestUrl.Length == 0 || Smoke.Any || Smoke.ProjectFolder is not null) return;
        if (UpdateService.DisabledByPolicy("DesktopApp"))
        {
            _log("[updates] off: DisableUpdateCheck is set");
            return;
        }
        // Without a known exe there is nothing to swap; nothing to update.
        var runningExe = Environment.ProcessPath;
        if (runningExe is null) return;
        // Falls back to "0.0.0" when the attribute is absent, which makes any published version
        // look newer.
        var version = typeof(App).Assembly
                          .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                          .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                          .FirstOrDefault()?.InformationalVersion ?? "0.0.0";
        UpdateService.Current = new UpdateService(
            UpdateManifestUrl,
            Path.Combine(_appDataDir, "updates"),
            runningExe, version, _log);
        UpdateService.Current.Start();
        // Exposed to the shell only once a service exists, so the install path never runs with
        // updates off.
        StandaloneBridgeHost.InstallUpdate = InstallUpdateAndQuitAsync;
    }

    /// <summary>Called by the shell once a new version is staged. Re-checked here rather
    /// than trusting the UI's button: an unattended run may have started since the button
    /// was shown, and a running one blocks an install.</summary>
    async Task<string?> InstallUpdateAndQuitAsync()
    {
        var service = UpdateService.Current;
        if (service is null) return "Updates are off in this build.";
        if (_scheduler?.HasActiveRuns == true)
            return "A standing agent is running. Update when it has finished.";
        var error = await service.PrepareInstallAsync(Environment.ProcessId);
        if (error is not null) return error;
        // Close only after the swapper has been handed the exe: it waits on this pid, then
        // moves the staged copy over it. A shell that closed first would have the swap land
        // on a live file.
        Dispatcher.BeginInvoke(QuitFromTray);
        return null;
    }

    public void ShowMainWindow()
    {
        // Built once and reused; a hidden window is shown again rather than recreated.
        _main ??= new MainWindow { ShouldHideOnClose = ShouldStayResident };
        _main.Show();
        _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>
    /// async void because it is a tray and dispatcher callback with no caller to await it; failures
    /// in cancelling are logged, not thrown.
    /// </summary>
    public async void QuitFromTray()
    {
        // Nothing should outlive the app. A standing agent is a convenience, not work that
        // was confirmed with anyone.
        try { if (_scheduler != null) await _scheduler.CancelActiveRunsAsync(); }
        catch (Exception ex) { _log("[supervisor] cancelling runs on quit failed: " + ex.Message); }

        if (_main is not null)
        {
            // Must come before Close, otherwise ShouldHideOnClose can turn the close into a hide
            // and Shutdown runs with the window still alive.
            _main.PrepareRealClose();
            _main.Close();
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stop the scheduler before disposing the tray it reports to; the instance gate goes last
        // so a second launch stays blocked until teardown ends.
        _scheduler?.Stop();
        UpdateService.Current?.Dispose();
        _tray?.Dispose();
        _instanceGate?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Stay resident only when something is scheduled to run unattended. A scheduled run
    /// has no window to show results in, so losing this process would lose its delivery.</summary>
    bool ShouldStayResident()
    {
        var stay = _scheduler?.HasScheduledWork == true;
        // Keeps the tray icon shown whenever the window hides, so the resident process can still
        // be reached.
        if (stay) _tray?.SetIconVisible(true);
        return stay;
    }
}
