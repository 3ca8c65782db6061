using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelteTia;

namespace LanroNo.Agents;

/// <summary>
/// The standalone loopback listener a local program uses to put an agent to work and collect
/// its answer: POST /agents/{id}/requests (got the agent, here is the request; 202 and a
/// request id while the answer is still ahead, 200 with the answer otherwise,
/// up to ?wait= seconds in) and GET /requests/{id} (the handle for one answered after its
/// original call came back). Loopback-only and bearer-token-gated, the token minted here and
/// kept in the connection file next to the listener address.
/// </summary>
internal sealed class InboundRequestServer : IDisposable
{
    /// <summary>
    /// If this port is taken, Start falls back to any free port, so consumers should read the URL
    /// from the connection file and not assume this port.
    /// </summary>
    public const int PreferredPort = 47832;
    public const int MaxBodyBytes = 32 * 1024;
    public const int DefaultWaitSeconds = 60;
    /// <summary>
    /// A wait of 0 returns the current state at once; anything above this cap is refused with 400
    /// and is not clamped.
    /// </summary>
    public const int MaxWaitSeconds = 600;

    private readonly AgentScheduler _scheduler;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly string _infoPath;
    private readonly Action<string> _log;

    private TcpListener? _listener;
    private string _token = "";

    /// <summary>The base address, e.g. http://127.0.0.1:47832 (empty until Start has listened).</summary>
    public string Url { get; private set; } = "";

    public InboundRequestServer(AgentScheduler scheduler, System.Windows.Threading.Dispatcher dispatcher, string infoPath, Action<string> log)
    {
        _scheduler = scheduler;
        _dispatcher = dispatcher;
        _infoPath = infoPath;
        _log = log;
    }

