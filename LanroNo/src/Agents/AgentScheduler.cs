using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Cronos;

#nullable enable

namespace LanroNo.Agents;

/// <summary>
/// Wakes standing agents and scheduled pipelines — on their cron schedules, after a
/// pipeline failed or sent signals, and on requests from other programs or chat
/// channels — and runs each one in a WebView2 page: one run at a time per project,
/// at most three across everything.
/// </summary>
public sealed class AgentScheduler : IStandingAgentsControl
{
    /// <summary>Never more than this many runs at once, across all projects.</summary>
    public const int GlobalConcurrencyCap = 3;

    private const int PollIntervalSeconds = 15;
    /// <summary>While something is waiting on a one-second loop, check this often.</summary>
    private const int FastPollIntervalMs = 1000;
    /// <summary>The most pipeline activity any one wake carries into the agent's context.</summary>
    private const int MaxSignalChars = 30_000;
    private const int DebounceMs = 600;

    /// <summary>The quickest a cron trigger may run. Triggers with quicker cron
    /// expressions are left out of the schedule.</summary>
    private const int MinIntervalSeconds = 5;
    private const int DefaultFailureRepeatMinutes = 240;
    private const int MaxFailureChars = 2_000;

    /// <summary>
    /// A warm page is a page prepared for the agent ahead of time, kept so a
    /// request can be handed to it at once; a request takes it from this list,
    /// or the page closes after an hour.
    /// </summary>
    private static readonly TimeSpan WarmPageMaxAge = TimeSpan.FromHours(1);
    /// <summary>After a page that was never finished, wait this long before trying again.</summary>
    private static readonly TimeSpan WarmRetryAfter = TimeSpan.FromMinutes(5);

    private readonly IAgentHostUi _hostUi;
    private readonly Action<string> _log;
    private readonly string _registryPath;
    private readonly string _statePath;
    private readonly string _distDir;
    private readonly string _userDataFolder;
    private readonly string _agentBrowserFolder;

    private readonly DispatcherTimer _pollTimer;
    private FileSystemWatcher? _registryWatcher;
    private readonly Dictionary<string, FileSystemWatcher> _workspaceWatchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Timer> _debounceTimers = new();
    private readonly object _debounceGate = new();
    private DateTime _lastSavedUtc = DateTime.MinValue;

    /// <summary>
    /// The request endpoint's info file, in the folder of the registry.
    /// </summary>
    private readonly string _requestInfoPath;
    /// <summary>
    /// The tray's UI thread. The endpoint and the cron poll both land here, so
    /// the request list and the queue are only ever touched from one thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>How many requests may wait for one agent. More than a busy colleague can catch up with.</summary>
    private const int MaxQueuedRequestsPerAgent = 10;
    /// <summary>How many recent requests are kept so their status can still be looked up.</summary>
    private const int RecentRequestsKept = 200;
    private InboundRequestServer? _requestServer;
    /// <summary>Requests that arrived while their agent was busy, in arrival order.</summary>
    private readonly List<InboundRequest> _waitingRequests = new();
    private readonly Dictionary<string, InboundRequest> _recentRequests = new();
    private readonly Queue<string> _recentRequestOrder = new();
    /// <summary>One bot per chat channel per agent, keyed by agent key plus the channel's connection.</summary>
    private readonly Dictionary<string, DiscordChannel> _chatChannels = new();

    private List<StandingAgentEntry> _entries = new();
    private List<StandingAgentEntry> _offEntries = new();
    private int _runningCount;
    private bool _started;

    private readonly List<PendingRun> _queue = new();
    private readonly HashSet<string> _runningWorkspaces = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _runningAgentKeys = new();
    private readonly Dictionary<string, string> _lastOutcomeByAgentKey = new();
    private readonly Dictionary<string, long> _lastFinishedUtcMsByAgentKey = new();

    /// <summary>Signalled when the app quits, so in-flight runs end instead of holding it open.</summary>
    private readonly CancellationTokenSource _quitCts = new();
    /// <summary>Runs handed to <see cref="AgentScheduler.RunOneAsync"/> that have not finished yet;
    /// removed from the list as soon as they do, so it never grows past the handful in flight.</summary>
    private readonly List<Task> _activeRuns = new();

    /// <summary>Agents that wait with a warm page ready, keyed by agent key, with the
    /// time it was prepared and the workspace its definition came from — the key is
    /// unique on its own, but a workspace's definitions changing is what it must
    /// hear about. All stays small: only agents with keep-warm on and only while
    /// schedules are not paused.</summary>
    private readonly Dictionary<string, (RunPage Page, DateTime PreparedUtc, string Workspace)> _warmPages = new();
    /// <summary>Agents whose warm page was closed because it was never finished,
    /// and when — a project that cannot start must not be retried every poll.</summary>
    private readonly Dictionary<string, DateTime> _warmFailedUtc = new();

