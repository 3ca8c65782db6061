// Raw-stream loopback HTTP for the desktop automation harness: the
// automation commands are served on a socket of their own, so large
// responses reach the caller intact and diagnostics report from the
// connection.

using System.Text;

namespace WelteTia;

/// <summary>One HTTP/1.1 request, deliberately minimal: the only callers
/// are trusted local tooling and the port is loopback-bound.</summary>
public sealed class LoopbackHttpRequest
{
    public string Method = "";
    public string Path = "";
    /// <summary>
    /// OrdinalIgnoreCase lets Header("host") find "Host" as well as "HOST".
    /// </summary>
    public readonly Dictionary<string, string> Headers =
        new(StringComparer.OrdinalIgnoreCase);
    public string Body = "";
    public bool BodyTooLarge;

    public string? Header(string name) =>
        Headers.TryGetValue(name, out var v) ? v : null;

    public string PathOnly => Path.Split('?')[0];

    /// <summary>Query-string parameter, percent-decoded. Null when absent.</summary>
    public string? Query(string name)
    {
        var q = Path.IndexOf('?');
        if (q < 0) return null;
        foreach (var pair in Path[(q + 1)..].Split('&'))
        {
            var eq = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so a literal plus must arrive as %2B:
            // "a+b%2Bc" gives "a b+c". The first matching key wins, and a key with no '=' returns
            // "".
            var key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            if (key == name)
                return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }
}

public static class LoopbackHttp
{
    /// Loopback authority check for the HTTP-control DNS-rebinding gate:
    /// only `127.0.0.1`, `localhost`, or `[::1]` qualify. When [requireHost]
    /// is true, a missing or empty [value] is rejected; IsFromLoopback
    /// relies on this so a pre-HTTP/1.1 request without a Host header does
    /// not skip the gate.
    public static bool IsLoopbackAuthority(string? value, bool requireHost)
    {
        // Null and "" are treated alike, and requireHost alone decides the result.
        if (string.IsNullOrEmpty(value)) return !requireHost;
        var s = value;
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        s = s.TrimEnd('/');
        // "[::1]:8080" gives "[::1]". Without a ']' IndexOf returns -1 and the host is "", which
        // is rejected. An unbracketed "::1" splits to "" and is rejected too.
        var host = s.StartsWith("[", StringComparison.Ordinal)
            ? s[..(s.IndexOf(']') + 1)]
            : s.Split(':')[0];
        // Only "localhost" is compared case-insensitively. The two literal addresses must match
        // exactly.
        return host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host == "[::1]";
    }

    /// Combined Host + Origin gate for the loopback HTTP control surface.
    /// Host is required (DNS-rebinding defense, the attacker controls Host);
    /// Origin is optional since scripted clients (the smoke harness) don't
    /// send one, but set by any browser. Either invalid value rejects.
    public static bool IsFromLoopback(LoopbackHttpRequest req) =>
        IsLoopbackAuthority(req.Header("host"), requireHost: true)
        && IsLoopbackAuthority(req.Header("origin"), requireHost: false);

    public static async Task WriteResponseAsync(
        System.Net.Sockets.NetworkStream stream, int status, string? body,
        bool close, string? allow = null)
    {
        // A null body sends no Content-Type and a Content-Length of 0.
        var payload = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(body);
        var head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        if (body != null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
        // Sent only when the caller supplies it (405), so a client can
        // tell which methods the route accepts.
        if (allow != null) head.Append("Allow: ").Append(allow).Append("\r\n");
        // This is the UTF-8 byte count, not the char count: "é" counts as 2.
        head.Append("Content-Length: ").Append(payload.Length).Append("\r\n");
        head.Append(close ? "Connection: close\r\n" : "Connection: keep-alive\r\n");
        head.Append("\r\n");
        // Status and reason phrases are ASCII, and Allow carries method names.
        var bytes = Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        if (payload.Length > 0)
            await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Half-close, then drain the client's remaining bytes before the
    /// caller disposes the socket. Closing with unconsumed receive data
    /// aborts the connection with an RST, and on loopback the RST can
    /// reach the peer before the buffered response does.
    /// Bounded: with keep-alive the client does not EOF until its idle
    /// timeout, and a tooling client that writes its whole request before
    /// reading would otherwise hold this thread forever.
    /// </summary>
    public static async Task DrainBeforeCloseAsync(
        System.Net.Sockets.TcpClient client, int maxBytes = 4 << 20, int timeoutMs = 2000)
    {
        try
        {
            // Sending FIN first lets the peer see the end of the response while this side keeps
            // reading.
            client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            var stream = client.GetStream();
            var buf = new byte[16 * 1024];
            // One deadline covers the whole drain, not each read, so the drain lasts at most
            // timeoutMs in total.
            var deadline = Task.Delay(timeoutMs);
            int total = 0;
            // The default cap is 4 << 20 = 4,194,304 bytes.
            while (total < maxBytes)
            {
                var read = stream.ReadAsync(buf, 0, buf.Length);
                if (await Task.WhenAny(read, deadline).ConfigureAwait(false) != read)
                {
                    // Observe a later fault on the abandoned read so it
                    // does not surface as an unobserved task exception.
                    read.ContinueWith(
                        t => { var _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
                var n = await read.ConfigureAwait(false);
                // A read of 0 means the peer has closed its side.
                if (n <= 0) return;
                total += n;
            }
        }
        catch { /* peer gone or timed out draining: nothing left to do */ }
    }

    /// <summary>Reason phrase for the statuses this layer emits.</summary>
    public static string Reason(int status) => status switch
    {
        200 => "OK",
        202 => "Accepted",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        413 => "Payload Too Large",
        429 => "Too Many Requests",
        503 => "Service Unavailable",
        _ => "Error"
    };
}
