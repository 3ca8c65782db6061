/*
 * Provides test doubles for network code: a small HTTP server, a one-message SMTP server that
 * keeps the DATA section, and helpers that build a bridge host and scratch folders. Both servers
 * bind port 0 so the system picks a free port, then expose it after Start. The HTTP server accepts
 * connections on a background loop and runs each on its own task until Dispose stops the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelteTia;

namespace LanroNo.Tests;

/// <summary>An HTTP server on a free loopback port that answers each request with what the test's handler returns.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource _stop = new();

    public string Url { get; }

    /// <summary>
    /// Reads one request per connection, replies with the handler's status and body, and asks for
    /// the connection to close. A connection that yields no request gets no reply.
    /// </summary>
    public LoopbackServer(Func<LoopbackHttpRequest, (int Status, string? Body)> handle) : this(async (stream, _) =>
    {
        var request = await new LoopbackHttpReader(stream).ReadRequestAsync();
        if (request == null) return;
        var (status, body) = handle(request);
        await LoopbackHttp.WriteResponseAsync(stream, status, body, close: true);
    })
    {
    }

    /// <summary>Writes the test's raw response to every request and keeps the connection open until disposed.</summary>
    public LoopbackServer(string rawResponse) : this(async (stream, stop) =>
    {
        // The request is read first so the client has finished sending before the fixed bytes go
        // out. The delay then holds the socket open until Dispose cancels the token, which lets a
        // test send a body that never completes.
        await new LoopbackHttpReader(stream).ReadRequestAsync();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(rawResponse));
        try { await Task.Delay(Timeout.Infinite, stop); } catch { }
    })
    {
    }

    LoopbackServer(Func<NetworkStream, CancellationToken, Task> answer)
    {
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes the accept throw, which ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    // A held-open connection runs on its own task, so it does not block later
                    // accepts.
                    using (client) await answer(client.GetStream(), _stop.Token);
                });
            }
        });
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int ClosedPort()
    {
        // Binds and releases a system-chosen port, so nothing listened on the returned number when
        // it was returned.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

/// <summary>An SMTP server on a free loopback port that takes one message and keeps its DATA.</summary>
sealed class LoopbackSmtp : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public int Port { get; }
    /// <summary>
    /// Completed when the line holding a single dot ends the DATA section; TrySetResult keeps only
    /// the first message.
    /// </summary>
    public TaskCompletionSource<string> Data { get; } = new();

    public LoopbackSmtp()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 loopback");
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var data = new StringBuilder();
                    while ((line = await reader.ReadLineAsync()) != null && line != ".") data.AppendLine(line);
                    Data.TrySetResult(data.ToString());
                    await writer.WriteLineAsync("250 queued");
                }
                else if (verb == "QUIT")
                {
                    await writer.WriteLineAsync("221 bye");
                    return;
                }
                else await writer.WriteLineAsync("250 ok");
            }
        });
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>The bridge as the program builds it, here without a page, and scratch folders for it.</summary>
static class Bridge
{
    public static StandaloneBridgeHost NewHost() => new(null!, () => IntPtr.Zero, TempDir());

    public static string TempDir() => Directory.CreateTempSubdirectory("lanrono-tests-").FullName;

    public static System.Text.Json.JsonElement Json(string text) => System.Text.Json.JsonDocument.Parse(text).RootElement;
}
