using System.IO.Compression;
using System.Text.Json;

namespace WelteTia;

/// <summary>
/// Zips a folder for the page, for example to hand a workspace's outputs on as one file.
/// </summary>
public static class FolderArchive
{
    /// <summary>
    /// Every file under sourceDir goes in under its path relative to that folder. An older zip at
    /// zipPath is replaced and its folder created. The files are listed before the zip is opened,
    /// so a zip written inside the source folder never holds itself.
    /// </summary>
    public static string Create(string sourceDir, string zipPath)
    {
        if (!Directory.Exists(sourceDir))
            throw new DirectoryNotFoundException($"There is no folder at {sourceDir}.");
        var target = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Delete(target);
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        using (var zip = ZipFile.Open(target, ZipArchiveMode.Create))
        {
            foreach (var file in files)
                zip.CreateEntryFromFile(file, Path.GetRelativePath(sourceDir, file).Replace('\\', '/'));
        }
        return JsonSerializer.Serialize(new { zipPath = target, files = files.Length, bytes = new FileInfo(target).Length });
    }
}
