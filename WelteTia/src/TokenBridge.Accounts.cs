using System.Text;
using System.Text.Json;

namespace WelteTia;

public partial class TokenBridge
{
    /// <summary>Each signed-in Entra account, with the tenant and client it is
    /// cached under — so the sign-in a given Telvirel install actually uses can be
    /// told apart from an unrelated tenant the same person is also signed in to.</summary>
    public async Task<string> GetSignedInAccounts()
    {
        try
        {
            var accounts = new List<object>();
            // Covers only applications built in this process, so an account in the persisted cache
            // shows up only once its client and tenant has been requested.
            foreach (var built in await BuiltAppsAsync().ConfigureAwait(false))
            {
                foreach (var account in await built.App.GetAccountsAsync())
                {
                    accounts.Add(new { username = account.Username, tenantId = built.TenantId, clientId = built.ClientId });
                }
            }

            return JsonSerializer.Serialize(accounts);
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { error = FlattenException(ex) }); }
    }

    /// <summary>
    /// Sign out of every account this app has cached (forces a fresh interactive
    /// sign-in on the next <see cref="AcquireToken"/>) — useful if the cached
    /// session ever gets stuck rather than making that state hard to escape.
    /// </summary>
    public async Task<string> SignOutAll()
    {
        try
        {
            var removed = 0;
            foreach (var built in await BuiltAppsAsync().ConfigureAwait(false))
            {
                foreach (var account in await built.App.GetAccountsAsync())
                {
                    // Removes accounts one by one; a failure partway leaves the rest and skips
                    // clearing the cached applications.
                    await built.App.RemoveAsync(account);
                    removed++;
                }
            }

            // Clearing the dictionary does not cancel or dispose build tasks still in flight; they
            // are simply no longer returned.
            _apps.Clear();   // force fresh builds (fresh in-memory cache) after sign-out
            try
            {
                (await GetCacheHelperAsync().ConfigureAwait(false))?.Clear();  // also wipe the persisted file cache
            }
            catch (Exception) { }  // wiping the persisted cache is best-effort

            return JsonSerializer.Serialize(new { removed });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { error = FlattenException(ex) }); }
    }

    private static string FlattenException(Exception ex)
    {
        // Include the inner-exception chain (AggregateException → HttpRequestException →
        // IOException/SocketException) — the raw base message alone can hide the real
        // cause. Each entry names the exception type as well as its message.
        var sb = new StringBuilder();
        // Follows only InnerException, so an AggregateException contributes its first inner
        // exception and not the others.
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (sb.Length > 0) sb.Append(" -> ");
            // Example: "HttpRequestException: Connection failed -> SocketException: No such host
            // is known".
            sb.Append($"{current.GetType().Name}: {current.Message}");
        }
        return sb.ToString();
    }
}
