/*
 * Exposes a COM-visible host object that a WebView2 page calls by name. Each call is forwarded to
 * one of several bridge objects or to static helpers such as ChunkedTransfer, CredentialManager
 * and BrowserAuthSession. Most synchronous entry points go through Wrap or WrapVoid, which turn
 * exceptions into a COMException. Most Task-returning ones resolve to a JSON object with an error
 * field instead of faulting. Large string results pass through ChunkedTransfer.ReturnChunked, and
 * the transfer methods at the end let the page move data in pieces in either direction. The
 * constructor builds every bridge and then refuses to finish unless each public PascalCase method
 * has a camelCase twin.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace WelteTia;

/// <summary>
/// ComVisible with an AutoDual class interface generates a COM interface over the public members,
/// which is what lets page script reach these methods through the host object.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class BridgeHostCore
{
    /// <summary>
    /// Each bridge is created once in the constructor and reused for every call on this host. A
    /// session id, stream token or install id returned by one call is later handed back to the same
    /// bridge instance.
    /// </summary>
    private readonly HttpBridge _httpBridge;
    private readonly HttpStreamBridge _httpStreamBridge;
    private readonly FileBridge _fileBridge;
    private readonly TokenBridge _tokenBridge;
    private readonly SqlBridge _sqlBridge;
    private readonly OracleBridge _oracleBridge;
    private readonly CommandBridge _commandBridge;
    private readonly MailBridge _mailBridge;
    private readonly AgentCliBridge _agentCliBridge;
    /// <summary>
    /// Stays null until BeginBrowserAuth runs, and is replaced on each later begin. PollBrowserAuth
    /// and CancelBrowserAuth act only on the most recent session, and nothing here resets the field
    /// to null.
    /// </summary>
    private BrowserAuthSession _browserAuth;

    // WebView2 resolves host-object members case-sensitively, so every entry point
    // has a camelCase twin that delegates to the same body.

    public Task<string> httpRequest(string url, string optionsJson) => HttpRequest(url, optionsJson);
    public string httpStartStream(string url, string optionsJson) => HttpStartStream(url, optionsJson);
    public string httpPollStream(string token) => HttpPollStream(token);
    public void httpCancelStream(string token) => HttpCancelStream(token);

    public string getLastDroppedFilePaths() => GetLastDroppedFilePaths();
    public string readFile(string filePath, string encoding) => ReadFile(filePath, encoding);
    public string readFileRange(string filePath, string byteOffset, string byteLength) => ReadFileRange(filePath, byteOffset, byteLength);
    public string readFileMetadata(string filePath) => ReadFileMetadata(filePath);
    public void writeFile(string filePath, string content, string encoding) => WriteFile(filePath, content, encoding);
    public void deleteFile(string filePath) => DeleteFile(filePath);
    public string listDir(string dirPath) => ListDir(dirPath);
    public string pathExists(string path) => PathExists(path);
    public void ensureDir(string dirPath) => EnsureDir(dirPath);
    public Task<string> zipFolder(string sourceDir, string zipPath) => ZipFolder(sourceDir, zipPath);
    public Task<string> searchText(string root, string optionsJson) => SearchText(root, optionsJson);

    public string pickFolder(string title) => PickFolder(title);
    public string pickFiles(string title) => PickFiles(title);
    public void openExternal(string pathOrUrl) => OpenExternal(pathOrUrl);

    public Task<string> sqlExecuteQuery(string authJson, string query, string parametersJson, string commandTimeoutSeconds)
        => SqlExecuteQuery(authJson, query, parametersJson, commandTimeoutSeconds);
    public Task<string> oracleExecuteQuery(string authJson, string query, string parametersJson, string commandTimeoutSeconds)
        => OracleExecuteQuery(authJson, query, parametersJson, commandTimeoutSeconds);
    public string oracleStartTnsScan(string extraSearchPath) => OracleStartTnsScan(extraSearchPath);
    public string oracleGetTnsScanResult(string token) => OracleGetTnsScanResult(token);
    public void oracleSaveSecret(string key, string password) => OracleSaveSecret(key, password);
    public string oracleGetSecret(string key) => OracleGetSecret(key);
    public void oracleDeleteSecret(string key) => OracleDeleteSecret(key);

    public Task<string> sendSmtp(string requestJson) => SendSmtp(requestJson);

    public string startCommand(string requestJson) => StartCommand(requestJson);
    public string readCommandOutput(string sessionId) => ReadCommandOutput(sessionId);
    public void writeCommandInput(string sessionId, string text) => WriteCommandInput(sessionId, text);
    public void closeCommandInput(string sessionId) => CloseCommandInput(sessionId);
    public void stopCommand(string sessionId) => StopCommand(sessionId);
    public void disposeCommand(string sessionId) => DisposeCommand(sessionId);

    public string startAgentCli(string requestJson) => StartAgentCli(requestJson);
    public string pollAgentCli(string sessionId) => PollAgentCli(sessionId);
    public string completeAgentToolCall(string sessionId, string rpcId, string resultJson) => CompleteAgentToolCall(sessionId, rpcId, resultJson);
    public void stopAgentCli(string sessionId) => StopAgentCli(sessionId);
    public void disposeAgentCli(string sessionId) => DisposeAgentCli(sessionId);
    public string sendAgentCliInput(string sessionId, string text) => SendAgentCliInput(sessionId, text);
    public string forgetAgentCliSession(string cli, string cliSessionId) => ForgetAgentCliSession(cli, cliSessionId);
    public string installAgentCli(string cli) => InstallAgentCli(cli);
    public string pollAgentCliInstall(string installId) => PollAgentCliInstall(installId);
    public string openAgentCliSignIn(string requestJson) => OpenAgentCliSignIn(requestJson);

    public void saveSecret(string key, string value) => SaveSecret(key, value);
    public string getSecret(string key) => GetSecret(key);
    public void deleteSecret(string key) => DeleteSecret(key);

    /// <summary>
    /// The default for silentOnly does not relax the startup check, which compares full
    /// parameter-type lists, so this bool must match the PascalCase version's signature.
    /// </summary>
    public Task<string> acquireTokenMsal(string clientId, string tenantId, string scope, bool silentOnly = false) => AcquireTokenMsal(clientId, tenantId, scope, silentOnly);
    public void cancelTokenAcquisition() => CancelTokenAcquisition();
    public Task<string> signOutAllMsal() => SignOutAllMsal();
    public Task<string> getSignedInAccountsMsal() => GetSignedInAccountsMsal();

    public string beginBrowserAuth() => BeginBrowserAuth();
    public void openInBrowser(string url) => OpenInBrowser(url);
    public string pollBrowserAuth() => PollBrowserAuth();
    public void cancelBrowserAuth() => CancelBrowserAuth();

    public void beginTransfer(string transferId) => BeginTransfer(transferId);
    public void sendChunk(string transferId, string chunk) => SendChunk(transferId, chunk);
    public string getChunk(string transferId, string index) => GetChunk(transferId, index);
    public string getChunkCount(string transferId) => GetChunkCount(transferId);
    public void clearTransfer(string transferId) => ClearTransfer(transferId);

    public string getAssemblyVersion() => GetAssemblyVersion();
    public string getHostInfo() => GetHostInfo();

    /// <summary>
    /// Startup self-check: every PascalCase host entry point must have a camelCase twin with an
    /// identical parameter-type signature. Throws when one is missing, so a newly added entry
    /// point fails fast.
    /// </summary>
    protected static void VerifyCamelCaseTwins(Type hostType)
    {
        // Takes the public instance methods of the runtime type, so a derived host's own public
        // methods are checked too. It drops members declared on object and special-name methods
        // such as property accessors, which keeps getters like get_X out of the check.
        var methods = hostType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName)
            .ToList();
        var missing = new System.Collections.Generic.List<string>();
        // Only names beginning with an uppercase letter are treated as entry points needing a
        // twin, and the camelCase methods serve only as match candidates. Return types are not
        // compared, and each PascalCase overload needs its own twin.
        foreach (var method in methods.Where(m => char.IsUpper(m.Name[0])))
        {
            // Lowers only the first character. For example, ReadFileRange with parameters (string,
            // string, string) must be matched by readFileRange with the same three types in the
            // same order.
            var twin = char.ToLowerInvariant(method.Name[0]) + method.Name[1..];
            var want = method.GetParameters().Select(p => p.ParameterType).ToArray();
            var found = methods.Any(t => t.Name == twin && t.GetParameters().Select(p => p.ParameterType).SequenceEqual(want));
            if (!found) missing.Add(method.Name);
        }
        // Every missing name is collected before throwing, so a single failed start lists all gaps
        // at once rather than the first one found.
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                $"{hostType.Name} is missing camelCase host-object entry points for: {string.Join(", ", missing)}. " +
                "WebView2 member lookup is case-sensitive on modern .NET; add the twins (see BridgeHostCore.CamelCase.cs).");
        }
    }

    /// <summary>
    /// Only FileBridge receives the WebView2 core and the window-handle callback. The twin check
    /// runs last with GetType(), so it sees the most-derived type's methods. A missing twin makes
    /// the constructor throw and the host object is never produced.
    /// </summary>
    protected BridgeHostCore(CoreWebView2 core, Func<IntPtr> hwnd)
    {
        _httpBridge = new HttpBridge();
        _httpStreamBridge = new HttpStreamBridge();
        _fileBridge = new FileBridge(core, hwnd);
        _tokenBridge = new TokenBridge();
        _sqlBridge = new SqlBridge();
        _oracleBridge = new OracleBridge();
        _commandBridge = new CommandBridge();
        _mailBridge = new MailBridge();
        _agentCliBridge = new AgentCliBridge();
        VerifyCamelCaseTwins(GetType());
    }

    // Identifies the host variant in host-object responses.
    protected virtual string HostKind => "unknown";

    /// <summary>
    /// Runs fn on the calling thread and returns its value unchanged on success. On failure it
    /// throws a COMException whose message is "[op] TypeName: message" and keeps the original
    /// exception as inner. Its HRESULT is the original one when nonzero, otherwise the generic
    /// E_FAIL value. For example, a DirectoryNotFoundException inside Wrap("ListDir", ...) surfaces
    /// to script as "[ListDir] DirectoryNotFoundException: ...".
    /// </summary>
    protected static T Wrap<T>(string op, Func<T> fn)
    {
        try { return fn(); }
        catch (Exception error) { throw new COMException($"[{op}] {error.GetType().Name}: {error.Message}", error.HResult != 0 ? error.HResult : unchecked((int)0x80004005)); }
    }

    /// <summary>
    /// Moves fn onto the thread pool so the caller is not blocked. An exception from fn never
    /// faults the task: it resolves to {"error":"[op] TypeName: message"}. Callers of the async
    /// entry points therefore have to inspect the result for an error field.
    /// </summary>
    protected static Task<string> WrapAsync(string op, Func<string> fn)
    {
        return Task.Run(() =>
        {
            try { return fn(); }
            catch (Exception error) { return JsonSerializer.Serialize(new { error = $"[{op}] {error.GetType().Name}: {error.Message}" }); }
        });
    }

    /// <summary>
    /// Same exception-to-COMException mapping as Wrap, for calls with no result.
    /// </summary>
    protected static void WrapVoid(string op, Action fn)
    {
        try { fn(); }
        catch (Exception error) { throw new COMException($"[{op}] {error.GetType().Name}: {error.Message}", error.HResult != 0 ? error.HResult : unchecked((int)0x80004005)); }
    }

    /// <summary>
    /// The bridge call itself is not wrapped, so an exception thrown by Request faults the returned
    /// task directly. Only a failure while chunking the response is caught below.
    /// ConfigureAwait(false) lets the continuation run on any pool thread.
    /// </summary>
    public async Task<string> HttpRequest(string url, string optionsJson)
    {
        var response = await _httpBridge.Request(url, optionsJson).ConfigureAwait(false);
        // The response crosses the native bridge back into the page as a single string,
        // so large bodies are returned chunked.
        try
        {
            return ChunkedTransfer.ReturnChunked(response, ChunkedTransfer.DefaultChunkSize);
        }
        catch (Exception error)
        {
            // The chunking-failure result reuses the response shape, with ok = 0, empty headers
            // and a BRIDGE_ERROR body that names the URL, so the page can read it like a failed
            // HTTP reply.
            return JsonSerializer.Serialize(new { ok = 0, headers = new System.Collections.Generic.Dictionary<string, string>(), body = $"BRIDGE_ERROR: url={url} | {error.Message}" });
        }
    }
    /// <summary>
    /// Streaming is token based: Start returns a token, Poll is called repeatedly with it, and
    /// Cancel ends it. Each call is wrapped separately.
    /// </summary>
    public string HttpStartStream(string url, string optionsJson) => Wrap("HttpStartStream", () => _httpStreamBridge.Start(url, optionsJson));
    public string HttpPollStream(string token) => Wrap("HttpPollStream", () => _httpStreamBridge.Poll(token));
    public void HttpCancelStream(string token) => WrapVoid("HttpCancelStream", () => _httpStreamBridge.Cancel(token));

    public string GetLastDroppedFilePaths() => Wrap("GetLastDroppedFilePaths", () => _fileBridge.GetLastDroppedFilePaths());
    /// <summary>
    /// Both the read and the chunking happen inside the Wrap lambda, so an error from either
    /// surfaces as one COMException tagged ReadFile.
    /// </summary>
    public string ReadFile(string filePath, string encoding) => Wrap("ReadFile", () => ChunkedTransfer.ReturnChunked(_fileBridge.ReadFile(filePath, encoding), ChunkedTransfer.DefaultChunkSize));
    public string ReadFileRange(string filePath, string byteOffset, string byteLength) => Wrap("ReadFileRange", () => ChunkedTransfer.ReturnChunked(_fileBridge.ReadFileRange(filePath, byteOffset, byteLength), ChunkedTransfer.DefaultChunkSize));
    public string ReadFileMetadata(string filePath) => Wrap("ReadFileMetadata", () => _fileBridge.ReadFileMetadata(filePath));
    /// <summary>
    /// Incoming content first goes through ChunkedTransfer.ResolveIfChunked, the inbound
    /// counterpart of ReturnChunked. A page can therefore upload a large body with BeginTransfer
    /// and SendChunk before writing, and the file bridge only ever sees the resolved text.
    /// </summary>
    public void WriteFile(string filePath, string content, string encoding) => WrapVoid("WriteFile", () => _fileBridge.WriteFile(filePath, ChunkedTransfer.ResolveIfChunked(content), encoding));
    public void DeleteFile(string filePath) => WrapVoid("DeleteFile", () => _fileBridge.DeleteFile(filePath));
    public string ListDir(string dirPath) => Wrap("ListDir", () => ChunkedTransfer.ReturnChunked(_fileBridge.ListDir(dirPath), ChunkedTransfer.DefaultChunkSize));
    /// <summary>
    /// bool.ToString yields "True" or "False", and lowering it gives the page "true" or "false".
    /// </summary>
    public string PathExists(string path) => Wrap("PathExists", () => _fileBridge.PathExists(path).ToString().ToLower());
    public void EnsureDir(string dirPath) => WrapVoid("EnsureDir", () => _fileBridge.EnsureDir(dirPath));
    /// <summary>
    /// Same pattern as WrapAsync, written inline. FolderArchive.Create runs on the thread pool, and
    /// any exception becomes an error JSON string tagged ZipFolder.
    /// </summary>
    public Task<string> ZipFolder(string sourceDir, string zipPath) => Task.Run(() =>
    {
        try { return FolderArchive.Create(sourceDir, zipPath); }
        catch (Exception error) { return JsonSerializer.Serialize(new { error = $"[ZipFolder] {error.GetType().Name}: {error.Message}" }); }
    });

    public Task<string> SearchText(string root, string optionsJson) => Task.Run(() =>
    {
        try
        {
            // A null options string is read as an empty object, and a JSON null also falls back to
            // default options. Case-insensitive binding lets camelCase keys from script fill
            // PascalCase properties. Malformed JSON throws and is returned as an error JSON
            // string.
            var options = JsonSerializer.Deserialize<FolderSearch.Options>(optionsJson ?? "{}",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new FolderSearch.Options();
            return FolderSearch.Search(root, options);
        }
        catch (Exception error) { return JsonSerializer.Serialize(new { error = $"[SearchText] {error.GetType().Name}: {error.Message}" }); }
    });
    public string PickFolder(string title) => Wrap("PickFolder", () => _fileBridge.PickFolder(title));
    public string PickFiles(string title) => Wrap("PickFiles", () => _fileBridge.PickFiles(title));
    public void OpenExternal(string pathOrUrl) => WrapVoid("OpenExternal", () => ShellOpen.Open(pathOrUrl));

    /// <summary>
    /// The query runs and its result is chunked on the thread pool. A failure in either step
    /// resolves to an error JSON string rather than a faulted task. The Oracle variant follows the
    /// same shape.
    /// </summary>
    public Task<string> SqlExecuteQuery(string authJson, string query, string parametersJson, string commandTimeoutSeconds) => WrapAsync("SqlExecuteQuery", () => ChunkedTransfer.ReturnChunked(_sqlBridge.ExecuteQuery(authJson, query, parametersJson, commandTimeoutSeconds), ChunkedTransfer.DefaultChunkSize));
    public Task<string> OracleExecuteQuery(string authJson, string query, string parametersJson, string commandTimeoutSeconds) => WrapAsync("OracleExecuteQuery", () => ChunkedTransfer.ReturnChunked(_oracleBridge.ExecuteQuery(authJson, query, parametersJson, commandTimeoutSeconds), ChunkedTransfer.DefaultChunkSize));
    public string OracleStartTnsScan(string extraSearchPath) => Wrap("OracleStartTnsScan", () => _oracleBridge.StartTnsScan(extraSearchPath));
    /// <summary>
    /// An empty payload is returned unchanged without passing through ReturnChunked, so the page
    /// receives an empty string rather than a chunked result.
    /// </summary>
    public string OracleGetTnsScanResult(string token) => Wrap("OracleGetTnsScanResult", () => { var payload = _oracleBridge.GetTnsScanResult(token); return payload.Length == 0 ? payload : ChunkedTransfer.ReturnChunked(payload, ChunkedTransfer.DefaultChunkSize); });
    public void OracleSaveSecret(string key, string password) => WrapVoid("OracleSaveSecret", () => _oracleBridge.SaveSecret(key, password));
    public string OracleGetSecret(string key) => Wrap("OracleGetSecret", () => _oracleBridge.GetSecret(key));
    public void OracleDeleteSecret(string key) => WrapVoid("OracleDeleteSecret", () => _oracleBridge.DeleteSecret(key));

    public Task<string> SendSmtp(string requestJson) => WrapAsync("SendSmtp", () => _mailBridge.SendSmtp(requestJson));

    /// <summary>
    /// Command sessions are addressed by the id that StartCommand returns. Output is read by
    /// polling, and stdin can be written to and closed before the session is stopped and disposed.
    /// </summary>
    public string StartCommand(string requestJson) => Wrap("StartCommand", () => _commandBridge.StartCommand(requestJson));
    public string ReadCommandOutput(string sessionId) => Wrap("ReadCommandOutput", () => _commandBridge.ReadCommandOutput(sessionId));
    public void WriteCommandInput(string sessionId, string text) => WrapVoid("WriteCommandInput", () => _commandBridge.WriteCommandInput(sessionId, text));
    public void CloseCommandInput(string sessionId) => WrapVoid("CloseCommandInput", () => _commandBridge.CloseCommandInput(sessionId));
    public void StopCommand(string sessionId) => WrapVoid("StopCommand", () => _commandBridge.StopCommand(sessionId));
    public void DisposeCommand(string sessionId) => WrapVoid("DisposeCommand", () => _commandBridge.DisposeCommand(sessionId));

    /// <summary>
    /// Agent CLI sessions follow the same id-based pattern. CompleteAgentToolCall passes back a
    /// result for a specific rpcId that an earlier poll presented.
    /// </summary>
    public string StartAgentCli(string requestJson) => Wrap("StartAgentCli", () => _agentCliBridge.StartAgentCli(requestJson));
    public string PollAgentCli(string sessionId) => Wrap("PollAgentCli", () => _agentCliBridge.PollAgentCli(sessionId));
    public string CompleteAgentToolCall(string sessionId, string rpcId, string resultJson) => Wrap("CompleteAgentToolCall", () => _agentCliBridge.CompleteAgentToolCall(sessionId, rpcId, resultJson));
    public void StopAgentCli(string sessionId) => WrapVoid("StopAgentCli", () => _agentCliBridge.StopAgentCli(sessionId));
    public void DisposeAgentCli(string sessionId) => WrapVoid("DisposeAgentCli", () => _agentCliBridge.DisposeAgentCli(sessionId));
    public string SendAgentCliInput(string sessionId, string text) => Wrap("SendAgentCliInput", () => _agentCliBridge.SendAgentCliInput(sessionId, text));
    public string ForgetAgentCliSession(string cli, string cliSessionId) => Wrap("ForgetAgentCliSession", () => _agentCliBridge.ForgetAgentCliSession(cli, cliSessionId));

    // Disposes every agent session the bridge still holds; errors are ignored.
    protected void DisposeAgentClis()
    {
        // Swallowing here means a teardown path calling this cannot be interrupted by a session
        // that fails to dispose.
        try { _agentCliBridge.DisposeAll(); } catch { }
    }
    public string InstallAgentCli(string cli) => Wrap("InstallAgentCli", () => _agentCliBridge.InstallAgentCli(cli));
    public string PollAgentCliInstall(string installId) => Wrap("PollAgentCliInstall", () => _agentCliBridge.PollAgentCliInstall(installId));
    public string OpenAgentCliSignIn(string requestJson) => Wrap("OpenAgentCliSignIn", () => _agentCliBridge.OpenAgentCliSignIn(requestJson));

    public void SaveSecret(string key, string value) => WrapVoid("SaveSecret", () => CredentialManager.Save(key, value));
    /// <summary>
    /// A missing credential arrives as null and is turned into an empty string, so the page never
    /// receives a null result.
    /// </summary>
    public string GetSecret(string key) => Wrap("GetSecret", () => CredentialManager.Get(key) ?? "");
    public void DeleteSecret(string key) => WrapVoid("DeleteSecret", () => CredentialManager.Delete(key));

    /// <summary>
    /// The token calls are not wrapped. The task from TokenBridge, including any fault or
    /// exception, reaches the page as is.
    /// </summary>
    public Task<string> AcquireTokenMsal(string clientId, string tenantId, string scope, bool silentOnly = false) =>
        _tokenBridge.AcquireToken(clientId, tenantId, scope, silentOnly);
    public void CancelTokenAcquisition()
    {
        // Unwrapped: an exception here reaches the caller without the [op] prefix.
        _tokenBridge.CancelInteractive();
    }
    public Task<string> SignOutAllMsal() => _tokenBridge.SignOutAll();
    public Task<string> GetSignedInAccountsMsal() => _tokenBridge.GetSignedInAccounts();

    // Browser loopback sign-in. The add-in begins a session (receiving a token callback URL),
    // opens that URL in the default system browser, then polls until the browser returns the
    // token.
    public string BeginBrowserAuth() => Wrap("BeginBrowserAuth", () =>
    {
        // An earlier session is cancelled with an explanatory message before being replaced, so
        // only one sign-in listens at a time. The null-conditional call makes the first begin a
        // no-op here.
        _browserAuth?.Cancel("Superseded by a new sign-in.");
        _browserAuth = BrowserAuthSession.Start(BrandingHelper.ProductName);
        // The page receives {"redirect": url} and is expected to open that URL with OpenInBrowser
        // and then call PollBrowserAuth.
        return JsonSerializer.Serialize(new { redirect = _browserAuth.RedirectUrl });
    });

    public void OpenInBrowser(string url) => WrapVoid("OpenInBrowser", () => BrowserAuthSession.OpenInBrowser(url));

    /// <summary>
    /// Without a session this returns an error JSON string instead of throwing. Poll itself is not
    /// wrapped, so its exceptions reach the page unchanged.
    /// </summary>
    public string PollBrowserAuth() => _browserAuth?.Poll() ?? JsonSerializer.Serialize(new { error = "No sign-in in progress." });

    /// <summary>
    /// Does nothing when no session has begun, and leaves the field set, so a later poll still
    /// reaches the cancelled session.
    /// </summary>
    public void CancelBrowserAuth() => _browserAuth?.Cancel("Sign-in cancelled.");

    /// <summary>
    /// ChunkedTransfer is static, so transfers are keyed only by transferId and are shared by all
    /// host instances in the process. The page picks the id and ends with ClearTransfer.
    /// </summary>
    public void BeginTransfer(string transferId) => ChunkedTransfer.Begin(transferId);
    public void SendChunk(string transferId, string chunk) => ChunkedTransfer.AddChunk(transferId, chunk);
    /// <summary>
    /// The index arrives as a string and is parsed with int.Parse without a wrapper. A non-numeric
    /// index therefore throws a FormatException straight to the caller.
    /// </summary>
    public string GetChunk(string transferId, string index) => ChunkedTransfer.GetChunk(transferId, int.Parse(index));
    /// <summary>
    /// The count is returned as a string, matching the string results the page reads from the other
    /// entry points.
    /// </summary>
    public string GetChunkCount(string transferId) => ChunkedTransfer.GetChunkCount(transferId).ToString();
    public void ClearTransfer(string transferId) => ChunkedTransfer.Clear(transferId);

    public virtual string GetAssemblyVersion()
    {
        var assembly = GetType().Assembly;
        // Prefers the informational version attribute, then the assembly version number, and
        // finally "unknown". GetType().Assembly points at the derived host's assembly, and
        // GetHostInfo reports this value as its version field.
        return (Attribute.GetCustomAttribute(assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "unknown";
    }

    // Self-describing startup handshake: lets the page confirm which host build it is talking to.
    // projectFolderPath is the default project folder (Documents\Telvirel\Default project).
    public virtual string GetHostInfo() => Wrap("GetHostInfo", () => JsonSerializer.Serialize(new
    {
        host = HostKind,
        version = GetAssemblyVersion(),
        projectFolderPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Telvirel", "Default project")
    }));
}
