using System.Text.Json.Nodes;

namespace LanroNo.Agents;

/// <summary>
/// One request an agent may spend a run on: made once (on its inbound request address),
/// answered once (its reply string), by one run of that agent. Nothing is remembered past a
/// restart: the requests live in memory, and a caller that still needs its answer queries the
/// address again (GET /requests/{id}) and gets a not-found rather than a lie if our process is gone.
///
/// All mutation happens under _gate, which is shared by the three threads that touch a request
/// (the timer thread queuing a run, the worker that runs it, and the loopback server waiting
/// on it); the two completion sources, by contrast, are delivered outside the gate, so a
/// continuation that reads this request again (by Id, through the server's index) finds the
/// state already as it should be.
/// </summary>
internal sealed class InboundRequest
{
    /// <summary>req-{16 hex}: what the caller names in /requests/{id} to find the answer again.</summary>
    public readonly string Id = "req-" + Guid.NewGuid().ToString("N")[..16];

    public readonly string AgentKey;     // "projectFolder|agentId", as the scheduler keys agents
    public readonly string AgentId;
    public readonly string TriggerId;
    public readonly DateTime ReceivedUtc = DateTime.UtcNow;
    public readonly DateTime? StartByUtc;

    /// <summary>The text handed to the run.</summary>
    public readonly string Body;

    /// <summary>The request's content type as the caller sent it (null or empty if it sent none).</summary>
    public readonly string? ContentType;

    private readonly object _gate = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps a waiting server request from resuming inline on the
    /// thread that calls TrySetResult, so a slow continuation cannot hold up the worker or the
    /// timer thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _acked = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Status moves from "queued" to "running" to "replied" to "finished", or to a drop reason set
    /// by Drop; nothing moves it back to "queued".
    /// </summary>
    private string _status = "queued";
    private string? _ack, _reply, _outcome, _summary, _conversationId;
    private DateTime? _startedUtc, _ackedUtc, _repliedUtc, _endedUtc;

    public InboundRequest(string agentKey, string agentId, string triggerId, string body, string? contentType, TimeSpan? expireAfter)
    {
        AgentKey = agentKey;
        AgentId = agentId;
        TriggerId = triggerId;
        Body = body;
        ContentType = contentType;
        // With no expireAfter there is no start-by time and the request never expires; an
        // expireAfter of 30 seconds received at 12:00:00 gives a start-by of 12:00:30.
        StartByUtc = expireAfter is { } after ? ReceivedUtc + after : null;
    }

    /// <summary>Completes when an answer (or a definitive send-up) has been set. Never faults.</summary>
    public Task Answered => _answered.Task;

    /// <summary>Completes when words are ready to hand back early: an ack, or the answer itself. Never faults.</summary>
    public Task AckedOrAnswered => _acked.Task;

    public bool IsWaiting { get { lock (_gate) return _status == "queued"; } }
    public bool IsDone { get { lock (_gate) return _endedUtc is not null; } }
    /// <summary>
    /// StartByUtc is readonly, so this reads no locked state; the bound is exclusive, so a request
    /// checked exactly at its start-by time is not yet expired.
    /// </summary>
    public bool IsExpired(DateTime nowUtc) => StartByUtc is { } by && nowUtc > by;

