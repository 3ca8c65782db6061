using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace WelteTia
{
    /// <summary>
    /// Chunked string transfer for the WebView2 bridge.
    /// Splits large strings into chunks stored per transfer;
    /// the client fetches them via GetChunk(transferId, index) and reassembles.
    /// </summary>
    public static class ChunkedTransfer
    {
        /// <summary>Default 10MB chunks.</summary>
        public const int DefaultChunkSize = 10 * 1024 * 1024;

        /// <summary>Only chunk strings larger than 50MB — below that, single response is fine.</summary>
        public const int ChunkThreshold = 50 * 1024 * 1024;

        /// <summary>Absolute max string length — 250MB.</summary>
        public const int MaxStringLength = 250 * 1024 * 1024;

        /// <summary>
        /// Keyed by transfer ID. An entry stays until Reassemble or Clear removes it. The lists
        /// inside are plain List&lt;string&gt;.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<string>> _store = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Split a large string into chunks. If under threshold, returns the original string.
        /// </summary>
        public static string ReturnChunked(string result, int chunkSize = DefaultChunkSize)
        {
            // Null returns "". Strings of 50 MB or less come back unchanged, without a wrapper.
            if (result == null || result.Length <= ChunkThreshold)
                return result ?? "";

            // E.g. a 300 MB string throws "300 MB exceeds the 250 MB processing limit".
            if (result.Length > MaxStringLength)
                throw new System.InvalidOperationException(
                    $"Content too large: {result.Length / (1024*1024)} MB exceeds the 250 MB processing limit.");

            string transferId = Guid.NewGuid().ToString("N");
            var chunks = new List<string>();

            // chunkSize must be positive or i never advances. E.g. 55 MB in 10 MB chunks gives 6
            // chunks, the last 5 MB.
            for (int i = 0; i < result.Length; i += chunkSize)
            {
                int len = Math.Min(chunkSize, result.Length - i);
                chunks.Add(result.Substring(i, len));
            }

            _store[transferId] = chunks;
            // Hand-built JSON; the "N" GUID is 32 hex digits, so it needs no escaping. Key order
            // must match the prefix ResolveIfChunked checks.
            return $"{{\"__chunked\":true,\"transferId\":\"{transferId}\",\"chunkCount\":{chunks.Count},\"totalLength\":{result.Length}}}";
        }

        /// <summary>Starts an empty transfer.</summary>
        public static void Begin(string transferId)
        {
            // An existing transfer with the same ID is replaced by an empty one.
            _store[transferId] = new List<string>();
        }

        /// <summary>Adds a chunk to a transfer.</summary>
        public static void AddChunk(string transferId, string chunk)
        {
            if (!_store.TryGetValue(transferId, out var chunks))
                throw new InvalidOperationException("No transfer with ID \"" + transferId + "\"");
            chunks.Add(chunk);
        }

        /// <summary>Joins all chunks, removes the transfer, returns the full string.</summary>
        public static string Reassemble(string transferId)
        {
            // Removed on read, so a second Reassemble of the same ID throws.
            if (!_store.TryRemove(transferId, out var chunks))
                throw new InvalidOperationException("No transfer with ID \"" + transferId + "\"");
            // An empty transfer yields "", and a single chunk is returned without copying.
            if (chunks.Count == 0) return "";
            if (chunks.Count == 1) return chunks[0];
            int totalLen = 0;
            // Summed first so the builder allocates once. Totals stay within int because
            // ReturnChunked caps input at 250 MB.
            foreach (var c in chunks) totalLen += c.Length;
            var sb = new StringBuilder(totalLen);
            foreach (var c in chunks) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>If the string is a chunked JSON wrapper, reassemble. Otherwise return as-is.</summary>
        public static string ResolveIfChunked(string json)
        {
            // A cheap ordinal prefix check before parsing. It only matches the exact key order
            // ReturnChunked writes.
            if (json != null && json.StartsWith("{\"__chunked\":", StringComparison.Ordinal))
            {
                try
                {
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        if (root.TryGetProperty("__chunked", out var chkProp) && chkProp.ValueKind == JsonValueKind.True)
                        {
                            if (root.TryGetProperty("transferId", out var tidProp))
                                return Reassemble(tidProp.GetString());
                        }
                    }
                }
                // Only a parse failure means it is not chunked JSON; a failed reassembly of a real
                // wrapper goes to the caller rather than passing the wrapper off as the content.
                catch (JsonException) { /* not chunked JSON, return as-is */ }
            }
            return json ?? "";
        }

        /// <summary>Returns one chunk of a transfer.</summary>
        public static string GetChunk(string transferId, int index)
        {
            if (!_store.TryGetValue(transferId, out var chunks))
                throw new InvalidOperationException("No transfer with ID \"" + transferId + "\"");
            if (index < 0 || index >= chunks.Count)
                throw new ArgumentOutOfRangeException("index", $"Index {index} out of range (0..{chunks.Count - 1})");
            return chunks[index];
        }

        /// <summary>Returns the number of chunks in a transfer.</summary>
        public static int GetChunkCount(string transferId)
        {
            if (!_store.TryGetValue(transferId, out var chunks))
                throw new InvalidOperationException("No transfer with ID \"" + transferId + "\"");
            return chunks.Count;
        }

        /// <summary>Remove a completed transfer.</summary>
        public static void Clear(string transferId)
        {
            // An unknown ID is a no-op.
            _store.TryRemove(transferId, out _);
        }
    }
}
