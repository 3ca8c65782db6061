/*
 * Parses HTTP/1.1 requests from a stream into LoopbackHttpRequest objects with method, path,
 * headers and a UTF-8 body. ReadLineAsync, ReadBytesAsync and FillAsync share one 16 KB buffer
 * whose unconsumed bytes lie between _start and _end. Bytes read ahead while scanning headers
 * therefore go to the body reader instead of being lost. That window also survives between calls,
 * so calling ReadRequestAsync again on the same instance continues with the next request on the
 * stream. A null result means the stream ended or the request line was malformed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelteTia
{
    // Minimal buffered HTTP/1.1 request reader:
    // Content-Length OR chunked bodies, 64 MB cap. Reads the stream in
    // buffered blocks, never a byte at a time.
    public sealed class LoopbackHttpReader
    {
        private readonly int _maxBodyBytes;
        private readonly Stream _stream;
        /// <summary>
        /// Bytes from _start up to _end have been read from the stream but not yet consumed; both
        /// indexes return to zero whenever that window empties.
        /// </summary>
        private readonly byte[] _buf = new byte[16384];
        private int _start, _end;
        public LoopbackHttpReader(Stream stream, int maxBodyBytes = 64 * 1024 * 1024)
        {
            _stream = stream;
            _maxBodyBytes = maxBodyBytes;
        }
        public async Task<LoopbackHttpRequest> ReadRequestAsync()
        {
            var line = await ReadLineAsync().ConfigureAwait(false);
            while (line != null && line.Length == 0)
                line = await ReadLineAsync().ConfigureAwait(false);   // RFC 7230 §3.5 leading CRLF
            if (line == null)
                return null;
            // The request line is split on single spaces, so "GET /a HTTP/1.1" gives method GET
            // and path /a. The version part is ignored, and a line with fewer than two parts ends
            // the read with null.
            var rl = line.Split(' ');
            if (rl.Length < 2)
                return null;
            var req = new LoopbackHttpRequest { Method = rl[0].ToUpperInvariant(), Path = rl[1] };
            while (true)
            {
                var h = await ReadLineAsync().ConfigureAwait(false);
                if (h == null)
                    return null;
                if (h.Length == 0)
                    break;
                // A line without a colon, or starting with one, is dropped. A repeated header name
                // keeps only its last value, because the dictionary entry is overwritten.
                var c = h.IndexOf(':');
                if (c > 0)
                    req.Headers[h.Substring(0, c).Trim()] = h.Substring(c + 1).Trim();
            }
            if (string.Equals(req.Header("transfer-encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                var bodyBuf = new MemoryStream();
                while (true)
                {
                    var size = await ReadLineAsync().ConfigureAwait(false);
                    if (size == null)
                        return null;
                    // Chunk size is hex, with any ";ext" part discarded, so "1a;x=y" gives 26. A
                    // non-hex size throws FormatException to the caller.
                    // Read as 64-bit, so eight hex digits with the high bit set stay positive and
                    // meet the size cap below.
                    var n = Convert.ToInt64(size.Split(';')[0].Trim(), 16);
                    if (n == 0)
                    {
                        await ReadLineAsync().ConfigureAwait(false); // trailing CRLF (trailers unsupported)
                        break;
                    }
                    // The cap covers the whole decoded body and is checked before the chunk is
                    // read: with the 64 MB default, 60 MB already buffered plus a 5 MB chunk is
                    // flagged. The request is then returned with BodyTooLarge set and no Body, and
                    // the remaining body bytes stay unread.
                    if (bodyBuf.Length + n > _maxBodyBytes)
                    {
                        req.BodyTooLarge = true;
                        return req;
                    }
                    var chunk = await ReadBytesAsync((int)n).ConfigureAwait(false);
                    if (chunk == null)
                        return null;
                    bodyBuf.Write(chunk, 0, chunk.Length);
                    await ReadLineAsync().ConfigureAwait(false);     // CRLF after chunk data
                }
                req.Body = Encoding.UTF8.GetString(bodyBuf.ToArray());
            }
            else
            {
                // A missing, non-numeric or negative Content-Length leaves len at zero or below,
                // so the request is returned with no body.
                int.TryParse(req.Header("content-length"), out var len);
                if (len > 0)
                {
                    if (len > _maxBodyBytes)
                    {
                        req.BodyTooLarge = true;
                        return req;
                    }
                    var b = await ReadBytesAsync(len).ConfigureAwait(false);
                    if (b == null)
                        return null;
                    req.Body = Encoding.UTF8.GetString(b);
                }
            }
            return req;
        }
        // Compacts the unconsumed region to the front if the read buffer is full,
        // then asks the stream for more bytes. False = clean EOF.
        private async Task<bool> FillAsync()
        {
            // An empty window is reset first, so a fully consumed buffer is reused from the start
            // instead of being treated as full.
            if (_start > 0 && _start == _end)
                _start = _end = 0;
            if (_end == _buf.Length)
            {
                // With _start at zero the whole buffer holds one unfinished line, so false is
                // returned and ReadLineAsync reports it as null, the same as end of stream.
                if (_start == 0)
                    return false;   // a single line can't exceed the buffer
                Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }
            var n = await _stream.ReadAsync(_buf, _end, _buf.Length - _end).ConfigureAwait(false);
            if (n <= 0)
                return false;
            _end += n;
            return true;
        }
        // CRLF-terminated ASCII line, no terminator returned. null = EOF.
        private async Task<string> ReadLineAsync()
        {
            while (true)
            {
                for (var i = _start; i < _end; i++)
                {
                    if (_buf[i] != '\n')
                        continue;
                    var len = i - _start;
                    // A bare LF also ends a line; a CR just before it is dropped, so "Host: a\r\n"
                    // yields "Host: a".
                    if (len > 0 && _buf[i - 1] == '\r')
                        len--;
                    var s = Encoding.ASCII.GetString(_buf, _start, len);
                    _start = i + 1;
                    return s;
                }
                if (!await FillAsync().ConfigureAwait(false))
                    return null;
            }
        }
        /// <summary>
        /// Returns exactly count bytes, taking whatever is still buffered first and then refilling
        /// _buf from offset zero. If the stream ends before count bytes arrive, the partial data is
        /// discarded and null is returned.
        /// </summary>
        private async Task<byte[]> ReadBytesAsync(int count)
        {
            var result = new byte[count];
            var filled = 0;
            while (filled < count)
            {
                if (_start < _end)
                {
                    var take = Math.Min(count - filled, _end - _start);
                    Buffer.BlockCopy(_buf, _start, result, filled, take);
                    _start += take;
                    filled += take;
                }
                else
                {
                    _start = _end = 0;
                    var n = await _stream.ReadAsync(_buf, 0, _buf.Length).ConfigureAwait(false);
                    if (n <= 0)
                        return null;
                    _end = n;
                }
            }
            return result;
        }
    }
}
