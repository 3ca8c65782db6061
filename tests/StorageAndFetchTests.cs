/*
 * Tests for three paths: storage credential envelopes registered through the bridge host, the
 * per-scope secrets that StorageCredentials prepares for the storage URLs a query reads, and a
 * paged HTTP fetch into a workspace table against a loopback server. Each test uses the host held
 * in the instance field. The fetch test goes through the Fetch helper, which starts a fetch and
 * then polls for its result until it reports done.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class StorageAndFetchTests
{
    readonly StandaloneBridgeHost _host = NewHost();

    [Fact]
    public void Storage_credentials_register_under_their_scope_and_unusable_envelopes_are_refused()
    {
        // The registered scope is cut back to the bucket root. Provider and kind come back trimmed
        // and lowercased, while the bucket name keeps its case.
        Assert.Equal("{\"ScopeUrl\":\"s3://Bucket/\",\"Provider\":\"s3\",\"Kind\":\"chain\"}",
            _host.AnalyticsUseStorageCredentials("{\"provider\":\" S3 \",\"scopeUrl\":\"s3://Bucket/data/x.parquet\",\"kind\":\"CHAIN\"}"));
        Assert.Contains("\"Kind\":\"oauth\"", _host.AnalyticsUseStorageCredentials(
            "{\"provider\":\"azure\",\"scopeUrl\":\"az://acct.blob.core.windows.net/c\",\"kind\":\"oauth\",\"oauth\":{\"clientId\":\"c\",\"tenantId\":\"t\",\"scope\":\"s\"}}"));

        // Each bad envelope is paired with a fragment of its expected message. A refusal reaches
        // the caller as a COMException, not as an error string in the return value.
        foreach (var (envelope, why) in new[]
        {
            ("{\"provider\":\"gcs\",\"scopeUrl\":\"gs://b/\",\"kind\":\"chain\"}", "Unknown storage provider \"gcs\""),
            ("{\"provider\":\"s3\",\"scopeUrl\":\"az://acct.blob.core.windows.net/\",\"kind\":\"chain\"}", "is a azure URL, not s3"),
            ("{\"provider\":\"azure\",\"scopeUrl\":\"az://acct.blob.core.windows.net/\",\"kind\":\"keys\",\"secretRef\":\"k\"}", "uses the signed-in user"),
            ("{\"provider\":\"azure\",\"scopeUrl\":\"az://acct.blob.core.windows.net/\",\"kind\":\"oauth\"}", "needs oauth.clientId"),
            ("{\"provider\":\"r2\",\"scopeUrl\":\"r2://bucket/\",\"kind\":\"keys\"}", "needs secretRef"),
            ("not json", "not valid JSON"),
        })
            Assert.Contains(why, Assert.Throws<COMException>(() => _host.AnalyticsUseStorageCredentials(envelope)).Message);
    }

    [Fact]
    public void A_query_gets_the_secret_of_each_scope_it_reads()
    {
        // The token callback returns the real token only when both clientId and scope match the
        // registration, so a misrouted oauth setting would put "wrong" into the SQL.
        var credentials = new StorageCredentials((clientId, tenantId, scope, _) =>
            Task.FromResult(clientId == "app" && scope == "https://storage.azure.com/.default" ? "eyJ0b2tlbg.part-2" : "wrong"));
        credentials.Register("{\"provider\":\"s3\",\"scopeUrl\":\"s3://bucket/\",\"kind\":\"chain\"}");
        credentials.Register("{\"provider\":\"azure\",\"scopeUrl\":\"az://acct.blob.core.windows.net/\",\"kind\":\"oauth\"," +
                             "\"oauth\":{\"clientId\":\"app\",\"tenantId\":\"t\",\"scope\":\"https://storage.azure.com/.default\"}}");

        // The query reads three scopes: a registered s3 bucket, a registered azure account and an
        // s3 bucket that was never registered.
        var sql = "SELECT * FROM 's3://bucket/a.parquet' a JOIN 'az://acct.blob.core.windows.net/c/b.csv' b USING (id) JOIN 's3://public/x.csv' USING (id)";
        var prepared = credentials.Prepare(sql).ToDictionary(p => p.ScopeUrl);

        var chain = prepared["s3://bucket/"];
        Assert.Equal(["httpfs", "aws"], chain.Extensions);
        // Each secret name ends in twelve hex characters, and the chain kind needs both the httpfs
        // and aws extensions.
        Assert.Matches(@"^CREATE OR REPLACE SECRET telvirel_storage_[0-9a-f]{12} \(TYPE s3, PROVIDER credential_chain, SCOPE 's3://bucket/'\)$", chain.Sql);

        var azure = prepared["az://acct.blob.core.windows.net/"];
        Assert.Contains("PROVIDER access_token, ACCESS_TOKEN 'eyJ0b2tlbg.part-2', ACCOUNT_NAME 'acct', SCOPE 'az://acct.blob.core.windows.net/'", azure.Sql);
        // Redact masks the token so that it cannot leak through error text.
        Assert.Equal("denied for ***", azure.Redact("denied for eyJ0b2tlbg.part-2"));

        // An unregistered scope gets no secret SQL, but Hint names it so the user can see which
        // scope lacks credentials.
        Assert.Null(prepared["s3://public/"].Sql);
        Assert.Contains("s3://public/", credentials.Hint(sql));

        // An az URL whose host is only a container has no account name, so Prepare refuses it.
        Assert.Contains("does not name a storage account", Assert.Throws<ArgumentException>(() => credentials.Prepare("SELECT * FROM 'az://container/x.csv'")).Message);
        // This token contains a quote and an extra clause, so splicing it into the SQL would
        // change the secret. Prepare must throw instead.
        var badToken = new StorageCredentials((_, _, _, _) => Task.FromResult("x', ACCOUNT_NAME 'other"));
        badToken.Register("{\"provider\":\"azure\",\"scopeUrl\":\"az://acct.blob.core.windows.net/\",\"kind\":\"oauth\",\"oauth\":{\"clientId\":\"c\",\"tenantId\":\"t\",\"scope\":\"s\"}}");
        Assert.Throws<InvalidOperationException>(() => badToken.Prepare("SELECT * FROM 'az://acct.blob.core.windows.net/c/x.csv'"));
    }

    /// <summary>
    /// Polls every 20 ms for up to 1000 tries, about 20 seconds. A result without a done property
    /// counts as finished.
    /// </summary>
    static async Task<JsonElement> Fetch(StandaloneBridgeHost host, string workspace, string table, object options)
    {
        var token = host.AnalyticsStartFetch(workspace, table, JsonSerializer.Serialize(options));
        for (var i = 0; i < 1000; i++)
        {
            var result = Json(host.AnalyticsGetFetchResult(token));
            if (!result.TryGetProperty("done", out var done) || done.GetBoolean()) return result;
            await Task.Delay(20);
        }
        throw new TimeoutException("the fetch did not finish");
    }

    [Fact]
    public async Task A_paged_dataset_is_fetched_into_a_table_and_a_401_leaves_the_table_as_it_was()
    {
        var items = Enumerable.Range(1, 5).Select(i => new { id = i, name = "item " + i }).ToArray();
        var denied = false;
        using var server = new LoopbackServer(r =>
        {
            // The 401 branch serves both the wrong-key case and the later forced denial.
            if (denied || r.Header("x-api-key") != "k") return (401, "{\"message\":\"token expired\"}");
            var offset = int.Parse(r.Query("offset")!);
            var limit = int.Parse(r.Query("limit")!);
            return (200, JsonSerializer.Serialize(new { data = new { value = items.Skip(offset).Take(limit) } }));
        });
        var workspace = TempDir();
        var options = new
        {
            url = server.Url + "/items?offset={offset}&limit={limit}",
            rowsPath = "data.value",
            mode = "replace",
            headers = new Dictionary<string, string> { ["X-Api-Key"] = "k" },
            paging = new { mode = "offset", pageSize = 2 }
        };

        var fetched = await Fetch(_host, workspace, "items", options);
        Assert.Equal(5, fetched.GetProperty("rows").GetInt64());
        // Five items with pageSize 2 arrive as pages of 2, 2 and 1. The third page is shorter than
        // the page size, so paging stops after 3 pages with "short page".
        Assert.Equal(3, fetched.GetProperty("pages").GetInt32());
        Assert.Equal("short page", fetched.GetProperty("stoppedBecause").GetString());
        var names = Json(await _host.AnalyticsQuery(workspace, "SELECT name FROM items ORDER BY id", "")).GetProperty("rows");
        Assert.Equal("item 5", names[4][0].GetString());

        denied = true;
        var failed = await Fetch(_host, workspace, "items", options);
        // The error gives the status, the first page URL with offset 0 and limit 2 filled in, the
        // response body, and then the note about sign-in.
        Assert.StartsWith($"HTTP 401 from {server.Url}/items?offset=0&limit=2: {{\"message\":\"token expired\"}} No sign-in was configured",
            failed.GetProperty("error").GetString());
        var tables = Json(_host.AnalyticsListTables(workspace));
        // In replace mode a failed fetch leaves the earlier 5 rows in place and no staging tables
        // behind.
        Assert.Equal(5, tables.GetProperty("tables")[0].GetProperty("rows").GetInt64());
        Assert.Equal(0, tables.GetProperty("stagingCount").GetInt32());
    }
}
