using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WelteTia;

namespace LanroNo.Agents;

// The Discord binding of Telvirel's outside door: the gateway socket for messages arriving, the REST API for replying
// to them. One bot token in Credential Manager per channel block, one socket per token, supervised here: Discord's
// 4004/4013/4014 closes are final and reported, everything else reconnects with 1-2-5-10-30-60 s backoff, and the
// token is looked up again every 30 s while there is none yet (stored later counts without a restart). Every
// message whose author is listed under people and which is allowed in this block (any direct message, the listed
// channels in a server) becomes a `request` from that person; while it is worked on typing indicators run, the
// request's ack sentence is posted as a reply, and the answer comes back in the same channel as a reply to the message.
internal sealed class DiscordChannel : IDisposable
{
    private const string Api = "https://discord.com/api/v10/";
    private const string Gateway = "wss://gateway.discord.gg/?v=10&encoding=json";
    // GUILD_MESSAGES | DIRECT_MESSAGES | MESSAGE_CONTENT (privileged, switched on in Discord too).
    private const int Intents = 1 << 9 | 1 << 12 | 1 << 15;
    private const int VoiceMessageFlag = 8192;
    private const int MaxContent = 1900; // Discord's 2000, minus room for a line break
    private const long MaxVoiceBytes = 8 * 1024 * 1024; // Discord's own limit for the clips voice messages travel in
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(10);
    private static readonly int[] BackoffSeconds = { 1, 2, 5, 10, 30, 60 };
    // Discord's closes that a new handshake does not fix (RFC 6455 application codes 4000-4999).
    private static readonly Dictionary<int, string> Fatal = new()
    {
        [4004] = "Discord refused the bot token (reset it in the Developer Portal and store it again)",
        [4013] = "Discord rejected the intents Telvirel asked for",
        [4014] = "the bot may not read message content: turn on Message Content Intent under Bot in the Developer Portal",
    };
    private static readonly HttpClient Plain = new() { Timeout = TimeSpan.FromSeconds(60) }; // transcription, speech and uploads: no bot token

    private readonly string _label;
    private readonly ChatChannelConfig _config;
    private readonly Func<string, Task<(int Status, string Summary, InboundRequest? Request)>> _submit;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Only ProcessMessages reads, one message at a time. This is what lets Take use
    /// _unlistedChannelsLogged without a lock.
    /// </summary>
    private readonly Channel<JsonObject> _incoming = System.Threading.Channels.Channel.CreateUnbounded<JsonObject>(new() { SingleReader = true });
    private readonly SemaphoreSlim _sendGate = new(1, 1); // the socket takes one send at a time
    private readonly HashSet<string> _unlistedChannelsLogged = new(); // a stranger writes often; say a channel's in the log once
    private static readonly TimeSpan TokenRecheck = TimeSpan.FromSeconds(30); // a token stored later needs no restart
    private HttpClient? _rest;
    private string? _botUserId;
    private string? _sessionId, _resumeUrl;
    private long? _seq;

    public string State { get; private set; } = "starting";

    public DiscordChannel(string label, ChatChannelConfig config,
        Func<string, Task<(int Status, string Summary, InboundRequest? Request)>> submit, Action<string> log)
    {
        _label = label; _config = config; _submit = submit; _log = log;
    }

    public void Start() => Task.Run(StartWhenTokenStored);

