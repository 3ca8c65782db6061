using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Net;

namespace WelteTia;

/// <summary>
/// Exposed as chrome.webview.hostObjects.telvirelHttp.
/// Called from JS as: await telvirelHttp.Request(url, optionsJson)
/// Returns a JSON string: { "status": 200, "headers": {...}, "bodyEncoding": "base64", "body": "..." }
///
/// Runs full .NET HttpClient so it bypasses Chromium network perimeter.
/// </summary>
[ComVisible(true)]
public class HttpBridge
{
    // Static so the handler is shared across every POST. HttpClient is
    // designed to be reused -- it owns its connection pool, and per-call
    // New/Dispose leaks sockets.
    private static readonly HttpClient _client;

    /// <summary>
    /// Runs once, before the first Request or BuildRequest call, so the client is ready for both
    /// lanes.
    /// </summary>
    static HttpBridge()
    {
        // WinForms host process may not have configured TLS 1.2/1.3 as
        // the system default. .NET 10's defaults are TLS 1.2 + 1.3 but
        // some Windows images that ship with .NET 10 still ship with the
        // OS default set to TLS 1.0/1.1 only, which breaks modern
        // endpoints like github (TLS 1.2 minimum) and registry.npmjs.org.
        System.Net.ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        // Until the response headers arrive the effective limit is the shorter of this and
        // timeoutMs, so a timeoutMs above 180000 is still cut off at 180 s there. The body read
        // is bounded by timeoutMs.
        _client = new HttpClient
        {
            // Per-request cancellation comes from the CancellationTokenSource
            // in RequestAsync(), driven by the caller's options.timeoutMs. The
            // client-level ceiling only has to be longer than any sane
            // single request; it exists as a last-resort cap against a
            // stalled connection.
            Timeout = TimeSpan.FromSeconds(180),
        };
    }

    // 171MB. Request() base64-encodes the whole body into one string, so
    // this bounds the size of that string. Callers with larger data must
    // page the source or stream it.
    private const long MaxResponseBytes = 179_830_784;

    /// <summary>
    /// Integer division truncates: 179,830,784 / 1,048,576 reports as 171.
    /// </summary>
    private static string TooLargeMessage(long bytes) =>
        $"Response is {bytes / 1048576}MB, above the {MaxResponseBytes / 1048576}MB " +
        "single-response limit. Page the source with a smaller page size, or use a Dataset Fetch node, " +
        "which streams pages into the workspace data store without holding them in memory.";

    /// <summary>
    /// Never throws to JS. Every failure becomes a status-0 envelope whose body starts with
    /// BRIDGE_ERROR and that has no bodyEncoding, so its body is plain text, not base64.
    /// </summary>
    public async Task<string> Request(string url, string optionsJson)
    {
        try
        {
            return await RequestAsync(url, optionsJson).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Flatten the inner exception chain. A bare HttpRequestException
            // on .NET 10 says only "An error occurred while sending the
            // request" and drops the underlying cause (TLS handshake
            // failure, DNS, connection refused).
            var msg = FlattenException(ex);
            return JsonSerializer.Serialize(new
            {
                status = 0,
                headers = new Dictionary<string, string>(),
                body = "BRIDGE_ERROR: url=" + url + " | " + msg,
            });
        }
    }

