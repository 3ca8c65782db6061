using Microsoft.Web.WebView2.Core;

namespace LanroNo;

/// <summary>
/// Supplies the ONE <see cref="CoreWebView2Environment"/> for this process.
///
/// <para>A WebView2 environment is the runtime plus ONE user-data folder, so
/// every host in the process shares this one. Asking for a different folder
/// once the environment exists is refused instead of building a second
/// environment.</para>
///
/// <para><b>Concurrency.</b> Callers that arrive before the first call
/// completes receive the same task and share it.</para>
/// </summary>
internal static class WebView2EnvironmentFactory
{
    private static Task<CoreWebView2Environment>? _instance;
    private static string? _folder;

    /// <summary>
    /// The process-wide environment for <paramref name="userDataFolder"/>,
    /// creating it on first use.
    /// </summary>
    public static Task<CoreWebView2Environment> GetOrCreateAsync(string userDataFolder)
    {
        // The task is cached under the lock, not awaited in it, so
        // simultaneous callers share the same task.
        lock (Gate)
        {
            if (_instance != null)
            {
                // The folder comparison ignores case, matching Windows paths, so "C:\Data" and
                // "c:\data" count as the same folder.
                if (!string.Equals(_folder, userDataFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"A WebView2 environment already exists for '{_folder}'; a second user-data " +
                        $"folder ('{userDataFolder}') is not supported in one process.");
                }

                return _instance;
            }

            // The folder is recorded with the task, so a later caller passing a different folder
            // is refused even if creation is still running or has failed.
            _folder = userDataFolder;
            // The task is stored as returned, so a creation failure stays cached and every later
            // caller receives the same faulted task.
            // The flags keep a page rendering and its timers running while its window is covered or
            // off-screen, as a run page's window always is.
            var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments:
                "--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows " +
                "--disable-renderer-backgrounding --disable-background-timer-throttling");
            _instance = CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            return _instance;
        }
    }

    private static readonly object Gate = new();
}