    // Looks every 30 s while there is no token, and again after Discord has refused the one there is:
    // a bot can be set up before the application exists, and a token stored later must not need a restart.
    private async Task StartWhenTokenStored()
    {
        string? refused = null;
        string? idle = null;
        // Started once per instance, before any token exists. Messages queue in _incoming no
        // matter how often the socket reconnects.
        _ = Task.Run(ProcessMessages);
        while (!_stop.IsCancellationRequested)
        {
            string? token = ReadToken();
            string? wanted = token == null ? $"no bot token: store it in Credential Manager as {_config.SecretKey}"
                : token == refused ? $"waiting for a new bot token in {_config.SecretKey} (Discord refused the stored one)" : null;
            if (wanted != null)
            {
                State = wanted;
                // Logged only when the waiting reason changes, not every 30 s.
                if (idle != wanted) _log($"{wanted} (looked for again every {TokenRecheck.TotalSeconds:0} s)");
                idle = wanted;
                try { await Task.Delay(TokenRecheck, _stop.Token).ConfigureAwait(false); } catch { break; }
                continue;
            }
            if (idle != null) _log("bot token found");
            idle = null;
            if (_config.People.Count == 0)
                _log("nobody is listed under people, so every message will be ignored (the log shows each sender's id)");

            var rest = new HttpClient { BaseAddress = new Uri(Api), Timeout = TimeSpan.FromSeconds(30) };
            rest.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bot " + token);
            rest.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DiscordBot (https://assistant.example, 1.0)");
            (_rest, var old) = (rest, _rest);
            old?.Dispose();

            int? close = await ConnectLoop(token!).ConfigureAwait(false);
            if (close == null) break; // shutting down
            _sessionId = null; _seq = null; // a final close ends the session
            // The refused token is remembered. ReadToken returning the same string keeps the loop
            // waiting, and any different string starts connecting again.
            if (close == 4004) { refused = token; continue; } // wait for a different token
            // Other final closes (4013, 4014) retry after a minute with the same token, in case
            // the setting is changed in the Developer Portal.
            try { await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token).ConfigureAwait(false); } catch { break; }
        }
    }

    private string? ReadToken()
    {
        try { string? t = CredentialManager.Get(_config.SecretKey); return string.IsNullOrWhiteSpace(t) ? null : t.Trim(); }
        catch { return null; }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Completing the writer ends ReadAllAsync in ProcessMessages, even if cancellation has not
        // reached it yet.
        _incoming.Writer.TryComplete();
        _rest?.Dispose();
    }

    private void Log(string text) => _log($"[chat] {_label}: {text}");

    // ---------- the gateway socket ----------

