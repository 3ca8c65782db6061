using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace WelteTia;

/// <summary>
/// Streaming counterpart to <see cref="HttpBridge"/>. The buffered lane
/// returns the whole response as one string; here the host issues the
/// request with <c>HttpCompletionOption.ResponseHeadersRead</c>, appends
/// the decoded body to a pending buffer as it arrives, and the JS side
/// drains it via repeated <c>Poll</c> calls.
/// </summary>
public sealed class HttpStreamBridge
{
    // Dedicated client: infinite Timeout because cancellation is owned
    // per-stream by the CancellationTokenSource (driven by the caller's
    // options.timeoutMs).
    private static readonly HttpClient Http = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Pending and the status fields are shared by the pump thread and Poll, and both sides touch
    /// them only under Gate.
    /// </summary>
    private sealed class StreamState
    {
        public readonly StringBuilder Pending = new();
        public readonly object Gate = new();
        public int Status;
        public Dictionary<string, string> Headers = new();
        public bool HeadersReady;
        public bool Done;
        public string? Error;
        public CancellationTokenSource? Cancellation;
    }

    /// <summary>
    /// Tokens are per instance: a token from one bridge instance is unknown to another.
    /// </summary>
    private readonly ConcurrentDictionary<string, StreamState> _streams = new();

    /// <summary>
    /// Starts the request and returns a stream token. Called from JS as
    /// <c>telvirelStreamHttp.Start(url, optionsJson)</c> and returns the
    /// token synchronously; the request and body pump run on a background
    /// thread and the UI thread is free.
    /// </summary>
    public string Start(string url, string optionsJson)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var token = Guid.NewGuid().ToString("N");
        var state = new StreamState();
        // Registered before the pump starts, so a Poll issued right after Start always finds the
        // token.
        _streams[token] = state;

        // PumpAsync catches every exception itself and always sets Done, so nothing observes this
        // task.
        _ = Task.Run(() => PumpAsync(url, optionsJson, state));
        return token;
    }

    /// <summary>
    /// Drains the chars pumped since the last poll, with terminal status
    /// once the body completes or errors. JSON envelope:
    /// <c>{ status, headers, chunk, done, error }</c>. Status and headers
    /// are zero and empty until the response headers have arrived.
    /// </summary>
    public string Poll(string token)
    {
        if (!_streams.TryGetValue(token, out var state))
        {
            return JsonSerializer.Serialize(new
            {
                done = true,
                chunk = "",
                error = "Unknown or already-finished stream.",
            });
        }

        string chunk;
        bool done;
        string? error;
        int status;
        Dictionary<string, string> headers;
        lock (state.Gate)
        {
            // Draining and clearing under the same lock means no appended chars fall between the
            // read and the Clear.
            chunk = state.Pending.ToString();
            state.Pending.Clear();
            done = state.Done;
            error = state.Error;
            status = state.Status;
            // Headers is replaced once by the pump and never mutated after being published, so it
            // is serialized outside the lock.
            headers = state.Headers;
        }

        // Done is set only after the last append, and it is read in the same lock as the drain.
        // The poll that reports done therefore also carries the final chunk.
        if (done)
        {
            // Drop the token so the dictionary can't grow unboundedly
            // over a long-running session. Poll() returns whatever we
            // drained last; if the writer still polls once more after
            // this we return a deterministic "already finished" envelope.
            _streams.TryRemove(token, out _);
            // Cancellation is null when parsing or BuildRequest failed before the source was
            // created.
            state.Cancellation?.Dispose();
        }

        return JsonSerializer.Serialize(new
        {
            status,
            headers,
            chunk,
            done,
            error,
        });
    }

    /// <summary>
    /// Requests cancellation. Called from JS as <c>Cancel(token)</c> to
    /// abort a stream mid-transfer.
    /// </summary>
    public void Cancel(string token)
    {
        // A Cancel after the final Poll finds no token and does nothing. Cancel on an already
        // disposed source throws, which is swallowed below.
        if (!_streams.TryGetValue(token, out var state)) return;
        try { state.Cancellation?.Cancel(); }
        catch { /* fine, already finished */ }
    }

    private static async Task PumpAsync(string url, string optionsJson, StreamState state)
    {
        try
        {
            using var doc = JsonDocument.Parse(optionsJson);
            using var request = HttpBridge.BuildRequest(url, doc.RootElement, out var timeoutMs);
            // Disposed by Poll once the stream has finished.
            var cts = new CancellationTokenSource(timeoutMs);
            // Published before SendAsync, so a Cancel during connect or header wait aborts the
            // send. Before this point Cancel has nothing to act on.
            state.Cancellation = cts;

            using var response = await Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);

            var headers = new Dictionary<string, string>();
            foreach (var h in response.Headers)
                headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in response.Content.Headers)
                headers[h.Key] = string.Join(", ", h.Value);

            lock (state.Gate)
            {
                state.Status = (int)response.StatusCode;
                state.Headers = headers;
                state.HeadersReady = true;
            }

            // Decoded body chars go straight into the pending buffer; each
            // Poll drains what has arrived since the previous one.
            using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // The body is always decoded as UTF-8 (a BOM can override this). The reader carries a
            // multi-byte sequence split across reads into the next read.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var buf = new char[8192];
            int read;
            // The token reaches every body read, so Cancel or the timeout aborts the stream
            // mid-transfer.
            while ((read = await reader.ReadAsync(buf.AsMemory(), cts.Token).ConfigureAwait(false)) > 0)
            {
                lock (state.Gate) state.Pending.Append(buf, 0, read);
            }
        }
        catch (Exception ex)
        {
            lock (state.Gate)
            {
                // A failure after headers keeps the real status, so callers see both the status
                // code and the error.
                state.Error = "BRIDGE_ERROR: url=" + url + " | " + Flatten(ex);
                // A transport failure (DNS/TLS/refused, OCE on cancel)
                // happens before headers; zero makes the caller treat
                // this as definitive failure rather than waiting for a
                // header set that will never come.
                if (!state.HeadersReady) state.Status = 0;
            }
        }
        finally
        {
            // Done is set last, after any Error, so the poll that reports done also reports the
            // error.
            lock (state.Gate) state.Done = true;
        }
    }

    /// <summary>
    /// Walks the exception's InnerException chain so a caller's BRIDGE_ERROR
    /// retains the underlying cause (TLS, DNS, errno) instead of collapsing
    /// to .NET's opaque "An error occurred while sending the request".
    /// </summary>
    private static string Flatten(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e != null; e = e.InnerException)
            parts.Add(e.GetType().Name + ": " + e.Message);
        // Outermost exception first, joined with " <- ".
        return string.Join(" <- ", parts);
    }
}
