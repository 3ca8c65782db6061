using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WelteTia;
using LanroNo.Agents;

namespace LanroNo;

/// <summary>The system-tray presence for standing agents.</summary>
public sealed class TrayHost : IAgentHostUi, IDisposable
{
    private readonly App _app;
    private readonly Action<string> _log;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private AgentScheduler? _scheduler;
    private readonly Dictionary<string, string> _statusByAgentKey = [];

    public TrayHost(App app, Action<string> log)
    {
        _app = app;
        _log = log;
        _menu = new ContextMenuStrip();
        _icon = new NotifyIcon
        {
            Text = BrandingHelper.ProductName,
            Icon = LoadIcon(),
            Visible = false,
            ContextMenuStrip = _menu,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _app.ShowMainWindow();
        };
        _menu.Opening += (_, _) => RebuildMenu();
        RebuildMenu();
    }

    public void AttachScheduler(AgentScheduler scheduler) => _scheduler = scheduler;

    public void SetIconVisible(bool visible) => _icon.Visible = visible;

    public void RefreshVisibility()
    {
        if (_scheduler == null) return;
        // Only ever shows the icon, never hides it; once there is scheduled work or an off entry,
        // the icon stays until hidden explicitly.
        if (_scheduler.HasScheduledWork || _scheduler.OffEntries.Count > 0)
            _icon.Visible = true;
    }

    /// <summary>
    /// Uses the running executable's own icon; any failure yields null and the tray is left without
    /// an icon instead of throwing.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            var path = Process.GetCurrentProcess().MainModule?.FileName;
            return path != null ? Icon.ExtractAssociatedIcon(path) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Clears and rebuilds every item on each Opening, so the lists, status text, warm marker and
    /// pause label reflect the scheduler at the moment the menu opens rather than when the tray was
    /// made.
    /// </summary>
    private void RebuildMenu()
    {
        // The old items and their dropdowns are disposed, not only removed, so each open does not
        // leave their handles behind.
        foreach (var old in _menu.Items.OfType<ToolStripItem>().ToList()) old.Dispose();
        _menu.Items.Clear();
        _menu.Items.Add("Open Telvirel", null, (_, _) => _app.ShowMainWindow());
        _menu.Items.Add(new ToolStripSeparator());

        // The agents that are on, each one's own state on one line, with its
        // own project and submenu. Nothing that is off is in here.
        var on = _scheduler?.Entries ?? [];
        // With no scheduler attached this branch is taken as well, so the menu built in the
        // constructor reads "Nothing scheduled".
        if (on.Count == 0)
        {
            _menu.Items.Add(new ToolStripMenuItem("Nothing scheduled") { Enabled = false });
        }

        foreach (var entry in on)
        {
            // Agents that have reported no status through ShowStatus or NeedsHuman show as idle.
            var status = _statusByAgentKey.TryGetValue(entry.Key, out var s) ? s : "idle";
            var item = EntryMenu(entry, status);
            // The handlers below capture the entry and call back into the scheduler when clicked.
            item.DropDownItems.Add("Run now", null, (_, _) => _scheduler?.RunNow(entry));
            item.DropDownItems.Add("Turn off schedule", null,
                (_, _) => SetOn(entry, false));
            _menu.Items.Add(item);
        }

        // Agents that are off. Kept in the menu so they can be turned back
        // on from here, but visually set apart from the schedules that run.
        var off = _scheduler?.OffEntries ?? [];
        if (off.Count > 0)
        {
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(new ToolStripMenuItem("Turned off") { Enabled = false });
            foreach (var entry in off)
            {
                var item = EntryMenu(entry, "off");
                item.DropDownItems.Add("Turn on schedule", null,
                    (_, _) => SetOn(entry, true));
                _menu.Items.Add(item);
            }
        }

        _menu.Items.Add(new ToolStripSeparator());
        var paused = _scheduler?.Paused ?? false;
        var pause = new ToolStripMenuItem(paused ? "Resume all schedules" : "Pause all schedules");
        // Captures the paused value read while building, which is safe because the menu is rebuilt
        // on each open, so the label and the toggle always agree.
        pause.Click += (_, _) => _scheduler?.SetPaused(!paused);
        _menu.Items.Add(pause);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Quit", null, (_, _) => _app.QuitFromTray());
    }

