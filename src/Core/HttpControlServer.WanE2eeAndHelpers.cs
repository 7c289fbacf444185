/*
 * Handles encrypted remote requests, wake-on-LAN and remote status, and supplies the server's
 * low-level HTTP helpers: head parsing, body reading, multipart splitting and file-name cleanup. A
 * remote envelope is base64-decoded and tried against paired device secrets until one opens it.
 * Its inner JSON request must carry a fresh timestamp before it is dispatched, and the reply is
 * sealed with the same secret. The body readers share a List<byte> with the caller: bytes read
 * beyond what one step needs go back into it, so the next line or chunk read consumes them first.
 * Replay tracking keeps device-scoped request ids in _wanReqIds under a lock.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

public sealed partial class HttpControlServer : IDisposable
{
    /// <summary>
    /// Errors before a secret is found go out as plain JSON: 503 when the service is absent, 403
    /// when remote access is off or no secret opens the envelope, 400 for bad input. After that,
    /// stale and successful replies are sealed and sent with HTTP 200, so the real status travels
    /// inside the envelope. authenticatedDeviceId is null for callers that have not already
    /// identified a device, and then every paired device is tried.
    /// </summary>
    private async Task<HttpResp> HandleWanE2EEAsync(byte[] body, string? authenticatedDeviceId, string transportLabel)
    {
        var wan = RemoteWan;
        if (wan == null)
            return JsonResp(new SimpleStatusResponse(false, "远程访问服务未启动", "wan_unavailable"), 503);
        if (!wan.RemoteAccessEnabled)
            return JsonResp(new SimpleStatusResponse(false, "远程访问已关闭", "remote_access_disabled"), 403);

        var envelope = TryDeserialize<WANEnvelopeBody>(body);
        if (envelope == null || string.IsNullOrWhiteSpace(envelope.Data))
            return Err("bad json");

        byte[] cipherBytes;
        try { cipherBytes = Convert.FromBase64String(envelope.Data.Trim()); }
        catch (FormatException) { return Err("bad envelope"); }

        string? deviceId = null;
        string? deviceName = null;
        string? secret = null;
        var plainBytes = Array.Empty<byte>();
        // Without an authenticated id, each paired secret is tried in turn and the first that
        // opens the envelope picks the device. With an id, only that device's secret is tried, and
        // a failed open ends the search instead of moving on to other devices.
        foreach (var (id, pairedSecret, name) in wan.PairedCredentials())
        {
            // WebSocket callers already authenticated as a specific device at
            // hello time. A stale server can become unpaired and paired again
            // while the socket remains open, so never let that client fall
            // through and open an envelope addressed to another device.
            if (authenticatedDeviceId != null && !string.Equals(id, authenticatedDeviceId, StringComparison.Ordinal))
                continue;
            if (!MRCrypto.TryOpenWanEnvelope(cipherBytes, pairedSecret, ReadOnlySpan<byte>.Empty, out plainBytes))
            {
                if (authenticatedDeviceId != null)
                    break;
                continue;
            }
            deviceId = id;
            deviceName = name;
            secret = pairedSecret;
            break;
        }
        // Both stay null when no secret opened the envelope, including when an authenticated
        // device is no longer paired.
        if (secret == null || deviceId == null)
            return Err("unauthorized", 403);

        WANInnerRequest? inner;
        try
        {
            // plainBytes holds the decrypted inner request JSON from the device whose secret
            // matched.
            inner = JsonSerializer.Deserialize<WANInnerRequest>(plainBytes, MRJson.Options);
        }
        catch (JsonException) { return Err("bad inner request"); }
        if (inner == null || string.IsNullOrWhiteSpace(inner.Path) || string.IsNullOrWhiteSpace(inner.Method))
            return Err("bad inner request");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A stale request is not dispatched and is not recorded as remote activity. Its 403 is
        // sealed with the device secret, so only the paired device can read it.
        if (!MRConstants.IsFreshWanTimestamp(inner.Ts, now))
        {
            var staleInner = new WANInnerResponse(inner.ReqId, 403, "application/json", null, "stale_ts", now);
            var sealedStale = MRCrypto.SealWanEnvelope(
                JsonSerializer.SerializeToUtf8Bytes(staleInner, MRJson.Options),
                secret);
            return JsonResp(new WANEnvelopeBody(Convert.ToBase64String(sealedStale)), 200);
        }

        var respInner = await DispatchWanRequestAsync(inner, deviceId).ConfigureAwait(false);
        if (respInner.Status == 409 && respInner.Error == "replay")
        {
            // The inner reqId was already seen — a replay. Answer with a plain
            // JSON error body instead of an encrypted reply.
            return Err("replay", 409);
        }
        // Activity is recorded only after dispatch, and only when the reply is not a replay
        // rejection.
        wan.NoteRemoteRequest(deviceId, deviceName, transportLabel);
        var sealedOut = MRCrypto.SealWanEnvelope(
            JsonSerializer.SerializeToUtf8Bytes(respInner, MRJson.Options),
            secret);
        return JsonResp(new WANEnvelopeBody(Convert.ToBase64String(sealedOut)), 200);
    }

    /// <summary>
    /// The MAC is validated before sending, so malformed input gets 400 and only a failed send gets
    /// 500. BroadcastIP is passed on as given and may be null.
    /// </summary>
    private HttpResp HandleWol(byte[] body)
    {
        var wan = RemoteWan;
        if (wan == null)
            return JsonResp(new WOLResponse(false, null, "wan_unavailable"), 503);

        var req = TryDeserialize<WOLRequest>(body);
        if (req == null || string.IsNullOrWhiteSpace(req.MacAddress))
            return JsonResp(new WOLResponse(false, null, "missing macAddress"), 400);
        if (!RemoteWanService.TryParseMacAddress(req.MacAddress, out _))
            return JsonResp(new WOLResponse(false, null, "invalid macAddress"), 400);

        var ok = wan.SendWakeOnLan(req.MacAddress, req.BroadcastIP);
        return JsonResp(new WOLResponse(ok, ok ? "magic_packet_sent" : null, ok ? null : "send_failed"), ok ? 200 : 500);
    }

    /// <summary>
    /// Always answers 200 with ok set to true. When the service is absent, every WAN-derived value
    /// is null, while range_download is a constant true.
    /// </summary>
    private HttpResp HandleRemoteStatus()
    {
        var wan = RemoteWan;
        return JsonResp(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ok"] = true,
            ["public_ipv6"] = wan?.PublicIPv6,
            ["mac_address"] = wan?.MacAddress,
            ["wan_host_id"] = wan?.WanHostId,
            ["remote_access_enabled"] = wan?.RemoteAccessEnabled,
            ["keep_awake_enabled"] = wan?.KeepAwakeEnabled,
            ["wan_link_state"] = wan?.WanLinkState,
            ["active_client"] = wan?.ActiveRemoteClientName,
            ["active_transport"] = wan?.ActiveRemoteTransportLabel,
            ["wake_on_lan"] = wan?.WakeOnLanCapability.Supported,
            ["range_download"] = true,
        });
    }

    /// <summary>
    /// Returns true only when this device has not used the request id within the last 180 seconds,
    /// and records it. Empty or whitespace ids are refused.
    /// </summary>
    private bool AcceptWanRequestId(string deviceId, string reqId)
    {
        if (string.IsNullOrWhiteSpace(reqId)) return false;
        // Scoping by device keeps the same reqId from two devices apart. For example, device A
        // with reqId " r1 " gives the key "A:r1".
        var key = deviceId + ":" + reqId.Trim();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        const long maxAge = 180L;
        lock (_wanReqIds)
        {
            // An id first seen at 1000 is refused at now 1180 (180 <= 180). At 1181 it is accepted
            // and its timestamp refreshed.
            if (_wanReqIds.TryGetValue(key, out var seen) && now - seen <= maxAge)
                return false;
            // Pruning runs only once the table grows past 2048 entries. If nothing is old enough
            // to drop, new ids are refused until entries age out.
            if (_wanReqIds.Count > 2048)
            {
                var cutoff = now - maxAge;
                var stale = _wanReqIds.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList();
                foreach (var s in stale) _wanReqIds.Remove(s);
                if (_wanReqIds.Count > 2048) return false;
            }
            _wanReqIds[key] = now;
        }
        return true;
    }

    /// <summary>
    /// Splits on '&amp;' and then on the first '=' of each pair, percent-decoding both sides.
    /// Example: "a=1&amp;b&amp;a=2" gives a="2" (later duplicates overwrite) and b="". A '+' stays
    /// literal because UnescapeDataString does not turn it into a space, and a pair that throws
    /// UriFormatException is skipped.
    /// </summary>
    private static Dictionary<string, string> ParseQueryString(string queryString)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(queryString)) return dict;
        foreach (var pair in queryString.Trim().TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            try
            {
                if (idx >= 0) dict[Uri.UnescapeDataString(pair[..idx])] = Uri.UnescapeDataString(pair[(idx + 1)..]);
                else dict[Uri.UnescapeDataString(pair)] = "";
            }
            catch (UriFormatException) { }
        }
        return dict;
    }

    /// <summary>
    /// forceClose is passed through so the connection can be dropped after this reply.
    /// </summary>
    private static HttpResp Ok(string? message = null, bool forceClose = false) =>
        JsonResp(new SimpleStatusResponse(true, message), 200, null, forceClose);

    /// <summary>
    /// The message goes in the error field with ok set to false, and the status defaults to 400.
    /// </summary>
    private static HttpResp Err(string error, int status = 400, bool forceClose = false) =>
        JsonResp(new SimpleStatusResponse(false, null, error), status, null, forceClose);

    /// <summary>
    /// ok is reported only when volume control is available and the operation succeeded.
    /// </summary>
    private static HttpResp VolResp(SystemVolumeState st) =>
        JsonResp(
            new VolumeStatus(st.Available && st.OperationOk, st.VolumeScalar, st.IsMuted, st.Error));

    private static HttpResp JsonResp<T>(T value, int status = 200, Dictionary<string, string>? extraHeaders = null, bool forceClose = false)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, MRJson.Options);
        return new HttpResp(status, "application/json; charset=utf-8", bytes, extraHeaders, forceClose);
    }

    /// <summary>
    /// An empty body and any parse exception both yield default, so callers cannot tell malformed
    /// JSON from no body.
    /// </summary>
    private static T? TryDeserialize<T>(byte[] body)
    {
        if (body.Length == 0) return default;
        try { return JsonSerializer.Deserialize<T>(body, MRJson.Options); }
        catch { return default; }
    }

    private static bool TryParseJson(byte[] body, out JsonElement root)
    {
        root = default;
        if (body.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone is required because the JsonDocument is disposed at the end of the using; the
            // uncloned root would point into released memory.
            root = doc.RootElement.Clone();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A present property that is neither a string nor null makes GetString throw, so callers get
    /// an exception rather than null in that case.
    /// </summary>
    private static string? GetJsonString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) ? v.GetString() : null;

    /// <summary>
    /// Removing CR and LF keeps a value on one header line, so it cannot start a new header or end
    /// the head early.
    /// </summary>
    private static string SanitizeHeaderValue(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal);

    /// <summary>
    /// The linked token cancels on either the caller's token or after 30 seconds. Any failure,
    /// timeout included, returns false instead of throwing.
    /// </summary>
    private static async Task<bool> WriteWithTimeoutAsync(NetworkStream stream, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        writeCts.CancelAfter(30_000);
        try
        {
            await stream.WriteAsync(data, writeCts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null, NaN and infinities return fallback, which is not clamped. Math.Round uses banker's
    /// rounding, so with range 0 to 10, 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int ClampFiniteInt(double? value, int fallback, int min, int max)
    {
        if (value is not { } n || !double.IsFinite(n)) return fallback;
        return (int)Math.Round(Math.Clamp(n, min, max));
    }

    /// <summary>
    /// Returns null when the request line has fewer than three space-separated tokens or query
    /// parsing throws. Header keys are lowercased, lines without a colon after position 0 are
    /// ignored, and a repeated header keeps its last value but is still counted.
    /// </summary>
    private static ParsedHead? ParseHttpHead(byte[] headBytes)
    {
        var text = Encoding.UTF8.GetString(headBytes);
        var lines = text.Split("\r\n");
        if (lines.Length == 0) return null;
        var spaceParts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (spaceParts.Length < 3) return null;
        var method = spaceParts[0].ToUpperInvariant();
        var rawPath = spaceParts[1];
        var httpVersion = spaceParts[2].ToUpperInvariant();
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var contentLengthHeaders = 0;
        var transferEncodingHeaders = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            var idx = lines[i].IndexOf(':');
            if (idx > 0)
            {
                var key = lines[i][..idx].Trim().ToLowerInvariant();
                var val = lines[i][(idx + 1)..].Trim();
                if (key == "content-length") contentLengthHeaders++;
                else if (key == "transfer-encoding") transferEncodingHeaders++;
                headers[key] = val;
            }
        }
        // Ambiguous framing: duplicate or mixed Content-Length / Transfer-Encoding headers.
        var ambiguousFraming =
            contentLengthHeaders > 1 || transferEncodingHeaders > 1 ||
            (contentLengthHeaders > 0 && transferEncodingHeaders > 0);

        // path drops the query but is not percent-decoded; rawPath keeps the query string.
        var path = rawPath;
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        var q = rawPath.IndexOf('?');
        if (q >= 0)
        {
            path = rawPath[..q];
            try
            {
                query = ParseQueryString(rawPath[(q + 1)..]);
            }
            catch { return null; }
        }
        return new ParsedHead(method, rawPath, path, query, httpVersion, headers, ambiguousFraming);
    }

    /// <summary>
    /// Reads the request body from the stream, honouring Content-Length or Transfer-Encoding: chunked.
    /// Performs 100-Continue handshake when required. Returns (ok, body, errorResponse).
    /// </summary>
    private static async Task<(bool ok, byte[] body, HttpResp? err)> ReadBufferedBodyAsync(
        ParsedHead head, long? contentLength, int maxBytes,
        List<byte> buf, NetworkStream stream, CancellationToken ct)
    {
        // Every error here sets forceClose, because the position of the next request in the stream
        // is no longer known.
        if (head.IsChunked)
        {
            if (head.ExpectsContinue)
                await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
            using var ms = new MemoryStream();
            while (true)
            {
                var line = await ReadCrLfLineAsync(buf, stream, ct);
                if (line == null) return (false, Array.Empty<byte>(), Err("truncated chunked body", forceClose: true));
                // Chunk extensions after ';' are ignored, so "1A;x=y" parses as 26. "FFFFFFFF"
                // parses as -1, which the negative check rejects.
                var sizeStr = line.Split(';')[0].Trim();
                if (!int.TryParse(sizeStr, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var chunkSize) || chunkSize < 0)
                    return (false, Array.Empty<byte>(), Err("bad chunk size", forceClose: true));
                // The zero-size chunk ends the body. Trailer lines are read and discarded up to
                // the blank line, and the body is returned even if the stream ends during the
                // trailers.
                if (chunkSize == 0)
                {
                    string? trailerOrBlank;
                    do { trailerOrBlank = await ReadCrLfLineAsync(buf, stream, ct); }
                    while (trailerOrBlank != null && trailerOrBlank.Length > 0);
                    return (true, ms.ToArray(), null);
                }
                // The sum is computed as a long, so it cannot overflow. With maxBytes 1000, 600
                // bytes already buffered and a 500-byte chunk, the reply is 413.
                if (chunkSize > maxBytes || ms.Length + chunkSize > maxBytes)
                    return (false, Array.Empty<byte>(), Err("payload too large", status: 413, forceClose: true));
                var chunk = await ReadExactAsync(chunkSize, buf, stream, ct);
                if (chunk == null) return (false, Array.Empty<byte>(), Err("incomplete chunk", forceClose: true));
                ms.Write(chunk);
                // The line after the chunk data must be empty, i.e. the CRLF that closes the
                // chunk.
                var terminator = await ReadCrLfLineAsync(buf, stream, ct);
                if (terminator == null || terminator.Length != 0)
                    return (false, Array.Empty<byte>(), Err("bad chunk terminator", forceClose: true));
            }
        }

        // A missing Content-Length is treated as an empty body.
        var cl = contentLength ?? 0;
        if (cl == 0) return (true, Array.Empty<byte>(), null);
        if (cl > maxBytes) return (false, Array.Empty<byte>(), Err("payload too large", status: 413, forceClose: true));
        // 100 Continue is sent only after the size check, so a client that waits for it never
        // uploads an oversized body.
        if (head.ExpectsContinue) await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
        var bodyBytes = await ReadExactAsync((int)cl, buf, stream, ct);
        return bodyBytes == null
            ? (false, Array.Empty<byte>(), Err("incomplete body", forceClose: true))
            : (true, bodyBytes, null);
    }

    /// <summary>
    /// Takes bytes from the shared buffer first, then reads from the stream. A count of 0 returns
    /// an empty array at once. It returns null on end of stream or timeout, and bytes already
    /// consumed are then lost.
    /// </summary>
    private static async Task<byte[]?> ReadExactAsync(int count, List<byte> buf, NetworkStream stream, CancellationToken ct)
    {
        var result = new byte[count];
        var filled = 0;
        if (buf.Count > 0)
        {
            filled = Math.Min(count, buf.Count);
            buf.CopyTo(0, result, 0, filled);
            buf.RemoveRange(0, filled);
        }
        if (filled == count) return result;
        // The rented buffer holds at least 4096 bytes or the remaining count, capped at
        // MaxHeaderBytes. The pool may hand back a larger array.
        var tmp = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Min(MaxHeaderBytes, Math.Max(4096, count - filled)));
        try
        {
            while (filled < count)
            {
                var read = await ReadWithTimeoutAsync(stream, tmp, 30_000, ct);
                if (read <= 0) return null;
                var needed = Math.Min(count - filled, read);
                Buffer.BlockCopy(tmp, 0, result, filled, needed);
                filled += needed;
                // Surplus bytes from this read belong to whatever follows, such as the chunk's
                // CRLF, so they go back into the shared buffer.
                if (needed < read)
                    AppendBytes(buf, tmp, needed, read - needed);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(tmp);
        }
        return result;
    }

    /// <summary>Reads one CRLF-terminated line (without trailing CRLF) from the shared body buffer.</summary>
    private static async Task<string?> ReadCrLfLineAsync(List<byte> buf, NetworkStream stream, CancellationToken ct)
    {
        var tmp = System.Buffers.ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            while (true)
            {
                var idx = FindSequence(buf, "\r\n"u8);
                if (idx >= 0)
                {
                    var line = Encoding.UTF8.GetString(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buf)[..idx]);
                    buf.RemoveRange(0, idx + 2);
                    return line;
                }
                if (buf.Count > 16 * 1024) return null;
                var read = await ReadWithTimeoutAsync(stream, tmp, 30_000, ct);
                if (read <= 0) return null;
                AppendBytes(buf, tmp, 0, read);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(tmp);
        }
    }

    /// <summary>
    /// SetCount grows the list in one step without per-byte Add, and the bytes are copied into the
    /// new tail. A count of zero or less leaves the list unchanged.
    /// </summary>
    private static void AppendBytes(List<byte> buf, byte[] src, int offset, int count)
    {
        if (count <= 0) return;
        var old = buf.Count;
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(buf, old + count);
        src.AsSpan(offset, count).CopyTo(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buf).Slice(old, count));
    }

    /// <summary>
    /// Requires free space of at least MinUploadDiskHeadroomBytes plus incoming, with a negative
    /// incoming treated as 0. If there is no path root, the drive is not ready or the check throws,
    /// the result is true.
    /// </summary>
    private static bool HasUploadDiskHeadroom(string dir, long incoming)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root)) return true;
            var drive = new DriveInfo(root);
            return !drive.IsReady || drive.AvailableFreeSpace >= MinUploadDiskHeadroomBytes + Math.Max(0, incoming);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Timeout, cancellation and any read error all return 0, the same value as end of stream, and
    /// every caller treats &lt;= 0 as the end.
    /// </summary>
    private static async Task<int> ReadWithTimeoutAsync(NetworkStream stream, byte[] buffer, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            return await stream.ReadAsync(buffer, cts.Token);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Plain byte-by-byte scan. It returns -1 when the haystack is shorter than the needle, since
    /// max is then negative.
    /// </summary>
    private static int FindSequence(List<byte> haystack, ReadOnlySpan<byte> needle)
    {
        var max = haystack.Count - needle.Length;
        for (int i = 0; i <= max; i++)
        {
            var ok = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j]) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>Atomically create a new file without overwriting an existing one.</summary>
    private static (string outPath, FileStream stream) ClaimUniqueFile(string dir, string safeName)
    {
        // FileMode.CreateNew throws IOException when the name exists, so the first free name wins
        // without a separate check. For "a.txt" the order is "a.txt", "a-1.txt" up to
        // "a-9999.txt", then a name with 8 hex characters from a GUID. Any other IOException also
        // moves on to the next name, while other exceptions, and any failure of the fallback,
        // propagate.
        var baseName = Path.GetFileNameWithoutExtension(safeName);
        var ext = Path.GetExtension(safeName);
        for (int i = 0; i < 10_000; i++)
        {
            var n = i == 0 ? Path.Combine(dir, safeName) : Path.Combine(dir, $"{baseName}-{i}{ext}");
            try
            {
                var fs = new FileStream(n, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);
                return (n, fs);
            }
            catch (IOException) { continue; }
        }
        var fallback = Path.Combine(dir, baseName + "-" + Guid.NewGuid().ToString("N")[..8] + ext);
        return (fallback, new FileStream(fallback, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true));
    }

    internal static string SafeFileName(string? name)
    {
        // Strip path parts, control and common bad chars, and defuse ADS/device-name tricks.
        var rawBase = Path.GetFileName(name ?? "file");
        var sb = new StringBuilder(rawBase.Length);
        foreach (var ch in rawBase)
        {
            // Control characters and the listed characters are each replaced with '_'. For
            // example, "a:b.txt" becomes "a_b.txt", so no stream-name suffix can remain.
            if (ch < 0x20 || "\\/:*?\"<>|".Contains(ch)) sb.Append('_');
            else sb.Append(ch);
        }
        // Leading and trailing spaces and dots are dropped, and a name with nothing left becomes
        // "file".
        var trimmed = sb.ToString().Trim(' ', '.');
        if (string.IsNullOrEmpty(trimmed)) trimmed = "file";
        // The stem is the text before the first dot. When WindowsReservedDeviceNames contains it,
        // a '_' is prefixed, so a stem CON gives "_CON.txt".
        var dot = trimmed.IndexOf('.');
        var stemUpper = dot < 0 ? trimmed : trimmed[..dot];
        if (WindowsReservedDeviceNames.Contains(stemUpper))
            trimmed = "_" + trimmed;
        // The length is checked after the '_' prefix, so the prefix counts toward 120. For a
        // 130-character name ending ".pdf", the first 116 characters are kept plus ".pdf", giving
        // 120.
        if (trimmed.Length > 120)
        {
            // Try to preserve extension while bounding total length.
            var ext = Path.GetExtension(trimmed);
            if (ext.Length > 0 && ext.Length <= 16)
            {
                var stemMax = Math.Max(1, 120 - ext.Length);
                var keep = trimmed[..Math.Min(stemMax, trimmed.Length - ext.Length)].TrimEnd(' ', '.');
                trimmed = (string.IsNullOrEmpty(keep) ? "file" : keep) + ext;
            }
            else
            {
                // No usable extension; truncate the whole name.
                var keep = trimmed[..120].TrimEnd(' ', '.');
                trimmed = string.IsNullOrEmpty(keep) ? "file" : keep;
            }
        }
        return trimmed;
    }

    /// <summary>Return a Content-Disposition-safe name for use in the <c>filename="…"</c> slot.</summary>
    private static string AsciiFallback(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (ch is >= (char)0x20 and <= (char)0x7E and not '"' and not '\\') sb.Append(ch);
            else sb.Append('_');
        }
        return sb.Length > 0 ? sb.ToString() : "file";
    }

    /// <summary>
    /// Takes the boundary after "boundary=" up to any ';', with spaces and quotes trimmed. The body
    /// is split at every "--boundary" occurrence, and each span between two delimiters becomes a
    /// part. Every part with a header block is returned, form fields included, under the name
    /// "file" when none is given; names come back unsanitised.
    /// </summary>
    private static List<(string filename, byte[] data)> ParseMultipart(byte[] body, string contentType)
    {
        var parts = new List<(string, byte[])>();
        var boundaryIdx = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (boundaryIdx < 0) return parts;
        var boundary = contentType[(boundaryIdx + 9)..];
        var semi = boundary.IndexOf(';');
        if (semi >= 0) boundary = boundary[..semi];
        boundary = boundary.Trim(' ', '"');
        if (string.IsNullOrEmpty(boundary)) return parts;

        var delimBytes = Encoding.UTF8.GetBytes("--" + boundary);
        var headerEnd = "\r\n\r\n"u8.ToArray();
        var delimPositions = new List<int>();
        var i = 0;
        // Scanning resumes after each match, so overlapping delimiters are not found.
        while (i <= body.Length - delimBytes.Length)
        {
            var idx = IndexOfBytes(body, delimBytes, i);
            if (idx < 0) break;
            delimPositions.Add(idx);
            i = idx + delimBytes.Length;
        }

        for (int p = 0; p + 1 < delimPositions.Count; p++)
        {
            var partStart = delimPositions[p] + delimBytes.Length;
            var partEnd = delimPositions[p + 1];
            // At least two bytes are needed to test for the "--" that marks the closing delimiter,
            // and that closing span is skipped.
            if (partStart + 2 > partEnd) continue;
            if (body[partStart] == '-' && body[partStart + 1] == '-') continue;
            // The CRLF after the delimiter and the CRLF before the next delimiter belong to the
            // framing, not to the part.
            if (partStart + 2 <= partEnd && body[partStart] == 13 && body[partStart + 1] == 10) partStart += 2;
            if (partEnd - 2 >= partStart && body[partEnd - 2] == 13 && body[partEnd - 1] == 10) partEnd -= 2;
            // The header-end search is limited to this part, so a blank line in a later part
            // cannot be taken as this part's header end.
            var headerEndIdx = IndexOfBytes(body, headerEnd, partStart, partEnd - partStart);
            if (headerEndIdx < 0) continue;

            var headerStr = Encoding.UTF8.GetString(body, partStart, headerEndIdx - partStart);
            var dataStart = headerEndIdx + 4;
            var dataLen = partEnd - dataStart;
            var fileData = new byte[dataLen];
            Buffer.BlockCopy(body, dataStart, fileData, 0, dataLen);

            var filename = "file";
            // The encoded filename* form takes priority. Its charset prefix before '' is dropped
            // and the rest is percent-decoded, so UTF-8''na%C3%AFve.txt gives "naïve.txt". A
            // decode failure leaves "file".
            var fnIdx = headerStr.IndexOf("filename*=", StringComparison.OrdinalIgnoreCase);
            if (fnIdx >= 0)
            {
                var valueStart = fnIdx + 10;
                // The value ends at ';' or at a line break. If none is found, or one is right at
                // the start, the rest of the header block is taken.
                var semicolon = headerStr.IndexOfAny(new[] { ';', '\r', '\n' }, valueStart);
                var value = (semicolon > valueStart) ? headerStr[valueStart..semicolon] : headerStr[valueStart..];
                var trimmed = value.Trim(' ', '"');
                var singleQuote = trimmed.IndexOf("''", StringComparison.Ordinal);
                try
                {
                    var percentEncoded = singleQuote < 0 ? trimmed : trimmed[(singleQuote + 2)..];
                    var decoded = Uri.UnescapeDataString(percentEncoded);
                    if (!string.IsNullOrWhiteSpace(decoded)) filename = decoded;
                }
                catch { }
            }
            if (filename == "file")
            {
                // Only the quoted filename="..." form is read here, and an empty pair of quotes
                // keeps "file".
                var quotedFnIdx = headerStr.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
                if (quotedFnIdx >= 0)
                {
                    var fnEnd = headerStr.IndexOf('"', quotedFnIdx + 10);
                    if (fnEnd > quotedFnIdx + 10) filename = headerStr[(quotedFnIdx + 10)..fnEnd];
                }
            }
            parts.Add((filename, fileData));
        }
        return parts;
    }

    /// <summary>
    /// maxCount narrows the search window, so a match cannot extend past start plus maxCount.
    /// Without it the search runs to the end of the array.
    /// </summary>
    private static int IndexOfBytes(byte[] hay, byte[] needle, int start, int? maxCount = null)
    {
        var limit = maxCount.HasValue ? Math.Min(hay.Length, start + maxCount.Value) : hay.Length;
        for (int i = start; i <= limit - needle.Length; i++)
        {
            var ok = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (hay[i + j] != needle[j]) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }

    private static double ParseDouble(Dictionary<string, string> q, string key, double fallback = 0)
    {
        // The invariant culture makes "1.5" parse the same under any system locale. A missing key,
        // unparsable text, NaN and infinities all give fallback.
        return q.TryGetValue(key, out var s) && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? d
            : fallback;
    }
}
