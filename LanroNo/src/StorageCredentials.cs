using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using WelteTia;

namespace LanroNo;

/// <summary>
/// Registers storage credentials and builds the DuckDB <c>CREATE SECRET</c> that
/// lets <c>httpfs</c> (S3 / R2) or <c>azure</c> (Azure Blob / ADLS) reach a
/// <c>s3://…</c> / <c>az://…</c> / <c>abfss://…</c> URL.
/// </summary>
/// <remarks>
/// S3-compatible storage:
///   the secret (S3 access keys) is built from the saved credential and handed to
///   DuckDB so <c>httpfs</c> can talk to S3 / R2 directly; <c>kind=chain</c> uses
///   DuckDB's credential chain instead.
///
/// Azure storage:
///   the secret is built with an <c>ACCESS_TOKEN</c> the host's token provider acquired,
///   <b>just before the query runs</b>: <c>CREATE OR REPLACE SECRET … (TYPE azure, PROVIDER
///   access_token, ACCESS_TOKEN '…', ACCOUNT_NAME '…', SCOPE 'az://…')</c> and DuckDB’s Azure
///   client attaches it to URLs under that scope.
/// </remarks>
public sealed class StorageCredentials
{
    private readonly Func<string, string, string, bool, Task<string>>? _tokenProvider;

    /// <summary>
    /// Keyed by canonical scope URL, compared case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, Envelope> _registered =
        new ConcurrentDictionary<string, Envelope>(StringComparer.OrdinalIgnoreCase);

    public StorageCredentials(Func<string, string, string, bool, Task<string>>? tokenProvider)
    {
        _tokenProvider = tokenProvider;
    }

    public sealed class Envelope
    {
        public string Provider { get; set; } = "";
        public string ScopeUrl { get; set; } = "";
        public string Kind { get; set; } = "";
        [JsonPropertyName("oauth")]
        public OAuthSignIn? OAuth { get; set; }
        public string? SecretRef { get; set; }
    }

    public sealed class OAuthSignIn
    {
        public string ClientId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string Scope { get; set; } = "";
    }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Machine-written keys envelope (S3) — the Credential Manager entry
    /// referenced from <see cref="Envelope.SecretRef"/>.
    /// </summary>
    private sealed class S3Keys
    {
        public string? KeyId { get; set; }
        public string? Secret { get; set; }
        public string? SessionToken { get; set; }
        public string? Region { get; set; }
        public string? Endpoint { get; set; }
        public string? UrlStyle { get; set; }
        public bool? UseSsl { get; set; }
        public string? AccountId { get; set; }
    }

    // -- registration ---------------------------------------------------------------------

    /// <summary>
    /// Validates a credential envelope and registers it under its canonical scope.
    /// </summary>
    /// <param name="envelopeJson">The envelope as JSON.</param>
    /// <returns>JSON with the registered scope, provider and kind.</returns>
    public string Register(string envelopeJson)
    {
        Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(envelopeJson, Json) ?? throw new ArgumentException("empty");
        }
        catch (Exception ex)
        {
            // The inner exception is not kept, only its message.
            throw new ArgumentException("Storage credential envelope is not valid JSON: " + ex.Message);
        }

        // Provider and kind are normalised in place, so the stored envelope and the returned JSON
        // carry the lower-case trimmed forms.
        envelope.Provider = envelope.Provider.Trim().ToLowerInvariant();
        envelope.Kind = envelope.Kind.Trim().ToLowerInvariant();
        if (envelope.Provider is not ("azure" or "s3" or "r2"))
            throw new ArgumentException("Unknown storage provider \"" + envelope.Provider + "\". Use azure, s3 or r2.");

        var scope = ParseScope(envelope.ScopeUrl)
            ?? throw new ArgumentException("\"" + envelope.ScopeUrl + "\" is not a storage scope. Expected scheme://authority/, e.g. az://acct.blob.core.windows.net/ or s3://bucket/.");
        if (scope.Provider != envelope.Provider)
            throw new ArgumentException($"Scope \"{envelope.ScopeUrl}\" is a {scope.Provider} URL, not {envelope.Provider}.");
        envelope.ScopeUrl = scope.ScopeUrl;

