/*
 * Tests the network calls of the standalone bridge host against loopback servers. It covers
 * buffered HTTP, streamed responses read by polling, SMTP sending and a browser sign-in callback.
 * A failed HTTP request comes back as status 0 with a BRIDGE_ERROR body rather than as an
 * exception. A stream is started, then polled until done, and cancel can end it early.
 */
using System.Text;
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class NetworkBridgeTests
{
    readonly StandaloneBridgeHost _host = NewHost();

    [Fact]
    public async Task A_buffered_request_carries_method_headers_and_body_both_ways()
    {
        // The handler echoes the method, the body, and the x-test header looked up in lowercase
        // although it was sent as X-Test, so the test sees that all three arrived.
        using var server = new LoopbackServer(r => (201, $"{{\"method\":\"{r.Method}\",\"seen\":\"{r.Header("x-test")}\",\"body\":\"{r.Body}\"}}"));

        var response = Json(await _host.HttpRequest(server.Url + "/echo",
            "{\"method\":\"POST\",\"headers\":{\"X-Test\":\"yes\",\"Content-Type\":\"text/plain\"},\"body\":\"ping\"}"));

        Assert.Equal(201, response.GetProperty("status").GetInt32());
        // The response body comes back base64-encoded and is decoded before comparing.
        Assert.Equal("base64", response.GetProperty("bodyEncoding").GetString());
        Assert.Equal("application/json; charset=utf-8", response.GetProperty("headers").GetProperty("Content-Type").GetString());
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(response.GetProperty("body").GetString()!));
        Assert.Equal("{\"method\":\"POST\",\"seen\":\"yes\",\"body\":\"ping\"}", body);
    }

    [Fact]
    public async Task An_unreachable_host_is_status_0_with_the_cause()
    {
        // The port was released just before use, so the connection is refused, and the result is
        // status 0 with a body that names the URL.
        var url = $"http://127.0.0.1:{LoopbackServer.ClosedPort()}/";
        var response = Json(await _host.HttpRequest(url, "{\"timeoutMs\":5000}"));
        Assert.Equal(0, response.GetProperty("status").GetInt32());
        Assert.StartsWith("BRIDGE_ERROR: url=" + url, response.GetProperty("body").GetString());
    }

    [Fact]
    public async Task A_declared_length_over_the_limit_is_refused_before_the_body_arrives()
    {
        // The declared length is over the limit, but only a few bytes are sent and the socket
        // stays open. A pass therefore shows the refusal comes from the header, not from reading
        // the body.
        using var server = new LoopbackServer("HTTP/1.1 200 OK\r\nContent-Length: 200000000\r\n\r\nfirst bytes");
        var response = Json(await _host.HttpRequest(server.Url, "{\"timeoutMs\":10000}"));
        Assert.Equal(0, response.GetProperty("status").GetInt32());
        Assert.Contains("above the 171MB single-response limit", response.GetProperty("body").GetString());
    }

    [Fact]
    public async Task A_streamed_response_is_drained_by_polling_until_done()
    {
        // 2000 lines of 22 characters make a 44,000-character body, and the joined chunks must
        // match it exactly.
        var text = string.Concat(Enumerable.Repeat("line of streamed text\n", 2000));
        using var server = new LoopbackServer(_ => (200, text));

        var token = _host.HttpStartStream(server.Url, "{}");
        var received = new StringBuilder();
        System.Text.Json.JsonElement poll;
        do
        {
            await Task.Delay(20);
            poll = Json(_host.HttpPollStream(token));
            received.Append(poll.GetProperty("chunk").GetString());
        } while (!poll.GetProperty("done").GetBoolean());

        Assert.Equal(200, poll.GetProperty("status").GetInt32());
        Assert.Null(poll.GetProperty("error").GetString());
        Assert.Equal(text, received.ToString());
        // A token whose done result has been read answers later polls with an already-finished
        // error.
        Assert.Contains("already-finished", _host.HttpPollStream(token));
    }

    [Fact]
    public async Task A_stalled_stream_is_aborted_mid_body_by_cancel()
    {
        // One five-byte chunk is sent without the closing zero-length chunk, so the body never
        // ends on its own.
        using var server = new LoopbackServer("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n");
        var token = _host.HttpStartStream(server.Url, "{\"timeoutMs\":60000}");
        var received = new StringBuilder();
        // The deadlines bound each polling loop to 10 seconds, so a hang fails an assertion
        // instead of stalling the run.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (received.ToString() != "hello" && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
            received.Append(Json(_host.HttpPollStream(token)).GetProperty("chunk").GetString());
        }
        Assert.Equal("hello", received.ToString());

        _host.HttpCancelStream(token);
        deadline = DateTime.UtcNow.AddSeconds(10);
        System.Text.Json.JsonElement poll;
        do
        {
            await Task.Delay(20);
            poll = Json(_host.HttpPollStream(token));
        } while (!poll.GetProperty("done").GetBoolean() && DateTime.UtcNow < deadline);
        Assert.True(poll.GetProperty("done").GetBoolean());
        Assert.Equal(200, poll.GetProperty("status").GetInt32());
        // Cancel ends the stream as done, keeps the status already received, and gives an error
        // that mentions Canceled.
        Assert.Contains("Canceled", poll.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Mail_is_sent_to_the_smtp_server_and_a_message_without_recipients_is_refused()
    {
        using var smtp = new LoopbackSmtp();
        var sent = await _host.SendSmtp($$"""
            {"host":"127.0.0.1","port":{{smtp.Port}},"security":"none","from":"agent@example.test",
             "to":["bob@example.test"],"subject":"Report","body":"All done.","importance":"high"}
            """);
        Assert.Equal("{\"sent\":true}", sent);
        var data = await smtp.Data.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("To: bob@example.test", data);
        // Importance high is written as the header X-Priority: 1.
        Assert.Contains("X-Priority: 1", data);

        var refused = Json(await _host.SendSmtp("{\"host\":\"127.0.0.1\",\"security\":\"none\",\"from\":\"agent@example.test\",\"to\":[]}"));
        Assert.Equal("[SendSmtp] ArgumentException: At least one recipient is required.", refused.GetProperty("error").GetString());
        var ssl = Json(await _host.SendSmtp("{\"host\":\"127.0.0.1\",\"security\":\"ssl\",\"from\":\"a@example.test\",\"to\":[\"b@example.test\"]}"));
        Assert.Contains("Unsupported security", ssl.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Browser_sign_in_serves_the_callback_page_and_hands_back_what_it_posts()
    {
        // Before BeginBrowserAuth, polling returns an error object. After it, an empty string
        // means nothing has been posted yet.
        Assert.Equal("No sign-in in progress.", Json(_host.PollBrowserAuth()).GetProperty("error").GetString());
        var redirect = Json(_host.BeginBrowserAuth()).GetProperty("redirect").GetString()!;
        try
        {
            Assert.Equal("", _host.PollBrowserAuth());
            using var http = new HttpClient();
            var page = await http.GetStringAsync(redirect);
            Assert.Contains("/auth-callback/complete", page);

            // The served page posts to the redirect plus /complete, and the raw form body is
            // handed back unparsed.
            var posted = await http.PostAsync(redirect + "/complete", new StringContent("code=abc&state=xyz"));
            Assert.Equal(System.Net.HttpStatusCode.NoContent, posted.StatusCode);
            Assert.Equal("{\"raw\":\"code=abc&state=xyz\"}", _host.PollBrowserAuth());

            // The first result stands; a later cancel does not replace it.
            _host.CancelBrowserAuth();
            Assert.Equal("{\"raw\":\"code=abc&state=xyz\"}", _host.PollBrowserAuth());
        }
        finally { _host.CancelBrowserAuth(); }
    }
}