    /// <summary>
    /// <paramref name="registryPath"/> lists the workspace folders and is re-read
    /// when it changes. <paramref name="hostUi"/> is the tray's UI — the scheduler
    /// has none of its own.
    /// </summary>
    public AgentScheduler(IAgentHostUi hostUi, string registryPath, string standaloneDataDir, string distDir, Action<string>? log = null)
    {
        _hostUi = hostUi;
        _log = log ?? (_ => { });
        _registryPath = registryPath;
        _statePath = Path.Combine(standaloneDataDir, "standing-agents-state.json");
        _distDir = distDir;
        _userDataFolder = Path.Combine(standaloneDataDir, "WebView2");
        _agentBrowserFolder = Path.Combine(standaloneDataDir, "AgentBrowser");
        _requestInfoPath = Path.Combine(Path.GetDirectoryName(registryPath) ?? standaloneDataDir, "inbound-requests.json");
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollIntervalSeconds) };
        _pollTimer.Tick += (_, _) => Poll();
    }

    /// <summary>True when the agent has a warm page that is ready for its next request.</summary>
    public bool IsWarm(StandingAgentEntry entry)
        => _warmPages.TryGetValue(entry.Key, out var warm) && warm.Page.IsWarm;

    /// <summary>The standing agents and pipelines that are scheduled.</summary>
    public IReadOnlyList<StandingAgentEntry> Entries => _entries;

    /// <summary>The standing agents and pipelines whose schedule is turned off.</summary>
    public IReadOnlyList<StandingAgentEntry> OffEntries => _offEntries;

    /// <summary>True while any standing agent or pipeline is scheduled.</summary>
    public bool HasScheduledWork => _entries.Count > 0;

    /// <summary>True while any run is in flight.</summary>
    public bool HasActiveRuns => _runningCount > 0;

    /// <summary>
    /// Reads the registry and starts watching it plus every workspace it lists,
    /// then starts polling.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;
        _started = true;

        LoadState();
        ReloadRegistry();
        WatchRegistry();
        _pollTimer.Start();
        Poll();
    }

    /// <summary>Stops watching and polling. Runs already in flight are allowed to finish.</summary>
    public void Stop()
    {
        if (!_started)
            return;
        _started = false;

        _pollTimer.Stop();
        SaveState();
        DisposeWarmPages(_ => true, "the app is stopping");
        _requestServer?.Dispose();
        _requestServer = null;
        foreach (var channel in _chatChannels.Values)
            channel.Dispose();
        _chatChannels.Clear();
        DropWaitingRequests("The Telvirel app stopped before the agent got to this request.");
        _registryWatcher?.Dispose();
        _registryWatcher = null;
        foreach (var w in _workspaceWatchers.Values)
            w.Dispose();
        _workspaceWatchers.Clear();
        lock (_debounceGate)
        {
            foreach (var t in _debounceTimers.Values)
                t.Dispose();
            _debounceTimers.Clear();
        }
        SaveState();
        _log("[scheduler] stopped");
    }
    public bool Paused { get; private set; }
    public void SetPaused(bool paused)
    {
        Paused = paused;
        _log("[scheduler] " + (paused ? "paused" : "resumed"));
        if (paused)
            DisposeWarmPages(_ => true, "schedules are paused");
        else
            EnsureWarmPages();
    }

    // ==========================================================================
    //  Actions
    // ==========================================================================

    public void RunNow(string workspacePath, string agentId)
    {
        var entry = FindEntry(workspacePath, agentId, "Run now");
        if (entry != null)
            RunNow(entry);
    }

    public void RunNow(StandingAgentEntry entry)
    {
        string triggerId;
        // A pipeline's run-now uses its first enabled cron trigger and is enqueued as "cron". An
        // agent with no manual trigger uses "manual" as its trigger id.
        if (entry.IsPipeline)
            triggerId = entry.CronTriggers.FirstOrDefault()?.TriggerId ?? "manual";
        else
            triggerId = entry.HasManualTrigger ? entry.ManualTriggerId! : "manual";
        Enqueue(entry, entry.IsPipeline ? "cron" : "manual", triggerId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        DrainQueue();
    }

    /// <summary>
    /// Turns every scheduled wake-up of <paramref name="entry"/> on or off by
    /// writing the flag back into its detail file. The change is written, not
    /// cached — the workspace is read back right after.
    /// </summary>
    public string? SetScheduleOn(StandingAgentEntry entry, bool on)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(entry.FilePath)) as JsonObject
                ?? throw new InvalidDataException("the file is not a JSON object");

            if (entry.IsPipeline)
            {
                // Pipeline files may nest the definition under "pipeline" or keep it at the root.
                // Writes follow the same rule that ReadWorkspacePipelines uses.
                JsonObject carrier = root["pipeline"] as JsonObject ?? root;
                // Turning on touches only the triggers that were off; turning off touches only the
                // cron triggers currently scheduled. Other triggers keep their flags.
                var affected = on ? entry.OffTriggerIds.ToHashSet(StringComparer.Ordinal)
                                  : entry.CronTriggers.Select(t => t.TriggerId).ToHashSet(StringComparer.Ordinal);
                var triggers = carrier["triggers"] as JsonArray ?? new JsonArray();
                foreach (var node in triggers.OfType<JsonObject>())
                {
                    string? id = Str(node, "id");
                    if (id != null && affected.Contains(id))
                        node["enabled"] = on;
                }
            }
            else
            {
                if (root["standing"] is not JsonObject standing)
                    throw new InvalidDataException("the agent has no standing block");
                standing["enabled"] = on;
                root["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            File.WriteAllText(entry.FilePath, root.ToJsonString(IndentedJson));
            _log($"[scheduler] turned {(on ? "on" : "off")} the schedule of {entry.Key} ({entry.FilePath})");
            // The workspace is reloaded straight away, so the schedule reflects the change without
            // waiting for the debounced watcher.
            ReloadWorkspace(entry.WorkspacePath);
            return null;
        }
        catch (Exception ex)
        {
            _log($"[scheduler] could not turn {(on ? "on" : "off")} {entry.Key}: {ex.Message}");
            return ex.Message;
        }
    }

    public void ResumeRun(string workspacePath, string agentId, string conversationId)
    {
        var entry = FindEntry(workspacePath, agentId, "Resume");
        if (entry == null)
            return;
        Enqueue(entry, "resume", "resume",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), conversationId);
        DrainQueue();
    }

    private StandingAgentEntry? FindEntry(string workspacePath, string agentId, string opForLog)
    {
        var entry = _entries.FirstOrDefault(e =>
            !e.IsPipeline && string.Equals(e.WorkspacePath, workspacePath, StringComparison.OrdinalIgnoreCase) &&
            e.AgentId == agentId);
        if (entry == null)
            _log($"[scheduler] {opForLog}: no standing agent '{agentId}' in {workspacePath}");
        return entry;
    }

    // ==========================================================================
    //  Poll, cron evaluation, queueing and scheduling
    // ==========================================================================

    private void Poll()
    {
        if (!Paused)
            CheckDueTriggers();
        DeliverRequests();
        DeliverSignals();
        DrainQueue();
        EnsureWarmPages();

        // The state is written at most once per 15 seconds, even while the poll runs every second.
        if ((DateTime.UtcNow - _lastSavedUtc).TotalSeconds >= PollIntervalSeconds)
        {
            SaveState();
            _lastSavedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The tray always checks fifteen seconds apart; while something is waiting — a
    /// held signal, a request not yet picked up, or a trigger that fires every few
    /// seconds — it checks every second, so a five-second trigger is not held back by
    /// the quarter-minute tick. Back to the slow tick as soon as all of that clears.
    /// </summary>
    private void UpdatePollInterval()
    {
        // Any cron trigger under a minute apart keeps the fast loop on for as long as that trigger
        // is scheduled.
        bool fast = _pendingSignals.Count > 0 || _waitingRequests.Count > 0 ||
                    _entries.Any(e => e.CronTriggers.Any(t => IntervalSeconds(t.Expression) < 60));
        var wanted = fast ? TimeSpan.FromMilliseconds(FastPollIntervalMs)
                          : TimeSpan.FromSeconds(PollIntervalSeconds);
        if (_pollTimer.Interval == wanted)
            return;
        _pollTimer.Interval = wanted;
        _log("[scheduler] checking schedules every " + (fast ? "second" : $"{PollIntervalSeconds} s"));
    }

    /// <summary>
    /// Seconds between the next two occurrences of the expression.
    /// </summary>
    private static double IntervalSeconds(CronExpression? expression)
    {
        if (expression == null)
            return double.PositiveInfinity;
        var first = expression.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Local, inclusive: false);
        DateTime? second = first == null ? null : expression.GetNextOccurrence(first.Value, TimeZoneInfo.Local, inclusive: false);
        if (first == null || second == null)
            return double.PositiveInfinity;
        return (second.Value - first.Value).TotalSeconds;
    }

    /// <summary>
    /// Checks every cron expression against the window since its last check
    /// (starting one poll interval back on first sight) and enqueues
    /// every trigger that has an occurrence inside the window — so a sleep or a
    /// slow poll catches up with a single run rather than one per missed mark.
    /// </summary>
    private void CheckDueTriggers()
    {
        var now = DateTime.UtcNow;
        foreach (var entry in _entries)
        {
            foreach (var trigger in entry.CronTriggers)
            {
                if (trigger.Expression == null)
                    continue;
                var key = entry.Key + "|" + trigger.TriggerId;
                // With no saved check time, the window opens one poll interval back. For a first
                // sight at 12:00:15, it covers 12:00:00 (exclusive) to 12:00:15 (inclusive).
                var since = _lastCheckedUtc.TryGetValue(key, out var prev)
                    ? prev
                    : now.AddSeconds(-PollIntervalSeconds);
                // The window's end is stored before the occurrences are evaluated, so an
                // expression that throws still moves its window forward and is not retried over
                // the same span on every poll.
                _lastCheckedUtc[key] = now;
                bool due;
                try
                {
                    // The window is open at its start and closed at its end, so a mark that fell
                    // exactly on the previous check time was already counted by that check and is
                    // not counted twice.
                    var occurrences = trigger.Expression.GetOccurrences(since, now, TimeZoneInfo.Local, fromInclusive: false, toInclusive: true);
                    // GetOccurrences is lazy; Any() only looks for the first occurrence, so however
                    // many marks fell inside the window, the trigger is enqueued at most once. The
                    // evaluation happens here, so a window that runs backwards is caught and logged.
                    due = occurrences.Any();
                }
                catch (Exception ex)
                {
                    _log($"[scheduler] cron evaluation failed for {key} ('{trigger.Cron}'): {ex.Message}");
                    continue;
                }
                if (!due)
                    continue;
                Enqueue(entry, "cron", trigger.TriggerId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }
    }

    // ==========================================================================
    //  Run queue: per-project one-at-a-time + global concurrency cap
    // ==========================================================================

    private readonly Dictionary<string, DateTime> _lastCheckedUtc = new();
    private readonly Dictionary<string, DateTime> _lastFailureWakeUtc = new();
    private readonly Dictionary<string, PendingSignals> _pendingSignals = new();
    private readonly Dictionary<string, DateTime> _lastSignalWakeUtc = new();

    private bool Enqueue(StandingAgentEntry entry, string triggerKind, string triggerId,
                         long firedAtMs, string? conversationId = null,
                         string? failureJson = null, string? signalJson = null,
                         InboundRequest? request = null)
    {
        var agentKey = entry.Key;
        if (_runningAgentKeys.Contains(agentKey))
        {
            _log($"[scheduler] {agentKey}: tick skipped ({triggerKind} {triggerId}) — already running");
            return false;
        }
        if (_queue.Any(p => p.AgentKey == agentKey))
        {
            _log($"[scheduler] {agentKey}: tick skipped ({triggerKind} {triggerId}) — already queued");
            return false;
        }
        _queue.Add(new PendingRun(entry, triggerKind, triggerId, firedAtMs, conversationId, failureJson, signalJson, request));
        _hostUi.ShowStatus(agentKey, "queued");
        _log($"[scheduler] {agentKey}: queued ({triggerKind} {triggerId})");
        return true;
    }

    private void DrainQueue()
    {
        if (Paused)
            return;
        int i = 0;
        // Queued runs whose workspace is busy are stepped over rather than blocking, so a later
        // run in another project can take a free slot. The loop stops once three runs are in
        // flight.
        while (i < _queue.Count && _runningCount < GlobalConcurrencyCap)
        {
            var run = _queue[i];
            if (_runningWorkspaces.Contains(run.Entry.WorkspacePath))
            {
                i++;
                continue;
            }
            // A run is removed before it is checked for expiry, so an expired request never stays
            // in the queue. The index is not advanced because the next item has moved into slot i.
            _queue.RemoveAt(i);
            // Requests can expire while they sit in the run queue, not only while they wait for
            // their agent. The run slot they would have used goes to the next eligible run.
            if (run.Request is { } waiting && waiting.IsExpired(DateTime.UtcNow))
            {
                waiting.Drop("expired", "Not started in time: other agents were using every run slot.");
                _hostUi.ShowStatus(run.AgentKey, "request expired");
                _log($"[scheduler] {run.AgentKey}: request {waiting.Id} expired in the queue");
                continue;
            }
            Dispatch(run);
        }
    }

    private void Dispatch(PendingRun run)
    {
        var entry = run.Entry;
        var agentKey = entry.Key;
        _runningWorkspaces.Add(entry.WorkspacePath);
        _runningAgentKeys.Add(agentKey);
        _runningCount++;
        _hostUi.ShowStatus(agentKey, "running");
        _log($"[scheduler] {agentKey}: dispatching run ({run.TriggerKind} {run.TriggerId})");

        // The agent's wall-clock limit (fifteen minutes unless it sets one) plus two
        // minutes; this outer timeout only guards against the page never signalling at all.
        var hardTimeout = TimeSpan.FromMilliseconds(entry.MaxWallClockMs ?? 900_000)
                          + TimeSpan.FromMinutes(2);
        var task = RunOneAsync(entry, run, agentKey, hardTimeout);
        _activeRuns.Add(task);
        // The continuation runs on the UI thread's synchronization context, so _activeRuns is only
        // ever changed from that one thread. Dispatch must therefore be called from the UI thread.
        task.ContinueWith(_ => _activeRuns.Remove(task), TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Wakes each in-flight run and waits up to ten seconds for them to end, called
    /// when the user quits — otherwise a run in the middle of a turn would keep the
    /// process alive after every window closed, and quitting from the menu would look
    /// like quitting did nothing.
    /// </summary>
    public async Task CancelActiveRunsAsync()
    {
        // Stop new work the same way: nothing waits to be dispatched.
        Paused = true;
        foreach (var pending in _queue)
            pending.Request?.Drop("cancelled", "The Telvirel app is quitting.");
        _queue.Clear();
        DropWaitingRequests("The Telvirel app is quitting.");
        if (_activeRuns.Count == 0)
            return;
        _log($"[scheduler] quitting with {_activeRuns.Count} run(s) in flight; cancelling");
        _quitCts.Cancel();
        // The wait gives up after ten seconds, so quitting is never held up longer than that by a
        // run that ignores cancellation.
        await Task.WhenAny(Task.WhenAll(_activeRuns.ToArray()), Task.Delay(TimeSpan.FromSeconds(10)));
    }

    private async Task RunOneAsync(StandingAgentEntry entry, PendingRun run,
                                   string agentKey, TimeSpan hardTimeout)
    {
        RunResult result = new("failed", "");
        InboundRequest? request = run.Request;
        request?.MarkRunning();
        Action<string>? onReply = request == null ? null : text =>
        {
            // SetReply reports whether this was the first reply. Later replies are only logged, so
            // the caller sees the first answer.
            bool first = request.SetReply(text);
            _log($"[scheduler] {agentKey}: request {request.Id} {(first ? "answered" : "already answered; later reply ignored")}");
        };
        Action<string>? onAck = request == null ? null : text =>
        {
            if (request.SetAck(text))
                _log($"[scheduler] {agentKey}: request {request.Id} acknowledged");
        };
        try
        {
            // A request handed to a warm page waits there for its sent prompt,
            // so it is taken first; everything else starts a fresh page.
            RunResult? viaWarm = null;
            // Only a run started for a request can use a warm page; the page was prepared for the
            // request trigger. Taking it removes it from _warmPages, so it is used at most once.
            var warm = request != null && run.TriggerKind == "request" ? TakeWarmPage(agentKey) : null;
            if (warm != null)
                viaWarm = await RunPage.RunPreparedAsync(warm, run.FiredAtMs, request!.HandOverJson(),
                                                 hardTimeout, _quitCts.Token, onReply, onAck);
            // When no warm page was taken, viaWarm is null and a fresh page is started.
            result = viaWarm ?? await RunPage.RunAsync(_distDir, _userDataFolder, _agentBrowserFolder,
                                                       entry.WorkspacePath, entry.AgentId,
                                                       run.TriggerKind, run.TriggerId,
                                                       run.FiredAtMs, hardTimeout, _hostUi, agentKey, _log, _quitCts.Token,
                                                       run.ConversationId, entry.PipelineId,
                                                       run.FailureJson, run.SignalJson, request?.HandOverJson(),
                                                       onReply, onAck);
        }
        catch (Exception ex)
        {
            _log($"[scheduler] {agentKey}: run page crashed: {ex}");
            result = new("failed", ex.Message);
        }
        finally
        {
            // Everything in this block runs on every path, including a crash. Otherwise the
            // workspace, the agent key and the running count would stay claimed, and the project
            // would never run again.
            var outcome = result.Outcome;
            _runningWorkspaces.Remove(entry.WorkspacePath);
            _runningAgentKeys.Remove(agentKey);
            _runningCount--;
            _lastOutcomeByAgentKey[agentKey] = outcome;
            _lastFinishedUtcMsByAgentKey[agentKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _hostUi.ShowStatus(agentKey, outcome);
            _log($"[scheduler] {agentKey}: finished with outcome '{outcome}'");
            request?.Finish(outcome, result.Summary, result.ConversationId);
            if (entry.IsPipeline)
            {
                try { OnPipelineFinished(entry, result); }
                catch (Exception ex) { _log("[scheduler] " + agentKey + ": failure triggers not evaluated: " + ex.Message); }
                try { CollectSignals(entry, result); }
                catch (Exception ex) { _log("[scheduler] " + agentKey + ": signals not collected: " + ex.Message); }
            }
            // A slot has just been freed, so waiting requests, held signals and queued runs are
            // given a chance now rather than on the next poll tick.
            DeliverRequests();
            DeliverSignals();
            DrainQueue();
            EnsureWarmPages();
        }
    }

    /// <summary>
    /// Called after every pipeline run. Standing agents in the same workspace
    /// whose pipeline-failed triggers name this pipeline (or ignore which one): a
    /// failed run may wake them, never more than once per repeat window per agent
    /// and pipeline; a successful run clears those windows. A run whose agent needed
    /// a person does not wake anyone — the agent already knows.
    /// </summary>
    private void OnPipelineFinished(StandingAgentEntry pipeline, RunResult result)
    {
        var pipelineSuffix = "|" + pipeline.PipelineId;
        var workspacePrefix = pipeline.WorkspacePath + "|";
        // A successful run clears the failure-wake windows of every agent in this workspace for
        // this pipeline. The next failure then wakes those agents at once.
        if (result.Outcome == "done")
        {
            // Keys have the form "agentKey|triggerId|pipelineId". The workspace prefix is matched
            // case-insensitively, like workspace paths everywhere else, while the pipeline id
            // suffix is matched exactly.
            foreach (var key in _lastFailureWakeUtc.Keys.Where(k =>
                         k.StartsWith(workspacePrefix, StringComparison.OrdinalIgnoreCase) &&
                         k.EndsWith(pipelineSuffix, StringComparison.Ordinal)).ToList())
                _lastFailureWakeUtc.Remove(key);
            return;
        }
        // Outcomes other than "done" and "failed" neither clear the failure windows nor wake
        // anyone.
        if (result.Outcome != "failed")
            return;
        if (result.NeededHuman)
        {
            _log($"[scheduler] {pipeline.Key}: failed needing a person; no agent woken");
            return;
        }
        var now = DateTime.UtcNow;
        string? failureJson = null;
        foreach (var agent in _entries)
        {
            if (agent.IsPipeline || !string.Equals(agent.WorkspacePath, pipeline.WorkspacePath, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var fail in agent.FailureTriggers)
            {
                // A null PipelineId means the trigger matches a failure of any pipeline in the
                // workspace.
                if (fail.PipelineId != null && fail.PipelineId != pipeline.PipelineId)
                    continue;
                var failKey = $"{agent.Key}|{fail.TriggerId}|{pipeline.PipelineId}";
                // RepeatAfter defaults to 240 minutes. A pipeline that keeps failing wakes the
                // same agent again only after that much time has passed since the last wake.
                if (_lastFailureWakeUtc.TryGetValue(failKey, out var last) && (now - last) < fail.RepeatAfter)
                {
                    _log($"[scheduler] {agent.Key}: not woken for {pipeline.Key}; still failing, last woken {last:o}");
                    continue;
                }
                // The failure JSON is built once, lazily, and shared by every agent woken by this
                // run. The error is cut to 2,000 characters plus an ellipsis.
                failureJson ??= new JsonObject
                {
                    ["pipelineId"] = pipeline.PipelineId,
                    ["pipelineName"] = pipeline.DisplayName,
                    ["error"] = result.Summary.Length <= MaxFailureChars ? result.Summary : result.Summary[..MaxFailureChars] + "…"
                }.ToJsonString();
                if (!Enqueue(agent, "pipeline-failed", fail.TriggerId,
                             DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), failureJson: failureJson))
                    break; // already waiting or being woken; it looks at the current state
                // The repeat window starts only when the wake was actually queued. A skipped
                // enqueue leaves the window open, so a later failure can still wake the agent.
                _lastFailureWakeUtc[failKey] = now;
                break; // the first matching trigger of an agent is enough
            }
        }
    }

    /// <summary>
    /// Puts a pipeline run's collected signals where their agents will read them — a held
    /// collection per matching agent and trigger, inside each trigger's limits.
    /// </summary>
    private void CollectSignals(StandingAgentEntry pipeline, RunResult result)
    {
        if (string.IsNullOrEmpty(result.SignalsJson) || pipeline.PipelineId == null)
            return;
        if (JsonNode.Parse(result.SignalsJson) is not JsonArray fresh || fresh.Count == 0)
            return;
        // Every signal from this run gets the same "at" time, which is the time of collection, not
        // of emission.
        var now = DateTime.UtcNow.ToString("o");
        foreach (var agent in _entries)
        {
            if (agent.IsPipeline || !string.Equals(agent.WorkspacePath, pipeline.WorkspacePath, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var trigger in agent.SignalTriggers)
            {
                if (trigger.PipelineId != null && trigger.PipelineId != pipeline.PipelineId)
                    continue;
                var key = $"{agent.Key}|{trigger.TriggerId}|{pipeline.PipelineId}";
                if (!_pendingSignals.TryGetValue(key, out var pending))
                {
                    pending = new PendingSignals { AgentKey = agent.Key, TriggerId = trigger.TriggerId,
                                                   PipelineId = pipeline.PipelineId, PipelineName = pipeline.DisplayName,
                                                   MinInterval = trigger.MinInterval };
                    _pendingSignals[key] = pending;
                }
                foreach (var signal in fresh.OfType<JsonObject>())
                {
                    var copy = (JsonObject)signal.DeepClone();
                    copy["at"] = now;
                    pending.Signals.Add(copy);
                }
                // A held collection is capped at four times the per-wake budget, 120,000 payload
                // characters. The oldest signals go first, and at least one signal always stays
                // even if it is oversized on its own.
                while (pending.Signals.Count > 1 && PayloadChars(pending.Signals) > MaxSignalChars * 4)
                {
                    pending.Signals.RemoveAt(0);
                    // Dropped counts the signals lost here, so the hand-over can report how many
                    // the agent missed.
                    pending.Dropped++;
                }
                _log($"[scheduler] {agent.Key}: {fresh.Count} signal(s) from {pipeline.Key}, {pending.Signals.Count} waiting");
                break; // the first matching trigger of an agent is enough
            }
        }
        UpdatePollInterval();
    }

    /// <summary>
    /// Wakes each agent with a collection whose interval has passed, once it is not
    /// running or queued — so the messages a pipeline produces while its agent is busy
    /// are read together rather than one after another.
    /// </summary>
    private void DeliverSignals()
    {
        if (Paused || _pendingSignals.Count == 0)
            return;
        var now = DateTime.UtcNow;
        foreach (var (key, pending) in _pendingSignals.ToList())
        {
            // The trigger may have been turned off since; then the collection is dropped.
            var agent = _entries.FirstOrDefault(e => !e.IsPipeline && e.Key == pending.AgentKey);
            if (agent == null || !agent.SignalTriggers.Any(t => t.TriggerId == pending.TriggerId))
            {
                _pendingSignals.Remove(key);
                continue;
            }
            // An agent that is busy keeps its collection. When the current run ends, RunOneAsync
            // calls DeliverSignals again.
            if (_runningAgentKeys.Contains(agent.Key) || _queue.Any(p => p.AgentKey == agent.Key))
                continue; // delivered when its current work ends
            // MinInterval is zero unless the trigger sets it, so by default an idle agent is woken
            // as soon as signals arrive.
            if (_lastSignalWakeUtc.TryGetValue(key, out var last) && (now - last) < pending.MinInterval)
                continue;
            if (Enqueue(agent, "pipeline-signal", pending.TriggerId,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), signalJson: SignalHandOver(pending)))
            {
                _lastSignalWakeUtc[key] = now;
                // The collection is removed only when the enqueue succeeded, so signals are never
                // lost to a skipped enqueue.
                _pendingSignals.Remove(key);
            }
        }
        UpdatePollInterval();
    }

    /// <summary>
    /// The signal payloads as one JSON document; when they amount to more than a
    /// prompt should carry, the newest ones are kept and the older ones are counted
    /// as missed.
    /// </summary>
    private static string SignalHandOver(PendingSignals pending)
    {
        var kept = new List<JsonObject>();
        var usedChars = 0;
        var dropped = pending.Dropped;
        // The walk runs newest to oldest and inserts each kept signal at the front, so the result
        // keeps the newest signals while staying in arrival order.
        for (int i = pending.Signals.Count - 1; i >= 0; i--)
        {
            var signal = (JsonObject)pending.Signals[i].DeepClone();
            string payload = Str(signal, "payload") ?? "";
            // Only the newest signal may be cut, to its last 30,000 characters. An older signal
            // that does not fit ends the walk instead.
            if (kept.Count == 0 && payload.Length > MaxSignalChars)
            {
                payload = payload[^MaxSignalChars..];
                signal["payload"] = payload;
                signal["note"] = (Str(signal, "note") + " (cut to its last " + MaxSignalChars + " characters)").Trim();
            }
            // The newest signal is always kept, even when the budget is already spent, so a wake
            // never carries an empty list.
            if (kept.Count > 0 && usedChars + payload.Length > MaxSignalChars)
            {
                // Signals i down to 0 are all older than the ones kept, so they are all counted as
                // dropped at once.
                dropped += i + 1;
                break;
            }
            usedChars += payload.Length;
            kept.Insert(0, signal);
        }
        var document = new JsonObject
        {
            ["pipelineId"] = pending.PipelineId,
            ["pipelineName"] = pending.PipelineName,
            ["signals"] = new JsonArray(kept.Select(s => (JsonNode?)s).ToArray())
        };
        if (dropped > 0)
            document["dropped"] = dropped;
        return document.ToJsonString();
    }

    private static int PayloadChars(List<JsonObject> signals)
        => signals.Sum(s => (Str(s, "payload") ?? "").Length);

    // ==========================================================================
    //  Requests: endpoint, queueing, answers
    // ==========================================================================

    /// <summary>
    /// Called on the tray's UI thread from the endpoint: picks exactly one standing
    /// agent the request goes to, or says why it cannot, and starts it as soon as a
    /// run slot is free. Accepted requests carry status 200; otherwise the status and
    /// the text explain why: no such agent taking requests (404), more than one
    /// project with it (409), schedules paused (503), or too many waiting (429).
    ///
    /// The agent is the one with the given id that takes requests, in the given
    /// project folder when one is named. Where two agents qualify, that is a
    /// refusal, not a guess.
    /// </summary>
    internal (int Status, string? Error, InboundRequest? Accepted) SubmitRequest(string agentId, string project, string body, string contentType)
    {
        var matching = _entries
            .Where(e => !e.IsPipeline &&
                        e.AgentId == agentId &&
                        (string.IsNullOrEmpty(project) ||
                         string.Equals(e.WorkspacePath.TrimEnd('\\', '/'), project.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // A 404 is explained in two ways: either no such agent exists, or it exists but has no
        // request trigger.
        var candidates = matching.Where(e => e.RequestTrigger != null).ToList();
        if (candidates.Count == 0)
        {
            var reason = matching.Count == 0
                ? $"No deployed standing agent '{agentId}'{(string.IsNullOrEmpty(project) ? "" : " in " + project)}. GET /agents lists the ones that take requests."
                : $"The standing agent '{agentId}' does not take requests: give it the \"When a program on this computer sends a request\" wake-up and redeploy.";
            return (404, reason, null);
        }
        if (candidates.Count > 1)
            return (409, $"Agents called '{agentId}' take requests in more than one project; add ?project=<folder>, one of: " + string.Join(", ", candidates.Select(e => e.WorkspacePath)) + ".", null);
        if (Paused)
            return (503, "Standing agents are paused in the Telvirel tray, so nothing would answer.", null);

        var agent = candidates[0];
        int waiting = _waitingRequests.Count(r => r.AgentKey == agent.Key);
        // The cap counts only requests waiting for their agent. A request already moved into the
        // run queue or running is no longer counted.
        if (waiting >= MaxQueuedRequestsPerAgent)
            return (429, $"'{agentId}' already has {MaxQueuedRequestsPerAgent} requests waiting. Try again when it has caught up.", null);

        var request = new InboundRequest(agent.Key, agent.AgentId, agent.RequestTrigger!.TriggerId, body,
                                         contentType, agent.RequestTrigger.ExpireAfter);
        _waitingRequests.Add(request);
        _recentRequests[request.Id] = request;
        _recentRequestOrder.Enqueue(request.Id);
        // Only the most recent 200 request ids remain findable. The oldest id is forgotten first,
        // whatever its status.
        while (_recentRequestOrder.Count > RecentRequestsKept)
            _recentRequests.Remove(_recentRequestOrder.Dequeue());
        _log($"[scheduler] {agent.Key}: request {request.Id} received ({body.Length} chars)");
        DeliverRequests();
        DrainQueue();
        // The interval is recomputed after delivery, so a request that was moved straight into the
        // run queue no longer keeps the fast loop on.
        UpdatePollInterval(); // a request waits on the fast loop until its agent picks it up
        return (200, null, request);
    }

    internal InboundRequest? FindRequest(string requestId)
        => _recentRequests.TryGetValue(requestId, out var request) ? request : null;

    /// <summary>
    /// The standing agents that GET /agents offers. <c>running</c> and
    /// <c>waiting</c> let a client that backs off between checks pick how long it
    /// waits per look: not running and not waiting means a request sent now is
    /// started right away.
    /// </summary>
    internal JsonArray ListRequestAgents()
    {
        var array = new JsonArray();
        foreach (var e in _entries.Where(e => !e.IsPipeline && e.RequestTrigger != null))
        {
            var agent = new JsonObject
            {
                ["agentId"] = e.AgentId,
                ["name"] = e.DisplayName,
                ["project"] = e.WorkspacePath,
                ["running"] = _runningAgentKeys.Contains(e.Key),
                ["waiting"] = _waitingRequests.Count(r => r.AgentKey == e.Key)
            };
            if (e.RequestTrigger!.ExpireAfter is { } expireAfter)
                agent["expireAfterSeconds"] = (int)expireAfter.TotalSeconds;
            array.Add(agent);
        }
        return array;
    }

    /// <summary>
    /// Hands waiting requests to their agents once the agent is neither running nor
    /// queued; drops the ones whose agent stopped taking requests or that waited too long.
    /// </summary>
    private void DeliverRequests()
    {
        if (_waitingRequests.Count == 0)
            return;
        var now = DateTime.UtcNow;
        foreach (var request in _waitingRequests.ToList())
        {
            var agent = _entries.FirstOrDefault(e => !e.IsPipeline && e.Key == request.AgentKey);
            // A request whose agent was undeployed or lost its request trigger is dropped as
            // failed, not left waiting forever.
            if (agent?.RequestTrigger == null)
            {
                _waitingRequests.Remove(request);
                request.Drop("failed", "The agent stopped taking requests (undeployed, or its request wake-up removed) before it got to this one.");
                continue;
            }
            if (request.IsExpired(now))
            {
                _waitingRequests.Remove(request);
                request.Drop("expired", "Not started in time: the agent was busy with something else.");
                _log($"[scheduler] {agent.Key}: request {request.Id} expired while waiting");
                continue;
            }
            // Paused only holds requests back here; expired and orphaned requests above are still
            // dropped while paused.
            if (Paused || _runningAgentKeys.Contains(agent.Key) || _queue.Any(p => p.AgentKey == agent.Key))
                continue;
            if (Enqueue(agent, "request", agent.RequestTrigger.TriggerId,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), request: request))
                _waitingRequests.Remove(request);
        }
    }

    private void DropWaitingRequests(string why)
    {
        foreach (var request in _waitingRequests)
            request.Drop("cancelled", why);
        _waitingRequests.Clear();
    }

    /// <summary>
    /// Starts the request endpoint's listener the first time a deployed agent
    /// takes requests, i.e. while the scheduler is running and one exists.
    /// </summary>
    private void EnsureRequestServer()
    {
        // The endpoint is started only once. A failed start is logged and retried on the next
        // registry or workspace reload.
        if (!_started)
            return;
        if (_requestServer != null)
            return;
        if (!_entries.Any(e => !e.IsPipeline && e.RequestTrigger != null))
            return;
        var server = new InboundRequestServer(this, _dispatcher, _requestInfoPath, _log);
        try
        {
            server.Start();
            _requestServer = server;
        }
        catch (Exception ex)
        {
            server.Dispose();
            _log($"[requests] could not start the request endpoint: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps one Discord bot running per chat channel of every deployed agent, so a
    /// message in that channel reaches the agent as a request. A channel no deployed
    /// agent names any more is stopped; the ones still wanted keep running.
    /// </summary>
    private void EnsureChatChannels()
    {
        if (!_started)
            return;
        var wanted = new Dictionary<string, (StandingAgentEntry Entry, ChatChannelConfig Config)>();
        foreach (var entry in _entries.Where(e => !e.IsPipeline && e.RequestTrigger != null))
            foreach (var config in entry.RequestTrigger!.Chat)
                wanted[entry.Key + "|" + config.Fingerprint] = (entry, config);
        foreach (var key in _chatChannels.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
        {
            _chatChannels[key].Dispose();
            _chatChannels.Remove(key);
        }
        foreach (var (key, (entry, config)) in wanted)
        {
            if (_chatChannels.ContainsKey(key))
                continue;
            var agentId = entry.AgentId;
            var project = entry.WorkspacePath;
            var channel = new DiscordChannel(entry.DisplayName + " on Discord", config,
                                             body => _dispatcher.InvokeAsync(() => SubmitRequest(agentId, project, body, "application/json")).Task,
                                             _log);
            _chatChannels[key] = channel;
            channel.Start();
        }
    }

    /// <summary>The deployed standing agents with their next run and last outcome, as JSON.</summary>
    public string ListStandingAgents()
    {
        var now = DateTime.UtcNow;
        var array = new JsonArray();
        foreach (var e in _entries)
        {
            if (e.IsPipeline)
                continue;
            DateTime? next = null;
            foreach (var trigger in e.CronTriggers)
            {
                if (trigger.Expression == null)
                    continue;
                var occurrence = trigger.Expression.GetNextOccurrence(now, TimeZoneInfo.Local, inclusive: false);
                if (occurrence == null) continue;
                if (next == null || occurrence.Value < next)
                    next = occurrence;
            }
            var key = e.Key;
            array.Add(new JsonObject
            {
                ["workspace"] = e.WorkspacePath,
                ["agentId"] = e.AgentId,
                ["name"] = e.DisplayName,
                ["enabled"] = true,
                ["running"] = _runningAgentKeys.Contains(key),
                ["queued"] = _queue.Any(p => p.AgentKey == key),
                ["nextRunUtc"] = next.HasValue ? next.Value.ToString("o") : null,
                ["lastOutcome"] = _lastOutcomeByAgentKey.TryGetValue(key, out var o) ? o : null,
                ["lastFinishedUtc"] = _lastFinishedUtcMsByAgentKey.TryGetValue(key, out var ms)
                    ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("o")
                    : null
            });
        }
        return array.ToJsonString();
    }

    // ==========================================================================
    //  Reading the registry and the detail files
    // ==========================================================================

    /// <summary>
    /// Re-reads the registry and every workspace it lists, rebuilds the lists of
    /// scheduled and turned-off entries, and stops watching workspaces no longer
    /// listed.
    /// </summary>
    private void ReloadRegistry()
    {
        List<string> workspaces;
        try
        {
            if (!File.Exists(_registryPath))
                workspaces = new List<string>();
            else
            {
                var root = JsonNode.Parse(File.ReadAllText(_registryPath)) as JsonObject;
                var arr = root?["workspaces"] as JsonArray;
                workspaces = arr == null
                    ? new List<string>()
                    : arr.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
                          .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!)
                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            _log("[scheduler] failed to read registry '" + _registryPath + "': " + ex.Message);
            workspaces = new List<string>();
        }
        // Watchers for workspaces dropped from the registry are disposed before the new list is
        // read, so a removed project stops causing reloads.
        foreach (var removed in _workspaceWatchers.Keys.Except(workspaces, StringComparer.OrdinalIgnoreCase).ToList())
        {
            _workspaceWatchers[removed].Dispose();
            _workspaceWatchers.Remove(removed);
        }
        var all = new List<StandingAgentEntry>();
        foreach (var ws in workspaces)
        {
            all.AddRange(ReadWorkspace(ws));
            WatchWorkspace(ws);
        }
        _entries = all.Where(e => !e.Off).ToList();
        _offEntries = all.Where(e => e.Off).ToList();
        UpdatePollInterval();
        EnsureRequestServer();
        EnsureChatChannels();
        // A full reload closes every warm page, because any definition may have changed.
        // EnsureWarmPages then prepares them again from the fresh entries.
        DisposeWarmPages(_ => true, "the registry was reloaded");
        EnsureWarmPages();
        _log($"[scheduler] registry loaded: {workspaces.Count} workspace(s), {_entries.Count(e => !e.IsPipeline)} standing agent(s), {_entries.Count(e => e.IsPipeline)} scheduled pipeline(s), {_offEntries.Count} turned off");
    }

    private List<StandingAgentEntry> ReadWorkspace(string workspacePath)
        => ReadWorkspaceAgents(workspacePath).Concat(ReadWorkspacePipelines(workspacePath)).ToList();

    /// <summary>
    /// Scheduled pipelines: every file in the workspace's pipeline folder with at least
    /// one cron trigger wired to an execution edge. A pipeline whose such triggers are
    /// all disabled is kept as turned off.
    /// </summary>
    private List<StandingAgentEntry> ReadWorkspacePipelines(string workspacePath)
    {
        var result = new List<StandingAgentEntry>();
        var folder = Path.Combine(workspacePath, "pipelines");
        if (!Directory.Exists(folder))
            return result;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
                var pipeline = root?["pipeline"] as JsonObject ?? root;
                if (pipeline == null) continue;
                var id = Str(pipeline, "id");
                if (string.IsNullOrWhiteSpace(id)) continue;
                if (pipeline["triggers"] is not JsonArray triggers) continue;
                var edges = (pipeline["edges"] as JsonArray) ?? new JsonArray();
                var executionSources = new HashSet<string>(
                    edges.OfType<JsonObject>().Where(e => Str(e, "type") == "execution").Select(e => Str(e, "source")).OfType<string>());
                var entry = new StandingAgentEntry
                {
                    WorkspacePath = workspacePath,
                    FilePath = file,
                    PipelineId = id,
                    DisplayName = Str(pipeline, "label") is { Length: > 0 } label ? label : (Str(pipeline, "name") ?? id)
                };
                foreach (var node in triggers.OfType<JsonObject>())
                {
                    if (Str(node, "type") != "cron") continue;
                    var triggerId = Str(node, "id");
                    // A cron trigger with no execution edge starting from it does not run
                    // anything, so it is not scheduled and not listed as turned off either.
                    if (triggerId == null || !executionSources.Contains(triggerId))
                        continue; // a schedule that starts nothing is not scheduled
                    if (!Bool(node, "enabled"))
                    {
                        entry.OffTriggerIds.Add(triggerId);
                        continue;
                    }
                    var cron = Str(node, "cron") ?? "";
                    var expression = ParseCron(cron, $"{workspacePath} pipeline {id} trigger {triggerId}");
                    if (expression != null)
                        entry.CronTriggers.Add(new TriggerState { TriggerId = triggerId, Cron = cron, Expression = expression });
                }
                // A pipeline with no usable enabled cron trigger is kept only when it has disabled
                // ones, so it can be turned back on. Otherwise it is not listed at all.
                entry.Off = entry.CronTriggers.Count == 0;
                if (!entry.Off || entry.OffTriggerIds.Count > 0)
                    result.Add(entry);
            }
            catch (Exception ex)
            {
                _log("[scheduler] failed to read pipeline file '" + file + "': " + ex.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// A cron expression the engine can use: Cronos's grammar, a five-field
    /// expression when there are five fields and a six-field (seconds-first) one
    /// otherwise, and never quicker than once every
    /// <see cref="MinIntervalSeconds"/> seconds — triggers with shorter intervals
    /// are left out of the schedule.
    /// </summary>
    private CronExpression? ParseCron(string cron, string where)
    {
        try
        {
            // Five fields are read as a standard minute-first expression. Any other count is tried
            // as a six-field expression with seconds, and Cronos rejects the count if it is wrong.
            int fieldCount = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            var expression = CronExpression.Parse(cron,
                fieldCount == 5 ? CronFormat.Standard : CronFormat.IncludeSeconds);
            double seconds = IntervalSeconds(expression);
            // The gap is measured between the next two occurrences from now. An irregular
            // expression can still fire faster at other times than this one sample shows.
            if (seconds < MinIntervalSeconds)
            {
                _log($"[scheduler] {where}: cron '{cron}' runs every {seconds} s; the fastest allowed is every {MinIntervalSeconds} s, so it is not scheduled");
                return null;
            }
            return expression;
        }
        catch (Exception ex)
        {
            _log($"[scheduler] {where}: bad cron '{cron}': {ex.Message}");
            return null;
        }
    }

    private List<StandingAgentEntry> ReadWorkspaceAgents(string workspacePath)
    {
        var result = new List<StandingAgentEntry>();
        var folder = Path.Combine(workspacePath, "agents");
        if (!Directory.Exists(folder))
            return result;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
                if (root == null) continue;
                var id = Str(root, "id");
                if (string.IsNullOrWhiteSpace(id)) continue;
                var standing = root["standing"] as JsonObject;
                if (standing == null) continue;

                var entry = new StandingAgentEntry
                {
                    WorkspacePath = workspacePath,
                    FilePath = file,
                    AgentId = id,
                    DisplayName = Str(root, "name") is { Length: > 0 } n ? n : id!,
                    Goal = Str(standing, "goal") ?? "",
                    MaxWallClockMs = LongOrNull(standing, "maxWallClockMs"),
                    Off = !Bool(standing, "enabled"),
                    KeepWarm = Bool(standing, "keepWarm")
                };
                if (entry.Off)
                {
                    result.Add(entry);
                    continue;
                }
                if (standing["triggers"] is JsonArray triggers)
                {
                    foreach (var node in triggers)
                    {
                        if (node is not JsonObject t || !Bool(t, "enabled"))
                            continue;
                        var type = Str(t, "type") ?? "";
                        // A trigger with no id gets a fresh random one on every read, so its saved
                        // check and failure state is not found again after a reload.
                        string triggerId = Str(t, "id") is { Length: > 0 } tid ? tid : Guid.NewGuid().ToString("n");
                        if (type == "cron")
                        {
                            var cron = Str(t, "cron") ?? "";
                            var expression = ParseCron(cron, $"{workspacePath} agent {id} trigger {triggerId}");
                            if (expression != null)
                                entry.CronTriggers.Add(new TriggerState
                                {
                                    TriggerId = triggerId,
                                    Cron = cron,
                                    Expression = expression
                                });
                        }
                        else if (type == "manual")
                        {
                            entry.HasManualTrigger = true;
                            entry.ManualTriggerId = triggerId;
                        }
                        else if (type == "pipeline-failed")
                        {
                            var repeat = LongOrNull(t, "repeatAfterMinutes");
                            // Zero, a negative value or a missing value falls back to 240 minutes.
                            long minutes = repeat is > 0 ? (long)repeat! : DefaultFailureRepeatMinutes;
                            entry.FailureTriggers.Add(new FailureTriggerState
                            {
                                TriggerId = triggerId,
                                PipelineId = Str(t, "pipelineId") is { Length: > 0 } p ? p : null,
                                RepeatAfter = TimeSpan.FromMinutes(minutes)
                            });
                        }
                        else if (type == "pipeline-signal")
                        {
                            var min = LongOrNull(t, "minIntervalSeconds");
                            long seconds = min is > 0 ? (long)min! : 0;
                            entry.SignalTriggers.Add(new SignalTriggerState
                            {
                                TriggerId = triggerId,
                                PipelineId = Str(t, "pipelineId") is { Length: > 0 } p ? p : null,
                                MinInterval = TimeSpan.FromSeconds(seconds)
                            });
                        }
                        else if (type == "request")
                        {
                            var min = LongOrNull(t, "expireAfterSeconds");
                            long seconds = min is > 0 ? (long)min! : 0;
                            // Only the first request trigger of an agent counts. A later one is
                            // ignored, though its chat channels are still added to that first
                            // trigger.
                            entry.RequestTrigger ??= new RequestTriggerState
                            {
                                TriggerId = triggerId,
                                ExpireAfter = seconds > 0 ? TimeSpan.FromSeconds(seconds) : null
                            };
                            if (t["chat"] is JsonArray chat)
                                foreach (var chatNode in chat.OfType<JsonObject>())
                                {
                                    var channel = ChatChannelConfig.Parse(chatNode, out var why);
                                    if (channel != null)
                                        entry.RequestTrigger.Chat.Add(channel);
                                    else
                                        _log($"[chat] {workspacePath} agent {id}: a chat is left out: {why}");
                                }
                        }
                    }
                }
                result.Add(entry);
            }
            catch (Exception ex)
            {
                _log("[scheduler] failed to read agent file '" + file + "': " + ex.Message);
            }
        }
        return result;
    }

    private static string? Str(JsonObject o, string key)
        => (o[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    private static bool Bool(JsonObject o, string key)
        => (o[key] as JsonValue)?.TryGetValue<bool>(out var b) == true && b;

    private static long? LongOrNull(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v)
            return null;
        if (v.TryGetValue<long>(out var l))
            return l;
        // A fractional number is truncated toward zero, so 2.9 becomes 2.
        if (v.TryGetValue<double>(out var d))
            return (long)d;
        return null;
    }

    // ==========================================================================
    //  File watching — registry first, workspaces after that
    // ==========================================================================

    private void WatchRegistry()
    {
        var folder = Path.GetDirectoryName(_registryPath);
        if (folder == null)
            return;
        try
        {
            Directory.CreateDirectory(folder);
            _registryWatcher?.Dispose();
            _registryWatcher = new FileSystemWatcher(folder, Path.GetFileName(_registryPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            FileSystemEventHandler onChange = (_, _) => Debounce("registry", ReloadRegistry);
            _registryWatcher.Changed += onChange;
            _registryWatcher.Created += onChange;
            _registryWatcher.Deleted += onChange;
            // Renamed uses a different delegate type, so it gets its own handler.
            _registryWatcher.Renamed += (_, _) => Debounce("registry", ReloadRegistry);
        }
        catch (Exception ex)
        {
            _log("[scheduler] could not watch registry file: " + ex.Message);
        }
    }

    private void WatchWorkspace(string workspacePath)
    {
        if (_workspaceWatchers.ContainsKey(workspacePath))
            return;
        if (!Directory.Exists(workspacePath))
            return;
        try
        {
            var watcher = new FileSystemWatcher(workspacePath, "*.json")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            var debounceKey = "workspace:" + workspacePath;
            void onChange(object _, FileSystemEventArgs e)
            {
                // Only the agents and pipelines folders feed the schedule; other JSON
                // files in the workspace changing must not cause a reload.
                var folderName = Path.GetFileName(Path.GetDirectoryName(e.FullPath ?? "") ?? "");
                if (folderName.Equals("agents", StringComparison.OrdinalIgnoreCase) ||
                    folderName.Equals("pipelines", StringComparison.OrdinalIgnoreCase))
                    Debounce(debounceKey, () => ReloadWorkspace(workspacePath));
            }
            watcher.Changed += onChange;
            watcher.Created += onChange;
            watcher.Deleted += onChange;
            watcher.Renamed += (_, e) =>
            {
                var folderName = Path.GetFileName(Path.GetDirectoryName(e.FullPath ?? "") ?? "");
                if (folderName.Equals("agents", StringComparison.OrdinalIgnoreCase) ||
                    folderName.Equals("pipelines", StringComparison.OrdinalIgnoreCase))
                    Debounce(debounceKey, () => ReloadWorkspace(workspacePath));
            };
            _workspaceWatchers[workspacePath] = watcher;
        }
        catch (Exception ex)
        {
            _log("[scheduler] could not watch '" + workspacePath + "': " + ex.Message);
        }
    }

    private void ReloadWorkspace(string workspacePath)
    {
        var fresh = ReadWorkspace(workspacePath);
        // Only this workspace's entries are replaced; the others keep their state. The warm-page
        // check further down needs this to happen first.
        _entries = _entries.Where(e => !string.Equals(e.WorkspacePath, workspacePath, StringComparison.OrdinalIgnoreCase))
                           .Concat(fresh.Where(e => !e.Off))
                           .ToList();
        _offEntries = _offEntries.Where(e => !string.Equals(e.WorkspacePath, workspacePath, StringComparison.OrdinalIgnoreCase))
                                 .Concat(fresh.Where(e => e.Off))
                                 .ToList();
        UpdatePollInterval();
        EnsureRequestServer();
        EnsureChatChannels();
        _log("[scheduler] re-read agents and pipeline schedules for '" + workspacePath + "'");
        // The warm page was prepared from the definition of the moment before this reload;
        // a request must not be answered from a definition that may have changed.
        DisposeWarmPages(key => string.Equals(_warmPages[key].Workspace, workspacePath, StringComparison.OrdinalIgnoreCase),
                         "its project's definitions changed");
        EnsureWarmPages();
    }

    // ==========================================================================
    //  Warm pages — a prepared prompt waiting for the next request
    // ==========================================================================

    /// <summary>
    /// Keeps one warm page for every agent that asked for it while schedules are
    /// not paused: closes the ones whose agent stopped wanting it, the ones an hour
    /// old whose agent is not running, and the ones not ready within half a minute,
    /// and starts the ones still missing.
    /// </summary>
    private void EnsureWarmPages()
    {
        if (!_started)
            return;
        var wanted = Paused ? new Dictionary<string, StandingAgentEntry>()
            : _entries.Where(e => !e.IsPipeline && e.KeepWarm && e.RequestTrigger != null)
                      .ToDictionary(e => e.Key);
        DisposeWarmPages(key => !wanted.ContainsKey(key), "the agent no longer keeps a warm page");
        // A page an hour old is left alone while its agent is running, and is closed on a later
        // pass.
        DisposeWarmPages(key => DateTime.UtcNow - _warmPages[key].PreparedUtc > WarmPageMaxAge
                                && !_runningAgentKeys.Contains(key), "it was an hour old");
        foreach (var key in _warmPages.Keys.ToList())
        {
            // One that is not ready within half a minute may be frozen; replace it.
            var warm = _warmPages[key];
            // Thirty seconds after preparing, a page that is still not ready is closed and marked
            // as failed, so it is not retried until five minutes have passed.
            if (DateTime.UtcNow - warm.PreparedUtc > TimeSpan.FromSeconds(30) && !warm.Page.IsWarm)
            {
                _warmFailedUtc[key] = DateTime.UtcNow;
                DisposeWarmPages(k => k == key, "it did not become ready");
            }
        }
        foreach (var (key, entry) in wanted)
        {
            // No page is prepared for an agent that is running or queued. It will be prepared
            // after the run ends.
            if (_warmPages.ContainsKey(key) || _runningAgentKeys.Contains(key) || _queue.Any(p => p.AgentKey == key))
                continue;
            if (_warmFailedUtc.TryGetValue(key, out var failed) && (DateTime.UtcNow - failed) < WarmRetryAfter)
                continue; // it just failed to start; do not try again every poll
            try
            {
                var page = RunPage.Prepare(_distDir, _userDataFolder, _agentBrowserFolder,
                                           entry.WorkspacePath, entry.AgentId, entry.RequestTrigger!.TriggerId,
                                           _hostUi, key, _log);
                _warmPages[key] = (page, DateTime.UtcNow, entry.WorkspacePath);
                _log($"[scheduler] {key}: warm page loading for the next request");
            }
            catch (Exception ex)
            {
                _warmFailedUtc[key] = DateTime.UtcNow;
                _log($"[scheduler] {key}: warm page could not be started: {ex.Message}");
            }
        }
    }

    private void DisposeWarmPages(Func<string, bool> which, string why)
    {
        foreach (var key in _warmPages.Keys.Where(which).ToList())
        {
            var page = _warmPages[key].Page;
            _warmPages.Remove(key);
            try { page.Dispose(); } catch { /* already closed */ }
            _log($"[scheduler] {key}: warm page closed ({why})");
        }
    }

    /// <summary>
    /// Removes and returns the agent's warm page for a request, if it has one.
    /// </summary>
    private RunPage? TakeWarmPage(string agentKey)
    {
        if (!_warmPages.TryGetValue(agentKey, out var warm))
            return null;
        _warmPages.Remove(agentKey);
        return warm.Page;
    }

    // ==========================================================================
    //  Debounced registry reads
    // ==========================================================================

    private void Debounce(string key, Action action)
    {
        lock (_debounceGate)
        {
            if (_debounceTimers.TryGetValue(key, out var existing))
            {
                // A further change within 600 ms pushes the timer back. A burst of file events
                // therefore ends in a single reload, 600 ms after the last event.
                existing.Change(DebounceMs, Timeout.Infinite);
                return;
            }
            Timer timer = null!;
            timer = new Timer(_ =>
            {
                // The timer fires on a pool thread; the reload is sent to the UI thread. The key
                // is removed there, so a change arriving during the reload starts a new timer.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The key is removed before the action runs, so a change event raised by the
                    // reload itself schedules another reload instead of being merged into the one
                    // running.
                    lock (_debounceGate) { _debounceTimers.Remove(key); }
                    action();
                }));
            }, null, DebounceMs, Timeout.Infinite);
            _debounceTimers[key] = timer;
        }
    }

    // ==========================================================================
    //  State persistence
    // ==========================================================================

    private void SaveState()
    {
        try
        {
            // Only the cron check times and failure-wake times persist. Held signals, queued runs
            // and waiting requests are lost on restart.
            var check = new JsonObject();
            foreach (var kvp in _lastCheckedUtc)
                check[kvp.Key] = kvp.Value.ToString("o");
            var failures = new JsonObject();
            foreach (var kvp in _lastFailureWakeUtc)
                failures[kvp.Key] = kvp.Value.ToString("o");
            var state = new JsonObject { ["lastChecked"] = check, ["failureWakes"] = failures };
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, state.ToJsonString());
        }
        catch (Exception ex)
        {
            _log("[scheduler] failed to save state: " + ex.Message);
        }
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
                return;
            var root = JsonNode.Parse(File.ReadAllText(_statePath)) as JsonObject;
            ReadTimes(root?["lastChecked"] as JsonObject, _lastCheckedUtc);
            ReadTimes(root?["failureWakes"] as JsonObject, _lastFailureWakeUtc);
        }
        catch (Exception ex)
        {
            _log("[scheduler] failed to load state: " + ex.Message);
        }
    }

    private static void ReadTimes(JsonObject? from, Dictionary<string, DateTime> into)
    {
        if (from == null)
            return;
        foreach (var kvp in from.ToList())
            if (kvp.Value is JsonValue v && v.TryGetValue<string>(out var text) &&
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
                into[kvp.Key] = when.ToUniversalTime();
    }

    private static readonly JsonSerializerOptions IndentedJson = new()
        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

}