        switch (envelope.Kind)
        {
            case "oauth":
                if (envelope.Provider != "azure")
                    throw new ArgumentException("OAuth sign-in is only supported for Azure storage.");
                if (envelope.OAuth is null
                    || string.IsNullOrWhiteSpace(envelope.OAuth.ClientId)
                    || string.IsNullOrWhiteSpace(envelope.OAuth.TenantId)
                    || string.IsNullOrWhiteSpace(envelope.OAuth.Scope))
                    throw new ArgumentException("An oauth envelope needs oauth.clientId, oauth.tenantId and oauth.scope.");
                // Fails at registration rather than at query time when this host cannot acquire
                // tokens; BuildSql relies on that for the non-null provider.
                if (_tokenProvider is null)
                    throw new InvalidOperationException("This host has no token provider, so it cannot read storage as the signed-in user.");
                break;
            case "keys":
                if (envelope.Provider == "azure")
                    throw new ArgumentException("Azure storage uses the signed-in user (kind=oauth), not stored keys.");
                if (string.IsNullOrWhiteSpace(envelope.SecretRef))
                    throw new ArgumentException("A keys envelope needs secretRef (the Credential Manager key).");
                break;
            case "chain":
                if (envelope.Provider == "azure")
                    throw new ArgumentException("Use kind=oauth for Azure storage.");
                break;
            default:
                throw new ArgumentException("Unknown credential kind \"" + envelope.Kind + "\". Use oauth, keys or chain.");
        }