    /// <summary>
    /// Headers that belong to HttpContent rather than HttpRequestMessage.
    /// Setting them on the message is non-fatal but logs an EventSource
    /// warning; content-type and friends must be on the content.
    /// </summary>
    private static readonly HashSet<string> _contentHeaderNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Content-Type", "Content-Length", "Content-Encoding", "Content-Language",
            "Content-MD5", "Content-Range", "Content-Disposition", "Content-Location",
            "Expires", "Last-Modified", "Allow",
        };

    /// <summary>
    /// Builds the outbound request from the bridge options JSON. Shared by
    /// the buffered Request path and the streaming HttpStreamBridge path so
    /// both see identical method/headers/body/timeout handling.
    /// </summary>
    internal static HttpRequestMessage BuildRequest(string url, JsonElement root, out int timeoutMs)
    {
        // "method" defaults to GET. A JSON null there gives a null string, and HttpMethod rejects
        // it, which ends up in the error envelope.
        var methodStr = root.TryGetProperty("method", out var p) ? p.GetString() : "GET";
        var method = new HttpMethod(methodStr!);
        // timeoutMs defaults to 30000 ms. GetInt32 throws on a non-integer value.
        timeoutMs = root.TryGetProperty("timeoutMs", out var t) ? t.GetInt32() : 30000;

        var request = new HttpRequestMessage(method, url);

        var pendingContentHeaders = new List<(string Name, string Value)>();
        if (root.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
        {
            foreach (var h in headers.EnumerateObject())
            {
                var name = h.Name;
                // A JSON null header value becomes "". GetString throws on a number or object
                // value, failing the whole request.
                var value = h.Value.GetString() ?? "";
                if (_contentHeaderNames.Contains(name))
                {
                    // Bodyless requests never materialize a HttpContent.
                    // Stage content headers separately; they are only
                    // attached to a concrete content below.
                    pendingContentHeaders.Add((name, value));
                    continue;
                }
                // Values are passed through unvalidated, so malformed values reach the wire as
                // given.
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // Only the exact, case-sensitive string "base64" selects the byte lane. Any other value
        // sends the body as UTF-8 text.
        var bodyEncoding = root.TryGetProperty("bodyEncoding", out var enc)
            ? enc.GetString() ?? ""
            : "";
        // Without a string body no content is created, and any staged content headers are
        // discarded.
        if (root.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.String)
        {
            var bodyStr = bodyEl.GetString();
            HttpContent content;
            // Invalid base64 throws FormatException and yields the error envelope. This lane adds
            // no default Content-Type.
            if (bodyEncoding == "base64")
            {
                // Byte-preserving lane for bodies whose ORIGINAL bytes
                // matter (e.g. Windows-1252 smart quotes); round-tripping
                // them through UTF-8 text loses the bytes.
                content = new ByteArrayContent(Convert.FromBase64String(bodyStr!));
                foreach (var h in pendingContentHeaders)
                    content.Headers.TryAddWithoutValidation(h.Name, h.Value);
            }
            else
            {
                // The text lane defaults to application/json when the caller gives no
                // Content-Type.
                var contentTypeForContent = "application/json";
                foreach (var h in pendingContentHeaders)
                {
                    if (h.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentTypeForContent = h.Value;
                        // The first Content-Type wins if the options list it more than once.
                        break;
                    }
                }
                // StringContent's media-type argument must be a bare media
                // type; one carrying parameters (e.g. ";charset=utf-8")
                // throws FormatException. Such values are set verbatim
                // with TryAddWithoutValidation instead.
                if (contentTypeForContent.IndexOf(';') < 0)
                {
                    content = new StringContent(bodyStr!, Encoding.UTF8, contentTypeForContent);
                }
                else
                {
                    content = new StringContent(bodyStr!, Encoding.UTF8);
                    // StringContent sets its own "text/plain; charset=utf-8" default. Without the
                    // Remove, the caller's value would become a second one.
                    content.Headers.Remove("Content-Type");
                    content.Headers.TryAddWithoutValidation("Content-Type", contentTypeForContent);
                }
                // Content-Type is skipped because it was already applied above.
                foreach (var h in pendingContentHeaders)
                {
                    if (!h.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        content.Headers.TryAddWithoutValidation(h.Name, h.Value);
                }
            }
            request.Content = content;
        }

        return request;
    }

    private async Task<string> RequestAsync(string url, string optionsJson)
    {
        using var doc = JsonDocument.Parse(optionsJson);
        using var request = BuildRequest(url, doc.RootElement, out var timeoutMs);
        // The countdown starts here and covers both the send and the full body read.
        using var cts = new CancellationTokenSource(timeoutMs);

        // Single shared handler: connection pools are reused across POSTs
        // instead of being torn down per call.
        // Headers only: the body is read below, once its declared length has passed the check.
        using var response = await _client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cts.Token);

        // Refuse oversized bodies by declared Content-Length before the
        // body is read or the envelope is built. The post-read check below is the fallback
        // for responses that declare no length (chunked).
        var declaredLength = response.Content.Headers.ContentLength;
        // A missing Content-Length is null, and null > n is false, so chunked responses fall
        // through to the post-read check.
        if (declaredLength > MaxResponseBytes)
        {
            throw new InvalidOperationException(TooLargeMessage(declaredLength.Value));
        }

        var responseHeaders = new Dictionary<string, string>();
        foreach (var h in response.Headers)
        {
            // Multi-valued headers are joined with ", ". A content header with the same key as a
            // response header overwrites it.
            responseHeaders[h.Key] = string.Join(", ", h.Value);
        }
        foreach (var h in response.Content.Headers)
        {
            responseHeaders[h.Key] = string.Join(", ", h.Value);
        }

        // Build the response envelope by hand and interpolate the body as
        // a raw JSON string literal, avoiding a serializer round-trip over
        // the whole base64 blob.
        var sb = new StringBuilder();
        // The status is numeric and needs no quoting. Header keys and values are escaped because
        // they come from the remote server.
        sb.Append("{\"status\":").Append((int)response.StatusCode).Append(",\"headers\":{");
        var first = true;
        foreach (var kv in responseHeaders)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"');
            AppendJsonEscaped(sb, kv.Key);
            sb.Append("\":\"");
            AppendJsonEscaped(sb, kv.Value);
            sb.Append('"');
        }
        sb.Append("},\"bodyEncoding\":\"base64\",\"body\":\"");

        // Raw bytes, not string: the caller re-emits exactly what the web
        // app would have received, and any text re-encoding would change
        // the bytes.
        var bodyBytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);

        // Fallback for responses that declared no Content-Length (chunked).
        if (bodyBytes.Length > MaxResponseBytes)
        {
            throw new InvalidOperationException(TooLargeMessage(bodyBytes.Length));
        }

        // Base64 output has no character needing JSON escaping, so it
        // inlines directly.
        sb.Append(Convert.ToBase64String(bodyBytes));
        sb.Append("\"}");

        return sb.ToString();
    }

    /// <summary>
    /// Appends <paramref name="value"/> JSON-escaped straight into the
    /// caller's builder.
    /// </summary>
    private static void AppendJsonEscaped(StringBuilder sb, string value)
    {
        var span = value.AsSpan();
        for (int i = 0; i < span.Length; i++)
        {
            AppendEscapedChar(sb, span[i]);
        }
    }

    /// <summary>
    /// RFC 8259 string escaping for a single character.
    /// </summary>
    private static void AppendEscapedChar(StringBuilder sb, char c)
    {
        switch (c)
        {
            case '"': sb.Append("\\\""); break;
            case '\\': sb.Append("\\\\"); break;
            case '\n': sb.Append("\\n"); break;
            case '\r': sb.Append("\\r"); break;
            case '\t': sb.Append("\\t"); break;
            case '\b': sb.Append("\\b"); break;
            case '\f': sb.Append("\\f"); break;
            default:
                if (c < ' ') sb.Append($"\\u{(int)c:x4}");
                else sb.Append(c);
                break;
        }
    }

    /// <summary>
    /// Walk an exception's InnerException chain into one searchable
    /// string. .NET 10 SocketsHttpHandler wraps almost every transport
    /// failure in HttpRequestException("An error occurred while sending
    /// the request"), which otherwise hides the actual cause.
    /// </summary>
    private static string FlattenException(Exception ex)
    {
        var sb = new StringBuilder();
        // Outermost exception first, joined with " -> ", e.g. "HttpRequestException: ... ->
        // SocketException: ...".
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (sb.Length > 0) sb.Append(" -> ");
            sb.Append($"{e.GetType().Name}: {e.Message}");
        }
        return sb.ToString();
    }
}
