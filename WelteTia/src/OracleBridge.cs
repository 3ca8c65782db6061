/*
 * Runs a single Oracle query and returns its result set as JSON, lists the aliases in tnsnames.ora
 * files found locally, and stores secrets as generic credentials in Windows Credential Manager.
 * ExecuteQuery takes the mode and credentials from an auth JSON, builds the connection string in
 * BuildConnectionString and serializes columns and rows. ListTnsEntries gathers candidate files
 * from environment variables, a caller path, common install folders and the registry, bounding
 * each step with TryWithTimeout, then parses them with ParseTnsFile. StartTnsScan and
 * GetTnsScanResult run that scan in the background through a static token table. CredentialManager
 * wraps the advapi32 calls behind the secret methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;

namespace WelteTia
{
    // Oracle query execution, tnsnames.ora discovery and Windows Credential
    // Manager secret storage. Auth reaches ExecuteQuery in-band as a JSON argument.
    public class OracleBridge
    {
        // Background TNS scans by token, for StartTnsScan/GetTnsScanResult:
        // the caller polls for the result instead of blocking on a filesystem walk.
        private static readonly ConcurrentDictionary<string, Task<string>> _pendingTnsScans
            = new ConcurrentDictionary<string, Task<string>>();

        public string ExecuteQuery(string authJson, string query, string parametersJson, string commandTimeoutSeconds)
        {
            int commandTimeout = int.TryParse(commandTimeoutSeconds, out var parsed) ? parsed : 120;
            using var doc = JsonDocument.Parse(authJson);
            var root = doc.RootElement;
            // The mode property must exist or GetProperty throws; its value picks the connection
            // string branch.
            var mode = root.GetProperty("mode").GetString();

            // The statement check runs before any connection is opened, so a rejected query never
            // reaches the server.
            AssertSingleStatement(query);

            using var connection = new OracleConnection(BuildConnectionString(root, mode));
            // Lets GetValue return NUMBER values with more precision than decimal holds instead of
            // throwing InvalidCastException.
            connection.SuppressGetDecimalInvalidCastException = true;
            connection.Open();

            // BindByName matches parameters to :name placeholders instead of by position. An
            // InitialLOBFetchSize of -1 fetches whole LOB values with each row, so GetValue can
            // return the full CLOB or BLOB content.
            using var cmd = new OracleCommand(query, connection)
            {
                CommandTimeout = commandTimeout,
                BindByName = true,
                InitialLOBFetchSize = -1,
            };
            // Parameters arrive as a JSON object of string values, such as {"id":"42"}, and each
            // is bound as a string named after its key. An empty string or a JSON null means no
            // parameters.
            var parameters = string.IsNullOrEmpty(parametersJson)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(parametersJson) ?? new Dictionary<string, string>();
            foreach (var p in parameters)
            {
                cmd.Parameters.Add(new OracleParameter(p.Key, p.Value));
            }

            // Flat result: [{ columns, rows }] — one result set.
            using var reader = cmd.ExecuteReader();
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
                    // DBNull is replaced with null so a missing value serializes as JSON null.
                    row[i] = value is DBNull ? null : value;
                }
                rows.Add(row);
            }
            // The output is a one-element array, for example [{"columns":["ID"],"rows":[[42]]}],
            // with each row holding its values in column order.
            return JsonSerializer.Serialize(new List<object> { new { columns, rows } });
        }

        private static void AssertSingleStatement(string query)
        {
            // Trailing whitespace and semicolons are trimmed first, so "select 1 from dual;"
            // passes while "select 1 from dual; select 2 from dual" throws. Any semicolon left,
            // including one inside a string literal, rejects the query.
            if (query.TrimEnd().TrimEnd(';').Contains(';'))
            {
                throw new ArgumentException("Oracle queries must be a single statement — remove whatever follows the first semicolon.");
            }
        }

        private static string BuildConnectionString(JsonElement authRoot, string mode)
        {
            // Each mode reads its own required properties, and a missing one throws from
            // GetProperty. An unknown or null mode reaches the default branch.
            switch (mode)
            {
                case "connectionString":
                    return authRoot.GetProperty("connectionString").GetString();
                case "tns":
                    var tnsBuilder = new OracleConnectionStringBuilder
                    {
                        UserID = authRoot.GetProperty("username").GetString(),
                        Password = authRoot.GetProperty("password").GetString(),
                        DataSource = authRoot.GetProperty("tnsAlias").GetString(),
                    };
                    // tnsAdminDir is optional and is used as TnsAdmin only when it is a non-empty
                    // string; otherwise TnsAdmin is left unset.
                    if (authRoot.TryGetProperty("tnsAdminDir", out var tnsAdminEl)
                        && tnsAdminEl.ValueKind == JsonValueKind.String)
                    {
                        var tnsAdmin = tnsAdminEl.GetString();
                        if (!string.IsNullOrEmpty(tnsAdmin))
                            tnsBuilder.TnsAdmin = tnsAdmin;
                    }
                    return tnsBuilder.ConnectionString;
                case "easyConnect":
                    var host = authRoot.GetProperty("host").GetString();
                    // The port is used only when it is a JSON number. When it is absent or given
                    // as a string it defaults to 1521, so host db1 and service ORCL give the data
                    // source db1:1521/ORCL.
                    var port = authRoot.TryGetProperty("port", out var portElement) && portElement.ValueKind == JsonValueKind.Number
                        ? portElement.GetInt32()
                        : 1521;
                    var serviceName = authRoot.GetProperty("serviceName").GetString();
                    var easyConnectBuilder = new OracleConnectionStringBuilder
                    {
                        UserID = authRoot.GetProperty("username").GetString(),
                        Password = authRoot.GetProperty("password").GetString(),
                        DataSource = $"{host}:{port}/{serviceName}",
                    };
                    return easyConnectBuilder.ConnectionString;
                default:
                    throw new ArgumentException("Unknown Oracle connection mode: " + mode);
            }
        }

        // Runs a best-effort scan step in the background and stops waiting for it
        // after the timeout; failures are swallowed.
        private static void TryWithTimeout(Action action, int timeoutMs = 2000)
        {
            // The task isn't cancelled on timeout. It may keep running and later add to the shared
            // candidate list while the caller moves on, so the list is only touched under its lock.
            var task = Task.Run(() => { try { action(); } catch { /* best-effort scan */ } });
            // Wait returns false on timeout and that result is ignored. Exceptions are caught
            // inside the task, so Wait itself never rethrows a failure from the action.
            task.Wait(timeoutMs);
        }

        // Directory-at-a-time walk instead of Directory.GetFiles's own recursion:
        // an unreadable directory is skipped rather than aborting the whole walk
        // and losing the files already found, and reparse points (junctions,
        // symlinks) are not followed, so a link pointing back up can't loop forever.
        private static IEnumerable<string> EnumerateFilesSkippingReparsePoints(string root, string fileName)
        {
            // The stack gives a depth-first walk, and a directory's matching files are yielded
            // before its subdirectories are read. The method is lazy, so the walk only advances as
            // the caller's foreach pulls results.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                string[] files;
                try
                {
                    files = Directory.GetFiles(dir, fileName);
                }
                catch
                {
                    continue;
                }
                foreach (var file in files)
                    yield return file;

                string[] subdirs;
                try
                {
                    subdirs = Directory.GetDirectories(dir);
                }
                catch
                {
                    continue;
                }
                foreach (var sub in subdirs)
                {
                    try
                    {
                        // A subdirectory whose attributes can't be read is skipped like a reparse
                        // point.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }
                    stack.Push(sub);
                }
            }
        }

        /// <summary>
        /// Synchronous discovery of tnsnames.ora entries from TNS_ADMIN, ORACLE_HOME,
        /// the extra search path, common Oracle install folders and the registry.
        /// Blocks until done; <see cref="StartTnsScan"/> is the non-blocking variant.
        /// </summary>
        public string ListTnsEntries(string extraSearchPath)
        {
            // The timed tasks below share this list, so every access happens under a lock on the
            // list itself. Full paths are kept in the order found and deduplicated
            // case-insensitively.
            var candidateFiles = new List<string>();
            void AddCandidateDir(string dir)
            {
                if (string.IsNullOrEmpty(dir))
                    return;
                // Each directory check gets its own 2-second limit, so a slow path delays the scan
                // by at most that much.
                TryWithTimeout(() =>
                {
                    var dirFile = Path.Combine(dir, "tnsnames.ora");
                    if (File.Exists(dirFile))
                        lock (candidateFiles)
                            if (!candidateFiles.Contains(dirFile, StringComparer.OrdinalIgnoreCase))
                                candidateFiles.Add(dirFile);
                }, 2000);
            }

            // (a) environment variables first
            var tnsAdminEnv = Environment.GetEnvironmentVariable("TNS_ADMIN");
            AddCandidateDir(tnsAdminEnv);

            var oracleHome = Environment.GetEnvironmentVariable("ORACLE_HOME");
            if (!string.IsNullOrEmpty(oracleHome))
            {
                // ORACLE_HOME is checked at its network\admin subfolder.
                AddCandidateDir(Path.Combine(oracleHome, "network", "admin"));
            }

            AddCandidateDir(extraSearchPath);

            // (b) always walk the common install roots, each bounded by its own timeout.
            string[] commonRoots = { @"C:\oracle", @"C:\app", @"C:\Program Files\Oracle", @"C:\Program Files (x86)\Oracle" };
            foreach (var root in commonRoots)
            {
                // Each root gets 3 seconds, so the four roots add at most about 12 seconds of
                // waiting. A walk cut off here keeps adding in the background, but only what is in
                // the list when the copy below is taken gets parsed.
                TryWithTimeout(() =>
                {
                    if (!Directory.Exists(root))
                        return;
                    foreach (var file in EnumerateFilesSkippingReparsePoints(root, "tnsnames.ora"))
                    {
                        lock (candidateFiles)
                            if (!candidateFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                                candidateFiles.Add(file);
                    }
                }, 3000);
            }

            // (c) registry TNS_ADMIN values, guarded per key so one bad key
            // doesn't lose the rest.
            foreach (var regPath in new[] { @"SOFTWARE\ORACLE", @"SOFTWARE\WOW6432Node\ORACLE" })
            {
                try
                {
                    // Both SOFTWARE\ORACLE and its WOW6432Node counterpart under HKLM are read. A
                    // subkey without a string TNS_ADMIN value passes null, which AddCandidateDir
                    // ignores.
                    using var oracleKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (oracleKey == null)
                        continue;
                    foreach (var subKeyName in oracleKey.GetSubKeyNames())
                    {
                        using var sub = oracleKey.OpenSubKey(subKeyName);
                        AddCandidateDir(sub?.GetValue("TNS_ADMIN") as string);
                    }
                }
                catch
                {
                }
            }

            var entries = new List<object>();
            // Parsing is outside the timeouts, so a large file can't be cut off partway. It reads a
            // copy, because a timed-out walk may still be adding to the list.
            string[] files;
            lock (candidateFiles) files = candidateFiles.ToArray();
            foreach (var file in files)
            {
                try
                {
                    // Entries are not deduplicated across files, so an alias defined in two files
                    // appears twice, once with each path.
                    entries.AddRange(ParseTnsFile(file));
                }
                catch
                {
                    // skip unreadable / unparseable files
                }
            }
            return JsonSerializer.Serialize(entries);
        }

        /// <summary>
        /// Starts ListTnsEntries on a background task and returns a token immediately;
        /// the caller polls <see cref="GetTnsScanResult"/> with it.
        /// </summary>
        public string StartTnsScan(string extraSearchPath)
        {
            // The token is a GUID in 32-digit hex form. The scan starts at once, and its task
            // stays in the static table until GetTnsScanResult reads a finished result.
            var token = Guid.NewGuid().ToString("N");
            _pendingTnsScans[token] = Task.Run(() => ListTnsEntries(extraSearchPath));
            return token;
        }

        /// <summary>
        /// Returns "" while still scanning, otherwise the scan's JSON result (the same
        /// array ListTnsEntries produces) or an error object on failure. The token is
        /// consumed once a finished result is read.
        /// </summary>
        public string GetTnsScanResult(string token)
        {
            if (!_pendingTnsScans.TryGetValue(token, out var task))
                return JsonSerializer.Serialize(new { error = "Unknown or already-consumed TNS scan token." });
            if (!task.IsCompleted)
                return "";
            // The token is removed before the outcome is checked, so a result or an error can be
            // read only once; a later call gets the unknown-token error.
            _pendingTnsScans.TryRemove(token, out _);
            if (task.IsFaulted)
                return JsonSerializer.Serialize(new { error = task.Exception?.GetBaseException().Message ?? "TNS scan failed." });
            return task.Result;
        }

        // Strips # comments, then walks the text: "name = (..." where the first
        // non-space char after '=' is '(' starts an entry whose descriptor runs to
        // the balancing ')'. The name may be a comma-separated alias list; each
        // alias gets its own entry. HOST/PORT/SERVICE_NAME (or SID) are the first
        // occurrence within the descriptor.
        private static IEnumerable<object> ParseTnsFile(string filePath)
        {
            var textRaw = File.ReadAllText(filePath);
            // Everything from # to the end of the line is removed before parsing, including a #
            // that appears inside a value.
            var text = Regex.Replace(textRaw, @"#[^\n]*", "");
            var entries = new List<object>();

            int i = 0;
            int n = text.Length;
            while (i < n)
            {
                // skip whitespace
                while (i < n && char.IsWhiteSpace(text[i])) i++;
                if (i >= n)
                    break;
                var segStart = i;
                // Everything from the current position to the next '=' is taken as the name, so
                // "A, B = (" yields the alias list "A, B".
                var eqIndex = text.IndexOf('=', i);
                if (eqIndex < 0)
                    break;
                var name = text.Substring(segStart, eqIndex - segStart).Trim();
                var afterEq = eqIndex + 1;
                while (afterEq < n && char.IsWhiteSpace(text[afterEq]))
                    afterEq++;
                // A segment whose '=' isn't followed by '(' is skipped by moving just past that
                // '=', which passes over a top-level setting with a plain value.
                if (string.IsNullOrEmpty(name) || afterEq >= n || text[afterEq] != '(')
                {
                    i = eqIndex + 1;
                    continue;
                }
                var descOpen = afterEq;
                var depth = 0;
                // descClose starts at the end of the text, so an unbalanced descriptor runs to the
                // end of the file and ends the walk.
                var descClose = n;
                for (var k = descOpen; k < n; k++)
                {
                    var ch = text[k];
                    if (ch == '(') depth++;
                    else if (ch == ')')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            descClose = k + 1;
                            break;
                        }
                    }
                }
                var desc = text.Substring(descOpen, Math.Min(descClose, n) - descOpen);
                // Each key is searched anywhere in the descriptor and the first match wins. Values
                // may be quoted and stop at a quote, ')' or whitespace. SERVICE_NAME is preferred
                // over SID, and \b stops SID from matching at the end of a longer word such as
                // MYSID.
                var hostMatch = Regex.Match(desc, "HOST\\s*=\\s*\"?([^\")\\s]+)\"?", RegexOptions.IgnoreCase);
                var portMatch = Regex.Match(desc, "PORT\\s*=\\s*(\\d+)", RegexOptions.IgnoreCase);
                var serviceMatch = Regex.Match(desc, "SERVICE_NAME\\s*=\\s*\"?([^\")\\s]+)\"?", RegexOptions.IgnoreCase);
                var sidMatch = Regex.Match(desc, "\\bSID\\s*=\\s*\"?([^\")\\s]+)\"?", RegexOptions.IgnoreCase);

                // For "PROD, PROD_ALT =
                // (DESCRIPTION=(ADDRESS=(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=prod)))"
                // both aliases get host db1, port 1521 and service prod. PORT must be digits,
                // otherwise port is null.
                foreach (var alias in name.Split(','))
                {
                    var aliasTrim = alias.Trim();
                    if (string.IsNullOrEmpty(aliasTrim))
                        continue;
                    entries.Add(new
                    {
                        alias = aliasTrim,
                        host = hostMatch.Success ? hostMatch.Groups[1].Value : null,
                        port = portMatch.Success ? int.Parse(portMatch.Groups[1].Value) : (int?)null,
                        service = serviceMatch.Success ? serviceMatch.Groups[1].Value : (sidMatch.Success ? sidMatch.Groups[1].Value : null),
                        path = filePath,
                    });
                }
                // Scanning resumes after the descriptor's closing parenthesis, so keys inside it
                // are never read as entry names.
                i = descClose;
            }

            return entries;
        }

        // Secrets are kept in Windows Credential Manager.
        public void SaveSecret(string key, string password)
        {
            CredentialManager.Save(key, password);
        }

        public string GetSecret(string key)
        {
            // Get returns null for a missing credential, which becomes an empty string here, so
            // callers can't tell a missing secret from an empty one.
            return CredentialManager.Get(key) ?? "";
        }

        public void DeleteSecret(string key)
        {
            // Deleting a key that doesn't exist is silently ignored.
            CredentialManager.Delete(key);
        }
    }

    // Windows Credential Manager (generic credential) access.
    public static class CredentialManager
    {
        private const uint CRED_TYPE_GENERIC = 1;
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int ERROR_NOT_FOUND = 1168;

        /// <summary>
        /// Field order and types mirror the Win32 CREDENTIALW layout, because the struct is
        /// marshalled directly to CredWrite and from CredRead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
        private static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr credentialPtr);

        public static void Save(string target, string secret)
        {
            var blobBytes = Encoding.Unicode.GetBytes(secret);
            // At least one byte is allocated so an empty secret still gets a valid pointer, while
            // CredentialBlobSize stays 0.
            var blobPtr = Marshal.AllocHGlobal(Math.Max(blobBytes.Length, 1));
            var targetPtr = Marshal.StringToCoTaskMemUni(target);
            var userPtr = Marshal.StringToCoTaskMemUni(Environment.UserName);
            try
            {
                if (blobBytes.Length > 0)
                    Marshal.Copy(blobBytes, 0, blobPtr, blobBytes.Length);
                // Local-machine persistence keeps the credential across logon sessions for this
                // user on this computer. Writing an existing target of the same type replaces it.
                var cred = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = targetPtr,
                    CredentialBlobSize = (uint)blobBytes.Length,
                    CredentialBlob = blobPtr,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = userPtr,
                };
                if (!CredWrite(ref cred, 0))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // The unmanaged copies of the secret, target and user name are released here even
                // when the write fails.
                Marshal.FreeHGlobal(blobPtr);
                Marshal.FreeCoTaskMem(targetPtr);
                Marshal.FreeCoTaskMem(userPtr);
            }
        }

        public static string Get(string target)
        {
            if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var credPtr))
            {
                var err = Marshal.GetLastWin32Error();
                // ERROR_NOT_FOUND means no credential exists for this target and is reported as
                // null; any other error throws Win32Exception.
                if (err == ERROR_NOT_FOUND)
                    return null;
                throw new System.ComponentModel.Win32Exception(err);
            }
            try
            {
                // The structure is copied out and the string built before CredFree releases the
                // native buffer in finally.
                var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
                    return string.Empty;
                // The blob size counts bytes of UTF-16 text, so it is halved to get characters:
                // "abc" is stored as 6 bytes and read back as 3 chars.
                return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
            }
            finally
            {
                CredFree(credPtr);
            }
        }

        public static void Delete(string target)
        {
            if (!CredDelete(target, CRED_TYPE_GENERIC, 0))
            {
                var err = Marshal.GetLastWin32Error();
                if (err == ERROR_NOT_FOUND)
                    return;
                throw new System.ComponentModel.Win32Exception(err);
            }
        }
    }
}