    public void Start()
    {
        // The token is read before listening so that WriteInfo writes back the same token; callers
        // that saved it earlier keep working after a restart.
        _token = ReadOrCreateToken();
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, PreferredPort);
            _listener.Start();
        }
        catch (SocketException)
        {
            // Port 0 lets the operating system pick a free loopback port; a failure here is not
            // caught and escapes from Start.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
        }
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Url = $"http://127.0.0.1:{port}";
        WriteInfo();
        _log("[requests] listening on " + Url + "; connection file " + _infoPath);
        // Start returns once the accept loop is running; connections are served in the background
        // from then on.
        _ = Task.Run(AcceptLoop);
    }

    public void Dispose()
    {
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    /// <summary>The bearer token, kept across restarts: consumers copy it once from the connection file.</summary>
    private string ReadOrCreateToken()
    {
        try
        {
            // A saved token shorter than 32 characters is discarded and replaced, so an emptied or
            // truncated file gets a fresh 64-hex-character token.
            if (File.Exists(_infoPath) && JsonNode.Parse(File.ReadAllText(_infoPath)) is JsonObject existing
                && existing["token"] is JsonValue t && t.TryGetValue(out string? token) && token is { Length: >= 32 })
                return token;
        }
        catch { /* unreadable connection file: mint a fresh token below */ }

        // 32 random bytes become 64 lowercase hex characters.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    private void WriteInfo()
    {
        JsonObject info = new()
        {
            ["url"] = Url,
            ["token"] = _token,
            ["usage"] =
                "POST {url}/agents/{agentId}/requests?wait=60 with header 'Authorization: Bearer {token}' "
                + "and the request as the body. 200 = the agent's answer ({ reply, status, ... }); 202 = still going, "
                + "ask GET {url}/requests/{requestId}?wait=60. Add &until=ack to come back as soon as there are words "
                + "to say before the answer ({ ack }, from an agent's front desk); a reply equal to the ack was that same line. "
                + "GET {url}/agents lists who takes requests.",
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_infoPath)!);
        // Writing the file replaces any previous contents, with the current URL and the same
        // token.
        File.WriteAllText(_infoPath, info.ToJsonString(ReadableIndented));
    }

    // ---- http ----------------------------------------------------------------

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                TcpListener? listener = _listener;
                // Dispose sets _listener to null and stops it; either one ends the loop, the stop
                // through the exception caught below.
                if (listener is null) return;
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch { return; }

            // Each connection is served on its own task, so one caller that keeps its connection
            // open does not block the others.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using TcpClient connection = client;
        try
        {
            NetworkStream stream = connection.GetStream();
            LoopbackHttpReader reader = new(stream, MaxBodyBytes);
            while (true)
            {
                LoopbackHttpRequest? req = await reader.ReadRequestAsync().ConfigureAwait(false);
                if (req is null) return; // closed cleanly

                (int status, JsonObject body) = await Handle(req).ConfigureAwait(false);
                // An over-cap body leaves the connection in an unknown position, so it is always
                // closed after the 413.
                bool close = req.BodyTooLarge || string.Equals(req.Header("connection"), "close", StringComparison.OrdinalIgnoreCase);
                await LoopbackHttp.WriteResponseAsync(stream, status, body.ToJsonString(Readable), close, status == 405 ? "GET, POST" : null).ConfigureAwait(false);
                // Over-cap request: drain what is already in flight so the close below does
                // not discard the 413 we just sent (Windows resets on unread close data).
                // Normal-sized requests do not pay for this.
                if (req.BodyTooLarge)
                    await LoopbackHttp.DrainBeforeCloseAsync(connection).ConfigureAwait(false);
                if (close) return;
            }
        }
        catch (Exception ex)
        {
            _log("[requests] connection ended: " + ex.Message);
        }
    }

    private async Task<(int status, JsonObject body)> Handle(LoopbackHttpRequest req)
    {
        // The loopback check comes before everything else, including health, so a remote caller
        // learns nothing.
        if (!LoopbackHttp.IsFromLoopback(req))
            return (403, Error("Only programs on this computer may call this."));

        string[] seg = req.PathOnly.Trim('/').Split('/');
        if (seg is ["health"])
            return (200, new JsonObject { ["ok"] = true });

        // Every remaining route takes or returns data, so it needs the token.
        if (!HasToken(req))
            return (401, Error("Missing or wrong token. Send 'Authorization: Bearer <token>' with the token from " + _infoPath + "."));
        // The size check comes after the token check, so an unauthenticated caller gets 401 and
        // not 413.
        if (req.BodyTooLarge)
            return (413, Error($"The request body is larger than {MaxBodyBytes / 1024} KB."));

        int wait;
        string? waitText = req.Query("wait");
        // wait is checked on every token-gated route, including GET /agents, where it has no
        // effect.
        if (waitText is null) wait = DefaultWaitSeconds;
        else if (!int.TryParse(waitText, out wait) || wait < 0 || wait > MaxWaitSeconds)
            return (400, Error($"wait is a whole number of seconds from 0 to {MaxWaitSeconds}."));

        if (seg is ["agents"])
        {
            if (req.Method != "GET") return (405, Error("GET only."));
            // Scheduler calls go through the dispatcher, so the scheduler's state is touched only
            // on its UI thread.
            JsonArray agents = await _dispatcher.InvokeAsync(() => _scheduler.ListRequestAgents());
            return (200, new JsonObject { ["agents"] = agents });
        }

        if (seg is ["agents", { } agentId, "requests"])
        {
            if (req.Method != "POST") return (405, Error("POST the request to this address."));
            (int status, string? refused, InboundRequest? request) = await _dispatcher.InvokeAsync(
                () => _scheduler.SubmitRequest(Uri.UnescapeDataString(agentId), req.Query("project"), req.Body, req.Header("content-type")));
            if (request is null) return (status, Error(refused ?? "Not accepted."));
            return await AnswerWhenReady(request, wait, UntilAck(req)).ConfigureAwait(false);
        }

        if (seg is ["requests", { } requestId])
        {
            if (req.Method != "GET") return (405, Error("GET only."));
            InboundRequest? request = await _dispatcher.InvokeAsync(() => _scheduler.FindRequest(requestId));
            if (request is null) return (404, Error("No request '" + requestId + "' (only the most recent ones are kept, and none across a restart)."));
            return await AnswerWhenReady(request, wait, UntilAck(req)).ConfigureAwait(false);
        }

        return (404, Error("Unknown address. POST /agents/{agentId}/requests, GET /requests/{requestId}, GET /agents."));
    }

    /// <summary>?until=ack comes back as soon as the request has words to say before its answer.</summary>
    private static bool UntilAck(LoopbackHttpRequest req)
        => string.Equals(req.Query("until"), "ack", StringComparison.OrdinalIgnoreCase);

    /// <summary>202 while the answer is not there yet, 200 once it is; the body is the request's current state either way.</summary>
    private static async Task<(int status, JsonObject body)> AnswerWhenReady(InboundRequest request, int wait, bool untilAck = false)
    {
        if (wait > 0)
            await Task.WhenAny(untilAck ? request.AckedOrAnswered : request.Answered, Task.Delay(TimeSpan.FromSeconds(wait))).ConfigureAwait(false);
        // 200 depends only on Answered, so an until=ack return with only an ack is 202 and carries
        // the ack in its body.
        return (request.Answered.IsCompleted ? 200 : 202, request.ToJson());
    }

    private bool HasToken(LoopbackHttpRequest req)
    {
        string? auth = req.Header("authorization");
        if (auth is null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        byte[] supplied = Encoding.UTF8.GetBytes(auth["Bearer ".Length..].Trim());
        byte[] known = Encoding.UTF8.GetBytes(_token);
        // FixedTimeEquals returns false on a length mismatch without comparing, so a wrong-length
        // token fails in the same way as a wrong one.
        return CryptographicOperations.FixedTimeEquals(supplied, known);
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions ReadableIndented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
}