    /// <summary>
    /// One agent's own line in the tray: its project, its project's folder,
    /// and how it is going. The caller adds the actions that apply.
    /// </summary>
    private ToolStripMenuItem EntryMenu(StandingAgentEntry entry, string status)
    {
        // The warm marker is only added while a scheduler is attached; before that every line
        // simply shows its status.
        var warm = _scheduler != null && _scheduler.IsWarm(entry) ? " · warm" : "";
        var item = new ToolStripMenuItem($"{entry.DisplayName} · {ProjectName(entry.WorkspacePath)}  [{status}{warm}]");

        var kind = entry.IsPipeline ? "Scheduled pipeline" : "Standing agent";
        item.DropDownItems.Add(new ToolStripMenuItem($"{kind} in {entry.WorkspacePath}") { Enabled = false });
        item.DropDownItems.Add("Open project folder", null,
            (_, _) => OpenFolder(entry.WorkspacePath));
        item.DropDownItems.Add(new ToolStripSeparator());
        return item;
    }

    private static string ProjectName(string folder)
    {
        // Trailing separators are trimmed so a path like "C:\work\proj\" yields "proj"; for a
        // drive root the name is empty and the full folder is shown.
        var name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : folder;
    }

    /// <summary>Open a project folder in Explorer.</summary>
    private void OpenFolder(string folder)
    {
        try
        {
            ShellOpen.Open(folder);
        }
        catch (Exception ex)
        {
            Notify("Could not open the project folder", ex.Message, AgentNotifySeverity.Warning);
        }
    }

    /// <summary>
    /// Turn one agent's schedule on or off and say what happened.
    /// </summary>
    private void SetOn(StandingAgentEntry entry, bool on)
    {
        // Without an attached scheduler the click does nothing and no notice is shown.
        if (_scheduler == null) return;
        var error = _scheduler.SetScheduleOn(entry, on);
        if (error != null)
        {
            Notify("Could not turn " + (on ? "on" : "off") + " the schedule",
                $"{entry.DisplayName}: {error}", AgentNotifySeverity.Error);
            return;
        }

        Notify(on ? "Schedule turned on" : "Schedule turned off",
            on
                ? $"{entry.DisplayName} in {entry.WorkspacePath} runs on its schedule again."
                : $"{entry.DisplayName} in {entry.WorkspacePath}. It stays in this menu under Turned off.",
            AgentNotifySeverity.Info);
    }

    // ---- IAgentHostUi --------------------------------------------------

    public void ShowStatus(string agentKey, string status) => _statusByAgentKey[agentKey] = status;

    public void Notify(string title, string body, AgentNotifySeverity severity)
    {
        _log($"[tray] notify [{severity}] {title}: {body}");
        // Notices can be raised while the icon is hidden, and a balloon needs a visible icon, so
        // visibility is refreshed before showing.
        RefreshVisibility();
        var icon = severity switch
        {
            AgentNotifySeverity.Error => ToolTipIcon.Error,
            AgentNotifySeverity.Warning => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        };
        try
        {
            // The balloon is asked to stay for 10,000 ms, ten seconds, though Windows may choose
            // its own display time.
            _icon.ShowBalloonTip(10_000, title, body, icon);
        }
        catch (Exception ex)
        {
            _log("[tray] balloon failed: " + ex.Message);
        }
    }

    public void NeedsHuman(string agentKey, string kind, string detail)
    {
        // Sets the status first, so the next menu open shows "needs you" on that agent's line.
        ShowStatus(agentKey, "needs you: " + kind);
        Notify("A standing agent needs you", $"{agentKey}: {kind} — {detail}", AgentNotifySeverity.Warning);
    }

    public void Dispose()
    {
        try
        {
            // Hiding before disposing keeps a stale icon from lingering in the tray; errors while
            // shutting down are ignored.
            _icon.Visible = false;
        }
        catch
        {
            /* shutting down */
        }

        _icon.Dispose();
        _menu.Dispose();
    }
}
