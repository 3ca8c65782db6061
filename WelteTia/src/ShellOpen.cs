using System.Diagnostics;

namespace WelteTia;

/// <summary>
/// Launches URLs with the OS default browser and local paths with their default handler.
/// URIs are validated in .NET so a web page can never slip something through a
/// browser bridge.
/// </summary>
public static class ShellOpen
{
    /// <summary>
    /// Accepts only absolute http or https URLs; anything else, including file paths and other
    /// schemes, throws before any process is started.
    /// </summary>
    public static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Only http(s) URLs can be opened in the browser.");
        }

        // AbsoluteUri is the normalised form Uri parsed, so the shell receives what was validated
        // rather than the caller's raw text.
        Start(parsed.AbsoluteUri);
    }

    /// <summary>
    /// Opens a generated document or link with the OS default handler (the default
    /// browser, PDF viewer, image viewer or Excel for .html/.pdf/.xlsx/images),
    /// validating an explicit allow-list of extensions rather than a deny-list: only
    /// folders, http(s) URLs, and the document types reports produce may be opened.
    /// </summary>
    public static void Open(string pathOrUrl)
    {
        // Web links are tried first, so an http(s) string is never looked up as a file or folder.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            Start(uri.AbsoluteUri);
            return;
        }

        if (Directory.Exists(pathOrUrl))
        {
            Start(pathOrUrl);
            return;
        }

        if (File.Exists(pathOrUrl))
        {
            var extension = Path.GetExtension(pathOrUrl);
            // The comparer ignores case, so ".PDF" and ".pdf" both pass; a file with no extension
            // yields an empty string, which is not in the set and is refused.
            if (!DocumentExtensions.Contains(extension))
            {
                throw new InvalidOperationException(
                    $"Refusing to open '{Path.GetFileName(pathOrUrl)}': only documents, folders and web links can be opened from Telvirel.");
            }

            Start(pathOrUrl);
            return;
        }

        // Reached for a missing path and for any non-http(s) URI, so other schemes end here
        // without being opened.
        throw new FileNotFoundException($"Nothing to open at: {pathOrUrl}");
    }

    private static void Start(string target)
    {
        // UseShellExecute hands the file, folder or URL to the OS default handler.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".html", ".htm", ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".svg",
        ".csv", ".txt", ".json", ".md", ".xml", ".xlsx", ".xlsm", ".xls", ".docx", ".pptx"
    };
}
