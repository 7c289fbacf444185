/*
 * Handles the phone's control endpoints: multipart uploads, opening apps, media keys with a
 * now-playing snapshot, volume, power, the combined volume/brightness mixer and window peek. It
 * also plans WAN file streams and dispatches relayed WAN requests. Most handlers read parameters
 * from the query string first and fall back to a JSON body only when the query yields nothing;
 * HandleVolume instead merges both sources. Volume and brightness writes go through
 * _mixerDispatcher's ExecuteAuthoritative* calls. DispatchWanRequestAsync guards against replay,
 * then feeds the request into the shared RouteRequestAsync core and packs the result, inlining
 * streamed files, as Base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using QRCoder;

namespace HiddenPadWin.Core;

public sealed partial class HttpControlServer : IDisposable
{
    /// <summary>
    /// Splits the body on the multipart boundary from the content type, checks disk headroom, then
    /// writes each non-empty part to its own uniquely named file. clip and cerr are overwritten per
    /// part, so the response reports the clipboard outcome of the last non-empty part.
    /// </summary>
    private HttpResp HandleMultipartUpload(ParsedHead head, byte[] body)
    {
        var files = ParseMultipart(body, head.ContentType);
        if (files.Count == 0) return JsonResp(new UploadResponse(false, new(), null, false, null, "no files"), 400);
        try
        {
            Directory.CreateDirectory(_uploadDir);
            // Sums as long, so three 1 GB parts (about 3e9 bytes) do not overflow int. Zero-length
            // parts count here even though they are skipped below.
            if (!HasUploadDiskHeadroom(_uploadDir, files.Sum(f => (long)f.data.Length)))
                return JsonResp(new UploadResponse(false, new(), null, false, null, "insufficient disk space"), 507);
            var uploaded = new List<UploadedFileInfo>();
            bool clip = false; string? cerr = null; string? savedName = null;
            // Provenance for the saved-image vault: the "source" query hint, empty when absent.
            var source = head.Query.GetValueOrDefault("source") ?? "";
            foreach (var (rawName, data) in files)
            {
                if (data.Length == 0) continue;
                // The using block disposes the claimed handle after writing, so the file is closed
                // before PrepareUploadedFile opens it by path.
                var (path, candidate) = ClaimUniqueFile(_uploadDir, SafeFileName(rawName));
                using (candidate) { candidate.Write(data); }
                var prepared = _clipboard.PrepareUploadedFile(path);
                clip = prepared.Ok; cerr = prepared.Message;
                if (prepared.Kind == "image")
                {
                    // If RecordReceivedImage returns null, the earlier id is kept, so with several
                    // images the last non-null id is reported.
                    savedName = WinMediaVaultStore.Shared.RecordReceivedImage(path, source, data.Length)?.Id ?? savedName;
                }
                uploaded.Add(new UploadedFileInfo(Path.GetFileName(path), data.Length, prepared.Kind, prepared.Ok));
            }
            // The clipboard sequence number is read once after all parts and only when the last
            // part set the clipboard.
            int? seq = clip ? _clipboard.CurrentSequenceNumber() : null;
            // uploaded stays empty when every part had zero length, which gives 400 "empty files"
            // rather than a successful empty upload.
            return uploaded.Count == 0
                ? JsonResp(new UploadResponse(false, new(), null, false, null, "empty files"), 400)
                : JsonResp(new UploadResponse(true, uploaded, _uploadDir, clip, cerr, null, null, null, savedName, seq), 200);
        }
        catch (Exception ex) { return JsonResp(new UploadResponse(false, new(), null, false, null, ex.Message), 500); }
    }

    // ---------- App / Media / Volume / Power ----------
    private HttpResp HandleOpenApp(ParsedHead head, byte[] body)
    {
        // Query precedence is a, then app, then bundle_id. The JSON body is consulted only when
        // all three are absent, and it also accepts path and argument.
        string app = head.Query.GetValueOrDefault("a") ?? head.Query.GetValueOrDefault("app") ?? head.Query.GetValueOrDefault("bundle_id") ?? "";
        if (string.IsNullOrEmpty(app) && TryParseJson(body, out var j))
            app = GetJsonString(j, "a") ?? GetJsonString(j, "app") ?? GetJsonString(j, "bundle_id")
                  ?? GetJsonString(j, "path") ?? GetJsonString(j, "argument") ?? "";
        if (string.IsNullOrWhiteSpace(app)) return Err("missing app");
        var (ok, err) = _windowManager.OpenApplication(app);
        // Answers 200 even when opening fails; the failure is carried in the body's ok and error
        // fields.
        return JsonResp(new SimpleStatusResponse(ok, null, err), 200);
    }

    /// <summary>
    /// An empty action, "status" or "get" only reads the snapshot. The query keys a/action win over
    /// the body's action/a.
    /// </summary>
    private async Task<HttpResp> HandleNowPlayingAsync(ParsedHead head, byte[] body)
    {
        // GET ?a=status or bare GET -> snapshot; ?a=toggle|next|prev -> key, then snapshot.
        string action = (head.Query.GetValueOrDefault("a") ?? head.Query.GetValueOrDefault("action") ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(action) && TryParseJson(body, out var nj))
            action = (GetJsonString(nj, "action") ?? GetJsonString(nj, "a") ?? "").Trim().ToLowerInvariant();

        if (!string.IsNullOrEmpty(action) && action != "status" && action != "get")
        {
            // For example, "pause" and "play" both send media_play_pause, because the only key
            // available is a toggle. An unrecognised word returns 400 before any key is sent.
            string? combo = action switch { "toggle" or "playpause" or "play_pause" or "play" or "pause" => "media_play_pause", "next" => "media_next", "prev" or "previous" => "media_prev", _ => null };
            if (combo == null) return JsonResp(new NowPlayingStatus(false, false, false, "", "", "", "", 0, 0, null, null, "unknown nowplaying action"), 400);
            _inputEngine.KeyCombo(combo);
            await Task.Delay(140); // let the player settle before the refresh read
        }

        // Artwork is included unless art is exactly "0"; the etag is passed through to FetchStatus
        // unchanged.
        bool art = head.Query.GetValueOrDefault("art") != "0";
        string? etag = head.Query.GetValueOrDefault("if_none_match") ?? head.Query.GetValueOrDefault("etag");
        return JsonResp(_nowPlaying.FetchStatus(art, etag), 200);
    }

    /// <summary>
    /// Values above 1 are treated as percentages: v=75 gives 0.75, v=150 caps at 1.0, and v=-0.2
    /// clamps to 0. Deltas follow the same rule, so d=5 gives 0.05 while d=0.1 stays 0.1.
    /// </summary>
    private HttpResp HandleVolume(ParsedHead head, byte[] body)
    {
        string? action = head.Query.GetValueOrDefault("a") ?? head.Query.GetValueOrDefault("action");
        double? scalar = null, queryDelta = null;
        bool? muted = null;
        if (head.Query.TryGetValue("v", out var vs) || head.Query.TryGetValue("set", out vs))
            if (double.TryParse(vs, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v))
                scalar = v > 1 ? Math.Min(1, v / 100) : Math.Max(0, v);
        if (head.Query.TryGetValue("d", out var ds) || head.Query.TryGetValue("delta", out ds))
            if (double.TryParse(ds, CultureInfo.InvariantCulture, out var delta) && double.IsFinite(delta))
                queryDelta = Math.Abs(delta) > 1 ? delta / 100 : delta;
        // Only "1", "true" or "TRUE" mean muted; any other value, such as "True", sets muted to
        // false rather than leaving it unset.
        if (head.Query.TryGetValue("m", out var ms)) muted = ms is "1" or "true" or "TRUE";
        // Body values override the query: a JSON volume replaces the query scalar. A JSON delta
        // without a volume returns immediately, ignoring any action.
        if (TryParseJson(body, out var j))
        {
            if (string.IsNullOrWhiteSpace(action)) action = GetJsonString(j, "action") ?? GetJsonString(j, "a");
            if (j.TryGetProperty("volume", out var vv) && vv.TryGetDouble(out var vd)) scalar = vd > 1 ? Math.Min(1, vd / 100) : Math.Max(0, vd);
            // Incremental step: the target is computed from the backend's current value.
            else if (j.TryGetProperty("delta", out var dv) && dv.TryGetDouble(out var delta))
                return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.AdjustVolume(delta)));
            // JSON true, false or a number (non-zero meaning muted) set the flag; other kinds keep
            // the query's value.
            if (j.TryGetProperty("muted", out var mv)) muted = mv.ValueKind == JsonValueKind.True ? true : mv.ValueKind == JsonValueKind.False ? false : mv.ValueKind == JsonValueKind.Number ? mv.GetInt32() != 0 : muted;
        }
        switch (action?.Trim().ToLowerInvariant())
        {
            // For up and down, scalar serves as the step size, defaulting to 0.0625 (1/16).
            // a=up&v=10 therefore raises the volume by 0.1.
            case "up": return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.AdjustVolume(Math.Abs(scalar ?? 0.0625))));
            case "down": return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.AdjustVolume(-Math.Abs(scalar ?? 0.0625))));
            case "mute":
            case "toggle":
            case "toggle_mute":
                // An explicit muted value sets that state; without one, the current mute state is
                // toggled.
                return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => muted.HasValue ? _audioEngine.SetVolume(null, muted.Value) : _audioEngine.ToggleMute()));
            case "unmute":
                return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.SetVolume(null, false)));
            case "status":
            case "get":
                return VolResp(_audioEngine.GetVolumeState());
            default:
                // A bare GET (no set, no delta) stays a plain read.
                if (queryDelta.HasValue && !scalar.HasValue)
                    return VolResp(_mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.AdjustVolume(queryDelta.Value)));
                // A delta counts only when no absolute level is given, so v=50&d=5 sets 0.5. With
                // neither a level nor a mute flag, the current state is only read.
                return VolResp(scalar is null && muted is null ? _audioEngine.GetVolumeState() : _mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.SetVolume(scalar, muted)));
        }
    }

    /// <summary>
    /// Action lookup order is query a, action, then body action, a. On success the lowercased
    /// action is echoed back with 200; any failure gives 400.
    /// </summary>
    private HttpResp HandlePower(ParsedHead head, byte[] body)
    {
        string action = head.Query.GetValueOrDefault("a") ?? head.Query.GetValueOrDefault("action") ?? "";
        if (string.IsNullOrEmpty(action) && TryParseJson(body, out var j)) action = GetJsonString(j, "action") ?? GetJsonString(j, "a") ?? "";
        var (ok, err) = PowerAndSystemService.PerformPowerAction(action);
        return JsonResp(new SimpleStatusResponse(ok, ok ? action.ToLowerInvariant() : null, err), ok ? 200 : 400);
    }

    /// <summary>
    /// A POST with a JSON rail of "volume" or "brightness" applies an absolute scalar (finite,
    /// 0..1) or a non-zero deltaSteps. Every other method only reads. The response is always 200,
    /// with the ok flag reporting success.
    /// </summary>
    private HttpResp HandleMixer(ParsedHead head, byte[] body)
    {
        bool ok = true;
        SystemVolumeState? vol = null;
        (double Value, bool SupportedAndWrote)? brightness = null;

        if (head.Method == "POST")
        {
            if (TryParseJson(body, out var j))
            {
                string rail = GetJsonString(j, "rail") ?? "";
                double scalar = 0;
                int delta = 0;
                bool hasScalar = j.TryGetProperty("scalar", out var sv) &&
                    sv.TryGetDouble(out scalar) && double.IsFinite(scalar) && scalar >= 0 && scalar <= 1;
                bool hasDelta = j.TryGetProperty("deltaSteps", out var dv) &&
                    dv.TryGetInt32(out delta) && delta != 0;

                if (rail.Equals("volume", StringComparison.OrdinalIgnoreCase))
                {
                    // A scalar is preferred over deltaSteps when both are sent. A level at or
                    // below 0.005 also mutes, so dragging to 0 mutes.
                    if (hasScalar) vol = _mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.SetVolume(scalar, scalar <= 0.005));
                    else if (hasDelta)
                    {
                        // Steps are clamped to ±32 and divided by 16, so 3 steps move by 0.1875
                        // and 40 steps cap at 2.0.
                        vol = _mixerDispatcher.ExecuteAuthoritativeVolume(() => _audioEngine.AdjustVolume(Math.Clamp(delta, -32, 32) / 16.0));
                    }
                    else ok = false;
                    if (vol.HasValue)
                    {
                        var volResult = vol.Value;
                        ok = volResult.Available && volResult.OperationOk;
                    }
                }
                else if (rail.Equals("brightness", StringComparison.OrdinalIgnoreCase))
                {
                    if (hasScalar) brightness = _mixerDispatcher.ExecuteAuthoritativeBrightness(() => _extrasService.SetBrightness(scalar));
                    else if (hasDelta) brightness = _mixerDispatcher.ExecuteAuthoritativeBrightness(() => _extrasService.AdjustBrightness(Math.Clamp(delta, -32, 32) / 16.0));
                    else ok = false;
                    // For brightness, ok reflects whether the display both supports brightness and
                    // accepted the write.
                    if (brightness.HasValue) ok = brightness.Value.SupportedAndWrote;
                }
                else ok = false;
            }
            else ok = false;
        }

        // A successful write's returned state is reused instead of reading again. Brightness reads
        // are serialized through the dispatcher like the writes.
        var v = vol ?? _audioEngine.GetVolumeState();
        var (brightnessLevel, brightnessSupported) = brightness ??
            _mixerDispatcher.ReadBrightnessSerialized(() => _extrasService.GetBrightness());
        return JsonResp(new MixerStatusResponse(ok, v.VolumeScalar, v.IsMuted, brightnessLevel, brightnessSupported), 200);
    }

    private HttpResp HandleWindowPeek(byte[] body)
    {
        if (!TryParseJson(body, out var j)) return Err("bad json");
        string action = GetJsonString(j, "action") ?? "";
        string? windowID = GetJsonString(j, "windowID") ?? GetJsonString(j, "window_id");
        // Only the comparison is trimmed and lowercased. "switch" in any casing becomes "preview";
        // any other action is passed through untouched.
        bool ok = _windowManager.HandleWindowPeek(action.Trim().ToLowerInvariant() == "switch" ? "preview" : action, windowID);
        return ok ? Ok() : Err("invalid_peek_action_or_window");
    }

    // ---------- WAN streaming ----------
    //
    // Range parsing is deliberately conservative (RFC 7233, single-range only):
    // no Range header at all -> whole file at 200; one well-formed satisfiable
    // range -> 206; anything malformed/unsatisfiable -> 416. Multipart ranges
    // (a comma list) are treated as malformed rather than silently serving only
    // the first part.
    public static RangeParseResult ParseRangeHeader(string? headerValue, long totalLength)
    {
        // A zero-length file still reports None when no header is present, but any range on it is
        // Unsatisfiable.
        if (string.IsNullOrWhiteSpace(headerValue)) return new RangeParseResult(RangeParseStatus.None, 0, 0);
        if (totalLength <= 0) return new RangeParseResult(RangeParseStatus.Unsatisfiable, 0, 0);

        var raw = headerValue.Trim();
        const string prefix = "bytes=";
        // NumberStyles.None below rejects signs and inner whitespace, so "bytes=+5-" is Malformed.
        if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);
        var spec = raw[prefix.Length..].Trim();
        if (spec.Length == 0 || spec.Contains(',')) return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);

        int dash = spec.IndexOf('-');
        if (dash < 0) return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);
        var startPart = spec[..dash].Trim();
        var endPart = spec[(dash + 1)..].Trim();

        if (startPart.Length == 0)
        {
            // Suffix range: "-N" = the final N bytes.
            if (!long.TryParse(endPart, NumberStyles.None, CultureInfo.InvariantCulture, out long suffix) || suffix <= 0)
                return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);
            // With totalLength 1000, "-200" gives bytes 800..999, and "-5000" clamps to 0..999.
            long suffixStart = Math.Max(0, totalLength - suffix);
            return new RangeParseResult(RangeParseStatus.Satisfiable, suffixStart, totalLength - 1);
        }

        if (!long.TryParse(startPart, NumberStyles.None, CultureInfo.InvariantCulture, out long start))
            return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);
        long end = totalLength - 1; // open-ended: "N-"
        if (endPart.Length > 0 && !long.TryParse(endPart, NumberStyles.None, CultureInfo.InvariantCulture, out end))
            return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);

        // With totalLength 1000, "1000-" is Unsatisfiable. "500-100" is Malformed, and "100-5000"
        // is trimmed to 100..999.
        if (start >= totalLength) return new RangeParseResult(RangeParseStatus.Unsatisfiable, start, end);
        if (end < start) return new RangeParseResult(RangeParseStatus.Malformed, 0, 0);
        return new RangeParseResult(RangeParseStatus.Satisfiable, start, Math.Min(end, totalLength - 1));
    }

    // Speaker, camera and microphone routes are LAN-only.
    private static bool IsWanForbiddenRoute(string path) =>
        HasRoutePrefix(path, "/api/v2/speaker") ||
        HasRoutePrefix(path, "/api/v2/cam") ||
        HasRoutePrefix(path, "/api/v2/mic");

    // Exact route or a true child segment — never a bare string-prefix match (so
    // "/api/v2/camera-ish" is NOT treated as the /api/v2/cam owned surface, and
    // "/api/v2/microscope" is not /api/v2/mic).
    private static bool HasRoutePrefix(string path, string prefix) =>
        path.Equals(prefix, StringComparison.Ordinal) || path.StartsWith(prefix + "/", StringComparison.Ordinal);

    /// <summary>
    /// The LAN-only check runs before the path check, so forbidden routes answer 403 rather than
    /// 404. The range comes from the "range" query parameter, not a header.
    /// </summary>
    public WanStreamPlan TryPlanWanStream(string path, string queryString)
    {
        if (IsWanForbiddenRoute(path))
            return new WanStreamPlan(403, null, 0, 0, "application/json", null, "wan_lan_only");
        if (!string.Equals(path, "/api/v2/macfiles/raw", StringComparison.Ordinal))
            return new WanStreamPlan(404, null, 0, 0, "application/json", null, "unsupported_stream_path");

        var query = ParseQueryString(queryString);
        string id = query.GetValueOrDefault("id", "");
        if (string.IsNullOrWhiteSpace(id))
            return new WanStreamPlan(400, null, 0, 0, "application/json", null, "missing id");

        var info = _fileMediaService.PrepareRawFileStream(id);
        if (info.Status == MediaReadStatus.TooLarge)
            return new WanStreamPlan(413, null, 0, 0, "application/json", null, "file too large");
        if (info.Status != MediaReadStatus.Ok || string.IsNullOrEmpty(info.FullPath))
            return new WanStreamPlan(404, null, 0, 0, "application/json", null, "not found");

        var range = ParseRangeHeader(query.GetValueOrDefault("range"), info.ByteLength);
        if (range.Status is RangeParseStatus.Malformed or RangeParseStatus.Unsatisfiable)
            return new WanStreamPlan(416, null, 0, 0, "application/json", info.FileName, "range_not_satisfiable");
        // Without a range the whole file is planned at 200.
        if (range.Status != RangeParseStatus.Satisfiable)
            return new WanStreamPlan(200, info.FullPath, 0, info.ByteLength, info.ContentType, info.FileName, null);
        // Length is inclusive, so range 100..999 streams 900 bytes starting at offset 100.
        return new WanStreamPlan(206, info.FullPath, range.Start, range.End - range.Start + 1, info.ContentType, info.FileName, null);
    }

    // WAN inner dispatcher: validates + replay-guards, then routes through the same
    // routing core as LAN requests (RouteRequestAsync). Body/response travel as Base64.
    public async Task<WANInnerResponse> DispatchWanRequestAsync(WANInnerRequest inner, string? deviceId)
    {
        // A request without a device id is rejected as a replay before any other validation.
        if (deviceId == null || !AcceptWanRequestId(deviceId, inner.ReqId))
            return new WANInnerResponse(inner.ReqId, 409, "application/json", null, "replay");
        string method = (inner.Method ?? "").Trim().ToUpperInvariant();
        string path = inner.Path ?? "";
        if (method is not ("GET" or "POST" or "PUT" or "DELETE" or "HEAD"))
            return new WANInnerResponse(inner.ReqId, 400, "application/json", null, "bad_method");
        if (!path.StartsWith("/api/v2/", StringComparison.Ordinal))
            return new WANInnerResponse(inner.ReqId, 400, "application/json", null, "bad_path");

        HttpResp resp;
        try
        {
            // Enters the same routing core as LAN requests, tagged with the Relay transport kind.
            // A missing body becomes an empty array.
            resp = await RouteRequestAsync(WanHead(inner, method), inner.Body ?? Array.Empty<byte>(), deviceId, null, false, MRTransportKind.Relay, "relay", true, false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Contain a routing failure to this request instead of failing the whole envelope.
            return new WANInnerResponse(inner.ReqId, 500, "application/json", null, ex.GetType().Name);
        }
        byte[] payload;
        // File-backed responses cannot stream through the envelope, so the file bytes are read
        // into memory and inlined.
        if (resp.StreamFilePath != null)
        {
            long byteLen = resp.StreamByteLength ?? 0;
            // The cap is 4,194,304 bytes; larger files get 413 and must use the pipe path. A
            // missing length counts as 0.
            if (byteLen > 4 * 1024 * 1024)
                return new WANInnerResponse(inner.ReqId, 413, "application/json", null, "use_pipe_for_large_files");
            payload = new byte[byteLen];
            try
            {
                using var fs = new FileStream(resp.StreamFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, useAsync: true);
                if (resp.StreamStartOffset > 0) fs.Seek(resp.StreamStartOffset, SeekOrigin.Begin);
                int filled = 0;
                // Loops because ReadAsync may return fewer bytes than requested. If the file ended
                // early, the payload is shrunk to the bytes actually read.
                while (filled < payload.Length)
                {
                    int read = await fs.ReadAsync(payload.AsMemory(filled, payload.Length - filled)).ConfigureAwait(false);
                    if (read <= 0) break;
                    filled += read;
                }
                if (filled != payload.Length) Array.Resize(ref payload, filled);
            }
            catch
            {
                return new WANInnerResponse(inner.ReqId, 500, "application/json", null, "stream_read_failed");
            }
        }
        else
        {
            payload = resp.Body;
        }
        // An empty payload is sent as a null body. Extra headers default to an empty dictionary so
        // the field is never null.
        return new WANInnerResponse(inner.ReqId, resp.StatusCode, resp.ContentType, payload.Length == 0 ? null : Convert.ToBase64String(payload))
        {
            Headers = resp.ExtraHeaders ?? new Dictionary<string, string>()
        };
    }

    private static ParsedHead WanHead(WANInnerRequest inner, string method)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (inner.Headers != null)
            foreach (var (k, v) in inner.Headers) if (!string.IsNullOrWhiteSpace(k) && v != null) headers[k.Trim().ToLowerInvariant()] = v;
        return new ParsedHead(method, inner.PathAndQuery, inner.Path ?? "", ParseQueryString(inner.Query ?? ""), "HTTP/1.1", headers, false);
    }

    /// <summary>
    /// An upload over a WAN pipe: each chunk is file bytes, written to the uploads folder until the
    /// pipe ends cleanly, then handed on as the streaming upload does. A broken pipe keeps no file.
    /// </summary>
    public async Task<WANInnerResponse> ReceiveWanUploadAsync(WANInnerRequest inner, Func<Task<byte[]?>> nextChunk, CancellationToken ct)
    {
        var head = WanHead(inner, "POST");
        string dstPath = "";
        long written = 0;
        try
        {
            Directory.CreateDirectory(_uploadDir);
            (dstPath, var fileStream) = ClaimUniqueFile(_uploadDir, SafeFileName(head.Query.GetValueOrDefault("name") ?? head.Headers.GetValueOrDefault("x-file-name") ?? "upload.bin"));
            await using (fileStream)
                for (var chunk = await nextChunk(); chunk is not null; chunk = await nextChunk())
                {
                    if ((written += chunk.Length) > MaxStreamingUploadBytes) throw new InvalidDataException("file too large");
                    await fileStream.WriteAsync(chunk, ct);
                }
        }
        catch (Exception ex)
        {
            try { if (dstPath.Length > 0) File.Delete(dstPath); } catch { }
            return new WANInnerResponse(inner.ReqId, 400, "application/json", null, ex.Message);
        }
        var resp = await FinishUploadAsync(head, dstPath, written, ct);
        return new WANInnerResponse(inner.ReqId, resp.StatusCode, resp.ContentType, Convert.ToBase64String(resp.Body));
    }
}
