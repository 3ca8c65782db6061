/*
 * Checks that the database calls of the standalone bridge host return bad input as JSON error
 * strings. It also checks that the Oracle TNS scan runs in the background and is collected by
 * polling a token.
 */
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class DatabaseBridgeTests
{
    readonly StandaloneBridgeHost _host = NewHost();

    [Fact]
    public async Task Sql_server_answers_a_bad_auth_document_with_an_error()
    {
        // An empty JSON object parses but has no mode key, so the error names the failed lookup
        // after the bracketed operation name. Text shaped like a connection string fails earlier,
        // while the JSON is being parsed.
        var missingMode = Json(await _host.SqlExecuteQuery("{}", "SELECT 1", "", ""));
        Assert.StartsWith("[SqlExecuteQuery] KeyNotFoundException", missingMode.GetProperty("error").GetString());
        var notJson = Json(await _host.SqlExecuteQuery("server=x", "SELECT 1", "", ""));
        Assert.Contains("JsonReaderException", notJson.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Oracle_refuses_more_than_one_statement_before_connecting()
    {
        var auth = "{\"mode\":\"easyConnect\",\"host\":\"db.invalid\",\"serviceName\":\"ORCL\",\"username\":\"u\",\"password\":\"p\"}";
        // The host name cannot resolve, so the exact message shows the semicolon check rejects the
        // text before any connection is tried.
        var result = Json(await _host.OracleExecuteQuery(auth, "SELECT 1 FROM dual; DROP TABLE t", "", ""));
        Assert.Equal("[OracleExecuteQuery] ArgumentException: Oracle queries must be a single statement — remove whatever follows the first semicolon.",
            result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Tns_aliases_are_found_in_the_extra_search_path()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "tnsnames.ora"), """
            # sales database
            SALES, SALES_RO =
              (DESCRIPTION =
                (ADDRESS = (PROTOCOL = TCP)(HOST = sales.db.test)(PORT = 1522))
                (CONNECT_DATA = (SERVICE_NAME = sales.prod)))
            LEGACY = (DESCRIPTION = (ADDRESS = (HOST = old.db.test)(PORT = 1521))(CONNECT_DATA = (SID = OLD)))
            """);

        var token = _host.OracleStartTnsScan(dir);
        string result;
        while ((result = _host.OracleGetTnsScanResult(token)) == "") await Task.Delay(20);

        // The scan may also report files outside the scratch folder, so only entries whose path
        // starts with it are kept.
        var entries = Json(result).EnumerateArray().Where(e => e.GetProperty("path").GetString()!.StartsWith(dir)).ToList();
        Assert.Equal(["SALES", "SALES_RO", "LEGACY"], entries.Select(e => e.GetProperty("alias").GetString()));
        // Index 1 is SALES_RO, which shares the SALES description, so both names of one entry
        // carry its host, port and service.
        Assert.Equal("sales.db.test", entries[1].GetProperty("host").GetString());
        Assert.Equal(1522, entries[1].GetProperty("port").GetInt32());
        Assert.Equal("sales.prod", entries[1].GetProperty("service").GetString());
        Assert.Equal("OLD", entries[2].GetProperty("service").GetString());
        // A finished scan is handed out once.
        Assert.Contains("already-consumed", _host.OracleGetTnsScanResult(token));
    }
}
