/*
 * Drives the bridge host's analytics calls against a fresh temp workspace for each test and checks
 * their JSON results. It covers the engine ping, ingesting rows and files, queries with a row
 * limit, tables made from a query, listing, dropping and exporting tables, and writing rows out as
 * files. It also checks that a workspace that fails to open leaves the previous one working, and
 * that a running query can be cancelled. Ok fails a test on any error result, while the calls that
 * are expected to fail are read with Json directly.
 */
using System.Text.Json;
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class AnalyticsTests
{
    readonly StandaloneBridgeHost _host = NewHost();
    readonly string _workspace = TempDir();

    /// <summary>
    /// Only an object with an error property fails the test, and the raw JSON becomes the failure
    /// message. Arrays and other values pass through.
    /// </summary>
    static JsonElement Ok(string json)
    {
        var result = Json(json);
        Assert.False(result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var error), json);
        return result;
    }

    [Fact]
    public void The_engine_answers_a_ping()
    {
        var ping = Json(_host.DuckDbPing());
        // The ping reports a row count of 1000 and a version string starting with "v".
        Assert.Equal(1000, ping.GetProperty("rows").GetInt64());
        Assert.StartsWith("v", ping.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Rows_are_ingested_appended_with_new_columns_queried_and_materialised()
    {
        Ok(await _host.AnalyticsIngest(_workspace, "people", "[{\"name\":\"ann\",\"age\":41},{\"name\":\"bo\",\"age\":7}]", "replace", "test"));
        // Appending a row with a new key adds that column: 2 + 1 rows gives 3, and "city VARCHAR"
        // joins the column list.
        var appended = Ok(await _host.AnalyticsIngest(_workspace, "people", "[{\"name\":\"cy\",\"age\":30,\"city\":\"Oslo\"}]", "append", "test"));
        Assert.Equal(3, appended.GetProperty("rows").GetInt64());
        Assert.Contains("city VARCHAR", appended.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));

        // The row limit is passed as text. With "2", the three rows sorted by name (ann, bo, cy)
        // come back as two, and truncated is set. Ann was ingested before city existed, so her
        // city is null.
        var query = Ok(await _host.AnalyticsQuery(_workspace, "SELECT name, city FROM people ORDER BY name", "2"));
        Assert.True(query.GetProperty("truncated").GetBoolean());
        Assert.Equal(2, query.GetProperty("returnedRowCount").GetInt32());
        Assert.Equal(JsonValueKind.Null, query.GetProperty("rows")[0][1].ValueKind);

        // Only ann (41) and cy (30) pass age >= 18, which gives 2 rows.
        var adults = Ok(await _host.AnalyticsCreateTableAs(_workspace, "adults", "SELECT * FROM people WHERE age >= 18", "derived"));
        Assert.Equal(2, adults.GetProperty("rows").GetInt64());

        // A replace drops what was there, columns included.
        var replaced = Ok(await _host.AnalyticsIngest(_workspace, "people", "[{\"name\":\"dee\"}]", "replace", "test"));
        Assert.Equal(["name VARCHAR"], replaced.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));

        var tables = Ok(_host.AnalyticsListTables(_workspace));
        // The tables come back in name order, each with the source label given when it was made.
        Assert.Equal(["adults", "people"], tables.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("table").GetString()));
        Assert.Equal("derived", tables.GetProperty("tables")[0].GetProperty("source").GetString());
        Assert.Equal(0, tables.GetProperty("stagingCount").GetInt32());

        Ok(_host.AnalyticsDropTable(_workspace, "adults"));
        Assert.Single(Ok(_host.AnalyticsListTables(_workspace)).GetProperty("tables").EnumerateArray());
        // A hyphen in the table name gets an error result before any rows are read.
        Assert.Contains("Invalid table name", Json(await _host.AnalyticsIngest(_workspace, "bad-name", "[]", "replace", "")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_csv_file_is_ingested_with_a_type_override_and_a_bad_override_is_refused()
    {
        var csv = Path.Combine(_workspace, "incidents.csv");
        File.WriteAllText(csv, "id,zip\n1,12345\n2,98765\n");

        // The override keeps zip as text, so "12345" comes back as a string. In the next ingest no
        // override is given and zip is inferred as a number.
        Ok(await _host.AnalyticsIngestSource(_workspace, "incidents", csv, "auto", "replace", "file", "{\"zip\":\"VARCHAR\"}"));
        var zips = Ok(await _host.AnalyticsQuery(_workspace, "SELECT zip FROM incidents ORDER BY id", ""));
        Assert.Equal("12345", zips.GetProperty("rows")[0][0].GetString());

        Ok(await _host.AnalyticsIngestSource(_workspace, "inferred", csv, "csv", "replace", "file", ""));
        Assert.Equal(12345, Ok(await _host.AnalyticsQuery(_workspace, "SELECT zip FROM inferred ORDER BY id", "")).GetProperty("rows")[0][0].GetInt64());

        // A type value that is not a recognised type name is refused with an error.
        var injected = Json(await _host.AnalyticsIngestSource(_workspace, "x", csv, "auto", "replace", "file", "{\"zip\":\"VARCHAR'); DROP TABLE incidents; --\"}"));
        Assert.Contains("is not a recognised type", injected.GetProperty("error").GetString());
        // With "auto" and a .bin path, no format can be chosen.
        var unknown = Json(await _host.AnalyticsIngestSource(_workspace, "x", Path.Combine(_workspace, "data.bin"), "auto", "replace", "file", ""));
        Assert.Contains("Cannot tell the format", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Tables_are_exported_as_csv_parquet_and_json_and_as_files_inside_the_folder_only()
    {
        Ok(await _host.AnalyticsIngest(_workspace, "docs",
            "[{\"path\":\"a/one.md\",\"line\":2,\"text\":\"second\"},{\"path\":\"a/one.md\",\"line\":1,\"text\":\"first\"},{\"path\":\"two.md\",\"line\":1,\"text\":\"only\"}]",
            "replace", "test"));

        var outDir = TempDir();
        // Under "auto" the extension picks the format. The .out file needs "json" named. Each
        // export must report 3 rows and some bytes.
        foreach (var (file, format) in new[] { ("docs.csv", "auto"), ("docs.parquet", "auto"), ("docs.out", "json") })
        {
            var exported = Ok(await _host.AnalyticsExport(_workspace, "docs", Path.Combine(outDir, file), format));
            Assert.Equal(3, exported.GetProperty("rows").GetInt64());
            Assert.True(exported.GetProperty("bytes").GetInt64() > 0);
        }
        Assert.StartsWith("path,line,text", File.ReadAllText(Path.Combine(outDir, "docs.csv")));
        Assert.Equal(3, JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "docs.out"))).RootElement.GetArrayLength());
        // Ingesting the exported parquet again checks that the file can be read.
        Ok(await _host.AnalyticsIngestSource(_workspace, "back", Path.Combine(outDir, "docs.parquet"), "auto", "replace", "file", ""));

        // Arguments: table, path column, text column, order column, destination, separator. The
        // two distinct paths give 2 files. In a/one.md the rows sorted by line give
        // "first\nsecond\n", so the separator also follows the last text.
        var files = Ok(await _host.AnalyticsExportFiles(_workspace, "docs", "path", "text", "line", Path.Combine(outDir, "site"), "\n"));
        Assert.Equal(2, files.GetProperty("filesWritten").GetInt32());
        Assert.Equal("first\nsecond\n", File.ReadAllText(Path.Combine(outDir, "site", "a", "one.md")));

        Ok(await _host.AnalyticsIngest(_workspace, "escape", "[{\"path\":\"../outside.md\",\"text\":\"x\"}]", "replace", "test"));
        // "../outside.md" would land outside the destination, so the call is refused and no such
        // file appears.
        var refused = Json(await _host.AnalyticsExportFiles(_workspace, "escape", "path", "text", "", Path.Combine(outDir, "site2"), "\n"));
        Assert.Contains("resolves outside the destination folder", refused.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(outDir, "outside.md")));
    }

    [Fact]
    public async Task A_workspace_that_fails_to_open_leaves_the_previous_one_usable()
    {
        var other = TempDir();
        // The database path reported for the other workspace gives the store folder.
        var storeDir = Path.GetDirectoryName(Ok(_host.AnalyticsListTables(other)).GetProperty("database").GetString())!;
        Ok(await _host.AnalyticsIngest(_workspace, "people", "[{\"name\":\"ann\"}]", "replace", "test"));

        // A folder where the store's workspace note goes makes opening the other workspace fail.
        File.Delete(Path.Combine(storeDir, "workspace.txt"));
        Directory.CreateDirectory(Path.Combine(storeDir, "workspace.txt"));
        // This failure comes out as a thrown COMException, not as an error property.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => _host.AnalyticsListTables(other));

        var rows = Ok(await _host.AnalyticsQuery(_workspace, "SELECT name FROM people", "")).GetProperty("rows");
        Assert.Equal("ann", rows[0][0].GetString());
    }

    [Fact]
    public async Task A_running_query_is_cancelled()
    {
        Assert.Equal("false", _host.AnalyticsCancel());
        // Not awaited: the query runs over a range of a trillion rows. Cancel is sent every 50 ms
        // for up to 60 seconds, because a cancel sent before the query is running has nothing to
        // stop, as the "false" above shows.
        var query = _host.AnalyticsQuery(_workspace, "SELECT sum(range) FROM range(1000000000000)", "");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!query.IsCompleted && DateTime.UtcNow < deadline)
        {
            _host.AnalyticsCancel();
            await Task.Delay(50);
        }
        Assert.True(query.IsCompleted);
        Assert.Contains("OperationCanceledException", Json(await query).GetProperty("error").GetString());
    }
}