        // Re-registering the same scope (case-insensitive) replaces the earlier envelope.
        _registered[envelope.ScopeUrl] = envelope;
        return JsonSerializer.Serialize(new { envelope.ScopeUrl, envelope.Provider, envelope.Kind });
    }

    // -- detection ----------------------------------------------------------------------

    /// <summary>A storage URL reduced to its scope: <c>scheme://authority/</c>.</summary>
    /// <remarks>
    /// The secret — and later its sign-in — is tied to this scope (account + container, or bucket).
    /// </remarks>
    /// <param name="Provider">Which backend: azure / s3 / r2.</param>
    /// <param name="Scheme">As written: az / azure / abfss / s3 / r2, lower-cased.</param>
    /// <param name="Authority">Authority component for the scheme.</param>
    /// <param name="ScopeUrl">Canonical scope prefix.</param>
    public readonly record struct StorageRef(
        string Provider,
        string Scheme,
        string Authority,
        string ScopeUrl);

    /// <summary>
    /// A storage URL in a query: <c>scheme://authority</c> plus an optional path;
    /// authority is host[:port] or an account/bucket name.
    /// </summary>
    private static readonly Regex UrlPattern = new Regex(
        @"\b(?<scheme>az|azure|abfss|s3|r2)://(?<authority>[^/\s'""\)]+)(?<path>/[^\s'""\)]*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TokenShape = new Regex(@"^[A-Za-z0-9\-_.~+/=]+$", RegexOptions.Compiled);
    private static readonly Regex RegionShape = new Regex(@"^[a-z0-9\-]+$", RegexOptions.Compiled);
    private static readonly Regex EndpointShape = new Regex(@"^[A-Za-z0-9.\-]+(:\d{1,5})?$", RegexOptions.Compiled);
    private static readonly Regex UrlStyleShape = new Regex(@"^(path|vhost)$", RegexOptions.Compiled);
    private static readonly Regex AccountIdShape = new Regex(@"^[A-Za-z0-9\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// The storage scopes a query reads from, as (<see cref="StorageRef.ScopeUrl"/>,
    /// <see cref="StorageRef.Provider"/>) — the stable key a credential envelope registers under.
    /// </summary>
    public static IReadOnlyList<StorageRef> Find(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<StorageRef>();

        var found = new Dictionary<string, StorageRef>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in UrlPattern.Matches(text))
        {
            var r = ParseScope(m.Value);
            if (r is null) continue;
            // Keeps the first occurrence per scope (case-insensitive), so a scope appears once
            // however many paths reference it.
            if (!found.ContainsKey(r.Value.ScopeUrl)) found[r.Value.ScopeUrl] = r.Value;
        }
        return found.Values.ToList();
    }

    /// <summary>Whether <paramref name="text"/> references remote storage at all.</summary>
    public static bool Mentions(string? text) => !string.IsNullOrEmpty(text) && UrlPattern.IsMatch(text!);

    /// <summary>Split <c>az://acct.blob.core.windows.net/container/x</c> → <c>az://acct.blob.core.windows.net/</c>.</summary>
    /// <param name="url">Storage URL to scope.</param>
    /// <returns>The ref, or <see langword="null"/> if <paramref name="url"/> is not a storage URL.</returns>
    private static StorageRef? ParseScope(string? url)
    {
        // Only the first match is used and it need not start at position 0, so leading text before
        // the URL is ignored.
        var m = UrlPattern.Match(url ?? "");
        if (!m.Success) return null;

        var scheme = m.Groups["scheme"].Value.ToLowerInvariant();
        var authority = m.Groups["authority"].Value;
        var provider = scheme switch
        {
            "az" or "azure" or "abfss" => "azure",
            "s3" => "s3",
            "r2" => "r2",
            _ => throw new InvalidOperationException(scheme),
        };
        return new StorageRef(provider, scheme, authority, $"{scheme}://{authority}/");
    }

    // -- preparation ----------------------------------------------------------------------

    /// <summary>
    /// The preludes for every storage scope a query reads from.
    /// </summary>
    public IReadOnlyList<Prepared> Prepare(string? text)
    {
        var refs = Find(text);
        if (refs.Count == 0) return Array.Empty<Prepared>();

        var result = new List<Prepared>();
        foreach (var r in refs)
        {
            // Throws for a bare azure container even when nothing is registered for it, so such a
            // query fails instead of running without credentials.
            RequireFullyQualified(r);
            // Unregistered scopes still get their extension loaded, with no secret; that is how
            // public buckets stay readable.
            if (!_registered.TryGetValue(r.ScopeUrl, out var envelope))
                result.Add(Prepared.ExtensionOnly(ExtensionsFor(r.Provider), r.ScopeUrl));
            else
                result.Add(BuildSql(r, envelope));
        }
        return result;
    }

    /// <summary>
    /// A hint naming the scopes in <paramref name="text"/> that have no registered credential,
    /// or <see langword="null"/> when there are none.
    /// </summary>
    public string? Hint(string? text)
    {
        var missing = Find(text)
            .Where(r => !_registered.ContainsKey(r.ScopeUrl))
            .Select(r => r.ScopeUrl)
            .ToList();
        if (missing.Count == 0) return null;

        return "No storage credentials are registered for " + string.Join(", ", missing)
            + ". Sign in (Azure) or add a storage credential in Agent Settings (S3/R2) before reading from it.";
    }

    private static string[] ExtensionsFor(string provider) =>
        provider == "azure" ? new[] { "azure" } : new[] { "httpfs" };

    private static void RequireFullyQualified(StorageRef r)
    {
        if (r.Provider != "azure") return;
        if (!HostOf(r.Authority).Contains('.'))
            throw new ArgumentException(
                $"\"{r.Scheme}://{r.Authority}/\" does not name a storage account. Use the fully-qualified form, "
                + $"e.g. az://<account>.blob.core.windows.net/{r.Authority}/… (or abfss://<account>.dfs.core.windows.net/…).");
    }

    private static string HostOf(string authority)
    {
        var at = authority.IndexOf('@');
        return at < 0 ? authority : authority.Substring(at + 1);
    }

    // -- secret building ------------------------------------------------------------------

    private Prepared BuildSql(StorageRef r, Envelope envelope)
    {
        var name = SecretName(r.ScopeUrl);
        var scope = Quote(r.ScopeUrl);

        switch (envelope.Provider)
        {
            case "azure":
            {
                // OAuth is non-null here because Register rejects an azure envelope without an
                // oauth block, and only oauth is allowed for azure.
                var token = AcquireToken(envelope.OAuth!);
                // The token is interpolated into SQL, so it must be made of base64/JWT-style
                // characters only; anything else is rejected before it reaches a statement.
                if (!TokenShape.IsMatch(token))
                    throw new InvalidOperationException("The storage access token has an unexpected shape and was not used.");
                var account = HostOf(r.Authority).Split('.')[0];
                var sql = $"CREATE OR REPLACE SECRET {name} (TYPE azure, PROVIDER access_token, "
                    + $"ACCESS_TOKEN {Quote(token)}, ACCOUNT_NAME {Quote(account)}, SCOPE {scope})";
                return new Prepared(new[] { "azure" }, sql, r.ScopeUrl, new[] { token });
            }
            case "s3":
            case "r2":
                break;
            default:
                throw new InvalidOperationException(envelope.Provider);
        }

        var type = envelope.Provider;
        // Any non-chain s3/r2 envelope is treated as keys, since Register only admits oauth, keys
        // or chain and oauth is azure-only.
        if (envelope.Kind == "chain")
        {
            var chainSql = $"CREATE OR REPLACE SECRET {name} (TYPE {type}, PROVIDER credential_chain, SCOPE {scope})";
            // The credential chain path loads both httpfs and aws, since the chain provider is not
            // part of httpfs alone.
            return new Prepared(new[] { "httpfs", "aws" }, chainSql, r.ScopeUrl, Array.Empty<string>());
        }

        var keys = ReadKeys(envelope.SecretRef!);
        var parts = new List<string>
        {
            "TYPE " + type,
            "PROVIDER config",
            "KEY_ID " + Quote(keys.KeyId!),
            "SECRET " + Quote(keys.Secret!),
        };
        // Only the secret key and session token are listed for redaction; the key id is left
        // visible in messages.
        var secrets = new List<string> { keys.Secret! };

        if (!string.IsNullOrEmpty(keys.SessionToken))
        {
            parts.Add("SESSION_TOKEN " + Quote(keys.SessionToken));
            secrets.Add(keys.SessionToken);
        }
        if (!string.IsNullOrEmpty(keys.Region))
            parts.Add("REGION " + Quote(Checked(keys.Region, RegionShape, "region")));
        if (!string.IsNullOrEmpty(keys.Endpoint))
            parts.Add("ENDPOINT " + Quote(Checked(keys.Endpoint, EndpointShape, "endpoint")));
        if (!string.IsNullOrEmpty(keys.UrlStyle))
            parts.Add("URL_STYLE " + Quote(Checked(keys.UrlStyle.ToLowerInvariant(), UrlStyleShape, "urlStyle")));
        if (keys.UseSsl is bool useSsl)
            parts.Add("USE_SSL " + (useSsl ? "true" : "false"));
        // ACCOUNT_ID is emitted only for r2; an account id stored with s3 keys is ignored.
        if (type == "r2" && !string.IsNullOrEmpty(keys.AccountId))
            parts.Add("ACCOUNT_ID " + Quote(Checked(keys.AccountId, AccountIdShape, "accountId")));
        parts.Add("SCOPE " + scope);

        return new Prepared(
            new[] { "httpfs" },
            $"CREATE OR REPLACE SECRET {name} ({string.Join(", ", parts)})",
            r.ScopeUrl,
            secrets.ToArray());
    }

    private string AcquireToken(OAuthSignIn signIn)
    {
        try
        {
            // Blocks on the async provider, because Prepare is synchronous. The last argument is
            // always false here.
            return _tokenProvider!(signIn.ClientId, signIn.TenantId, signIn.Scope, false).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not get a storage token for the signed-in user: " + ex.Message, ex);
        }
    }

    private static S3Keys ReadKeys(string secretRef)
    {
        var raw = CredentialManager.Get(secretRef);
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidOperationException("The storage credential \"" + secretRef + "\" is no longer in Credential Manager. Re-enter it in Agent Settings.");

        S3Keys keys;
        try
        {
            keys = JsonSerializer.Deserialize<S3Keys>(raw, Json) ?? new S3Keys();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The storage credential \"" + secretRef + "\" is not in the expected format: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(keys.KeyId) || string.IsNullOrWhiteSpace(keys.Secret))
            throw new InvalidOperationException("The storage credential \"" + secretRef + "\" has no key id / secret.");
        return keys;
    }

    private static string Checked(string value, Regex shape, string fieldName)
    {
        if (!shape.IsMatch(value))
            throw new ArgumentException("Storage credential field \"" + fieldName + "\" has an unexpected value.");
        return value;
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// DuckDB secret name for scope <paramref name="scopeUrl"/>.
    /// </summary>
    /// <remarks>
    /// Stable (so re-registering replaces it) and unambiguous across one user's storage.
    /// </remarks>
    /// <param name="scopeUrl">Scope to derive the secret name from.</param>
    /// <returns>The secret name.</returns>
    private static string SecretName(string scopeUrl)
    {
        // Hashes the lower-cased scope, so scopes differing only in case share one secret name,
        // matching the case-insensitive registry and Find keys. Only 12 hex characters (48 bits)
        // of the hash are kept; the name is deterministic, so CREATE OR REPLACE overwrites the
        // previous secret for the same scope.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(scopeUrl.ToLowerInvariant()));
        return "telvirel_storage_" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// The per-query prelude for one storage scope: the <c>LOAD</c> + <c>CREATE SECRET</c>
    /// lines to run first.
    /// </summary>
    /// <remarks>
    /// The Azure part is an OAuth token that the host's token provider acquired a moment ago.
    /// </remarks>
    /// <param name="Extensions">Extensions to LOAD first.</param>
    /// <param name="Sql">The <c>CREATE SECRET (...)</c> statement, or <see langword="null"/> when an extension alone carries the credential.</param>
    /// <param name="ScopeUrl">The storage scope the secret is registered under.</param>
    /// <param name="SecretValues">Secret values to redact if a failure echoes them.</param>
    public sealed record Prepared(string[] Extensions, string? Sql, string ScopeUrl, string[] SecretValues)
    {
        /// <summary>
        /// A statement for a scope the user never registered: the relevant extension only,
        /// without a secret.
        /// </summary>
        /// <param name="extensions">Extensions to LOAD.</param>
        /// <param name="scopeUrl">Storage scope the extension is loaded for.</param>
        public static Prepared ExtensionOnly(string[] extensions, string scopeUrl) =>
            new Prepared(extensions, null, scopeUrl, Array.Empty<string>());

        public string Redact(string message)
        {
            // Each secret value is replaced with "***" wherever it occurs. Empty values are
            // skipped, because replacing an empty string would throw.
            foreach (var v in SecretValues)
                if (!string.IsNullOrEmpty(v)) message = message.Replace(v, "***");
            return message;
        }
    }
}
