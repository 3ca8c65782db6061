/*
 * Drives the bridge host's shell command and agent CLI calls and reads every answer as JSON
 * through the shared Json helper. The first two tests check that bad or unknown input comes back
 * as an error string, an error property or a notFound flag. The third runs a whole CLI session: it
 * starts a shell script, polls its output lines, feeds it input and answers a tool call that
 * arrived over the session's MCP endpoint. Finally it disposes the session and checks that its id
 * is no longer known.
 */
using System.Text;
using System.Text.Json;
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class AgentCliTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so no test shares a host with another.
    /// </summary>
    readonly StandaloneBridgeHost _host = NewHost();

    [Fact]
    public void Commands_are_refused_before_any_shell_starts()
    {
        // A refused call comes back as a JSON object whose error text is the exception's type
        // name, a colon, then its message.
        Assert.Equal("ArgumentException: command is required.",
            Json(_host.StartCommand("{\"shell\":\"cmd\"}")).GetProperty("error").GetString());
        Assert.Equal("ArgumentException: Unsupported shell: 'bash'. Use 'powershell', 'pwsh' or 'cmd'.",
            Json(_host.StartCommand($"{{\"shell\":\"bash\",\"command\":\"ls\",\"workingDirectory\":{JsonSerializer.Serialize(TempDir())}}}")).GetProperty("error").GetString());
        Assert.StartsWith("DirectoryNotFoundException: Working directory does not exist",
            Json(_host.StartCommand("{\"shell\":\"cmd\",\"command\":\"dir\",\"workingDirectory\":\"/no/such/folder\"}")).GetProperty("error").GetString());
        Assert.Contains("Unknown or already-disposed", _host.ReadCommandOutput("nope"));
    }

    [Fact]
    public void Installing_or_starting_an_unknown_cli_says_so()
    {
        Assert.Equal("Unknown agent CLI 'gemini'.", Json(_host.InstallAgentCli("gemini")).GetProperty("error").GetString());
        Assert.Contains("Unknown or already-finished install", _host.PollAgentCliInstall("nope"));
        // A missing executable gives notFound true, not an error property.
        var missing = Json(_host.StartAgentCli("{\"exe\":\"/no/such/agent-cli\"}"));
        Assert.True(missing.GetProperty("notFound").GetBoolean());
        Assert.True(Json(_host.OpenAgentCliSignIn("{\"exe\":\"/no/such/agent-cli\"}")).GetProperty("notFound").GetBoolean());
    }

    [Fact]
    public async Task A_cli_session_streams_its_lines_takes_held_input_and_answers_tool_calls_over_mcp()
    {
        var dir = TempDir();
        var script = Path.Combine(dir, "fake-agent.sh");
        // The script prints "config " and the contents of settings.txt, echoes "heard" and each
        // line it reads, then sleeps, so the session stays alive while the test polls it.
        File.WriteAllText(script, "#!/bin/sh\necho \"config $(cat settings.txt)\"\nwhile read line; do echo \"heard $line\"; done\nsleep 60\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var tools = "[{\"name\":\"read_sheet\",\"description\":\"Reads a sheet\",\"inputSchema\":{\"type\":\"object\"}}]";

        // The test finds {{MCP_URL}} filled in: the first line must read "config mcp=" plus the
        // returned mcpUrl. That also shows settings.txt was written into the working directory the
        // script runs in.
        var started = Json(_host.StartAgentCli(JsonSerializer.Serialize(new
        {
            exe = script,
            holdStdin = true,
            workingDirectory = "{{DIR}}",
            files = new[] { new { name = "settings.txt", content = "mcp={{MCP_URL}}" } },
            tools = JsonDocument.Parse(tools).RootElement
        })));
        var session = started.GetProperty("sessionId").GetString()!;
        var mcpUrl = started.GetProperty("mcpUrl").GetString()!;
        try
        {
            var lines = new List<string>();
            var calls = new List<JsonElement>();
            // Polls at most 500 times, 20 ms apart, so about ten seconds plus the time of the
            // polls. It gathers lines and tool calls on every pass and returns quietly when time
            // runs out, so the assertion after it is what fails.
            async Task PollUntil(Func<bool> done)
            {
                for (var i = 0; i < 500 && !done(); i++)
                {
                    var poll = Json(_host.PollAgentCli(session));
                    lines.AddRange(poll.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!));
                    calls.AddRange(poll.GetProperty("toolCalls").EnumerateArray());
                    await Task.Delay(20);
                }
            }

            await PollUntil(() => lines.Count > 0);
            Assert.Equal("config mcp=" + mcpUrl, lines[0]);
            Assert.Equal("{}", _host.SendAgentCliInput(session, "hello there\n"));
            await PollUntil(() => lines.Count > 1);
            Assert.Equal("heard hello there", lines[1]);
            // With holdStdin set, the first input is taken, and a second one is refused because
            // the session is not waiting for its prompt.
            Assert.Contains("not waiting for its prompt", _host.SendAgentCliInput(session, "again\n"));

            using var http = new HttpClient();
            var list = await http.PostAsync(mcpUrl, new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}"));
            var listed = Json(await list.Content.ReadAsStringAsync());
            Assert.Equal("read_sheet", listed.GetProperty("result").GetProperty("tools")[0].GetProperty("name").GetString());

            // Not awaited here: the HTTP request stays open until the tool call is completed.
            // Meanwhile the call shows up in toolCalls with its rpcId and name, and with its
            // arguments as a JSON string under input.
            var call = http.PostAsync(mcpUrl, new StringContent(
                "{\"jsonrpc\":\"2.0\",\"id\":\"c7\",\"method\":\"tools/call\",\"params\":{\"name\":\"read_sheet\",\"arguments\":{\"sheet\":\"Q1\"}}}"));
            await PollUntil(() => calls.Count > 0);
            var held = Assert.Single(calls);
            Assert.Equal("read_sheet", held.GetProperty("name").GetString());
            Assert.Equal("{\"sheet\":\"Q1\"}", held.GetProperty("input").GetString());

            var rpcId = held.GetProperty("rpcId").GetString()!;
            Assert.Equal("{}", _host.CompleteAgentToolCall(session, rpcId, "{\"content\":[{\"type\":\"text\",\"text\":\"42 rows\"}]}"));
            var answer = await (await call.WaitAsync(TimeSpan.FromSeconds(10))).Content.ReadAsStringAsync();
            // The body is read as event-stream lines. The single "data: " line holds the JSON-RPC
            // response, whose id keeps its string form "c7".
            var data = answer.Split('\n').Single(l => l.StartsWith("data: "))["data: ".Length..];
            Assert.Equal("42 rows", Json(data).GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
            Assert.Equal("\"c7\"", Json(data).GetProperty("id").GetRawText());
            // Completing the same rpcId a second time is refused.
            Assert.Contains("no longer waiting", _host.CompleteAgentToolCall(session, rpcId, "{}"));

            // An unknown session token is refused by the MCP endpoint.
            var stranger = await http.PostAsync(mcpUrl[..(mcpUrl.LastIndexOf('/') + 1)] + "nope", new StringContent("{}"));
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, stranger.StatusCode);
        }
        finally
        {
            // Runs even when an assertion fails. The check after it shows the session id is
            // unknown once it is disposed.
            _host.DisposeAgentCli(session);
        }
        Assert.Contains("Unknown or already-disposed", _host.PollAgentCli(session));
    }
}
