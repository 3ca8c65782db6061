using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System.Collections.Concurrent;
using System.Text.Json;

namespace WelteTia;

/// <summary>
/// Provides the signed-in user's delegated Azure AD token to the page, which
/// cannot do the MSAL interactive flow itself: the browser has no
/// `window.authentication`, an MSAL.js popup terminates at
/// `about:blank#code=…`, and a system-browser redirect has no way to reach back
/// into that webview.
///
/// The app is a public client, so no client secrets are involved. MSAL is used
/// for Azure AD access tokens (SQL Server and Microsoft Graph).
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
public partial class TokenBridge
{
    // Interactive sign-in (which can wait on the user, e.g. to pick an account) is
    // given a deadline. If it is exceeded, the page gets a real error *while it can
    // still be caught* instead of waiting on its own timeout.
    private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the three pending fields below, which AcquireToken, its deadline callback and
    /// CancelInteractive touch from different threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds only the newest acquisition; completing it makes that call return an error instead of
    /// waiting on MSAL.
    /// </summary>
    private TaskCompletionSource<object> _pendingGiveUp;
    private string _giveUpReason = "";
    private CancellationTokenSource _pendingCts;

    /// <summary>
    /// One build task per client and tenant pair, shared by every caller; storing the Task means
    /// concurrent first calls build the application once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<CachedApp>> _apps =
        new(StringComparer.OrdinalIgnoreCase);

    private sealed class CachedApp
    {
        public CachedApp(IPublicClientApplication app, string clientId, string tenantId)
        { App = app; ClientId = clientId; TenantId = tenantId; }

        public IPublicClientApplication App { get; }
        public string ClientId { get; }
        public string TenantId { get; }
    }

    private static Task<CachedApp> GetOrCreateApp(string clientId, string tenantId)
    {
        // The NUL separator keeps pairs such as ("ab","c") and ("a","bc") from producing the same
        // key.
        var key = clientId + "\0" + tenantId;
        var task = _apps.GetOrAdd(key, _ => CreateCachedAppAsync(clientId, tenantId));
        // Do not let a transient Microsoft identity outage leave a permanently dead
        // application object in this long-running host process.
        if (task.IsFaulted || task.IsCanceled)
        {
            // Removes the entry only if it still maps to this faulted task, so a newer task
            // another caller added in the meantime is kept.
            _apps.TryRemove(new KeyValuePair<string, Task<CachedApp>>(key, task));
        }

        return task;
    }

    private static async Task<List<CachedApp>> BuiltAppsAsync()
    {
        var built = new List<CachedApp>();
        // Only applications already requested in this process are seen; a failed build is skipped
        // rather than failing the whole listing.
        foreach (var pending in _apps.Values)
        {
            try { built.Add(await pending.ConfigureAwait(false)); }
            catch { }  // a token source that never built has no accounts
        }

        return built;
    }

