/*
 * Serves the control server's clipboard and upload endpoints: it reads the Windows clipboard back
 * to a client as JSON or as a file body, writes text, screenshots and files onto it, and pastes
 * into the foreground window or a dropped-on window. Clipboard reads go through
 * _clipboard.ReadFull and are shaped by BuildClipGetResponse, while the streaming variant writes
 * headers and file bytes straight to the socket when the payload is a file on disk rather than
 * bytes in memory. Batch, paste and upload requests that deliver files end in
 * DeliverPathsToClipboardAsync, or in PrepareUploadedFile followed by _inputEngine.PasteCommand.
 * Uploads are streamed to a claimed file under _uploadDir while being hashed, checked against the
 * expected SHA-256, and only then handed to FinishUploadAsync for clipboard, smart paste and vault
 * handling.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using QRCoder;

namespace HiddenPadWin.Core;

public sealed partial class HttpControlServer : IDisposable
{
    // ---- /_mr/shot_clip / clip_meta / clip_get ------------------------------

    private HttpResp HandleShotClip(byte[] body)
    {
        // Malformed JSON gets 400, and an absent id falls through to the same 404 as an expired
        // shot.
        if (!TryParseJson(body, out var root)) return Err("bad json", 400, false);
        var id = root.TryGetProperty("id", out var p) ? p.GetString() : null;
        // A shot counts as expired both when its id is unknown and when its PNG bytes can no
        // longer be produced, so both cases answer 404.
        var shot = id is null ? null : _screenCapture.GetShot(id);
        var png = shot is null ? null : _screenCapture.GetShotPngBytes(shot.Id);
        if (shot is null || png is null) return Err("screenshot expired", 404, false);
        // The write result is reported with HTTP 200 even when ok is false, so clients must read
        // the ok field rather than the status.
        var (ok, msg) = _clipboard.WritePngImage(png, shot.FilePath);
        return JsonResp(new SimpleStatusResponse(ok, null, msg), 200, null, false);
    }

    private HttpResp HandleClipMetadata(ParsedHead head)
    {
        // Only the exact value "1" turns on polling mode, which is forwarded as skipSyncOrigin;
        // binary data is never loaded because this endpoint returns only metadata.
        var poll = head.Query.GetValueOrDefault("sync_poll") == "1";
        var p = _clipboard.ReadFull(
            includeBinaryData: false,
            skipSyncOrigin: poll
        );
        // The preview keeps the first 200 UTF-16 chars, so a 500-char text gives p.Text[..200],
        // while the full text still travels in the next field.
        var preview = p.Text is null ? null : (p.Text.Length > 200 ? p.Text[..200] : p.Text);
        // An empty clipboard is reported as success with kind "empty" and no error, so clients see
        // a normal empty state; IsSensitive is sent only as true and otherwise as null.
        return JsonResp(
            new ClipboardMetadata(
                p.Ok || p.Kind == "empty",
                p.Kind,
                p.ChangeCount,
                p.MimeType,
                string.IsNullOrEmpty(p.FileName) ? null : p.FileName,
                p.ByteCount,
                preview,
                p.Text,
                p.Kind == "empty" ? null : p.Error,
                p.IsSensitive ? true : null
            ),
            200,
            null,
            false
        );
    }

    /// <summary>
    /// Returns whether the connection may be kept; false can come after headers were already
    /// written, so the caller cannot send anything further on this stream.
    /// </summary>
    private async Task<bool> HandleStreamingClipGetAsync(
        bool keepAlive,
        NetworkStream stream,
        CancellationToken ct
    )
    {
        // Binary data is requested, and the call differs from HandleClipGet only in its second
        // argument.
        var p = _clipboard.ReadFull(true, true, false);
        // The failure body matches BuildClipGetResponse's failure case, with the error defaulting
        // to "empty".
        if (!p.Ok)
        {
            var r = JsonResp(
                new ClipboardMetadata(
                    false,
                    p.Kind,
                    p.ChangeCount,
                    null,
                    null,
                    0,
                    null,
                    null,
                    p.Error ?? "empty",
                    p.IsSensitive ? true : null
                ),
                200,
                null,
                false
            );
            return await SendResponseAsync(stream, r, keepAlive, ct);
        }

        // The file is streamed from disk only when the payload names an existing file and no
        // in-memory bytes were produced; every other payload takes the buffered path at the end.
        if (!string.IsNullOrEmpty(p.FilePath) && p.BinaryData == null && File.Exists(p.FilePath))
        {
            // A missing name falls back to win-clipboard plus the payload extension, so extension
            // png gives win-clipboard.png.
            var safe = SafeFileName(
                string.IsNullOrEmpty(p.FileName) ? "win-clipboard." + p.FileExtension : p.FileName
            );
            // The percent-encoded name feeds the filename* parameter and X-File-Name-UTF8, while
            // the quoted filename and X-Clip-Name use the ASCII fallback so header values stay
            // ASCII.
            var utf8 = Uri.EscapeDataString(safe);
            try
            {
                // Read, write and delete sharing keeps the source file usable by other processes
                // during the copy; MaxHeaderBytes doubles as the FileStream buffer size.
                using var fs = new FileStream(
                    p.FilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    MaxHeaderBytes,
                    useAsync: true
                );
                // Content-Length is fixed at open time, so if the file shrinks the read loop
                // reaches end of file early and the connection is dropped instead of a short body
                // being sent.
                var contentLength = fs.Length;
                var sb = new StringBuilder(320);
                sb.Append("HTTP/1.1 200 OK\r\n");
                sb.Append("Content-Type: ").Append(p.MimeType).Append("\r\n");
                sb.Append("Content-Length: ").Append(contentLength).Append("\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"")
                    .Append(AsciiFallback(safe))
                    .Append("\"; filename*=UTF-8''")
                    .Append(utf8)
                    .Append("\r\n");
                sb.Append("X-File-Name-UTF8: ").Append(utf8).Append("\r\n");
                sb.Append("X-Clip-Kind")
                    .Append(": ")
                    .Append(p.Kind)
                    .Append("\r\n");
                sb.Append("X-Clip-Name")
                    .Append(": ")
                    .Append(AsciiFallback(safe))
                    .Append("\r\n");
                sb.Append("X-Clip-Cc: ").Append(p.ChangeCount).Append("\r\n");
                // The blank line ends the header block, and the body follows directly on the same
                // stream.
                sb.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
                var hb = Encoding.UTF8.GetBytes(sb.ToString());
                // A failed or timed-out header write returns false so the caller drops the
                // connection.
                if (!await WriteWithTimeoutAsync(stream, hb, ct))
                    return false;
                // The rented buffer is at least MaxHeaderBytes long and may be larger; each pass
                // reads no more than what remains, so nothing past Content-Length is sent.
                var buf = ArrayPool<byte>.Shared.Rent(MaxHeaderBytes);
                try
                {
                    long remaining = contentLength;
                    while (remaining > 0)
                    {
                        // With a 65,536-byte buffer and 100,000 bytes left, want is 65,536 on the
                        // first pass and 34,464 on the next.
                        var want = (int)Math.Min(buf.Length, remaining);
                        var read = await fs.ReadAsync(buf.AsMemory(0, want), ct);
                        if (read <= 0)
                            return false;
                        if (!await WriteWithTimeoutAsync(stream, buf.AsMemory(0, read), ct))
                            return false;
                        remaining -= read;
                    }
                }
                finally
                {
                    // Returning the buffer in finally covers early returns and exceptions alike.
                    ArrayPool<byte>.Shared.Return(buf);
                }

                return true;
            }
            catch
            {
                // Any failure, including one after headers went out, yields false, because a
                // half-sent response cannot be turned into an error reply.
                return false;
            }
        }

        // Text and exported in-memory bytes go through the buffered builder.
        return await SendResponseAsync(stream, BuildClipGetResponse(p), keepAlive, ct);
    }

    /// <summary>
    /// Non-streaming variant: the whole payload, binary data included, is built in memory.
    /// </summary>
    private HttpResp HandleClipGet()
    {
        return BuildClipGetResponse(_clipboard.ReadFull(true, false, false));
    }

    /// <summary>
    /// Three outcomes: a JSON failure when the read failed, a JSON body with the text when the kind
    /// is text, and otherwise the raw bytes with download headers.
    /// </summary>
    private HttpResp BuildClipGetResponse(ClipboardPayload p)
    {
        if (!p.Ok)
            return JsonResp(
                new ClipboardMetadata(
                    false,
                    p.Kind,
                    p.ChangeCount,
                    null,
                    null,
                    0,
                    null,
                    null,
                    p.Error ?? "empty",
                    p.IsSensitive ? true : null
                ),
                200,
                null,
                false
            );

        // Text goes back as JSON with both preview and full text, and its X-Clip headers echo the
        // kind, file name and change count.
        if (p.Kind == "text" && p.Text is not null)
        {
            var preview = p.Text.Length > 200 ? p.Text[..200] : p.Text;
            return JsonResp(
                new ClipboardMetadata(
                    true,
                    "text",
                    p.ChangeCount,
                    p.MimeType,
                    p.FileName,
                    p.ByteCount,
                    preview,
                    p.Text
                ),
                200,
                new()
                {
                    ["X-Clip-Kind"] = "text",
                    ["X-Clip-Name"] = p.FileName,
                    ["X-Clip-Cc"] = p.ChangeCount.ToString(),
                },
                false
            );
        }

        // A non-text payload that read successfully but carries no bytes is surfaced as "export
        // failed" rather than as an empty download.
        if (p.BinaryData is null)
            return JsonResp(
                new ClipboardMetadata(false, p.Kind, p.ChangeCount, null, null, 0, null, null, "export failed", null),
                200,
                null,
                false
            );

        // The naming matches the streaming path, so both delivery modes advertise the same file
        // name for the same payload.
        var safe = SafeFileName(
            string.IsNullOrEmpty(p.FileName) ? "win-clipboard." + p.FileExtension : p.FileName
        );
        var utf8 = Uri.EscapeDataString(safe);
        var h = new Dictionary<string, string>
        {
            ["Content-Disposition"] =
                $"attachment; filename=\"{AsciiFallback(safe)}\"; filename*=UTF-8''{utf8}",
            ["X-File-Name-UTF8"] = utf8,
            ["X-Clip-Kind"] = p.Kind,
            ["X-Clip-Name"] = AsciiFallback(safe),
            ["X-Clip-Cc"] = p.ChangeCount.ToString(),
        };
        // The raw bytes form the body and are sent under the payload's MIME type.
        return new HttpResp(200, p.MimeType, p.BinaryData, h);
    }

    /// <summary>
    /// Gathers files from screenshots, then uploads, then media ids, removing duplicate paths, and
    /// hands the list to the shared delivery routine.
    /// </summary>
    private async Task<HttpResp> HandleClipBatchAsync(byte[] body)
    {
        if (!TryParseJson(body, out var root)) { return Err("bad json", 400, false); }
        var paths = new List<string>();
        // Case-insensitive comparison means the same path spelled with different casing is
        // delivered only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("shot_ids", out var shots) && shots.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var e in shots.EnumerateArray())
            {
                // Shots whose files are no longer on disk are skipped without failing the batch.
                var shot = _screenCapture.GetShot(e.GetString() ?? "");
                if (shot is not null && File.Exists(shot.FilePath) && seen.Add(shot.FilePath))
                    paths.Add(shot.FilePath);
            }

        if (root.TryGetProperty("files", out var files) && files.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var e in files.EnumerateArray())
            {
                // Only the sanitized name is combined with _uploadDir, and names with no existing
                // file are skipped.
                var filePath = Path.Combine(_uploadDir, SafeFileName(e.GetString() ?? ""));
                if (File.Exists(filePath) && seen.Add(filePath))
                    paths.Add(filePath);
            }

        if (root.TryGetProperty("mac_media_ids", out var mediaIds)
            && mediaIds.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Null and whitespace ids are dropped; Cast only narrows the nullable type after that
            // filter.
            var ids = mediaIds.EnumerateArray()
                .Select(e => e.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Cast<string>()
                .ToList();
            if (ids.Count > 0)
            {
                // The permission check runs only when at least one id is present, so batches
                // without media ids never get 403; a refusal aborts the whole batch even if other
                // files were found.
                if (!_fileMediaService.IsFileAccessEnabled)
                    return Err("permission_required", 403, false);
                foreach (var filePath in _fileMediaService.ResolvePaths(ids))
                    if (seen.Add(filePath))
                        paths.Add(filePath);
            }
        }

        // paste accepts JSON true or a non-zero integer, so 1 pastes while 0, false or an absent
        // field only copies.
        var paste = root.TryGetProperty("paste", out var pasteProp)
            && (pasteProp.ValueKind == System.Text.Json.JsonValueKind.True
                || (pasteProp.ValueKind == System.Text.Json.JsonValueKind.Number && pasteProp.GetInt32() != 0));
        // The 404 is decided only after all three sources, so one found file is enough to proceed.
        if (paths.Count == 0)
            return Err("no available files", 404, false);

        // Batches wait 220 ms between pastes and 120 ms after the last, and the message carries
        // the count, such as "pasted:3".
        return await DeliverPathsToClipboardAsync(paths, paste, 220, 120, paste ? $"pasted:{paths.Count}" : $"copied:{paths.Count}");
    }

    private HttpResp HandleCopy(ParsedHead head, byte[] body)
    {
        // Query t takes precedence over query text, and the body is read only when neither is
        // present.
        var text = head.Query.GetValueOrDefault("t") ?? head.Query.GetValueOrDefault("text");
        if (text is null && body.Length > 0)
        {
            // Accept JSON/{t} body or raw body
            if (head.ContentType.Contains("application/json", StringComparison.OrdinalIgnoreCase)
                && TryParseJson(body, out var jb))
            {
                // In a JSON body "text" wins over "t"; if neither key is present, the raw body is
                // used below, so such a JSON body is copied as its literal JSON.
                text = jb.TryGetProperty("text", out var tp) ? tp.GetString() : null;
                if (text is null)
                    text = jb.TryGetProperty("t", out var tp2) ? tp2.GetString() : null;
            }

            if (text is null)
                text = Encoding.UTF8.GetString(body);
        }

        // A POST with no text anywhere writes an empty string, while other methods get 400.
        if (text is null && head.Method == "POST")
            text = "";

        if (text is null)
            return Err("missing text", 400, false);

        // sync=1 is passed through to WriteText, and the sequence number is returned only on
        // success so the client can compare it with later change counts.
        var sync = head.Query.GetValueOrDefault("sync") == "1";
        var ok = _clipboard.WriteText(text, sync);
        var seq = ok ? (int?)_clipboard.CurrentSequenceNumber() : null;
        return JsonResp(new SimpleStatusResponse(ok, null, ok ? null : "clipboard write failed", seq), 200, null, false);
    }

    // Drag-to-window image paste. The body carries the clipboard change count the client saw;
    // if the live clipboard changed since, refuse: never paste foreign media into the dropped app.
    // On success the target window is focused first and a paste is issued.
    private HttpResp HandleWindowImagePaste(byte[] body)
    {
        // All four fields must be present with exactly these JSON kinds, and changeCount must also
        // fit an int, or the drop is rejected with 400.
        if (!TryParseJson(body, out var root)
            || root.ValueKind != System.Text.Json.JsonValueKind.Object
            || !root.TryGetProperty("windowID", out var windowIdProp) || windowIdProp.ValueKind != System.Text.Json.JsonValueKind.String
            || !root.TryGetProperty("bundleID", out var bundleProp) || bundleProp.ValueKind != System.Text.Json.JsonValueKind.String
            || !root.TryGetProperty("title", out var titleProp) || titleProp.ValueKind != System.Text.Json.JsonValueKind.String
            || !root.TryGetProperty("changeCount", out var ccProp) || ccProp.ValueKind != System.Text.Json.JsonValueKind.Number
            || !ccProp.TryGetInt32(out var sequence))
        {
            return Err("invalid window drop", 400, false);
        }

        // Both checks are passed as callbacks, so FocusForImagePaste decides when to compare the
        // clipboard sequence with the client's changeCount and when to paste; a false result
        // becomes 409.
        if (!_windowManager.FocusForImagePaste(
                windowIdProp.GetString(),
                bundleProp.GetString(),
                titleProp.GetString(),
                () => _clipboard.CurrentSequenceNumber() == sequence,
                () => _inputEngine.PasteCommand()))
        {
            return Err("window or clipboard changed", 409, false);
        }

        return Ok("paste requested");
    }

    private async Task<HttpResp> HandlePasteAsync(byte[] body)
    {
        // Only a files array naming existing uploads triggers a file delivery; an empty body, bad
        // JSON or no existing files all fall through to a plain paste of the current clipboard.
        if (body.Length > 0 && TryParseJson(body, out var root) &&
            root.TryGetProperty("files", out var files) && files.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var paths = files.EnumerateArray()
                .Select(e => Path.Combine(_uploadDir, SafeFileName(e.GetString() ?? "")))
                .Where(File.Exists)
                .ToList();
            if (paths.Count > 0)
                return await DeliverPathsToClipboardAsync(paths, true, 360, 400, $"pasted {paths.Count}");
        }

        _inputEngine.PasteCommand();
        return Ok("pasted");
    }

    // Deliver one or more uploaded files via the Windows clipboard and optionally paste them.
    // Only batches >1 that are NOT aimed at Explorer go through the per-file paste loop
    // (45 ms settle, then the inter/final delay); a single file or an Explorer batch takes one
    // write-then-paste path, and an Explorer batch lands as a file list.
    private async Task<HttpResp> DeliverPathsToClipboardAsync(List<string> paths, bool paste,
        int interDelayMs, int finalDelayMs, string okMsg)
    {
        // The foreground window picks the strategy; BundleId is treated as a path and only its
        // file name is compared, so C:\Windows\explorer.exe matches.
        var isExplorer = Path.GetFileName(_windowManager.GetForegroundInfo().BundleId)
            .Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);
        // Three files aimed at a text editor are pasted one by one, while three files aimed at
        // Explorer, or any copy-only request, become one write.
        var sequential = paste && paths.Count > 1 && !isExplorer;

        if (sequential)
        {
            for (var i = 0; i < paths.Count; i++)
            {
                // Each file replaces the clipboard in turn; a file that fails to prepare is
                // skipped without stopping the loop, and its error is discarded.
                var (_, ok, _) = _clipboard.PrepareUploadedFile(paths[i], "", preferImagePaste: true, markSyncOrigin: false);
                if (!ok) continue;
                await Task.Delay(45);
                _inputEngine.PasteCommand();
                // After file i the wait is interDelayMs unless it is the last, so three files with
                // 220 and 120 wait 220, 220, then 120 ms.
                await Task.Delay(i + 1 < paths.Count ? interDelayMs : finalDelayMs);
            }
            // The clipboard is left holding the full list afterwards; the result of this write is
            // ignored, and success is reported even if every file was skipped.
            _clipboard.WriteFileList(paths, false);
            return Ok(okMsg);
        }

        if (paths.Count == 1)
        {
            // preferImagePaste is turned off only when Explorer is in front, and a failed
            // preparation returns 500 before any paste.
            var (_, ok, error) = _clipboard.PrepareUploadedFile(paths[0], "", preferImagePaste: !isExplorer, markSyncOrigin: false);
            if (!ok)
                return Err(error ?? "clipboard write failed", 500, false);
        }
        else
        {
            // Reached by multi-file requests that are either aimed at Explorer or not pasting,
            // which are written as one file list.
            var (ok, error) = _clipboard.WriteFileList(paths, false);
            if (!ok)
                return Err(error ?? "clipboard write failed", 500, false);
        }

        if (paste)
        {
            // A 35 ms pause separates the clipboard write from the paste keystroke.
            await Task.Delay(35);
            _inputEngine.PasteCommand();
        }

        return Ok(okMsg);
    }

    /// <summary>
    /// Streams a Content-Length or chunked request body into a claimed upload file, using buf as
    /// the connection's shared read buffer, and hands the finished file to FinishUploadAsync only
    /// after the size, disk space and hash checks pass.
    /// </summary>
    private async Task<HttpResp> HandleStreamingUploadAsync(
        ParsedHead head,
        long? contentLength,
        string? expectedBodySha256,
        bool hasNonce,
        List<byte> buf,
        NetworkStream stream,
        CancellationToken ct
    )
    {
        var isChunked = head.IsChunked;
        var expectedLen = contentLength ?? 0;
        // A body sent with a nonce or on a GET must carry an expected SHA-256, or it is refused
        // with 403 before anything is written.
        if (
            (hasNonce || head.Method == "GET")
            && (isChunked || expectedLen > 0)
            && string.IsNullOrEmpty(expectedBodySha256)
        )
            return Err("unauthorized", 403, true);

        // A fixed-length request of zero bytes has no file; chunked requests pass because their
        // size is unknown until read.
        if (!isChunked && expectedLen <= 0)
            return JsonResp(
                new UploadResponse(false, new(), null, false, null, "no file received"),
                400,
                null,
                true
            );
        // A declared size above the cap is refused before any file is created, while chunked
        // uploads are capped as they stream.
        if (!isChunked && expectedLen > MaxStreamingUploadBytes)
            return JsonResp(
                new UploadResponse(false, new(), null, false, null, "file too large"),
                413,
                null,
                true
            );

        string dstPath;
        FileStream fileStream;
        try
        {
            Directory.CreateDirectory(_uploadDir);
            // Up-front refusal for declared sizes; chunked re-probes per 16 MB below.
            if (!HasUploadDiskHeadroom(_uploadDir, isChunked ? 0 : expectedLen))
                return JsonResp(
                    new UploadResponse(false, new(), null, false, null, "insufficient disk space"),
                    507,
                    null,
                    true
                );
            // The name comes from query name, then the x-file-name header, then upload.bin;
            // ClaimUniqueFile returns the path together with an open stream that this method then
            // owns.
            var name = head.Query.GetValueOrDefault("name")
                ?? head.Headers.GetValueOrDefault("x-file-name")
                ?? "upload.bin";
            (dstPath, fileStream) = ClaimUniqueFile(_uploadDir, SafeFileName(name));
        }
        catch (Exception ex)
        {
            // Any setup failure, such as directory creation or the file claim, returns 500 with
            // the exception message.
            return JsonResp(new UploadResponse(false, new(), null, false, null, ex.Message), 500, null, true);
        }

        // written counts bytes passed through WriteFromBuffer; once streamErr is set the file is
        // deleted below, and errStatus becomes the reply status.
        long written = 0;
        string? streamErr = null;
        var errStatus = 400;
        // The hash covers exactly the bytes written to the file, so it can be compared with
        // expectedBodySha256 once the body ends.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var tmp = ArrayPool<byte>.Shared.Rent(MaxHeaderBytes);
        try
        {
            // Disposal at the end of this try closes the file before it may be deleted below.
            await using var fs = fileStream;
            // Inside the try, so a connection lost before 100 Continue still closes and deletes the file.
            if (head.ExpectsContinue)
                await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
            // Copies exactly n body bytes from buf to the file, reading from the network only when
            // buf is empty.
            async Task<bool> Consume(long n)
            {
                while (n > 0)
                {
                    if (buf.Count == 0)
                    {
                        var r = await ReadBufferedAsync(buf, stream, tmp, ct);
                        // A zero read means the peer closed before n bytes arrived.
                        if (r == 0)
                        {
                            streamErr = "connection dropped";
                            return false;
                        }
                        // `tmp.Length` is the rented array length (>=64 KB)
                        if (r < 0 || buf.Count > tmp.Length)
                        {
                            streamErr = "connection dropped";
                            return false;
                        }
                    }

                    // take never exceeds n, so bytes past the current chunk stay in buf for the
                    // next size line; with n = 10 and 25 buffered, 10 are written and 15 remain.
                    var take = (int)Math.Min(n, buf.Count);
                    WriteFromBuffer(buf, 0, take, fs, hasher, ref written);
                    n -= take;
                }
                return true;
            }

            if (isChunked)
            {
                // Pre-admit the first 16 MB so a full disk ends the transfer before any of its body bytes are read.
                var nextDiskCheck = 16L * 1024 * 1024;
                // Each pass handles one chunk: the size line, its data, then the CRLF that ends
                // it.
                while (true)
                {
                    var sizeLine = await ReadCrLfLineAsync(buf, stream, ct);
                    if (sizeLine is null)
                    {
                        streamErr = "connection dropped";
                        break;
                    }
                    // The size is hex with any extension after ';' ignored, so "1a;foo" gives 26;
                    // sizes beyond int range fail the parse and end the upload as a bad chunk
                    // size.
                    if (
                        !int.TryParse(
                            sizeLine.Split(';')[0].Trim(),
                            NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture,
                            out var size
                        ) || size < 0
                    )
                    {
                        streamErr = "bad chunk size";
                        break;
                    }
                    // A zero size is the last chunk; trailer lines are read and discarded until an
                    // empty line or end of stream, and the upload then counts as complete.
                    if (size == 0)
                    {
                        string? tl;
                        do
                        {
                            tl = await ReadCrLfLineAsync(buf, stream, ct);
                        } while (tl is not null && tl.Length > 0);

                        break;
                    }
                    // The cap is checked in long arithmetic before the chunk is read, so a chunk
                    // that would pass the limit writes none of its bytes.
                    if (written + size > MaxStreamingUploadBytes)
                    {
                        streamErr = "file too large";
                        errStatus = 413;
                        break;
                    }
                    // Compare before adding so an int-max hex chunk cannot overflow the threshold and hide the check.
                    if (written >= nextDiskCheck)
                    {
                        if (!HasUploadDiskHeadroom(_uploadDir, size))
                        {
                            streamErr = "insufficient disk space";
                            errStatus = 507;
                            break;
                        }
                        // The next probe lands 16 MB past the current total, so a check at 17 MB
                        // schedules the next at 33 MB, and each probe asks for room for the
                        // current chunk.
                        nextDiskCheck = written + (16L * 1024 * 1024);
                    }
                    if (!await Consume(size))
                        break;
                    // The data must be followed directly by CRLF, giving an empty line; anything
                    // else means the declared size and the data disagree.
                    var chunkTerminator = await ReadCrLfLineAsync(buf, stream, ct);
                    if (chunkTerminator is null || chunkTerminator.Length > 0)
                    {
                        streamErr = "bad chunk terminator";
                        break;
                    }
                }
            }
            else
            {
                // The result needs no check, because a short body leaves streamErr set inside
                // Consume.
                await Consume(expectedLen);
            }
        }
        catch (Exception ex)
        {
            // I/O failures and cancellation become 500 and, like every streamErr, cause the
            // partial file to be deleted.
            streamErr = ex.Message;
            errStatus = 500;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(tmp);
        }

        if (streamErr is not null)
        {
            try
            {
                // Deletion failures are swallowed so the error reply still goes out.
                File.Delete(dstPath);
            }
            catch { }
            return JsonResp(new UploadResponse(false, new(), null, false, null, streamErr), errStatus, null, true);
        }

        // Both digests are lowercased so the case of the client's hex does not matter, and the
        // comparison is constant-time.
        var digest = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        if (
            !string.IsNullOrEmpty(expectedBodySha256)
            && !MRCrypto.ConstantTimeEqual(digest, expectedBodySha256.ToLowerInvariant())
        )
        {
            try
            {
                File.Delete(dstPath);
            }
            catch { }
            // A mismatch deletes the file and answers 403, the same reply as a missing hash.
            return Err("unauthorized", 403, true);
        }

        return await FinishUploadAsync(head, dstPath, written, ct);
    }

    /// <summary>Once the bytes are on disk: clipboard, smart paste and vault as the query asks, then the upload reply.</summary>
    private async Task<HttpResp> FinishUploadAsync(ParsedHead head, string dstPath, long written, CancellationToken ct)
    {
        // The sense is inverted: clip is true when the query says clip=0, and then the file is not
        // put on the clipboard.
        var clip = head.Query.GetValueOrDefault("clip") == "0";
        var smart = head.Query.GetValueOrDefault("smart") == "1";
        var sync = head.Query.GetValueOrDefault("sync") == "1";
        var sourceAppName = head.Query.GetValueOrDefault("source") ?? "";
        // The classification from path and content type decides between the smart image route and
        // the plain route.
        var fileKind = WinClipboardService.ClassifyFile(dstPath, head.ContentType);
        (string kind, bool ok, string? err) prep;
        string? handling = null;
        string? targetApp = null;
        WinVaultItem? vaultItem = null;
        // Only images with smart=1 take this route, and every image on it is recorded in the vault
        // with the handling chosen here.
        if (smart && fileKind == "image")
        {
            // The decision combines whether the focused control looks editable with the foreground
            // window info.
            var dec = WinSmartPasteProbe.Evaluate(_inputEngine.ProbeEditable(), _windowManager.GetForegroundInfo());
            if (dec.ShouldPaste)
            {
                // When pasting, the image form is preferred except for Explorer; if preparation
                // fails, the image is only vaulted and no paste is sent.
                prep = _clipboard.PrepareUploadedFile(
                    dstPath,
                    head.ContentType,
                    preferImagePaste: !dec.IsExplorer,
                    markSyncOrigin: false
                );
                if (prep.ok)
                {
                    await Task.Delay(35, ct);
                    _inputEngine.PasteCommand();
                    handling = "pasted";
                    targetApp = string.IsNullOrWhiteSpace(dec.AppName) ? null : dec.AppName;
                }
                else
                {
                    handling = "vaulted";
                }
            }
            else
            {
                // When not pasting, the file still goes on the clipboard, without the image
                // preference, and is recorded as vaulted.
                prep = _clipboard.PrepareUploadedFile(
                    dstPath,
                    head.ContentType,
                    preferImagePaste: false,
                    markSyncOrigin: false
                );
                handling = "vaulted";
            }

            vaultItem = WinMediaVaultStore.Shared.RecordReceivedImage(dstPath, sourceAppName, written, handling, targetApp);
        }
        else
        {
            // With clip=0 there is no clipboard write, and prep reports not ok with no error, so
            // the reply carries no sequence number.
            prep = clip
                ? (fileKind, false, null)
                : _clipboard.PrepareUploadedFile(
                    dstPath,
                    head.ContentType,
                    preferImagePaste: false,
                    markSyncOrigin: sync
                );
            // Images on this route are vaulted unless sync=1, and this includes images kept off
            // the clipboard with clip=0, because prep.kind then holds the classified kind.
            if (prep.kind == "image" && !sync)
            {
                // Non-smart phone previews/imports belong in the Windows vault too.
                vaultItem = WinMediaVaultStore.Shared.RecordReceivedImage(dstPath, sourceAppName, written, smartAction: "vaulted");
                handling = "vaulted";
            }
        }
        // The sequence is read only after a successful clipboard write, so it reflects the state
        // this upload produced.
        int? seq = prep.ok ? (int?)_clipboard.CurrentSequenceNumber() : null;

        // The HTTP reply reports success once the bytes are stored; a failed clipboard step shows
        // only in the ok flag and error inside the body.
        return JsonResp(
            new UploadResponse(
                true,
                new()
                {
                    new UploadedFileInfo(
                        Path.GetFileName(dstPath),
                        written,
                        prep.kind,
                        prep.ok
                    ),
                },
                _uploadDir,
                prep.ok,
                prep.err,
                null,
                handling,
                targetApp,
                vaultItem?.Id,
                seq
            ),
            200,
            null,
            true
        );
    }
}