    public void MarkRunning()
    {
        lock (_gate)
        {
            // Only a queued request starts; a request already dropped, replied or running stays as
            // it is, and its first start time is kept.
            if (_status != "queued") return;
            _status = "running";
            _startedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Words for the caller while the run is still going. Once per request, before the answer; false if that no longer holds.</summary>
    public bool SetAck(string text)
    {
        lock (_gate)
        {
            // A blank ack is refused, so the early answer always carries words; an ack after the
            // reply or the end would be stale.
            if (_ack is not null || _reply is not null || _endedUtc is not null || string.IsNullOrWhiteSpace(text)) return false;
            _ack = text;
            _ackedUtc = DateTime.UtcNow;
        }
        // Completion is signalled after the lock is released, so a continuation that calls ToJson
        // does not wait on the gate; TrySetResult tolerates an earlier reply having already
        // completed it.
        _acked.TrySetResult(true);
        return true;
    }

    /// <summary>The answer itself. False if one was already set or the request was dropped; refusing here keeps "answered once" true even when two runs nearly raced.</summary>
    public bool SetReply(string text)
    {
        lock (_gate)
        {
            // A reply is still accepted after an ack, and the status changes to "replied" even
            // before the run finishes.
            if (_reply is not null || _endedUtc is not null) return false;
            _reply = text;
            _repliedUtc = DateTime.UtcNow;
            _status = "replied";
        }
        _answered.TrySetResult(true);
        // The reply also completes the ack wait, so a caller waiting with until=ack comes back as
        // soon as the answer arrives, even when there was never an ack.
        _acked.TrySetResult(true);
        return true;
    }

    /// <summary>The run has ended; its own outcome and summary say how.</summary>
    public void Finish(string outcome, string summary, string conversationId)
    {
        lock (_gate)
        {
            // The first of Finish or Drop wins; a later call changes neither the status nor the
            // timings. A reply already set stays in place beside the outcome.
            if (_endedUtc is not null) return;
            _status = "finished";
            _outcome = outcome;
            _summary = summary;
            _conversationId = conversationId;
            _endedUtc = DateTime.UtcNow;
        }
        _answered.TrySetResult(true);
        _acked.TrySetResult(true);
    }

    /// <summary>Never ran (or a run that never started): status is the machine reason, summary a human sentence.</summary>
    public void Drop(string status, string why)
    {
        lock (_gate)
        {
            // A request that has already finished keeps its outcome, so a late drop, for example
            // on expiry, cannot overwrite it.
            if (_endedUtc is not null) return;
            _status = status;
            _summary = why;
            _endedUtc = DateTime.UtcNow;
        }
        _answered.TrySetResult(true);
        _acked.TrySetResult(true);
    }

    /// <summary>The JSON envelope handed to the run: id, receivedAt, body and, if any, contentType.</summary>
    public string HandOverJson()
    {
        JsonObject json = new()
        {
            ["id"] = Id,
            ["receivedAt"] = ReceivedUtc.ToString("o"),
            ["body"] = Body,
        };
        if (!string.IsNullOrEmpty(ContentType)) json["contentType"] = ContentType;
        return json.ToJsonString();
    }

    /// <summary>Current state: what a caller gets back on GET /requests/{id} and in every answer served by this process.</summary>
    public JsonObject ToJson()
    {
        // Everything is read under one lock, so a caller never sees a reply without the status and
        // time that were set with it.
        lock (_gate)
        {
            JsonObject json = new()
            {
                ["requestId"] = Id,
                ["agentId"] = AgentId,
                ["status"] = _status,
                ["receivedAt"] = ReceivedUtc.ToString("o"),
            };
            if (_ack is not null) json["ack"] = _ack;
            if (_reply is not null) json["reply"] = _reply;
            if (_outcome is not null) json["outcome"] = _outcome;
            if (!string.IsNullOrEmpty(_summary)) json["summary"] = _summary;
            if (_conversationId is not null) json["conversationId"] = _conversationId;
            // Times are seconds since receipt, rounded to two places: a start 1.234 s after
            // receipt reports 1.23.
            if (_startedUtc is not null) json["startedAfterSeconds"] = Math.Round((_startedUtc.Value - ReceivedUtc).TotalSeconds, 2);
            if (_ackedUtc is not null) json["ackedAfterSeconds"] = Math.Round((_ackedUtc.Value - ReceivedUtc).TotalSeconds, 2);
            if (_repliedUtc is not null) json["repliedAfterSeconds"] = Math.Round((_repliedUtc.Value - ReceivedUtc).TotalSeconds, 2);
            if (_endedUtc is not null) json["endedAfterSeconds"] = Math.Round((_endedUtc.Value - ReceivedUtc).TotalSeconds, 2);
            return json;
        }
    }
}