    private static async Task<CachedApp> CreateCachedAppAsync(string clientId, string tenantId)
    {
        var app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, tenantId)
            .WithDefaultRedirectUri()
            .Build();
        (await GetCacheHelperAsync().ConfigureAwait(false))?.RegisterCache(app.UserTokenCache);
        return new CachedApp(app, clientId, tenantId);
    }

    /// <summary>
    /// Lazy builds the cache helper once for the process, and every application registers against
    /// that same helper.
    /// </summary>
    private static readonly Lazy<Task<MsalCacheHelper>> _cacheHelperLazy =
        new(BuildCacheHelperAsync);

    private static Task<MsalCacheHelper> GetCacheHelperAsync() => _cacheHelperLazy.Value;

    private static async Task<MsalCacheHelper> BuildCacheHelperAsync()
    {
        try
        {
            var localApplicationData =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var cacheDirectory =
                Path.Combine(localApplicationData, "Telvirel", "DesktopApp");
            // The cache file sits under the per-user local application data folder, so each
            // Windows user has a separate token cache.
            var properties = new StorageCreationPropertiesBuilder("msal.cache", cacheDirectory).Build();
            return await MsalCacheHelper.CreateAsync(properties).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Persistent token cache unavailable: fall back to the in-memory cache
            // (the app then signs in fresh each launch rather than failing outright).
            return null;
        }
    }

    public async Task<string> AcquireToken(string clientId, string tenantId, string scope, bool silentOnly)
    {
        var cancellation = new CancellationTokenSource();
        // Continuations run asynchronously so completing this source under _lock never runs the
        // awaiting code inside the lock.
        var giveUp = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_lock)
        {
            // A page can safely retry after its own timeout. Retire the previous
            // in-flight acquisition instead of leaving stale sign-ins in the host.
            _pendingGiveUp?.TrySetResult(null);
            // Cancelling the previous source stops its MSAL call; that call then returns its own
            // cancellation error.
            _pendingCts?.Cancel();
            _pendingGiveUp = giveUp;
            _pendingCts = cancellation;
            // Winning a newer acquisition supersedes a cancellation that arrived
            // just before the previous attempt finished. Clearing only waits for
            // this lock, so an explicit Cancel during ownership remains sticky.
            _giveUpReason = "";
        }

        // One overall deadline for the interactive acquisition, cancelling the
        // MSAL call itself (not merely abandoning it) — otherwise an abandoned
        // sign-in keeps waiting indefinitely.
        using var interactiveDeadline = new CancellationTokenSource(InteractiveTimeout);
        // The deadline callback only records a reason and completes giveUp; cancelling the MSAL
        // call happens on the await path below.
        using var interactiveDeadlineRegistration = interactiveDeadline.Token.Register(() =>
        {
            lock (_lock) { _giveUpReason = $"Sign-in timed out after {InteractiveTimeout.TotalMinutes:0} minutes."; }
            giveUp.TrySetResult(null);
        });

        // AcquireAsync tries silent first (refresh token in the token cache) and
        // pops the browser only if the cache offers nothing.
        try
        {
            var acquireTask = AcquireAsync(clientId, tenantId, scope, silentOnly, cancellation.Token);

            // Whichever finishes first decides the result; a deadline, a cancel or a newer call
            // all complete giveUp.
            var winner = await Task.WhenAny(acquireTask, giveUp.Task);
            if (winner == giveUp.Task)
            {
                cancellation.Cancel();   // actually stop MSAL, not merely abandon it (see above)
                lock (_lock)
                {
                    // A reason left empty means a newer call retired this one, which reports as
                    // cancelled.
                    return JsonSerializer.Serialize(new { error =
                        string.IsNullOrEmpty(_giveUpReason) ? "Sign-in was cancelled." : _giveUpReason });
                }
            }

            // Awaiting here rethrows MSAL failures into the catch below instead of returning a
            // faulted task.
            return await acquireTask;
        }
        catch (Exception ex)
        {
            // Always flatten, so the page gets a readable message with the full cause.
            return JsonSerializer.Serialize(new { error = FlattenException(ex) });
        }
        finally
        {
            lock (_lock)
            {
                // A *newer* AcquireToken call replaces both of these pending fields
                // and then retires this (now superseded) one. Only the call that
                // still owns them clears them — otherwise this finally would erase
                // the *new* call's cancellation source and leave it unable to be
                // cancelled, exactly the hang class the deadline exists to prevent.
                if (_pendingGiveUp == giveUp)
                {
                    _pendingGiveUp = null;
                    _pendingCts = null;
                }
            }
            // Disposed only after the ownership check, so a newer call never holds a disposed
            // source in _pendingCts.
            cancellation.Dispose();
        }
    }

    // Aborts an in-flight interactive AcquireToken (so the task below doesn't hang
    // with no UI ever able to finish sign-in).
    public void CancelInteractive()
    {
        lock (_lock)
        {
            // The reason is set before completing giveUp, and both happen under the lock, so the
            // waiting call always reads this message.
            _giveUpReason = "Sign-in was cancelled.";
            _pendingGiveUp?.TrySetResult(null);
        }
    }

    private static async Task<string> AcquireAsync(
        string clientId,
        string tenantId,
        string scope,
        bool silentOnly,
        CancellationToken cancellationToken)
    {
        var built = await GetOrCreateApp(clientId, tenantId).ConfigureAwait(false);
        var app = built.App;

        // When several accounts are cached, silent acquisition always uses the first one.
        var accounts = await app.GetAccountsAsync();
        try
        {
            if (accounts.Any())
            {
                var silent = await app.AcquireTokenSilent(new[] { scope }, accounts.First())
                    .ExecuteAsync(cancellationToken);
                return silent.AccessToken;
            }
        }
        catch (MsalUiRequiredException)
        {
            // Fall through to interactive below.
        }

        // Silent-only callers get an empty result instead of a sign-in window.
        if (silentOnly) return string.Empty;

        // Cancellation reaches the interactive call through this token, which is how the deadline
        // and CancelInteractive close the sign-in window.
        var interactive = await app.AcquireTokenInteractive(new[] { scope })
            // Show the account picker every time. MSAL's default Prompt.NoPrompt
            // silently reuses the last-used account and never says *which* account
            // it picked. This only ever runs after silent acquisition has already
            // failed, so it costs nothing except never silently picking the wrong
            // account.
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(cancellationToken);
        return interactive.AccessToken;
    }

    /// <summary>
    /// Non-interactively mints a token for a host-owned request.
    /// <paramref name="forceRefresh"/> is for one broken exchange, never for
    /// polling.
    /// </summary>
    public static async Task<string> AcquireTokenSilentForHost(
        string clientId,
        string tenantId,
        string scope,
        bool forceRefresh)
    {
        var built = await GetOrCreateApp(clientId, tenantId).ConfigureAwait(false);
        var app = built.App;

        // Requires an already cached account; with none it throws at once and never attempts a
        // sign-in.
        var account = (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault()
            ?? throw new InvalidOperationException(
                "The sign-in for this API is gone (signed out, or never completed). Sign in again, then re-run.");

        try
        {
            var silent = await app.AcquireTokenSilent(new[] { scope }, account)
                .WithForceRefresh(forceRefresh)
                .ExecuteAsync()
                .ConfigureAwait(false);
            return silent.AccessToken;
        }
        catch (MsalUiRequiredException e)
        {
            // A host request has no user at the keyboard, so it never pops a
            // sign-in window; it fails with a clear message instead.
            throw new InvalidOperationException(
                "The sign-in for this API expired and cannot be renewed without you (" + e.ErrorCode +
                "). Sign in again, then re-run.", e);
        }
    }
}
