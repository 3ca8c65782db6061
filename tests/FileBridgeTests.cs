/*
 * Exercises the file calls of the standalone bridge host against a scratch folder. It covers named
 * encodings, byte ranges, metadata, listing, chunked uploads, zipping, text search and opening
 * with the shell. The synchronous calls report failure by throwing COMException, with the
 * bracketed operation name and exception type in the message. The async calls return a JSON object
 * with an error property instead.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using static LanroNo.Tests.Bridge;

namespace LanroNo.Tests;

public class FileBridgeTests
{
    readonly StandaloneBridgeHost _host = NewHost();
    readonly string _dir = TempDir();

    [Fact]
    public void Files_are_written_read_listed_and_deleted_through_the_bridge()
    {
        var text = Path.Combine(_dir, "notes", "a.txt");
        _host.WriteFile(text, "héllo\nworld", "");
        // An empty encoding writes UTF-8 with no byte-order mark, so the file bytes equal the
        // plain UTF-8 encoding.
        Assert.Equal(Encoding.UTF8.GetBytes("héllo\nworld"), File.ReadAllBytes(text)); // no BOM
        Assert.Equal("héllo\nworld", _host.ReadFile(text, "utf-8"));

        var legacy = Path.Combine(_dir, "legacy.csv");
        _host.WriteFile(legacy, "café", "windows-1252");
        // windows-1252 stores é as the single byte 0xE9, so the four characters of café become
        // four bytes.
        Assert.Equal([0x63, 0x61, 0x66, 0xE9], File.ReadAllBytes(legacy));
        Assert.Equal("café", _host.ReadFile(legacy, "windows-1252"));
        File.Delete(legacy);

        var bytes = Path.Combine(_dir, "b.bin");
        _host.WriteFile(bytes, Convert.ToBase64String([0, 1, 2, 3, 4, 5]), "base64");
        Assert.Equal("AAECAwQF", _host.ReadFile(bytes, "base64"));
        // Offset and length are passed as strings. Offset 2 with length 2 gives bytes 2 and 3.
        // Offset 4 with length 100 is cut at the 6-byte end and yields only bytes 4 and 5.
        Assert.Equal(Convert.ToBase64String([2, 3]), _host.ReadFileRange(bytes, "2", "2"));
        Assert.Equal(Convert.ToBase64String([4, 5]), _host.ReadFileRange(bytes, "4", "100"));

        var meta = Json(_host.ReadFileMetadata(bytes));
        Assert.False(meta.GetProperty("isDirectory").GetBoolean());
        Assert.Equal(6, meta.GetProperty("size").GetInt64());
        Assert.True(DateTime.TryParse(meta.GetProperty("modified").GetString(), out _));
        Assert.True(Json(_host.ReadFileMetadata(Path.Combine(_dir, "notes"))).GetProperty("isDirectory").GetBoolean());

        var list = Json(_host.ListDir(_dir)).EnumerateArray().ToList();
        // The listing is expected in name order. legacy.csv was deleted above and x/y is made
        // later, so only two entries remain.
        Assert.Equal(["b.bin", "notes"], list.Select(e => e.GetProperty("name").GetString()));
        Assert.True(list[1].GetProperty("isDirectory").GetBoolean());

        var made = Path.Combine(_dir, "x", "y");
        _host.EnsureDir(made);
        Assert.Equal("true", _host.PathExists(made));
        _host.DeleteFile(text);
        Assert.Equal("false", _host.PathExists(text));
        Assert.Equal("[]", _host.GetLastDroppedFilePaths());
    }

    [Fact]
    public void A_missing_file_is_a_rejected_call_naming_the_operation()
    {
        var error = Assert.Throws<COMException>(() => _host.ReadFileMetadata(Path.Combine(_dir, "nothing")));
        Assert.StartsWith("[ReadFileMetadata] FileNotFoundException", error.Message);
        Assert.Throws<COMException>(() => _host.ReadFile(Path.Combine(_dir, "nothing"), ""));
    }

    [Fact]
    public void A_payload_sent_in_chunks_is_reassembled_for_the_write()
    {
        _host.BeginTransfer("upload-1");
        _host.SendChunk("upload-1", "chunked ");
        _host.SendChunk("upload-1", "content");
        // Chunks keep their send order with zero-based indexes, so index 1 is the second chunk.
        Assert.Equal("2", _host.GetChunkCount("upload-1"));
        Assert.Equal("content", _host.GetChunk("upload-1", "1"));

        var target = Path.Combine(_dir, "big.txt");
        // Content that is a marker object with __chunked and a transferId makes the write join the
        // stored chunks in send order instead of writing the marker text.
        _host.WriteFile(target, "{\"__chunked\":true,\"transferId\":\"upload-1\"}", "");
        Assert.Equal("chunked content", File.ReadAllText(target));
        // Reassembly consumes the transfer.
        Assert.Throws<InvalidOperationException>(() => _host.GetChunkCount("upload-1"));
    }

    [Fact]
    public async Task A_folder_is_zipped_with_paths_relative_to_it()
    {
        var source = Path.Combine(_dir, "src");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "bb");
        var zip = Path.Combine(_dir, "out", "src.zip");
        // This file lies beside the source folder, not in it, so the archive must still count only
        // two files.
        File.WriteAllText(Path.Combine(_dir, "stale"), "");

        var result = Json(await _host.ZipFolder(source, zip));
        Assert.Equal(2, result.GetProperty("files").GetInt32());
        Assert.Equal(new FileInfo(zip).Length, result.GetProperty("bytes").GetInt64());
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["a.txt", "sub/b.txt"], archive.Entries.Select(e => e.FullName).Order());

        // A second zip replaces the first, and a missing source is an {error}.
        Assert.Equal(2, Json(await _host.ZipFolder(source, zip)).GetProperty("files").GetInt32());
        Assert.Contains("DirectoryNotFoundException", Json(await _host.ZipFolder(Path.Combine(_dir, "none"), zip)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Text_is_searched_in_the_included_files_and_a_bad_regex_is_reported()
    {
        File.WriteAllText(Path.Combine(_dir, "config.json"), "{\n  \"needle\": 1\n}");
        File.WriteAllText(Path.Combine(_dir, "readme.md"), "needle here too");

        var result = Json(await _host.SearchText(_dir, "{\"query\":\"NEEDLE\",\"include\":\"*.json\"}"));
        var match = Assert.Single(result.GetProperty("matches").EnumerateArray());
        Assert.Equal("config.json", match.GetProperty("path").GetString());
        Assert.Equal(2, match.GetProperty("line").GetInt32());

        var regex = Json(await _host.SearchText(_dir, "{\"query\":\"need(le\",\"regex\":true}"));
        Assert.StartsWith("Not a valid regular expression", regex.GetProperty("error").GetString());
        // Options with no query come back as an ArgumentException inside the error string.
        Assert.Contains("ArgumentException", Json(await _host.SearchText(_dir, "{}")).GetProperty("error").GetString());
    }

    [Fact]
    public void Opening_refuses_programs_and_missing_paths()
    {
        var program = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(program, "");
        // An .exe is refused by name before launch, while a missing path surfaces as
        // FileNotFoundException. Both reach the caller as COMException.
        Assert.Contains("InvalidOperationException: Refusing to open 'setup.exe'",
            Assert.Throws<COMException>(() => _host.OpenExternal(program)).Message);
        Assert.Contains("FileNotFoundException",
            Assert.Throws<COMException>(() => _host.OpenExternal(Path.Combine(_dir, "gone.pdf"))).Message);
    }
}
