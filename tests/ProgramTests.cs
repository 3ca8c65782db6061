/*
 * Tests program-level pieces directly: the single-instance gate, smoke-test switch parsing, the
 * life cycle of an inbound request, chat channel parsing, the update check and semantic version
 * comparison. CheckFeed runs one update check against a feed served on loopback and returns the
 * parsed status JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanroNo.Agents;
using LanroNo.Updates;

namespace LanroNo.Tests;

public class ProgramTests
{
    [Fact]
    public void A_second_instance_is_not_primary_and_its_signal_reaches_the_first()
    {
        // A fresh GUID in the name keeps this gate apart from a running program and from other
        // test runs.
        var name = "LanroNoTest-" + Guid.NewGuid().ToString("N");
        using var activated = new SemaphoreSlim(0);
        using (var first = new SingleInstanceGate(name))
        {
            Assert.True(first.IsPrimary);
            // Each signal should release the semaphore once, so two waits check that the listener
            // still works after the first activation.
            first.ListenForActivation(() => activated.Release());
            using (var second = new SingleInstanceGate(name))
            {
                Assert.False(second.IsPrimary);
                second.SignalExistingInstance();
                Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
                second.SignalExistingInstance();
                Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
            }
        }
        // Once the primary has gone, the next launch is the primary.
        using var next = new SingleInstanceGate(name);
        Assert.True(next.IsPrimary);
    }

    [Fact]
    public void Smoke_switches_are_parsed_and_bad_numbers_keep_their_defaults()
    {
        // The quoted script path keeps its inner equals sign, so the value is split at the first =
        // only and the quotes are stripped. The value soon is not a number and leaves DelayMs at
        // 6000, and unknown switches are ignored.
        var options = SmokeOptions.Parse(["--run-script=\"C:/smoke/a=b.js\"", "--delay=soon", "--script-timeout=500", "--exit", "--project=proj", "--unknown"]);
        Assert.Equal("C:/smoke/a=b.js", options.ScriptPath);
        Assert.Equal(6000, options.DelayMs);
        Assert.Equal(500, options.ScriptTimeoutMs);
        Assert.True(options.ExitAfter);
        Assert.Equal(Path.GetFullPath("proj"), options.ProjectFolder);
        Assert.True(options.Any);
        // Any is false when only --project and --background are given, so neither counts as a
        // smoke switch.
        Assert.False(SmokeOptions.Parse(["--project=proj", "--background"]).Any);
    }

    [Fact]
    public async Task A_request_moves_through_ack_reply_and_finish_once_each()
    {
        var request = new InboundRequest("C:/proj|helper", "helper", "t1", "what is due?", "text/plain", null);
        Assert.Equal("queued", request.ToJson()["status"]!.GetValue<string>());
        var handOver = JsonNode.Parse(request.HandOverJson())!;
        Assert.Equal(request.Id, handOver["id"]!.GetValue<string>());
        Assert.Equal("text/plain", handOver["contentType"]!.GetValue<string>());

        request.MarkRunning();
        // Blank acks are rejected and only the first non-blank one is kept. Setting it completes
        // AckedOrAnswered but not Answered.
        Assert.False(request.SetAck("  "));
        Assert.True(request.SetAck("On it."));
        Assert.False(request.SetAck("Still on it."));
        Assert.True(request.AckedOrAnswered.IsCompleted);
        Assert.False(request.Answered.IsCompleted);

        Assert.True(request.SetReply("Two invoices."));
        // Replies follow the same first-wins rule, and the first reply completes Answered.
        Assert.False(request.SetReply("Three invoices."));
        await request.Answered.WaitAsync(TimeSpan.FromSeconds(1));
        Assert.Equal("replied", request.ToJson()["status"]!.GetValue<string>());

        request.Finish("done", "answered", "conv-1");
        // Drop after Finish changes nothing, so the finished status and the stored values remain.
        request.Drop("expired", "too late");
        var json = request.ToJson();
        Assert.Equal("finished", json["status"]!.GetValue<string>());
        Assert.Equal("On it.", json["ack"]!.GetValue<string>());
        Assert.Equal("Two invoices.", json["reply"]!.GetValue<string>());
        Assert.Equal("done", json["outcome"]!.GetValue<string>());
        Assert.Equal("conv-1", json["conversationId"]!.GetValue<string>());
        Assert.True(json.ContainsKey("endedAfterSeconds"));
    }

    [Fact]
    public void A_request_that_waits_past_its_start_by_time_expires_and_is_dropped()
    {
        var request = new InboundRequest("k", "helper", "t1", "{}", null, TimeSpan.FromSeconds(30));
        // The 30-second start-by window is inclusive: exactly 30 seconds after receipt is not
        // expired, but 31 is.
        Assert.False(request.IsExpired(request.ReceivedUtc.AddSeconds(30)));
        Assert.True(request.IsExpired(request.ReceivedUtc.AddSeconds(31)));
        // A null content type leaves contentType out of the handover JSON.
        Assert.False(JsonNode.Parse(request.HandOverJson())!.AsObject().ContainsKey("contentType"));

        request.Drop("expired", "Not started in time.");
        // Once dropped, the request ignores MarkRunning and the late reply, Answered is already
        // complete, and no start time is recorded.
        request.MarkRunning();
        Assert.False(request.SetReply("late"));
        Assert.True(request.Answered.IsCompleted);
        var json = request.ToJson();
        Assert.Equal("expired", json["status"]!.GetValue<string>());
        Assert.Equal("Not started in time.", json["summary"]!.GetValue<string>());
        Assert.False(json.ContainsKey("startedAfterSeconds"));
    }

    [Fact]
    public void A_discord_chat_block_is_parsed_and_malformed_ones_say_why()
    {
        var config = ChatChannelConfig.Parse(JsonNode.Parse("""
            {"kind":"discord","tokenSecret":"ops-bot","people":[{"id":" 42 ","name":"Ann"},{"id":"","name":"x"},"junk"],
             "channelIds":[" 900 ","",7],"quietReply":"shh","voice":{"transcribeUrl":"http://127.0.0.1:8400/t","speakUrl":"http://localhost:8400/s"}}
            """)!.AsObject(), out var problem);
        // Bad items are skipped, not fatal. Ids are trimmed, an empty id or a non-object person is
        // dropped, and channel ids that are empty or not strings are left out.
        Assert.Null(problem);
        Assert.Equal("Telvirel:Secret:discord.com:ops-bot", config!.SecretKey);
        Assert.Equal("Ann", Assert.Single(config.People, p => p.Key == "42").Value);
        Assert.Equal(["900"], config.ChannelIds);
        Assert.Equal("http://localhost:8400/s", config.SpeakUrl);

        foreach (var (block, why) in new[]
        {
            ("{\"kind\":\"slack\",\"tokenSecret\":\"b\"}", "unknown chat kind 'slack'"),
            ("{\"kind\":\"discord\",\"tokenSecret\":\"a:b\"}", "tokenSecret is missing"),
            ("{\"kind\":\"discord\",\"tokenSecret\":\"b\",\"voice\":{\"speakUrl\":\"https://voice.example/s\"}}", "must be http on this computer"),
        })
        {
            // Each bad block returns null and puts a reason in problem. A tokenSecret containing a
            // colon counts as missing.
            Assert.Null(ChatChannelConfig.Parse(JsonNode.Parse(block)!.AsObject(), out problem));
            Assert.Contains(why, problem);
        }
    }

    static async Task<JsonElement> CheckFeed(string feed, string? updatesDir = null)
    {
        using var server = new LoopbackServer(_ => (200, feed));
        using var service = new UpdateService(server.Url + "/latest.json", updatesDir ?? Bridge.TempDir(), "/opt/app/LanroNo", "1.2.0", _ => { });
        await service.CheckAsync();
        return Bridge.Json(service.StatusJson());
    }

    [Fact]
    public async Task An_update_check_downloads_only_a_newer_version_and_reports_a_bad_feed()
    {
        var sha = new string('a', 64);
        var same = await CheckFeed($"{{\"version\":\"1.2.0\",\"url\":\"https://downloads.example/app-1.2.0.msi\",\"size\":10,\"sha256\":\"{sha}\"}}");
        // A feed with the current version leaves the phase idle but still records when it checked.
        Assert.Equal("idle", same.GetProperty("phase").GetString());
        Assert.Equal("1.2.0", same.GetProperty("current").GetString());
        Assert.NotEqual(JsonValueKind.Null, same.GetProperty("checkedAt").ValueKind);

        // A newer version is downloaded into a folder of its own; here nothing answers there.
        var updates = Bridge.TempDir();
        // The download URL points at a closed loopback port, so the phase becomes error. The
        // version folder is still expected to exist afterwards.
        var newer = await CheckFeed($"{{\"version\":\"1.3.0-rc.1\",\"url\":\"https://127.0.0.1:{LoopbackServer.ClosedPort()}/app-1.3.0.msi\",\"size\":10,\"sha256\":\"{sha}\"}}", updates);
        Assert.Equal("error", newer.GetProperty("phase").GetString());
        Assert.True(Directory.Exists(Path.Combine(updates, "1.3.0-rc.1")));

        // Each feed breaks one rule: a semver version, an https URL ending in .msi, a size in
        // range and a well-formed sha256. The error names the broken rule.
        foreach (var (feed, why) in new[]
        {
            ($"{{\"version\":\"v2\",\"url\":\"https://downloads.example/a.msi\",\"size\":10,\"sha256\":\"{sha}\"}}", "is not semver"),
            ($"{{\"version\":\"2.0.0\",\"url\":\"http://downloads.example/a.msi\",\"size\":10,\"sha256\":\"{sha}\"}}", "url is not https"),
            ($"{{\"version\":\"2.0.0\",\"url\":\"https://downloads.example/a.exe\",\"size\":10,\"sha256\":\"{sha}\"}}", "is not an .msi"),
            ($"{{\"version\":\"2.0.0\",\"url\":\"https://downloads.example/a.msi\",\"size\":0,\"sha256\":\"{sha}\"}}", "out of range"),
            ("{\"version\":\"2.0.0\",\"url\":\"https://downloads.example/a.msi\",\"size\":10,\"sha256\":\"xyz\"}", "sha256 is malformed"),
        })
        {
            var status = await CheckFeed(feed);
            Assert.Equal("error", status.GetProperty("phase").GetString());
            Assert.Contains(why, status.GetProperty("error").GetString());
        }
    }

    /// <summary>
    /// Numeric parts compare as numbers, so 1.10 beats 1.9 and rc.10 beats rc.9. A release outranks
    /// its pre-release, and an alphanumeric identifier outranks a numeric one. When the shared
    /// parts are equal, the longer pre-release wins. Build metadata is ignored, and 2.0 is not
    /// reported as newer.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.0.0", "1.0.0-rc.1", true)]
    [InlineData("1.0.0-rc.10", "1.0.0-rc.9", true)]
    [InlineData("1.0.0-beta", "1.0.0-2", true)]
    [InlineData("1.0.0-a.1", "1.0.0-a", true)]
    [InlineData("1.0.0+build.2", "1.0.0+build.1", false)]
    [InlineData("2.0", "1.0.0", false)]
    public void Versions_compare_as_semver(string candidate, string current, bool newer)
        => Assert.Equal(newer, SemVer.IsNewer(candidate, current));
}
