using Cronos;
using System.Text.Json.Nodes;

namespace LanroNo.Agents;

internal sealed class TriggerState
{
    public CronExpression Expression = null!;
    public string TriggerId = "";
    public string Cron = "";
}

internal sealed class FailureTriggerState
{
    public string? PipelineId;
    public TimeSpan RepeatAfter;
    public string TriggerId = "";
}

internal sealed class SignalTriggerState
{
    public string? PipelineId;
    public TimeSpan MinInterval;
    public string TriggerId = "";
}

internal sealed class RequestTriggerState
{
    public TimeSpan? ExpireAfter;
    public string TriggerId = "";
    /// <summary>
    /// Defaults to an empty list so callers can enumerate it without a null check.
    /// </summary>
    public List<ChatChannelConfig> Chat = [];
}

/// <summary>Signals buffered for one standing agent until they can be delivered as a single fire.</summary>
internal sealed class PendingSignals
{
    public TimeSpan MinInterval;
    /// <summary>
    /// Counts signals not kept in Signals, so the fire can report how many were lost.
    /// </summary>
    public int Dropped;
    public string AgentKey = "";
    public string TriggerId = "";
    public string PipelineId = "";
    public string PipelineName = "";
    public readonly List<JsonObject> Signals = [];
}

public sealed class StandingAgentEntry
{
    /// <summary>A schedule on an agent file.</summary>
    public string? PipelineId;
    public long? MaxWallClockMs;

    public bool IsPipeline => PipelineId is not null;

    /// <summary>
    /// What identifies this schedule to the queue, to wakelocks and to the UI. Deliberately distinct from
    /// the shipped file path: an agent file can declare several pipelines, and addressing "the bundled
    /// agent" then becomes ambiguous.
    /// </summary>
    public string Key => IsPipeline ? $"{WorkspacePath}|pipeline:{PipelineId}" : $"{WorkspacePath}|{AgentId}";

    public string WorkspacePath = "";
    public string FilePath = "";
    public string AgentId = "";
    public string DisplayName = "";
    public string Goal = "";
    public bool HasManualTrigger;
    /// <summary>
    /// Defaults to "manual" when the agent file names no id for its manual trigger.
    /// </summary>
    public string ManualTriggerId = "manual";
    public readonly List<string> OffTriggerIds = [];
    internal readonly List<TriggerState> CronTriggers = [];
    internal readonly List<FailureTriggerState> FailureTriggers = [];
    internal readonly List<SignalTriggerState> SignalTriggers = [];

    /// <summary>Whether this agent is switched off.</summary>
    public bool Off;

    /// <summary>The application's own inbound-message start point, if this agent has one.</summary>
    internal RequestTriggerState? RequestTrigger;

    public bool KeepWarm;
}

/// <summary>One fire of a standing agent's trigger, waiting to be handed to the queue.</summary>
internal sealed class PendingRun
{
    public readonly StandingAgentEntry Entry;
    public readonly string TriggerKind;
    public readonly string TriggerId;
    public readonly long FiredAtMs;
    public readonly string? ConversationId;
    public readonly string? FailureJson;
    public readonly string? SignalJson;
    /// <summary>
    /// Exactly which optional payload is filled depends on TriggerKind. The rest stay null.
    /// </summary>
    public readonly InboundRequest? Request;

    public PendingRun(StandingAgentEntry entry, string triggerKind, string triggerId, long firedAtMs, string? conversationId = null, string? failureJson = null, string? signalJson = null, InboundRequest? request = null)
    {
        Entry = entry;
        TriggerKind = triggerKind;
        TriggerId = triggerId;
        FiredAtMs = firedAtMs;
        ConversationId = conversationId;
        FailureJson = failureJson;
        SignalJson = signalJson;
        Request = request;
    }

    /// <summary>
    /// Read through Entry each time, so it follows the entry's current PipelineId, WorkspacePath
    /// and AgentId.
    /// </summary>
    public string AgentKey => Entry.Key;
}
