/*
 * Serves MCP JSON-RPC over HTTP/1.1 on one process-wide loopback listener at a port the OS picks.
 * Each connection runs on its own task and reads requests until a Connection: close header. Handle
 * checks the origin, the /mcp/<token> path, the session lookup and the method, then answers
 * initialize, ping, tools/list and unknown methods directly. A tools/call becomes a PendingCall
 * instead: the connection switches to a server-sent-events reply, parks the call in the session
 * and sends heartbeats until the host resolves it. It then writes the JSON-RPC result and closes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelteTia;

// Single loopback MCP endpoint for externally managed agents. Each request
// is routed by its token path segment to a live AgentCliSession; the
// dispatcher runs entirely on tasks, never on the UI thread, so a tool call
// held open by the host can never deadlock the poller.
internal sealed class McpLoopbackServer
{
    /// <summary>
    /// The first access to Instance binds the port and starts accepting; later accesses reuse that
    /// listener.
    /// </summary>
    private static readonly Lazy<McpLoopbackServer> Lazy = new(() => new McpLoopbackServer());

    public static McpLoopbackServer Instance => Lazy.Value;

    private readonly TcpListener _listener;

    public int Port { get; }
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(15);

    private McpLoopbackServer()
    {
        // Port 0 lets the OS pick a free port, which is read back after Start so that UrlFor can
        // embed it.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    public string UrlFor(string token) => $"http://127.0.0.1:{Port}/mcp/{token}";

    /// <summary>
    /// The loop ends only when accepting throws; each client gets its own task, so a long tool call
    /// never stalls other connections.
    /// </summary>
    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var reader = new LoopbackHttpReader(stream, 67108864);
                bool close;
                do
                {
                    LoopbackHttpRequest? req = await reader.ReadRequestAsync().ConfigureAwait(false);
                    // A null request or an oversized body ends the connection without any reply.
                    if (req == null || req.BodyTooLarge) return;
                    (int status, string? body, PendingCall? call) = Handle(req);
                    // A tool call takes over the connection, and its event-stream reply declares
                    // Connection: close, so serving stops afterwards.
                    if (call != null)
                    {
                        await StreamToolCall(stream, call).ConfigureAwait(false);
                        return;
                    }
                    close = string.Equals(req.Header("connection"), "close", StringComparison.OrdinalIgnoreCase);
                    await LoopbackHttp.WriteResponseAsync(stream, status, body, close,
                        status == 405 ? "POST" : null).ConfigureAwait(false);
                }
                while (!close);
            }
            catch { /* connection dropped mid-exchange */ }
        }
    }

    private sealed class PendingCall
    {
        public AgentCliSession Session = null!;
        /// <summary>
        /// Id holds the raw JSON text of the request id, so a string id keeps its quotes when it is
        /// echoed.
        /// </summary>
        public string Id = "null";
        public string Name = "";
        public string ArgumentsJson = "{}";
        public string? ProgressToken;
    }

    // 200 OK headers go out immediately, then one event every 15s while the
    // host works, so the harness's MCP client sees traffic and keeps the
    // transport open no matter how long the host takes.
    private static async Task StreamToolCall(NetworkStream stream, PendingCall call)
    {
        // Each write is flushed, so heartbeats reach the client at once rather than sitting in a
        // buffer.
        async Task Emit(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        await Emit("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\n" +
            "Cache-Control: no-cache\r\nConnection: close\r\n\r\n").ConfigureAwait(false);

        // The headers go out before the call is parked, so the client gets its 200 even while the
        // host is still working.
        Task<string> result = call.Session.HoldToolCall(call.Name, call.ArgumentsJson);
        int beats = 0;
        // For example, if the host answers after 40 s, the delays at 15 s and 30 s win first,
        // sending beats 1 and 2, and then the result is written.
        while (await Task.WhenAny(result, Task.Delay(ProgressInterval)).ConfigureAwait(false) != result)
        {
            beats++;
            // The token's raw JSON text is inserted as is. Without a token, an SSE comment line
            // keeps the stream active and carries no event.
            await Emit(call.ProgressToken != null
                ? "event: message\ndata: {\"jsonrpc\":\"2.0\",\"method\":\"notifications/progress\",\"params\":{" +
                  "\"progressToken\":" + call.ProgressToken + ",\"progress\":" + beats +
                  ",\"message\":\"Telvirel is still working on this tool.\"}}\n\n"
                : ": still working\n\n").ConfigureAwait(false);
        }
        // The outcome is already CallToolResult JSON, from CompleteToolCall or ErrorResult, and is
        // embedded raw.
        string outcome = await result.ConfigureAwait(false);
        await Emit("event: message\ndata: " + RpcResult(call.Id, outcome) + "\n\n").ConfigureAwait(false);
    }

    private (int status, string? body, PendingCall? call) Handle(LoopbackHttpRequest req)
    {
        // The checks run in a fixed order, so an unknown token gets 401 before the method is
        // checked, even on a GET.
        if (!LoopbackHttp.IsFromLoopback(req))
            return (403, null, null);

        string path = req.PathOnly;
        if (!path.StartsWith("/mcp/", StringComparison.Ordinal)) return (404, null, null);
        var session = AgentCliBridge.FindSession(path.Substring("/mcp/".Length));
        if (session == null) return (401, null, null);
        if (req.Method != "POST") return (405, null, null);

        JsonDocument doc;
        // An empty body becomes {}, which has no id and so is treated as a notification.
        try { doc = JsonDocument.Parse(req.Body.Length == 0 ? "{}" : req.Body); }
        catch { return (400, RpcError("null", -32700, "Parse error"), null); }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (400, RpcError("null", -32600, "Batches are not supported"), null);

            // Any message without an id is accepted with 202 and no body, whatever its method.
            bool isNotification = !root.TryGetProperty("id", out JsonElement idEl);
            if (isNotification) return (202, null, null);

            // The raw text keeps the id's JSON type, so it can be echoed verbatim.
            string id = idEl.GetRawText();
            string method = root.TryGetProperty("method", out JsonElement mEl) && mEl.ValueKind == JsonValueKind.String
                ? mEl.GetString()! : "";
            JsonElement paramsEl = root.TryGetProperty("params", out JsonElement pEl) ? pEl : default;

            switch (method)
            {
                case "initialize":
                    // Echoes the client's protocolVersion when it is a string and falls back to
                    // the fixed version otherwise.
                    string version = paramsEl.ValueKind == JsonValueKind.Object
                        && paramsEl.TryGetProperty("protocolVersion", out JsonElement v)
                        && v.ValueKind == JsonValueKind.String
                        ? v.GetString()! : "2025-06-18";
                    string body = RpcResult(id, JsonSerializer.Serialize(new
                    {
                        protocolVersion = version,
                        capabilities = new { tools = new { listChanged = false } },
                        serverInfo = new { name = "telvirel", version = "1.0.0" }
                    }));
                    return (200, body, null);

                case "ping":
                    return (200, RpcResult(id, "{}"), null);

                case "tools/list":
                    // ToolsJson is spliced in raw, so it must already be valid JSON text.
                    return (200, RpcResult(id, "{\"tools\":" + session.ToolsJson + "}"), null);

                case "tools/call":
                    string name = paramsEl.ValueKind == JsonValueKind.Object
                        && paramsEl.TryGetProperty("name", out JsonElement nEl)
                        && nEl.ValueKind == JsonValueKind.String ? nEl.GetString()! : "";
                    // Arguments that are missing or not an object become {}.
                    string argumentsJson = paramsEl.ValueKind == JsonValueKind.Object
                        && paramsEl.TryGetProperty("arguments", out JsonElement aEl)
                        && aEl.ValueKind == JsonValueKind.Object
                        ? aEl.GetRawText() : "{}";
                    string? progressToken = paramsEl.ValueKind == JsonValueKind.Object
                        && paramsEl.TryGetProperty("_meta", out JsonElement mt)
                        && mt.ValueKind == JsonValueKind.Object
                        && mt.TryGetProperty("progressToken", out JsonElement pt)
                        && (pt.ValueKind == JsonValueKind.String || pt.ValueKind == JsonValueKind.Number)
                        ? pt.GetRawText() : null;
                    // Status 0 is never written; a non-null call tells Serve to stream instead.
                    return (0, null, new PendingCall
                    {
                        Session = session,
                        Id = id,
                        Name = name,
                        ArgumentsJson = argumentsJson,
                        ProgressToken = progressToken
                    });

                default:
                    return (200, RpcError(id, -32601, "Method not found"), null);
            }
        }
    }

    /// <summary>
    /// Concatenates without escaping, so both id and resultJson must already be valid JSON text.
    /// </summary>
    private static string RpcResult(string id, string resultJson)
        => "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"result\":" + resultJson + "}";

    /// <summary>
    /// The code and message are serialized, so the message text is escaped properly.
    /// </summary>
    private static string RpcError(string id, int code, string message)
        => "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"error\":" + JsonSerializer.Serialize(new { code, message }) + "}";
}
