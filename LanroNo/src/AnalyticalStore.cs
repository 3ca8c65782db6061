using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DuckDB.NET.Data;

namespace LanroNo;

/// <summary>
/// Analytical workspace: one DuckDB database per workspace folder, held open and reopened when a
/// different workspace is used. Loads go through a staging table that is committed by rename or
/// appended by name, so a failed load never leaves a torn table behind.
/// </summary>
public sealed class AnalyticalStore : IDisposable
{
    // Table names are spliced into SQL as quoted identifiers, so they are held to letters, digits
    // and underscores, starting with a letter or underscore.
    private static readonly Regex SafeTableName = new(@"^[A-Za-z_][A-Za-z0-9_]{0,62}$", RegexOptions.Compiled);

    // Column names are held to the same shape, with room for spaces.
    private static readonly Regex SafeColumnName = new(@"^[A-Za-z_][A-Za-z0-9_ ]{0,127}$", RegexOptions.Compiled);

    // Type overrides must be one of these plain DuckDB types.
    private static readonly Regex SafeTypeName = new(
        @"^(VARCHAR|TEXT|BIGINT|INTEGER|SMALLINT|TINYINT|HUGEINT|UBIGINT|UINTEGER|DOUBLE|FLOAT|REAL|DECIMAL\(\d{1,2},\s?\d{1,2}\)|BOOLEAN|DATE|TIME|TIMESTAMP|TIMESTAMPTZ|UUID|BLOB|JSON)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Holds one row per loaded table: its name, load time, source and row count.
    /// </summary>
    private const string MetaTable = "_telvirel_table_meta";

    /// <summary>
    /// Ingest lands here first and is renamed into place only once it has fully succeeded, so a
    /// failed transfer or a crash mid-load can never leave a torn target behind. Leftover staging
    /// tables are counted separately by <see cref="ListTables"/>.
    /// </summary>
    public const string StagingPrefix = "_telvirel_stg_";

    private DuckDBConnection? _connection;
    private string? _openWorkspaceKey;
    private readonly StorageCredentials? _storage;

    // Rows sampled for CSV type inference when the source is read over the network or from
    // cloud storage; a local file is sampled whole.
    private const long RemoteCsvSampleRows = 1_000_000;

    // The number of written files listed in an ExportFiles result.
    private const int MaxListedFiles = 50;

    // The command a query or load is executing right now, so Cancel() can reach it from another thread.
    private volatile DuckDBCommand? _running;
    /// <summary>
    /// Every use of the connection happens under this lock. Cancel is the one member that reaches
    /// the running command without it.
    /// </summary>
    private readonly object _gate = new();

    // Extensions are loaded once per open connection, not once per statement.
    private readonly HashSet<string> _loadedExtensions = new(StringComparer.OrdinalIgnoreCase);

    public AnalyticalStore(StorageCredentials? storage = null)
    {
        _storage = storage;
    }

    public static string NewStagingTable() => StagingPrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Moves a staged table onto its target name, or appends it to an existing target, and
    /// records the load.
    /// </summary>
    public string Commit(string workspacePath, string stagingTable, string targetTable, string mode, string source)
    {
        ValidateTableName(stagingTable);
        ValidateTableName(targetTable);
        bool replace = string.Equals(mode, "replace", StringComparison.OrdinalIgnoreCase);

        lock (_gate)
        {
            var connection = Open(workspacePath);
            if (!TableExists(connection, stagingTable))
            {
                throw new InvalidOperationException($"Nothing staged for \"{targetTable}\" — the load produced no table.");
            }

            try
            {
                if (replace || !TableExists(connection, targetTable))
                {
                    // Fresh table: the staged one simply takes the name.
                    Execute(connection, "BEGIN TRANSACTION");
                    // The drop runs inside the transaction, so if the rename then fails, the
                    // rollback brings the old target back.
                    Execute(connection, $"DROP TABLE IF EXISTS \"{targetTable}\"");
                    Execute(connection, $"ALTER TABLE \"{stagingTable}\" RENAME TO \"{targetTable}\"");
                    Execute(connection, "COMMIT");
                }
                else
                {
                    // Appending to an existing table: add the columns the staged load introduces,
                    // then insert by name so a differing column order cannot line data up under
                    // the wrong header.
                    Execute(connection, "BEGIN TRANSACTION");
                    AddMissingColumns(connection, targetTable, $"\"{stagingTable}\"");
                    Execute(connection, $"INSERT INTO \"{targetTable}\" BY NAME SELECT * FROM \"{stagingTable}\"");
                    Execute(connection, $"DROP TABLE \"{stagingTable}\"");
                    Execute(connection, "COMMIT");
                }
            }
            catch
            {
                try
                {
                    // The rollback can itself fail, for example when no transaction was open yet.
                    // Its error is swallowed so the original failure is the one rethrown.
                    Execute(connection, "ROLLBACK");
                }
                catch { }
                throw;
            }
            // On an append this counts the whole target table, not just the rows added by this
            // load.
            long rows = ScalarLong(connection, $"SELECT count(*) FROM \"{targetTable}\"");
            RecordMeta(connection, targetTable, source, rows);
            return JsonSerializer.Serialize(new { table = targetTable, rows, columns = Columns(connection, targetTable) });
        }
    }

    /// <summary>
    /// Discards a staging table that must not be committed. Only names with the staging prefix
    /// are touched. Quiet on failure: the table may not exist, which is the outcome wanted.
    /// </summary>
    public void Abort(string workspacePath, string stagingTable)
    {
        // Only names carrying the staging prefix get past this check, so Abort can never drop a
        // committed table.
        if (string.IsNullOrWhiteSpace(stagingTable) || !stagingTable.StartsWith(StagingPrefix, StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            lock (_gate)
            {
                Execute(Open(workspacePath), $"DROP TABLE IF EXISTS \"{stagingTable}\"");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads a URL or file path through a staging table. <paramref name="typesJson"/> is spliced
    /// into the reader's <c>types</c> parameter only after its shape is validated, so it can carry
    /// overrides such as <c>{"incident_zip":"VARCHAR"}</c> and nothing else.
    /// </summary>
    public string IngestFromSource(string workspacePath, string tableName, string sourceUri, string format, string mode, string source, string? typesJson = null)
    {
        ValidateTableName(tableName);
        if (string.IsNullOrWhiteSpace(sourceUri))
        {
            throw new ArgumentException("A source URL or file path is required.", nameof(sourceUri));
        }

        bool remote = sourceUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                      || sourceUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        bool namesStorage = StorageCredentials.Mentions(sourceUri);
        bool needsNetwork = remote || namesStorage;

        // Credentials are resolved before the database is opened, so a missing one is reported
        // without a transfer attempt.
        var prepared = PrepareStorage(sourceUri);

        // The name is the 13-character prefix plus 32 hex digits, 45 characters in all, which
        // stays within the 63 characters SafeTableName allows.
        string staging = NewStagingTable();
        try
        {
            lock (_gate)
            {
                var connection = Open(workspacePath);
                // Plain web URLs need httpfs. Cloud storage sources get their extensions from the
                // prepared credentials in ApplyStorage.
                if (remote)
                {
                    EnsureExtension(connection, "httpfs");
                }
                ApplyStorage(connection, prepared);

                string reader = ReaderFor(sourceUri, format, needsNetwork, typesJson);
                try
                {
                    Execute(connection, $"CREATE TABLE \"{staging}\" AS SELECT * FROM {reader}");
                }
                catch (Exception inferenceError) when (IsConversionError(inferenceError))
                {
                    // Values later in the source disagree with the type inferred from the sample.
                    // Tell the caller exactly how to recover.
                    throw new InvalidOperationException(TypeHint(inferenceError, sourceUri), inferenceError);
                }
                catch (Exception failure) when (prepared.Count > 0)
                {
                    // This applies only when credentials were registered for this source, so their
                    // values are redacted from the message before it is reported.
                    throw StorageAware(failure, sourceUri, prepared);
                }
            }
            // Commit takes the lock itself. The staging table is left behind only if the process
            // dies between these steps, and ListTables counts such leftovers.
            return Commit(workspacePath, staging, tableName, mode, source);
        }
        catch
        {
            // This also runs when Commit fails, so a staging table that was created but not
            // committed is discarded.
            Abort(workspacePath, staging);
            throw;
        }
    }

    /// <summary>Failures that come from values not matching the inferred column type.</summary>
    private static bool IsConversionError(Exception ex) =>
        ex.Message.Contains("Conversion Error", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("CSV Error", StringComparison.OrdinalIgnoreCase);

    /// <summary>The recovery instruction for a conversion failure.</summary>
    private static string TypeHint(Exception ex, string sourceUri) =>
        $"Could not read \"{sourceUri}\": {ex.Message}\n\n" +
        "A column's values do not all match the type inferred from the sample. Retry with that column " +
        "pinned, e.g. types {\"<column>\":\"VARCHAR\"} — the error above names the column and line. " +
        "Pin only the offending column: loading everything as text would make numeric comparisons " +
        "and sorts silently wrong.";

    private static string ReaderFor(string sourceUri, string format, bool remote = false, string? typesJson = null)
    {
        // Single quotes are doubled so the path stays inside the SQL string literal.
        string escaped = sourceUri.Replace("'", "''");
        string resolved = (format ?? "auto").Trim().ToLowerInvariant();
        if (resolved is "" or "auto")
        {
            // Match the extension of the path, not of its query string, so a presigned URL
            // still resolves without the caller restating the format.
            string pathOnly = sourceUri;
            // Both a query string and a fragment are cut off, so "data.csv?sig=x" resolves to
            // ".csv".
            int query = pathOnly.IndexOfAny(new[] { '?', '#' });
            if (query >= 0) pathOnly = pathOnly[..query];
            resolved = Path.GetExtension(pathOnly).ToLowerInvariant() switch
            {
                ".parquet" or ".pq" => "parquet",
                ".csv" or ".tsv" or ".txt" => "csv",
                ".ndjson" or ".jsonl" => "ndjson",
                ".json" => "json",
                _ => throw new ArgumentException(
                    $"Cannot tell the format of \"{sourceUri}\" from its extension — pass format explicitly (parquet, csv, ndjson or json).")
            };
        }

        // A value of -1 makes the reader sample every row. Remote sources are capped at
        // RemoteCsvSampleRows rows instead.
        string sampling = remote ? RemoteCsvSampleRows.ToString(CultureInfo.InvariantCulture) : "-1";
        string types = TypesClause(typesJson);

        return resolved switch
        {
            "parquet" => $"read_parquet('{escaped}')",
            "csv" => $"read_csv_auto('{escaped}', sample_size={sampling}{types})",
            "ndjson" or "json" => $"read_json_auto('{escaped}', sample_size=-1, union_by_name=true)",
            _ => throw new ArgumentException($"Unsupported format \"{format}\". Use parquet, csv, ndjson or json.")
        };
    }

    /// <summary>
    /// Type overrides are a JSON object mapping column name to DuckDB type, e.g.
    /// <c>{"incident_zip":"VARCHAR"}</c>. Both sides are shape-checked before they reach the SQL:
    /// a column name must be a plain identifier and a type must be a known one, so nothing in the
    /// value can break out of the reader call.
    /// </summary>
    private static string TypesClause(string? typesJson)
    {
        if (string.IsNullOrWhiteSpace(typesJson)) return string.Empty;

        using var document = JsonDocument.Parse(typesJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("types must be a JSON object, e.g. {\"incident_zip\":\"VARCHAR\"}.");

        var pairs = new List<string>();
        foreach (var property in document.RootElement.EnumerateObject())
        {
            string column = property.Name;
            // A JSON null becomes "" here and then fails the type check below. Any other
            // non-string value makes GetString throw.
            string type = property.Value.GetString() ?? "";

            if (!SafeColumnName.IsMatch(column))
                throw new ArgumentException($"\"{column}\" is not a usable column name for a type override.");
            if (!SafeTypeName.IsMatch(type))
                throw new ArgumentException($"\"{type}\" is not a recognised type. Use a plain DuckDB type such as VARCHAR, BIGINT, DOUBLE, BOOLEAN, DATE or TIMESTAMP.");

            // Neither regex admits a quote, so the column and type can sit inside single quotes
            // without escaping.
            pairs.Add($"'{column}': '{type.ToUpperInvariant()}'");
        }
        // An empty object adds no clause at all.
        return pairs.Count == 0 ? string.Empty : ", types={" + string.Join(", ", pairs) + "}";
    }

    /// <summary>Loads an extension once per connection, with an actionable message when it is unavailable.</summary>
    private void EnsureExtension(DuckDBConnection connection, string name)
    {
        // The set is cleared whenever Open switches connection, because extensions belong to a
        // connection.
        if (_loadedExtensions.Contains(name)) return;
        try
        {
            Execute(connection, $"INSTALL {name}");
            Execute(connection, $"LOAD {name}");
            _loadedExtensions.Add(name);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Reading this source needs DuckDB's {name} extension, which could not be loaded ({ex.Message}). " +
                $"Download the file first and ingest it by local path instead.", ex);
        }
    }

    /// <summary>Resolves the storage credentials a statement mentions; none without a credential store.</summary>
    private IReadOnlyList<StorageCredentials.Prepared> PrepareStorage(string text) =>
        (_storage != null && StorageCredentials.Mentions(text)) ? _storage.Prepare(text) : Array.Empty<StorageCredentials.Prepared>();

    private void ApplyStorage(DuckDBConnection connection, IReadOnlyList<StorageCredentials.Prepared> prepared)
    {
        foreach (var storage in prepared)
        {
            foreach (string extension in storage.Extensions) EnsureExtension(connection, extension);
            if (storage.Sql == null) continue;
            try
            {
                Execute(connection, storage.Sql);
            }
            catch (Exception ex)
            {
                // The message is redacted before it is reported.
                throw new InvalidOperationException(
                    $"Could not register storage credentials for {storage.ScopeUrl}: {storage.Redact(ex.Message)}");
            }
        }
    }

    /// <summary>Redacts credentials from a storage failure and appends the sign-in hint, if any.</summary>
    private Exception StorageAware(Exception ex, string text, IReadOnlyList<StorageCredentials.Prepared> prepared)
    {
        string message = ex.Message;
        foreach (var storage in prepared) message = storage.Redact(message);
        string? hint = _storage?.Hint(text);
        if (hint != null) message += "\n\n" + hint;
        // When redaction changed nothing and there is no hint, the original exception is rethrown
        // unchanged, keeping its type and stack.
        return message == ex.Message ? ex : new InvalidOperationException(message);
    }

    public string Ingest(string workspacePath, string tableName, string rowsJson, string mode, string source)
    {
        ValidateTableName(tableName);

        string staging = NewStagingTable();
        try
        {
            Stage(workspacePath, staging, rowsJson);
            return Commit(workspacePath, staging, tableName, mode, source);
        }
        catch
        {
            Abort(workspacePath, staging);
            throw;
        }
    }

    /// <summary>
    /// Lands a batch of JSON rows in <paramref name="stagingTable"/>, creating it on the first
    /// call and appending on later ones.
    /// </summary>
    public void Stage(string workspacePath, string stagingTable, string rowsJson)
    {
        ValidateTableName(stagingTable);

        lock (_gate)
        {
            var connection = Open(workspacePath);

            // read_json_auto wants a file; the rows arrive as a string. Write them to a temporary
            // file in the store folder so the read stays a single statement.
            string tempPath = Path.Combine(StoreDir(workspacePath), $"ingest-{Guid.NewGuid():N}.json");
            // The file is written without a BOM so the reader sees plain UTF-8 from the first
            // byte.
            File.WriteAllText(tempPath, rowsJson, new UTF8Encoding(false));

            try
            {
                string reader = JsonReader(tempPath);

                if (!TableExists(connection, stagingTable))
                {
                    // New staging table: the rows define its initial schema.
                    Execute(connection, $"CREATE TABLE \"{stagingTable}\" AS SELECT * FROM {reader}");
                    // Returning here still runs the finally below, so the temporary file is
                    // deleted.
                    return;
                }

                // Appending across batches: add new columns first, then insert by name so a batch
                // that introduces a property cannot shift data under the wrong header.
                AddMissingColumns(connection, stagingTable, reader);
                Execute(connection, $"INSERT INTO \"{stagingTable}\" BY NAME SELECT * FROM {reader}");
            }
            finally
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Materialises a query as a table, replacing any table of that name, and records the load.
    /// </summary>
    public string CreateTableAs(string workspacePath, string tableName, string sql, string source)
    {
        ValidateTableName(tableName);
        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException("A query is required.", nameof(sql));
        }

        var prepared = PrepareStorage(sql);
        lock (_gate)
        {
            var connection = Open(workspacePath);
            ApplyStorage(connection, prepared);
            try
            {
                Execute(connection, $"CREATE OR REPLACE TABLE \"{tableName}\" AS {sql}");
            }
            catch (Exception ex) when (prepared.Count > 0)
            {
                throw StorageAware(ex, sql, prepared);
            }
            long rows = ScalarLong(connection, $"SELECT count(*) FROM \"{tableName}\"");
            RecordMeta(connection, tableName, source, rows);
            return JsonSerializer.Serialize(new { table = tableName, rows, columns = Columns(connection, tableName) });
        }
    }

    public string Query(string workspacePath, string sql, int maxRows)
    {
        // A zero or negative limit falls back to 10,000 rows.
        if (maxRows <= 0) maxRows = 10_000;

        var prepared = PrepareStorage(sql);
        lock (_gate)
        {
            var connection = Open(workspacePath);
            ApplyStorage(connection, prepared);
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                _running = command;
                using var reader = command.ExecuteReader();

                var columns = new string[reader.FieldCount];
                for (int field = 0; field < reader.FieldCount; field++)
                {
                    columns[field] = reader.GetName(field);
                }

                var rows = new List<object?[]>();
                bool truncated = false;
                while (reader.Read())
                {
                    // One row past the limit is read only to detect that more exist. A result of
                    // exactly maxRows rows reports truncated as false.
                    if (rows.Count >= maxRows)
                    {
                        truncated = true;
                        break;
                    }
                    var row = new object?[reader.FieldCount];
                    for (int field = 0; field < reader.FieldCount; field++)
                    {
                        row[field] = Normalize(reader.GetValue(field));
                    }
                    rows.Add(row);
                }

                return JsonSerializer.Serialize(new { columns, rows, returnedRowCount = rows.Count, truncated });
            }
            catch (Exception ex) when (prepared.Count > 0)
            {
                throw StorageAware(ex, sql, prepared);
            }
            finally
            {
                _running = null;
            }
        }
    }

    public string ListTables(string workspacePath)
    {
        lock (_gate)
        {
            var connection = Open(workspacePath);

            var tables = new List<object?>();
            var staging = new List<object?>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"""
                    SELECT t.table_name,
                           m.loaded_at,
                           m.source,
                           m.row_count
                    FROM information_schema.tables t
                    LEFT JOIN {MetaTable} m ON m.table_name = t.table_name
                    WHERE t.table_schema = 'main' AND t.table_name <> '{MetaTable}'
                    ORDER BY t.table_name
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    // Staging tables are reported only as a count, never as tables.
                    if (name.StartsWith(StagingPrefix, StringComparison.Ordinal))
                    {
                        // Partially loaded: counted separately so half a table is never
                        // presented as usable.
                        staging.Add(new { table = name });
                        continue;
                    }
                    tables.Add(new
                    {
                        table = name,
                        loadedAt = reader.IsDBNull(1) ? null : reader.GetDateTime(1).ToString("o", CultureInfo.InvariantCulture),
                        source = reader.IsDBNull(2) ? null : reader.GetString(2),
                        rows = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3)
                    });
                }
            }

            string databasePath = DatabasePath(workspacePath);
            return JsonSerializer.Serialize(new
            {
                workspace = workspacePath,
                database = databasePath,
                sizeBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0L,
                tables,
                stagingCount = staging.Count
            });
        }
    }

    /// <summary>
    /// Writes a table out as parquet, CSV or JSON. With "auto" the format follows the
    /// destination's extension.
    /// </summary>
    public string Export(string workspacePath, string tableName, string destinationPath, string format)
    {
        ValidateTableName(tableName);

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("A destination path is required.", nameof(destinationPath));
        }

        string resolved = ExportFormat(destinationPath, format);
        string escapedPath = destinationPath.Replace("'", "''");
        string options = resolved switch
        {
            "parquet" => "(FORMAT parquet, COMPRESSION zstd)",
            "csv" => "(FORMAT csv, HEADER)",
            "json" => "(FORMAT json, ARRAY true)",
            _ => throw new ArgumentException($"Unsupported export format \"{format}\". Use parquet, csv or json.")
        };

        lock (_gate)
        {
            var connection = Open(workspacePath);
            if (!TableExists(connection, tableName))
            {
                throw new InvalidOperationException($"There is no table named \"{tableName}\" in this workspace.");
            }

            // Creates the destination's folder first.
            string? directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Execute(connection, $"COPY (SELECT * FROM \"{tableName}\") TO '{escapedPath}' {options}");

            long rows = ScalarLong(connection, $"SELECT count(*) FROM \"{tableName}\"");
            long bytes = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;
            return JsonSerializer.Serialize(new { path = destinationPath, table = tableName, format = resolved, rows, bytes });
        }
    }

    /// <summary>
    /// Writes one file per distinct value of <paramref name="pathColumn"/> under
    /// <paramref name="destinationRoot"/>, each holding the <paramref name="contentColumn"/>
    /// values of its rows, one per line, ordered by <paramref name="orderColumn"/> when given.
    /// Files are UTF-8 without a BOM. Paths must stay inside the root; the result lists at most
    /// <see cref="MaxListedFiles"/> files while its counts cover all of them.
    /// </summary>
    public string ExportFiles(string workspacePath, string tableName, string pathColumn, string contentColumn, string? orderColumn, string destinationRoot, string lineEnding)
    {
        ValidateTableName(tableName);
        ValidateColumnName(pathColumn, nameof(pathColumn));
        ValidateColumnName(contentColumn, nameof(contentColumn));
        bool ordered = !string.IsNullOrWhiteSpace(orderColumn);
        // orderColumn is checked only when given. An empty or blank value means unordered.
        if (ordered) ValidateColumnName(orderColumn!, nameof(orderColumn));

        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            throw new ArgumentException("A destination folder is required.", nameof(destinationRoot));
        }

        // Made absolute once, so the escape check and the result both use the same root.
        string root = Path.GetFullPath(destinationRoot);
        // Any value other than "\r\n" gives "\n".
        string lf = lineEnding == "\r\n" ? "\r\n" : "\n";

        lock (_gate)
        {
            var connection = Open(workspacePath);
            if (!TableExists(connection, tableName))
            {
                throw new InvalidOperationException($"There is no table named \"{tableName}\" in this workspace.");
            }

            // Resolve and validate every path BEFORE the first byte is written, so a bad table
            // fails without leaving a partially written folder behind.
            var targets = ResolveFileTargets(connection, tableName, pathColumn, root);

            string orderClause = ordered
                ? $"ORDER BY \"{pathColumn}\", \"{orderColumn}\""
                : $"ORDER BY \"{pathColumn}\"";

            // Rows stream in path order, so each file is one contiguous run: when the path
            // changes, the previous file is closed before the next is opened, keeping exactly one
            // writer alive.
            var written = new List<(string Path, long Bytes, long Lines)>();
            long totalBytes = 0;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT \"{pathColumn}\", \"{contentColumn}\" FROM \"{tableName}\" {orderClause}";
                // Published so that Cancel can stop the streaming read from another thread.
                _running = command;
                try
                {
                    using var reader = command.ExecuteReader();
                    string? openPath = null;
                    StreamWriter? writer = null;
                    // Files already opened by this export. On a case-insensitive file system two
                    // path values differing only in case are one file, which is then appended to.
                    var opened = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long bytes = 0, lines = 0;

                    void CloseCurrent()
                    {
                        if (openPath == null) return;
                        writer!.Dispose();
                        written.Add((openPath, bytes, lines));
                        totalBytes += bytes;
                        openPath = null;
                        writer = null;
                        bytes = 0;
                        lines = 0;
                    }

                    try
                    {
                        while (reader.Read())
                        {
                            // Rows with a null path are skipped, matching the IS NOT NULL filter
                            // that built the targets.
                            if (reader.IsDBNull(0)) continue;
                            string pathValue = reader.GetString(0);

                            if (pathValue != openPath)
                            {
                                CloseCurrent();
                                // Every non-null path value has an entry, because the targets were
                                // read from the same table while the same lock was held.
                                string filePath = targets[pathValue];
                                string? directory = Path.GetDirectoryName(filePath);
                                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                                // No BOM.
                                writer = new StreamWriter(filePath, append: !opened.Add(filePath), new UTF8Encoding(false));
                                openPath = pathValue;
                            }

                            string content = reader.IsDBNull(1) ? "" : ContentToString(reader.GetValue(1));
                            writer!.Write(content);
                            writer.Write(lf);

                            // UTF-8 byte count, not char count.
                            bytes += Encoding.UTF8.GetByteCount(content) + lf.Length;
                            lines += 1;
                        }
                        CloseCurrent();
                    }
                    finally
                    {
                        // If an error occurs mid-file, the open writer is disposed here.
                        // CloseCurrent has already nulled it on the normal path, so nothing is
                        // disposed twice.
                        writer?.Dispose();
                    }
                }
                finally
                {
                    _running = null;
                }
            }

            // Lists only the first MaxListedFiles (50) files, while filesWritten and bytes cover
            // every file.
            var shown = written
                .GetRange(0, Math.Min(written.Count, MaxListedFiles))
                .ConvertAll(f => new { path = f.Path, bytes = f.Bytes, lines = f.Lines });

            return JsonSerializer.Serialize(new
            {
                destination = root,
                table = tableName,
                filesWritten = written.Count,
                bytes = totalBytes,
                ordered,
                files = shown,
                truncated = written.Count > MaxListedFiles,
            });
        }
    }

    /// <summary>
    /// Resolves each distinct value of <paramref name="pathColumn"/> to a full path under
    /// <paramref name="root"/>, rejecting empty, absolute and escaping paths.
    /// </summary>
    private Dictionary<string, string> ResolveFileTargets(DuckDBConnection connection, string tableName, string pathColumn, string root)
    {
        // The trailing separator keeps the prefix check below from accepting a sibling folder
        // whose name starts with the root's.
        string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Ordinal: "Primary" and "primary" are two distinct values. Where the file system does not
        // tell them apart, ExportFiles appends the second to the first's file.
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);

        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"SELECT DISTINCT \"{pathColumn}\" FROM \"{tableName}\" WHERE \"{pathColumn}\" IS NOT NULL";
            _running = command;
            try
            {
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string value = reader.GetString(0);

                    // Empty values and values containing NUL are rejected before any path API sees
                    // them.
                    if (value.Length == 0 || value.IndexOf('\0') >= 0)
                    {
                        throw new InvalidOperationException($"\"{pathColumn}\" contains an unusable file path.");
                    }

                    // Absolute values are refused outright, because Path.Combine would otherwise
                    // return them unchanged and ignore the root.
                    if (Path.IsPathRooted(value))
                    {
                        throw new InvalidOperationException(
                            $"\"{value}\" is an absolute path. Paths in \"{pathColumn}\" are relative to the destination folder.");
                    }

                    string full = Path.GetFullPath(Path.Combine(root, value));
                    // Because of the earlier check, ".." segments that climb above the root end up
                    // outside the prefix and are refused.
                    if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            $"\"{value}\" resolves outside the destination folder. Nothing was written.");
                    }

                    targets[value] = full;
                }
            }
            finally
            {
                _running = null;
            }
        }

        // A table with no usable paths is an error, so ExportFiles never succeeds having written
        // nothing.
        if (targets.Count == 0)
        {
            throw new InvalidOperationException(
                $"\"{tableName}\" has no rows with a file path in \"{pathColumn}\", so there is nothing to write.");
        }

        return targets;
    }

    private static string ContentToString(object value) => value switch
    {
        string s => s,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>
    /// Column names are spliced in as quoted identifiers, so they are shape-checked like table
    /// names, with room for spaces.
    /// </summary>
    private static void ValidateColumnName(string column, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(column) || !SafeColumnName.IsMatch(column))
        {
            throw new ArgumentException(
                $"Invalid column name \"{column}\". Use letters, digits, spaces and underscores, starting with a letter or underscore.",
                parameterName);
        }
    }

    private static string ExportFormat(string destinationPath, string format)
    {
        string resolved = (format ?? "auto").Trim().ToLowerInvariant();
        if (resolved is not ("" or "auto")) return resolved;

        return Path.GetExtension(destinationPath).ToLowerInvariant() switch
        {
            ".parquet" or ".pq" => "parquet",
            ".csv" => "csv",
            ".json" or ".ndjson" => "json",
            _ => throw new ArgumentException(
                $"Cannot tell the format of \"{destinationPath}\" from its extension — use .parquet, .csv or .json, or pass format explicitly.")
        };
    }

    public string DropTable(string workspacePath, string tableName)
    {
        ValidateTableName(tableName);

        lock (_gate)
        {
            var connection = Open(workspacePath);
            Execute(connection, $"DROP TABLE IF EXISTS \"{tableName}\"");
            Execute(connection, $"DELETE FROM {MetaTable} WHERE table_name = '{tableName}'");
            return JsonSerializer.Serialize(new { table = tableName });
        }
    }

    private DuckDBConnection Open(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            throw new ArgumentException("A workspace path is required.", nameof(workspacePath));
        }

        string key = WorkspaceKey(workspacePath);
        if (_connection != null && _openWorkspaceKey == key)
        {
            return _connection;
        }

        // A different (or first) workspace gets its own database file. The previous connection
        // and the extensions loaded into it are discarded.
        _connection?.Dispose();
        // Forgotten at once, so a failed open below never hands the disposed connection back.
        _connection = null;
        _openWorkspaceKey = null;
        _loadedExtensions.Clear();

        Directory.CreateDirectory(StoreDir(workspacePath));

        var connection = new DuckDBConnection($"Data Source={DatabasePath(workspacePath)}");
        // Held from here, so a step below that throws leaves it for the next Open or Dispose to
        // dispose; only the key set at the end makes it usable.
        _connection = connection;
        connection.Open();

        // Relative file names in queries resolve against the workspace folder.
        if (Directory.Exists(workspacePath))
        {
            // Single quotes are doubled to keep the path inside the SQL literal.
            Execute(connection, $"SET file_search_path = '{workspacePath.Replace("'", "''")}'");
        }

        // Every database gets the metadata table on open, so RecordMeta and ListTables can rely on
        // it.
        Execute(connection,
            $"CREATE TABLE IF NOT EXISTS {MetaTable} (table_name VARCHAR PRIMARY KEY, loaded_at TIMESTAMP, source VARCHAR, row_count BIGINT)");

        // Records which workspace this database belongs to.
        File.WriteAllText(Path.Combine(StoreDir(workspacePath), "workspace.txt"), workspacePath);

        _openWorkspaceKey = key;
        return connection;
    }

    private void RecordMeta(DuckDBConnection connection, string tableName, string source, long rows)
    {
        using (var delete = connection.CreateCommand())
        {
            // Deleting first and then inserting keeps at most one row per table name, as the
            // primary key requires.
            delete.CommandText = $"DELETE FROM {MetaTable} WHERE table_name = $table";
            delete.Parameters.Add(new DuckDBParameter("table", tableName));
            delete.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.CommandText = $"INSERT INTO {MetaTable} VALUES ($table, now(), $source, $rows)";
        insert.Parameters.Add(new DuckDBParameter("table", tableName));
        insert.Parameters.Add(new DuckDBParameter("source", source ?? string.Empty));
        insert.Parameters.Add(new DuckDBParameter("rows", rows));
        insert.ExecuteNonQuery();
    }

    private static string JsonReader(string path)
    {
        return "read_json_auto('"
             + path.Replace("'", "''")
             + "', sample_size=-1, union_by_name=true)";
    }

    /// <summary>
    /// Adds to <paramref name="tableName"/> every column the staged source has that it lacks,
    /// typed as the source inferred it, so a later insert by name can carry the new columns.
    /// </summary>
    private void AddMissingColumns(DuckDBConnection connection, string tableName, string stagedReader)
    {
        // Names are matched without regard to case, so a column differing only in case is not
        // added a second time.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var describeExisting = connection.CreateCommand())
        {
            describeExisting.CommandText =
                "SELECT column_name FROM information_schema.columns WHERE table_name = $table";
            describeExisting.Parameters.Add(new DuckDBParameter("table", tableName));
            using var reader = describeExisting.ExecuteReader();
            while (reader.Read()) existing.Add(reader.GetString(0));
        }

        var additions = new List<(string Name, string DuckType)>();
        using (var describeNew = connection.CreateCommand())
        {
            describeNew.CommandText = $"DESCRIBE SELECT * FROM {stagedReader}";
            using var reader = describeNew.ExecuteReader();
            while (reader.Read())
            {
                string name = reader.GetString(0);
                if (!existing.Contains(name)) additions.Add((name, reader.GetString(1)));
            }
        }

        foreach (var (name, duckType) in additions)
            Execute(connection, $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{name.Replace("\"", "\"\"")}\" {duckType}");
    }

    private bool TableExists(DuckDBConnection connection, string tableName)
    {
        return ScalarLong(connection,
            $"SELECT count(*) FROM information_schema.tables WHERE table_schema = 'main' AND table_name = '{tableName}'") > 0;
    }

    private static string[] Columns(DuckDBConnection connection, string tableName)
    {
        var columns = new List<string>();
        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = 'main' AND table_name = '{tableName}' ORDER BY ordinal_position";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0) + " " + reader.GetString(1));
        }
        return columns.ToArray();
    }

    /// <summary>Cancels the statement currently running, if any.</summary>
    public bool Cancel()
    {
        // Copied once from the volatile field so the null check and the Cancel call act on the
        // same command, even if another thread clears the field in between.
        var command = _running;
        if (command == null) return false;

        try
        {
            command.Cancel();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a DuckDB value into something the JSON serializer writes faithfully; anything
    /// unusual is made explicit here rather than left to the serializer's default.
    /// </summary>
    private static object? Normalize(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return null;

            // JSON-native scalars pass through as themselves.
            case bool or string or byte or sbyte or short or ushort or int or uint or long or ulong
                or float or double or decimal or DateTime or DateTimeOffset or TimeSpan or Guid:
                return value;

            case BigInteger big:
                // Values beyond decimal's range go out as text.
                return big >= new BigInteger(decimal.MinValue) && big <= new BigInteger(decimal.MaxValue)
                    ? (decimal)big
                    : big.ToString(CultureInfo.InvariantCulture);

            case byte[] blob:
                return Convert.ToBase64String(blob);

            case DateOnly date:
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            case TimeOnly time:
                // "FFFFFFF" drops trailing zero fractions, so 12:30:00 is written without a
                // fraction.
                return time.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

            default:
                // LISTs, STRUCTs and MAPs arrive as DuckDB value objects. Their string form is the
                // faithful representation.
                return value is IFormattable formattable
                    ? formattable.ToString(null, CultureInfo.InvariantCulture)
                    : value.ToString();
        }
    }

    private void Execute(DuckDBConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        _running = command;
        try
        {
            command.ExecuteNonQuery();
        }
        finally
        {
            _running = null;
        }
    }

    private long ScalarLong(DuckDBConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        _running = command;
        object? value;
        try
        {
            value = command.ExecuteScalar();
        }
        finally
        {
            _running = null;
        }
        // A null or DBNull result counts as 0.
        return value == null || value is DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static void ValidateTableName(string tableName)
    {
        // Also covers null, which the regex alone would not accept as an argument.
        if (string.IsNullOrWhiteSpace(tableName) || !SafeTableName.IsMatch(tableName))
        {
            throw new ArgumentException($"Invalid table name \"{tableName}\". Use letters, digits and underscores, starting with a letter or underscore.");
        }
    }

    /// <summary>Stable, filename-safe identifier for a workspace path.</summary>
    private static string WorkspaceKey(string workspacePath)
    {
        // Trailing separators are trimmed and the path is lowercased, so "C:\Data\" and "c:\data"
        // give the same key and therefore share one database.
        string canonical = Path.GetFullPath(workspacePath).TrimEnd('\\', '/').ToLowerInvariant();
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Only the first 16 hex characters (the first 8 bytes of the SHA-256 digest) are kept,
        // which keeps the folder name short and filename-safe.
        return Convert.ToHexString(digest)[..16];
    }

    /// <summary>
    /// Where the workspace's DuckDB database lives: under local application data, outside the
    /// workspace, keyed by its path.
    /// </summary>
    private static string StoreDir(string workspacePath) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Telvirel", "DesktopApp", "Standalone", "workspaces", WorkspaceKey(workspacePath));

    /// <summary>
    /// The database file sits in the per-workspace store folder, not in the workspace itself.
    /// </summary>
    private static string DatabasePath(string workspacePath) => Path.Combine(StoreDir(workspacePath), "data.duckdb");

    public void Dispose()
    {
        // Cancel runs before taking the lock, so a statement that is still running stops and lets
        // the lock below be acquired instead of waiting for it to finish.
        Cancel();

        lock (_gate)
        {
            _connection?.Dispose();
            _connection = null;
            // Cleared too, so the next Open() connects afresh.
            _openWorkspaceKey = null;
        }
    }
}
