using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace LanroNo.Agents;

/// <summary>
/// Settings of one Discord chat channel of the agent.
/// Config is read from lib — the secret NAME and the people, never the token value (the platform
/// resolves the value at call time). No secrets in this file.
/// Voice: the transcribe and speak URLs point at this machine's voice proxy.
/// </summary>
internal sealed class ChatChannelConfig
{
    public const string SecretHost = "discord.com";

    public string TokenSecret = "";
    public Dictionary<string, string> People = new();   // userId -> name
    public HashSet<string> ChannelIds = new();
    public string? TranscribeUrl, SpeakUrl;               // the local voice proxy
    public string? QuietReply;
    /// <summary>
    /// Fingerprint holds the body exactly as received, so even a change only in formatting or key
    /// order counts as a change.
    /// </summary>
    public string Fingerprint = "";                        // the raw body, for change detection

    /// <summary>
    /// For example, TokenSecret "bot" gives "Telvirel:Secret:discord.com:bot".
    /// </summary>
    public string SecretKey => "Telvirel:Secret:" + SecretHost + ":" + TokenSecret;

    /// <summary>Parses one kind=discord agent body; problem on a malformed one.</summary>
    public static ChatChannelConfig? Parse(JsonObject o, out string? problem)
    {
        problem = null;
        string kind = Str(o, "kind") ?? "";
        if (kind != "discord") { problem = $"unknown chat kind '{kind}' (only discord)"; return null; }
        var c = new ChatChannelConfig
        {
            TokenSecret = Str(o, "tokenSecret") ?? "",
            Fingerprint = o.ToJsonString()
        };
        // A colon is rejected because the name becomes the last segment of SecretKey, which is
        // itself joined with colons; an empty name is rejected because there would be no secret to
        // look up.
        if (c.TokenSecret.Length == 0 || c.TokenSecret.Contains(':'))
        { problem = "tokenSecret is missing (a secret name, no colons)"; return null; }
        if (o["people"] is JsonArray people)
        {
            // Entries that are not objects are skipped, and so is a person whose id or name is
            // blank. A repeated id keeps the last name given.
            foreach (var p in people.OfType<JsonObject>())
            {
                string id = Str(p, "id") ?? "", name = Str(p, "name") ?? "";
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                    c.People[id.Trim()] = name.Trim();
            }
        }
        // Only string values with non-blank text are kept. Ids are trimmed before they are added,
        // so " 42" and "42" count as the same channel.
        if (o["channelIds"] is JsonArray ids)
            foreach (JsonNode? n in ids)
                if (n is JsonValue v && v.TryGetValue<string>(out string? cid) && !string.IsNullOrWhiteSpace(cid))
                    c.ChannelIds.Add(cid.Trim());
        c.QuietReply = Str(o, "quietReply");
        if (o["voice"] is JsonObject voice)
        {
            c.TranscribeUrl = Str(voice, "transcribeUrl");
            c.SpeakUrl = Str(voice, "speakUrl");
            // The voice proxy listens on this computer; reject anything else.
            foreach (string? url in new[] { c.TranscribeUrl, c.SpeakUrl })
                if (url is not null && !IsLoopbackHttp(url))
                { problem = $"voice URL '{url}' must be http on this computer (127.0.0.1 or localhost)"; return null; }
        }
        return c;
    }

    /// <summary>Only plain http on a loopback host is accepted.</summary>
    private static bool IsLoopbackHttp(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttp && (u.IsLoopback || u.Host == "localhost");

    /// <summary>
    /// Gives null when the key is absent or its value is not a string, for example a number or an
    /// object.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => (o[key] is JsonValue v && v.TryGetValue<string>(out string? s)) ? s : null;
}
