using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Text.Json;

namespace WelteTia;

/// <summary>
/// SQL Server access the page cannot do itself, since a browser has no TCP socket.
///
/// Azure AD tokens are acquired by <see cref="TokenBridge"/>; this class just turns
/// the token it is given into ADO.NET rows and serialises those as JSON.
/// </summary>
public class SqlBridge
{
    // For SQL auth the page passes a complete ADO.NET connection string. For Azure AD
    // it passes a { server, accessToken } pair, which we turn into a connection that
    // carries the access token.
    public string ExecuteQuery(
        string authJson,
        string query,
        string parametersJson,
        string commandTimeoutSeconds)
    {
        // A missing, empty or non-numeric timeout falls back to 120 seconds; zero parses and is
        // passed through unchanged.
        var timeout = int.TryParse(commandTimeoutSeconds, out var t) ? t : 120;
        using var doc = JsonDocument.Parse(authJson);
        var root = doc.RootElement;
        // Any mode other than "connectionString" is built as a server/database pair, and only
        // "azureAd" gets a token attached.
        var mode = root.GetProperty("mode").GetString();
        var connectionString = BuildConnectionString(root, mode);

        using var connection = new SqlConnection(connectionString);
        if (mode == "azureAd")
        {
            // The token has to be set before Open, because the connection authenticates when it
            // opens.
            connection.AccessToken = root.GetProperty("accessToken").GetString();
        }
        connection.Open();

        using var command = new SqlCommand(query, connection) { CommandTimeout = timeout };
        // Every parameter value is bound as a string; a JSON "null" body yields an empty set
        // instead of a null dictionary.
        var parameters = string.IsNullOrEmpty(parametersJson)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(parametersJson)
              ?? new Dictionary<string, string>();
        foreach (var kvp in parameters)
        {
            // Keys are given without "@", which is added here, so {"id":"5"} binds as @id.
            command.Parameters.AddWithValue("@" + kvp.Key, kvp.Value);
        }

        var results = new List<object>();
        using var reader = command.ExecuteReader();
        // do/while so the first result set is read before NextResult; a batch of three SELECTs
        // gives three { columns, rows } entries.
        do
        {
            var columns = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns[i] = reader.GetName(i);
            }

            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    // DBNull becomes null so it serialises as JSON null.
                    row[i] = value is DBNull ? null : value;
                }
                rows.Add(row);
            }

            results.Add(new { columns, rows });
        } while (reader.NextResult());

        return JsonSerializer.Serialize(results);
    }

    private static string BuildConnectionString(JsonElement authRoot, string mode)
    {
        if (mode == "connectionString")
        {
            return authRoot.GetProperty("connectionString").GetString();
        }

        var server = authRoot.GetProperty("server").GetString();
        // A missing database leaves "Database=;" in the string.
        string database = authRoot.TryGetProperty("database", out var dbProp) ? dbProp.GetString() : null;
        return $"Server={server};Database={database};Encrypt=True;";
    }
}
