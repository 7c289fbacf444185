/*
 * Writes one HTTP/1.1 response to a network stream and declares the result shapes for request
 * authentication, Range header parsing and remote streaming plans. SendResponseAsync opens and
 * positions any file to stream before anything is written. If that fails, the response becomes an
 * Err response and the connection is marked to close. It then writes the status line and headers,
 * followed by either file bytes copied through a pooled buffer or the buffered body. It returns
 * whether the whole response went out.
 */
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HiddenPadWin.Core;

public sealed partial class HttpControlServer : IDisposable
{
    public sealed record WanStreamPlan(
        int    Status,
        string? FilePath,
        long   Offset,
        long   Length,
        string? ContentType,
        string? FileName,
        string? Error);

    /// <summary>
    /// SkewServerTime and SkewServerProof default to null, so constructions that omit them leave
    /// both unset.
    /// </summary>
    private readonly record struct AuthResult(
        bool    Allowed,
        string? DeviceId,
        string? ExpectedBodySha256,
        bool    HasNonce,
        string? Nonce = null,
        string? ErrorCode = null,
        long?   SkewServerTime = null,
        string? SkewServerProof = null);

    public readonly record struct RangeParseResult(
        RangeParseStatus Status,
        long             Start,
        long             End);

    /// <summary>
    /// None is 0, so a default RangeParseResult reports None with Start and End at 0.
    /// </summary>
    public enum RangeParseStatus
    {
        None = 0,
        Satisfiable = 1,
        Unsatisfiable = 2,
        Malformed = 3,
    }

    private static async Task<bool> SendResponseAsync(NetworkStream stream, HttpResp resp, bool keepAlive, CancellationToken ct)
    {
        // Streaming support. When resp.StreamFilePath is set, the body bytes
        // are streamed from disk in 256 KB chunks instead of being buffered in
        // memory. Content-Length is taken from HttpResp.StreamByteLength when the
        // caller sets it, otherwise from the file length. For non-streaming
        // responses Content-Length defaults to body length.
        FileStream? src = null;
        if (resp.StreamFilePath != null)
        {
            try
            {
                // The 256 KB file buffer matches the copy chunk size, and FileShare.ReadWrite lets
                // the open succeed while other handles read or write the file.
                src = new FileStream(resp.StreamFilePath, FileMode.Open, FileAccess.Read,
                                     FileShare.ReadWrite, 256 * 1024, useAsync: true);
                // Zero and negative offsets skip the seek, so the read starts at the file's
                // beginning.
                if (resp.StreamStartOffset > 0)
                {
                    src.Seek(resp.StreamStartOffset, SeekOrigin.Begin);
                }
            }
            catch
            {
                // Disposal is wrapped so its own failure cannot escape this catch.
                try { src?.Dispose(); } catch { }
                src = null;
                resp = Err("file unavailable", HttpStatusNotFound, false);
                keepAlive = false;
            }
        }
        try
        {
            // Unlisted codes still get the reason "OK", so 302 would go out as "302 OK".
            string status = resp.StatusCode switch
            {
                200 => "OK",
                204 => "No Content",
                206 => "Partial Content",
                400 => "Bad Request",
                401 => "Unauthorized",
                403 => "Forbidden",
                404 => "Not Found",
                409 => "Conflict",
                413 => "Payload Too Large",
                416 => "Range Not Satisfiable",
                429 => "Too Many Requests",
                500 => "Internal Server Error",
                501 => "Not Implemented",
                503 => "Service Unavailable",
                507 => "Insufficient Storage",
                _ => "OK"
            };
            // A 1,000,000-byte file with StreamByteLength 65,536 sends 65,536 bytes. With
            // StreamByteLength null it sends the full file length, whatever the start offset.
            long contentLength = src == null
                ? resp.Body.Length
                : (resp.StreamByteLength ?? src.Length);
            var headers = new StringBuilder(256);
            headers.Append($"HTTP/1.1 {resp.StatusCode} {status}\r\n");
            headers.Append($"Content-Type: {SanitizeHeaderValue(resp.ContentType)}\r\n");
            headers.Append($"Content-Length: {contentLength}\r\n");
            // Only add cache-control if not already set in extras
            if (resp.ExtraHeaders == null || !resp.ExtraHeaders.ContainsKey("Cache-Control"))
                headers.Append("Cache-Control: no-store, no-cache, must-revalidate\r\n");
            headers.Append($"Connection: {(keepAlive ? "keep-alive" : "close")}\r\n");
            if (resp.ExtraHeaders != null)
            {
                foreach (var kv in resp.ExtraHeaders)
                {
                    var k = kv.Key; var v = kv.Value;
                    // A Cache-Control entry in ExtraHeaders suppresses the default one, so that
                    // header appears only once.
                    headers.Append($"{SanitizeHeaderValue(k)}: {SanitizeHeaderValue(v)}\r\n");
                }
            }
            headers.Append("\r\n");

            // When the header write fails, no body is attempted. The finally block still disposes
            // the file.
            if (!await WriteWithTimeoutAsync(stream,
                    Encoding.UTF8.GetBytes(headers.ToString()), ct).ConfigureAwait(false))
            {
                return false;
            }
            bool bodyOk = true;
            if (src != null && contentLength > 0)
            {
                // Rent may return a larger array, but each read is capped by remaining, so no more
                // than contentLength bytes are read.
                var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(256 * 1024);
                try
                {
                    long remaining = contentLength;
                    while (remaining > 0)
                    {
                        // With a 262,144-byte buffer and 307,200 bytes remaining, the first read
                        // asks for 262,144 bytes and the next for 45,056.
                        int n = await src.ReadAsync(rented.AsMemory(0,
                                (int)Math.Min(rented.Length, remaining)), ct).ConfigureAwait(false);
                        // The file ended before the promised length, so the loop stops and the
                        // method returns false after flushing.
                        if (n <= 0) { bodyOk = false; break; }
                        if (!await WriteWithTimeoutAsync(stream,
                                rented.AsMemory(0, n), ct).ConfigureAwait(false))
                        {
                            return false;
                        }
                        remaining -= n;
                    }
                }
                finally
                {
                    // The buffer goes back to the pool on every exit, including the early return
                    // on a failed write.
                    System.Buffers.ArrayPool<byte>.Shared.Return(rented);
                }
            }
            else if (resp.Body.Length > 0)
            {
                if (!await WriteWithTimeoutAsync(stream, resp.Body, ct).ConfigureAwait(false))
                {
                    return false;
                }
            }
            await stream.FlushAsync(ct).ConfigureAwait(false);
            return bodyOk;
        }
        finally
        {
            if (src != null) await src.DisposeAsync().ConfigureAwait(false);
        }
    }
}
