using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelteTia;

/// <summary>
/// The page's access to local files: reads and writes on its behalf, the files last dropped onto
/// it, and the folder and file pickers owned by the host window.
/// </summary>
public sealed class FileBridge
{
    private readonly Func<IntPtr> _hwnd;
    private string[] _lastDropped = [];

    // Windows code pages such as windows-1252 are named as encodings as well as UTF-16 and ASCII.
    static FileBridge() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// A bridge made with no page (a null core) simply gets no drops. The window handle is read
    /// only when a dialog opens, because it may not exist yet while the host is being built.
    /// </summary>
    public FileBridge(CoreWebView2? core, Func<IntPtr> hwnd)
    {
        _hwnd = hwnd;
        if (core == null) return;
        // The page hands dropped files over with chrome.webview.postMessageWithAdditionalObjects;
        // each one arrives as a CoreWebView2File carrying its full path. Messages without files
        // leave the last drop as it was.
        core.WebMessageReceived += (_, e) =>
        {
            var paths = e.AdditionalObjects?.OfType<CoreWebView2File>().Select(f => f.Path).ToArray();
            if (paths is { Length: > 0 }) _lastDropped = paths;
        };
    }

    public string GetLastDroppedFilePaths() => JsonSerializer.Serialize(_lastDropped);

    /// <summary>
    /// "base64" gives the bytes as base64; "" or "utf-8" reads UTF-8; any other name reads that
    /// encoding.
    /// </summary>
    public string ReadFile(string filePath, string encoding)
    {
        if (IsBase64(encoding)) return Convert.ToBase64String(File.ReadAllBytes(filePath));
        return File.ReadAllText(filePath, TextEncoding(encoding));
    }

    /// <summary>
    /// Base64 of at most byteLength bytes from byteOffset; fewer when the file ends first.
    /// </summary>
    public string ReadFileRange(string filePath, string byteOffset, string byteLength)
    {
        var offset = long.Parse(byteOffset);
        var length = int.Parse(byteLength);
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[(int)Math.Max(0, Math.Min(length, stream.Length - offset))];
        stream.Seek(offset, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        return Convert.ToBase64String(buffer);
    }

    public string ReadFileMetadata(string filePath)
    {
        FileSystemInfo info = Directory.Exists(filePath) ? new DirectoryInfo(filePath)
            : File.Exists(filePath) ? new FileInfo(filePath)
            : throw new FileNotFoundException($"Nothing at {filePath}.", filePath);
        return JsonSerializer.Serialize(new
        {
            path = info.FullName,
            isDirectory = info is DirectoryInfo,
            size = (info as FileInfo)?.Length ?? 0,
            created = info.CreationTimeUtc.ToString("o"),
            modified = info.LastWriteTimeUtc.ToString("o")
        });
    }

    /// <summary>
    /// Creates the folder first. Text is written as UTF-8 without a byte-order mark unless another
    /// encoding is named; "base64" writes the decoded bytes.
    /// </summary>
    public void WriteFile(string filePath, string content, string encoding)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (folder != null) Directory.CreateDirectory(folder);
        if (IsBase64(encoding)) File.WriteAllBytes(filePath, Convert.FromBase64String(content));
        else File.WriteAllText(filePath, content, TextEncoding(encoding));
    }

    public void DeleteFile(string filePath) => File.Delete(filePath);

    public void EnsureDir(string dirPath) => Directory.CreateDirectory(dirPath);

    public bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>Folders and files of one folder, ordered by name.</summary>
    public string ListDir(string dirPath)
    {
        var entries = new DirectoryInfo(dirPath).EnumerateFileSystemInfos()
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(i => new
            {
                name = i.Name,
                isDirectory = i is DirectoryInfo,
                size = (i as FileInfo)?.Length ?? 0,
                modified = i.LastWriteTimeUtc.ToString("o")
            });
        return JsonSerializer.Serialize(entries);
    }

    /// <summary>The chosen folder, or "" when the dialog is cancelled.</summary>
    public string PickFolder(string title)
    {
        using var dialog = new FolderBrowserDialog { Description = title, UseDescriptionForTitle = true };
        return dialog.ShowDialog(new Owner(_hwnd())) == DialogResult.OK ? dialog.SelectedPath : "";
    }

    /// <summary>A JSON array of the chosen files, [] when the dialog is cancelled.</summary>
    public string PickFiles(string title)
    {
        using var dialog = new OpenFileDialog { Title = title, Multiselect = true };
        return JsonSerializer.Serialize(dialog.ShowDialog(new Owner(_hwnd())) == DialogResult.OK ? dialog.FileNames : []);
    }

    private static bool IsBase64(string? encoding) => string.Equals(encoding, "base64", StringComparison.OrdinalIgnoreCase);

    private static Encoding TextEncoding(string? encoding)
        => string.IsNullOrEmpty(encoding) || string.Equals(encoding, "utf-8", StringComparison.OrdinalIgnoreCase)
            ? new UTF8Encoding(false)
            : Encoding.GetEncoding(encoding);

    /// <summary>Lets a dialog be owned by the host window's handle.</summary>
    private sealed class Owner(IntPtr handle) : IWin32Window
    {
        public IntPtr Handle => handle;
    }
}