    // Runs connections until Discord closes for good: returns the close code when it is one of Fatal's, and null
    // when something else ends it and Telvirel stops (a shutdown).
    private async Task<int?> ConnectLoop(string token)
    {
        int failures = 0;
        while (!_stop.IsCancellationRequested)
        {
            int? close = null;
            // Any connection that ends without an exception resets the count, so the next wait is
            // 1 s. Consecutive exceptions step up the table: the third in a row waits 10 s, the
            // sixth and later 60 s.
            try { close = await ConnectOnce(token).ConfigureAwait(false); failures = 0; }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return null; }
            catch (Exception e) { failures++; Log("connection lost: " + e.Message); }

            // Only the codes in Fatal leave the loop. Every other close, including a missing
            // status, reconnects.
            if (close is int code && Fatal.TryGetValue(code, out string? why)) { State = "stopped: " + why; Log(State); return code; }
            if (_stop.IsCancellationRequested) return null;
            int wait = BackoffSeconds[Math.Min(failures, BackoffSeconds.Length - 1)];
            State = $"reconnecting in {wait} s";
            try { await Task.Delay(TimeSpan.FromSeconds(wait), _stop.Token).ConfigureAwait(false); }
            catch { return null; }
        }
        return null;
    }

    // One socket, one session (a resumable one on resends): null close code when the loop ended (resend or
    // re-identify wanted), otherwise the frame's close status (Discord's application codes show up here).
    private async Task<int?> ConnectOnce(string token)
    {
        // Fixed when the socket opens. The op 10 handler below uses it to choose between resume
        // (op 6) and identify (op 2).
        bool resuming = _sessionId != null && _resumeUrl != null;
        using var ws = new ClientWebSocket();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        State = "connecting";
        await ws.ConnectAsync(new Uri(resuming ? _resumeUrl!.TrimEnd('/') + "/?v=10&encoding=json" : Gateway), linked.Token).ConfigureAwait(false);

        bool acked = true;
        while (ws.State == WebSocketState.Open)
        {
            var (frame, close) = await Receive(ws, linked.Token).ConfigureAwait(false);
            if (frame == null) // the socket is gone
            {
                linked.Cancel();
                // After these closes the session cannot be resumed. The next ConnectOnce
                // identifies afresh.
                if (close is 4007 or 4009) _sessionId = null; // the session can no longer be resumed
                return close;
            }
            // Every frame that carries a sequence number updates _seq before the op is handled.
            // Heartbeats and resumes send the latest value.
            if (frame["s"] is JsonValue sv && sv.TryGetValue<long>(out long s)) _seq = s;

            switch (frame["op"] is JsonValue ov && ov.TryGetValue<int>(out int op) ? op : -1)
            {
                case 10: // hello: start beating and either resume or identify
                    // Used only if hello carries no interval.
                    int interval = frame["d"]?["heartbeat_interval"]?.GetValue<int>() ?? 41250;
                    Heartbeat(ws, interval, () => acked, v => acked = v, linked);
                    if (resuming)
                        await Send(ws, new JsonObject
                        {
                            ["op"] = 6,
                            ["d"] = new JsonObject { ["token"] = token, ["session_id"] = _sessionId, ["seq"] = _seq },
                        }, linked.Token).ConfigureAwait(false);
                    else
                        await Send(ws, Identify(token), linked.Token).ConfigureAwait(false);
                    break;
                case 11: acked = true; break; // heartbeat ack
                case 1: // asked to beat now
                    await Send(ws, new JsonObject { ["op"] = 1, ["d"] = _seq }, linked.Token).ConfigureAwait(false);
                    break;
                case 7: // reconnect
                    await CloseQuietly(ws).ConfigureAwait(false); linked.Cancel(); return null;
                case 9: // invalid session: identify afresh unless it may be resumed, after a pause
                    // Only an explicit true keeps the session. A missing or false d clears it, so
                    // the next connection identifies.
                    if (!(frame["d"] is JsonValue rv && rv.TryGetValue<bool>(out bool can) && can)) { _sessionId = null; _seq = null; }
                    // Waits on _stop.Token. A shutdown during the pause surfaces as
                    // OperationCanceledException, which ConnectLoop treats as stopping.
                    await Task.Delay(TimeSpan.FromSeconds(2), _stop.Token).ConfigureAwait(false);
                    await CloseQuietly(ws).ConfigureAwait(false); linked.Cancel(); return null;
                case 0: OnDispatch(frame["t"]?.GetValue<string>(), frame["d"] as JsonObject); break;
            }
        }
        linked.Cancel();
        // A socket that leaves the Open state without a close frame being read here returns its
        // status, which may be null, and null reconnects.
        return (int?)ws.CloseStatus;
    }

    private static JsonObject Identify(string token) => new()
    {
        ["op"] = 2,
        ["d"] = new JsonObject
        {
            ["token"] = token,
            ["intents"] = Intents,
            ["properties"] = new JsonObject { ["os"] = "windows", ["browser"] = "telvirel", ["device"] = "telvirel" },
        },
    };

    private Task Heartbeat(ClientWebSocket ws, int intervalMs, Func<bool> isAcked, Action<bool> setAcked, CancellationTokenSource linked)
        => Task.Run(async () =>
        {
            try
            {
                // The first beat waits a random fraction of the interval, so many clients
                // connecting at once do not all beat together. Later beats wait the full interval.
                await Task.Delay((int)(intervalMs * Random.Shared.NextDouble()), linked.Token).ConfigureAwait(false);
                while (!linked.IsCancellationRequested)
                {
                    // If the previous beat got no op 11 by the time the next is due, the
                    // connection counts as dead. Closing it ends Receive, ConnectOnce returns the
                    // close status, and ConnectLoop reconnects.
                    if (!isAcked()) { Log("no heartbeat ack from Discord; reconnecting"); await CloseQuietly(ws, WebSocketCloseStatus.ProtocolError).ConfigureAwait(false); return; }
                    // Cleared before sending. Only an op 11 arriving in the next interval sets it
                    // again.
                    setAcked(false);
                    await Send(ws, new JsonObject { ["op"] = 1, ["d"] = _seq }, linked.Token).ConfigureAwait(false);
                    await Task.Delay(intervalMs, linked.Token).ConfigureAwait(false);
                }
            }
            catch { /* the socket is gone and another task says so */ }
        });

    private void OnDispatch(string? type, JsonObject? d)
    {
        if (d == null) return;
        switch (type)
        {
            case "READY":
                _sessionId = d["session_id"]?.GetValue<string>();
                _resumeUrl = d["resume_gateway_url"]?.GetValue<string>();
                _botUserId = d["user"]?["id"]?.GetValue<string>();
                State = "connected as " + (d["user"]?["username"]?.GetValue<string>() ?? "the bot");
                Log(State); break;
            // A resume keeps an earlier "connected as …" state. Otherwise it records that the
            // session was resumed.
            case "RESUMED": State = State.StartsWith("connected") ? State : "connected (resumed)"; break;
            case "MESSAGE_CREATE": _incoming.Writer.TryWrite(d); break;
        }
    }

    private async Task Send(ClientWebSocket ws, JsonObject payload, CancellationToken ct)
    {
        // Serialised before taking the gate, so the gate is held only for the socket send.
        byte[] bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    // A whole message together with its close status when it is one (null frame = the socket is gone).
    private static async Task<(JsonObject? Frame, int? Close)> Receive(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult part;
        do
        {
            part = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (part.MessageType == WebSocketMessageType.Close)
                return (null, (int?)ws.CloseStatus);
            // The gateway URL asks for no compression, so each message arrives as plain JSON text,
            // possibly split over several receives.
            ms.Write(buffer, 0, part.Count); // zlib-stream would need inflate; plain JSON keeps it simple
        } while (!part.EndOfMessage);
        // A frame that is not JSON becomes an empty object. It has no op and falls through the
        // switch unhandled, so one bad frame does not drop the connection.
        try { return (JsonNode.Parse(ms.ToArray()) as JsonObject, null); }
        catch { return (new JsonObject(), null); }
    }

    // 4000 by default: a close after which Discord lets the session be resumed.
    private static async Task CloseQuietly(ClientWebSocket ws, WebSocketCloseStatus status = (WebSocketCloseStatus)4000)
    {
        try { await ws.CloseOutputAsync(status, "reconnecting", CancellationToken.None).ConfigureAwait(false); }
        catch { /* already gone */ }
    }

    // ---------- messages in, requests out ----------

    private async Task ProcessMessages()
    {
        try
        {
            await foreach (var m in _incoming.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                try { await Take(m).ConfigureAwait(false); }
                catch (Exception e) { Log("a message could not be handled: " + e.Message); }
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    private async Task Take(JsonObject m)
    {
        var author = m["author"] as JsonObject;
        string? from = author?["id"]?.GetValue<string>();
        // The bot's own posts come back as MESSAGE_CREATE and must not become requests. Until
        // READY has set _botUserId, only the bot flag below filters them.
        if (from == null || from == _botUserId) return;
        if ((author?["bot"] as JsonValue)?.TryGetValue<bool>(out bool isBot) == true && isBot) return;

        string channelId = m["channel_id"]?.GetValue<string>() ?? "";
        string messageId = m["id"]?.GetValue<string>() ?? "";
        bool inServer = m["guild_id"] != null;
        // The channel filter comes before the people check. In an unlisted server channel, even a
        // listed person is ignored, and only the first message there is logged.
        if (inServer && !_config.ChannelIds.Contains(channelId))
        {
            if (_unlistedChannelsLogged.Add(channelId))
                Log($"ignored a message in server channel {channelId} from Discord user {from}: the channel is not listed under channelIds (only logged once per channel)");
            return;
        }
        // Direct messages skip the channel list. The author must still be listed under people.
        if (!_config.People.TryGetValue(from, out string? name))
        {
            Log($"ignored a message from Discord user {from} ({(inServer ? "channel " + channelId : "direct message")}): not listed under people");
            return;
        }

        int flags = (m["flags"] as JsonValue)?.TryGetValue<int>(out int f) == true ? f : 0;
        // Only the first attachment of a message flagged as a voice message is treated as the
        // clip.
        var voiceClip = (flags & VoiceMessageFlag) != 0
            ? (m["attachments"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() : null;
        string text = m["content"]?.GetValue<string>()?.Trim() ?? "";
        if (voiceClip != null) // the transcription is what the request sees
        {
            if (_config.TranscribeUrl == null) { await Post(channelId, messageId, "I can't listen to voice messages here; please write it.").ConfigureAwait(false); return; }
            _ = Typing(channelId, CancellationToken.None, true); // one indicator while the clip is transcribed
            string? heard = await Transcribe(voiceClip).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(heard)) { await Post(channelId, messageId, "I couldn't make out that voice message.").ConfigureAwait(false); return; }
            text = heard.Trim();
        }
        // Content that is empty after trimming, such as an attachment without text, is dropped
        // with no reply.
        if (text.Length == 0) return;

        var request = new JsonObject { ["text"] = text, ["source"] = "discord", ["from"] = name, ["where"] = inServer ? "channel" : "direct message", ["at"] = DateTime.UtcNow.ToString("o") };
        if (voiceClip != null) request["voice"] = true;
        var (status, summary, sent) = await _submit(request.ToJsonString()).ConfigureAwait(false);
        if (sent == null) // not taken
        {
            Log($"request not accepted ({status}): {summary}");
            await Post(channelId, messageId, "Not taken: " + summary).ConfigureAwait(false);
            return;
        }
        Log($"{name} → request {sent.Id}" + (voiceClip != null ? " (voice message)" : ""));
        // Not awaited. Answer can wait up to twice AnswerTimeout, and the single reader must move
        // on to the next message.
        _ = Answer(sent, channelId, messageId, voiceClip != null, voiceClip != null ? text : null);
    }

    // The reply thread: the ack sentence as a reply, typing indicators while it's worked on, and the first real answer
    // comes back in the same channel (ten minutes of no answer is said out loud, then stop holding it). On a voice
    // message the answer comes back as a voice message too when a speech service is configured, with the written
    // words beside it.
    private async Task Answer(InboundRequest request, string channelId, string messageId, bool spokenTo, string? heard)
    {
        using var typing = new CancellationTokenSource();
        _ = Typing(channelId, typing.Token);
        try
        {
            string? ack = null;
            // Wakes on the ack, the answer, or the timeout. The ack sentence is posted only if the
            // answer has not already arrived.
            await Task.WhenAny(request.AckedOrAnswered, Task.Delay(AnswerTimeout)).ConfigureAwait(false);
            if (!request.Answered.IsCompleted && request.ToJson()["ack"] is JsonValue av && av.TryGetValue<string>(out string? sentence))
                { ack = sentence; await Post(channelId, messageId, WithHeard(sentence, heard)).ConfigureAwait(false); heard = null; }
            // This wait has its own AnswerTimeout, counted from the ack rather than from
            // submission.
            await Task.WhenAny(request.Answered, Task.Delay(AnswerTimeout)).ConfigureAwait(false);
            // Stops the repeating indicator before anything is posted. The finally cancels it
            // again on every other path.
            typing.Cancel();
            var outgoing = request.ToJson();
            string? reply = (outgoing["reply"] as JsonValue)?.TryGetValue<string>(out string? r) == true ? r : null;
            if (reply == null)
            {
                string status = outgoing["status"]?.GetValue<string>() ?? "unknown";
                string summary = outgoing["summary"]?.GetValue<string>() ?? "";
                await Post(channelId, messageId, WithHeard(request.Answered.IsCompleted
                    ? "(No answer: " + status + (summary.Length > 0 ? ": " + summary : "") + ")"
                    : "(Still working on it after 10 minutes; giving up on posting the answer here.)", heard)).ConfigureAwait(false);
                return;
            }
            // A quiet reply: handled, but nothing to say back.
            if (_config.QuietReply != null && reply.Trim() == _config.QuietReply) return;
            // The ack sentence already posted is not posted again as the answer.
            if (ack != null && reply.Trim() == ack.Trim()) return;
            if (spokenTo && _config.SpeakUrl != null)
            {
                if (await Speak(reply).ConfigureAwait(false) is { } voice)
                {
                    // The speech service's own text, when it returns one, is what is shown beside
                    // the clip.
                    await Post(channelId, messageId, WithHeard(voice.Text ?? reply, heard)).ConfigureAwait(false);
                    await PostVoice(channelId, voice).ConfigureAwait(false);
                    return;
                }
            }
            await Post(channelId, messageId, WithHeard(reply, heard)).ConfigureAwait(false);
        }
        catch (Exception e) { Log("posting the answer to request " + request.Id + " failed: " + e.Message); }
        finally { typing.Cancel(); }
    }

    // What the person who wrote by voice said, on top of the reply (they cannot listen back to their own message
    // inside Discord): a quoted first line.
    private static string WithHeard(string text, string? heard) => heard == null ? text : "> " + heard.Replace("\n", " ") + "\n" + text;

    // The transcription service: what the person said, as text. Null (with the reason logged) on any failure.
    private async Task<string?> Transcribe(JsonObject clip)
    {
        try
        {
            string? url = clip["url"]?.GetValue<string>();
            long size = clip["size"] is JsonValue v && v.TryGetValue<long>(out long s) ? s : 0;
            // The download goes only to Discord's two CDN hosts. Any other URL is refused before a
            // request is made.
            if (url == null || !(url.StartsWith("https://cdn.discordapp.com/", StringComparison.Ordinal) || url.StartsWith("https://media.discordapp.net/", StringComparison.Ordinal)))
                throw new InvalidOperationException("the voice message is not on Discord's CDN");
            // A clip with no size reported counts as 0 and passes this check.
            if (size > MaxVoiceBytes) throw new InvalidOperationException("the voice message is too long");
            byte[] bytes = await Plain.GetByteArrayAsync(url, _stop.Token).ConfigureAwait(false);
            var body = new JsonObject { ["audio"] = Convert.ToBase64String(bytes), ["contentType"] = clip["content_type"]?.GetValue<string>() ?? "audio/ogg" };
            if (clip["duration_secs"] is JsonValue d && d.TryGetValue<double>(out double secs)) body["seconds"] = secs;
            using var res = await Plain.PostAsync(_config.TranscribeUrl!, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), _stop.Token).ConfigureAwait(false);
            // The body is parsed before the status check so the service's "error" field can go
            // into the message. A body that is not JSON throws, and the catch logs it.
            var reply = JsonNode.Parse(await res.Content.ReadAsStringAsync(_stop.Token).ConfigureAwait(false)) as JsonObject;
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"transcribe answered {(int)res.StatusCode}: {reply?["error"]}");
            return reply?["text"]?.GetValue<string>();
        }
        catch (Exception e) { Log("transcribing a voice message failed: " + e.Message); return null; }
    }

    // The speech service: the spoken answer for a voice message, or null (posted as text) and the reason logged on any failure.
    private async Task<SpokenReply?> Speak(string text)
    {
        try
        {
            var body = new JsonObject { ["text"] = text };
            using var res = await Plain.PostAsync(_config.SpeakUrl!, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), _stop.Token).ConfigureAwait(false);
            var reply = JsonNode.Parse(await res.Content.ReadAsStringAsync(_stop.Token).ConfigureAwait(false)) as JsonObject;
            if (!res.IsSuccessStatusCode || reply?["audio"] is not JsonValue av || !av.TryGetValue<string>(out string? audio))
                throw new InvalidOperationException($"speak answered {(int)res.StatusCode}: {reply?["error"]}");
            byte[] bytes = Convert.FromBase64String(audio);
            return new SpokenReply(bytes, reply?["contentType"]?.GetValue<string>() ?? "audio/ogg",
                reply!["seconds"] is JsonValue v && v.TryGetValue<double>(out double s) ? s : 1.0,
                reply["waveform"]?.GetValue<string>(), reply["text"]?.GetValue<string>());
        }
        catch (Exception e) { Log("speaking the reply failed (posted as text only): " + e.Message); return null; }
    }

    // An .ogg clip as a Discord voice message: the three-step upload (attachments URL, upload, messages with the
    // voice-message flag and the clip's duration and waveform).
    private async Task PostVoice(string channelId, SpokenReply voice)
    {
        try
        {
            var slot = await Rest(HttpMethod.Post, $"channels/{channelId}/attachments",
                new JsonObject { ["files"] = new JsonArray(new JsonObject { ["id"] = "0", ["filename"] = "voice-message.ogg", ["file_size"] = voice.Audio.Length }) }).ConfigureAwait(false);
            // The upload URL and upload file name come from the first attachment slot, the one
            // requested with id "0".
            string? url = slot?["attachments"]?[0]?["upload_url"]?.GetValue<string>();
            if (url == null) throw new InvalidOperationException("no upload address");
            string? uploaded = slot?["attachments"]?[0]?["upload_filename"]?.GetValue<string>();
            if (uploaded == null) throw new InvalidOperationException("no uploaded file name");
            using (var put = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(voice.Audio) })
            {
                // The clip is uploaded with the speech service's content type, even though the
                // file name always ends in .ogg.
                put.Content.Headers.TryAddWithoutValidation("Content-Type", voice.ContentType);
                using var res = await Plain.SendAsync(put, _stop.Token).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"upload answered {(int)res.StatusCode}");
            }
            await Rest(HttpMethod.Post, $"channels/{channelId}/messages", new JsonObject
            {
                ["flags"] = VoiceMessageFlag,
                ["attachments"] = new JsonArray(new JsonObject
                {
                    ["id"] = "0", ["filename"] = "voice-message.ogg", ["uploaded_filename"] = uploaded,
                    ["duration_secs"] = Math.Round(voice.Seconds, 2), ["waveform"] = voice.Waveform ?? Convert.ToBase64String(new byte[32]),
                }),
            }).ConfigureAwait(false);
        }
        catch (Exception e) { Log("posting the voice message failed (the text is there): " + e.Message); }
    }

    // In pieces Discord accepts, the first quoting the message that prompted it; nothing pings anyone.
    private async Task Post(string channelId, string replyTo, string text)
    {
        bool first = true;
        foreach (string chunk in Split(text))
        {
            var m = new JsonObject
            {
                ["content"] = chunk,
                ["allowed_mentions"] = new JsonObject { ["parse"] = new JsonArray() },
            };
            // Only the first piece is a reply. An empty message id posts without a reference.
            if (first && replyTo.Length > 0)
                m["message_reference"] = new JsonObject { ["message_id"] = replyTo, ["fail_if_not_exists"] = false };
            first = false;
            await Rest(HttpMethod.Post, $"channels/{channelId}/messages", m).ConfigureAwait(false);
        }
    }

    private static IEnumerable<string> Split(string text)
    {
        text = text.Trim();
        while (text.Length > 0)
        {
            if (text.Length <= MaxContent) { yield return text; yield break; }
            // LastIndexOf with a start index searches backward from position 1900 inclusive, so
            // every piece is at most 1900 characters.
            int cut = text.LastIndexOf('\n', MaxContent);
            // A break in the first half would make a very short piece. Example: a newline at 400
            // is below 950, so a space is tried instead. If there is none past 950, the text is
            // cut hard at 1900.
            if (cut < MaxContent / 2) cut = text.LastIndexOf(' ', MaxContent);
            if (cut < MaxContent / 2) cut = MaxContent;
            yield return text[..cut].TrimEnd();
            // The break character starts the rest of the text and is trimmed away there.
            text = text[cut..].TrimStart();
        }
    }

    private async Task Typing(string channelId, CancellationToken ct, bool once = false)
    {
        // The indicator lasts ten seconds; keep it up while something is worked on.
        try
        {
            do
            {
                await Rest(HttpMethod.Post, $"channels/{channelId}/typing", null).ConfigureAwait(false);
                if (once) return;
                // Re-posted every 8 s so the 10 s indicator never lapses while the work goes on.
                await Task.Delay(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            } while (!ct.IsCancellationRequested);
        }
        catch { /* indicators are cosmetic */ }
    }

    // ---------- REST ----------

    private async Task<JsonNode?> Rest(HttpMethod method, string path, JsonObject? body)
    {
        var rest = _rest ?? throw new InvalidOperationException("not started");
        for (int attempt = 0; ; attempt++)
        {
            using var req = new HttpRequestMessage(method, path);
            // Every call carries a JSON content header, even with no body, as for the typing
            // endpoint.
            req.Content = new StringContent(body?.ToJsonString() ?? "", Encoding.UTF8, "application/json");
            using var res = await rest.SendAsync(req, _stop.Token).ConfigureAwait(false);
            string content = await res.Content.ReadAsStringAsync(_stop.Token).ConfigureAwait(false);
            // A 429 is retried at most twice (attempts 0 and 1). A third 429 falls through to the
            // error below.
            if (res.StatusCode == HttpStatusCode.TooManyRequests && attempt < 2)
            {
                double after = 1;
                try { after = JsonNode.Parse(content)?["retry_after"]?.GetValue<double>() ?? 1; } catch { /* a shape change falls to a second */ }
                // Discord's retry_after plus 0.1 s, never more than 30 s. Example: 2.5 waits 2.6
                // s, and 45 waits 30 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, after + 0.1)), _stop.Token).ConfigureAwait(false);
                continue;
            }
            if (!res.IsSuccessStatusCode)
            {
                string why = content;
                try { why = JsonNode.Parse(content)?["message"]?.GetValue<string>() ?? content; } catch { /* keep the status line */ }
                throw new InvalidOperationException($"Discord {method} {path} answered {(int)res.StatusCode}: {why}");
            }
            // An empty body, such as a 204 reply to typing, returns null instead of failing to
            // parse.
            return content.Length > 0 ? JsonNode.Parse(content) : null;
        }
    }

    private sealed record SpokenReply(byte[] Audio, string ContentType, double Seconds, string? Waveform, string? Text);
}
