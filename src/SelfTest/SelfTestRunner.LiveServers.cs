/*
 * Runs an end-to-end self-test against a freshly started CompanionRuntime over loopback. It starts
 * the HTTP and UDP servers on dynamic ports with a throwaway data folder, pairs a test device,
 * then exercises unsigned, signed, WAN-wrapped and raw TCP requests and finally the UDP channel.
 * The secret returned by pairing is stored in _secret and feeds the UDP session key, and every
 * signed and WAN call comes after it, so pairing must happen first. Each check folds into a
 * boolean, and the booleans reach the caller's record callback as three named results, each with a
 * detail string. The recording file, HTTP client, runtime and temp folder are then removed in
 * nested finally blocks.
 */
using System.Runtime.InteropServices;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using System.Net.Http.Json;
using System.Text.Json;
using HiddenPadWin.UI;

namespace HiddenPadWin.SelfTest;

public static partial class SelfTestRunner
{
    /// <summary>
    /// The record callback takes a result name, a pass flag and a detail string. It is called here
    /// up to three times, in this order: WanSharedRequestGate, ScreenRecording_MF_H264_3s_EndToEnd
    /// and LiveHTTP_UDP_V1EndToEnd. Exceptions are caught only around the raw TCP probes, the UDP
    /// drop wait and file cleanup. Any other failure, such as an HttpClient timeout, propagates to
    /// the caller after the finally blocks run, and the results not yet recorded are never
    /// reported.
    /// </summary>
    private static async Task VerifyLiveServersAsync(Action<string, bool, string> record)
    {
        // Declared before the try so the status check can fill it through out. It stays default
        // when the status body has no wan_link_state property.
        JsonElement linkEl = default;
        // Guid format "N" gives 32 hex digits with no hyphens, and the first 8 make the folder
        // unique per run. The outer finally deletes this folder recursively.
        var tempDir = Path.Combine(Path.GetTempPath(), "HiddenPadWin_SelfTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            // The profile's Id and UriScheme are what the ping check and the pairing URI check
            // compare against.
            var profile = AppProfile.CompileTimeDefault;
            // The runtime's using scope ends with the outer try block, so it is disposed before
            // the outer finally deletes tempDir.
            using var runtime = new CompanionRuntime(profile, tempDir);
            // The two returned ports are the reference values for the later checks: the ping
            // udp_port field, the p= and u= parts of the pairing URI, the pair response, the raw
            // TCP sockets and the UDP endpoint.
            var (tcpPort, udpPort) = runtime.Start(0, 0, false); // Dynamic ports

            // Every request through this client fails with an exception after 5 seconds, and
            // nothing here catches it, so one hung route aborts the whole run.
            HttpClient http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{tcpPort}"), Timeout = TimeSpan.FromSeconds(5) };
            _http = http;
            try
            {
                // 1. Ping
                string pingJson = await http.GetStringAsync("/api/v2/ping");
                using var pingDoc = JsonDocument.Parse(pingJson);
                // Ping needs no signature. It must report ok, the windows platform, this profile's
                // id, the UDP port actually bound, protocol_rev 2 and a non-blank
                // companion_version.
                bool pingOk = pingDoc.RootElement.GetProperty("ok").GetBoolean() &&
                              pingDoc.RootElement.GetProperty("platform").GetString() == "windows" &&
                              pingDoc.RootElement.GetProperty("profile").GetString() == profile.Id &&
                              pingDoc.RootElement.GetProperty("udp_port").GetUInt16() == udpPort &&
                              pingDoc.RootElement.GetProperty("protocol_rev").GetInt32() == 2 &&
                              !string.IsNullOrWhiteSpace(pingDoc.RootElement.GetProperty("companion_version").GetString());

                // 1b. Status declares the exact Windows v2 capability contract.
                string statusJson = await http.GetStringAsync("/api/v2/status");
                using var statusDoc = JsonDocument.Parse(statusJson);
                var caps = statusDoc.RootElement.GetProperty("capabilities")
                    .EnumerateArray()
                    .Select(e => e.GetString()!)
                    .ToHashSet();
                // This is a superset test: extra capabilities do not fail it. Every entry of
                // MRConstants.WindowsCapabilities must be present, and so must speaker and
                // mac_files.
                bool capsOk = MRConstants.WindowsCapabilities.All(caps.Contains) &&
                              caps.Contains("speaker") &&
                              caps.Contains("mac_files");

                // Remote access must read as enabled at this point, while keep_awake_enabled only
                // has to exist. wan_link_state must be one of the five listed values. A missing
                // property stops the && chain before the related GetString or GetBoolean call
                // runs.
                bool wanStatusFieldsOk = statusDoc.RootElement.TryGetProperty("wan_host_id", out var hostIdEl) &&
                                         !string.IsNullOrWhiteSpace(hostIdEl.GetString()) &&
                                         statusDoc.RootElement.TryGetProperty("remote_access_enabled", out var remoteEl) &&
                                         remoteEl.GetBoolean() &&
                                         statusDoc.RootElement.TryGetProperty("keep_awake_enabled", out _) &&
                                         statusDoc.RootElement.TryGetProperty("wan_link_state", out linkEl) &&
                                         linkEl.GetString() is "off" or "standby" or "ipv6" or "p2p" or "relay";

                // 1c. CSRF: a tainted Origin must be 403-blocked.
                using (var originReq = new HttpRequestMessage(HttpMethod.Get, "/api/v2/ping"))
                {
                    // The same unsigned ping that succeeded above is sent again with a cross-site
                    // Origin header. Only the header differs, so a 403 can come only from the
                    // Origin rule.
                    originReq.Headers.Add("Origin", "https://evil.example");
                    using (var originResp = await http.SendAsync(originReq))
                    {
                        // All later steps sit inside this response's using block, so it stays open
                        // until the method returns.
                        bool originBlocked = originResp.StatusCode == System.Net.HttpStatusCode.Forbidden;

                        // 2. Pair
                        var (uri, pairTok, _) = runtime.BuildPairingUri(true);
                        // The URI must start with the profile scheme followed by ://pair? and must
                        // carry os=win plus the live TCP and UDP ports as p= and u= query parts.
                        bool uriOk = uri.StartsWith(profile.UriScheme + "://pair?") && uri.Contains("&os=win") && uri.Contains($"&p={tcpPort}") && uri.Contains($"&u={udpPort}");

                        // 2a. Pairing pubkey validation: a malformed key and two off-curve points
                        // must all be rejected before any device is stored.
                        using var badPubResp1 = await http.PostAsync("/api/v2/pair", new StringContent(JsonSerializer.Serialize(new { code = pairTok.Token, device_id = "HP-TEST-IPHONE", device_name = "iPhone 18 Pro", client_pub = "NOT_VALID_ECDH_KEY!!!" }), System.Text.Encoding.UTF8, "application/json"));
                        // An uncompressed point is 65 bytes: a 0x04 prefix, then a 32-byte X and a
                        // 32-byte Y. With everything after the prefix left at zero, the encoding
                        // is well-formed but describes the point (0,0).
                        byte[] offCurveZero = new byte[65];
                        offCurveZero[0] = 0x04;
                        using var badPubResp2 = await http.PostAsync("/api/v2/pair", new StringContent(JsonSerializer.Serialize(new { code = pairTok.Token, device_id = "HP-TEST-IPHONE", device_name = "iPhone 18 Pro", client_pub = Convert.ToBase64String(offCurveZero) }), System.Text.Encoding.UTF8, "application/json"));
                        byte[] offCurveOneOne = new byte[65];
                        offCurveOneOne[0] = 0x04;
                        // Index 32 is the last byte of X and index 64 is the last byte of Y, so
                        // this encodes the point (1,1), which is also expected to be rejected.
                        offCurveOneOne[32] = 0x01;
                        offCurveOneOne[64] = 0x01;
                        using var badPubResp3 = await http.PostAsync("/api/v2/pair", new StringContent(JsonSerializer.Serialize(new { code = pairTok.Token, device_id = "HP-TEST-IPHONE", device_name = "iPhone 18 Pro", client_pub = Convert.ToBase64String(offCurveOneOne) }), System.Text.Encoding.UTF8, "application/json"));
                        // Each of the three attempts must return 400, and the device store must
                        // still be empty. This shows that a rejected key stores no partial device.
                        // It relies on the fresh temp folder starting with no devices.
                        bool badPubProtected = badPubResp1.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                                               badPubResp2.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                                               badPubResp3.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                                               runtime.DeviceStore.ListDevices().Count == 0;

                        // The valid pairing omits client_pub entirely and reuses the same token.
                        // It must still succeed, so the three rejected attempts must not use up
                        // the token.
                        using var pairResp = await http.PostAsync("/api/v2/pair", new StringContent(JsonSerializer.Serialize(new { code = pairTok.Token, device_id = "HP-TEST-IPHONE", device_name = "iPhone 18 Pro" }), System.Text.Encoding.UTF8, "application/json"));
                        var pairResult = JsonSerializer.Deserialize<PairResponse>(await pairResp.Content.ReadAsStringAsync(), MRJson.Options);
                        // badPubProtected is folded into pairOk, so a key-validation failure shows
                        // up in the detail string as pair=False.
                        bool pairOk = badPubProtected && pairResult != null && pairResult.Ok && !string.IsNullOrEmpty(pairResult.Secret) &&
                                      pairResult.UdpPort == udpPort &&
                                      pairResult.Platform == "windows";

                        // A refused pairing has no secret for the steps below, so it is reported
                        // as the end-to-end result and the run stops here.
                        if (string.IsNullOrEmpty(pairResult?.Secret))
                        {
                            record("LiveHTTP_UDP_V1EndToEnd", false, $"profile={profile.Id}, ping={pingOk}, caps={capsOk}, csrf={originBlocked}, pair=False");
                            return;
                        }

                        // Stored in the static _secret before any signed request, WAN request or
                        // UDP key derivation below.
                        _secret = pairResult.Secret;

                        // 3. Authenticated (X-MR local header-signed API, served under /api/v2).
                        // Fixed nonce for this request so we can verify the X-MR-Server-Proof response
                        // header against THIS nonce below.
                        var fixedNonce = MRCrypto.GenerateHexToken(16);
                        // The nonce is chosen here rather than left to the helper because the
                        // proof check below and the replay request both reuse this exact value.
                        using var authResp = await SignedReq(HttpMethod.Get, "/api/v2/status", nonce: fixedNonce);
                        // The server proof is checked against the device id, the nonce sent and
                        // the paired secret, so a proof copied from another request or another
                        // device would not verify.
                        bool proofOk = authResp.IsSuccessStatusCode &&
                                       authResp.Headers.TryGetValues("X-MR-Server-Proof", out var proofValues) &&
                                       MRCrypto.VerifyServerProof("HP-TEST-IPHONE", fixedNonce, proofValues.First(), _secret);

                        // 3a. Replay resistance: the EXACT same headers (same nonce) again => 403.
                        using var replayResp = await SignedReq(HttpMethod.Get, "/api/v2/status", nonce: fixedNonce);
                        // This must come after authResp, because the first use of fixedNonce is
                        // what makes this second use a replay.
                        bool replayBlocked = replayResp.StatusCode == System.Net.HttpStatusCode.Forbidden;

                        // 3b. Signed WAN request contract: LAN-only routes, replay protection and the remote-access switch.
                        var wanStatusRequest = CreateInnerRequest("GET", "/api/v2/status");
                        string wanStatusBody = WanBody(wanStatusRequest);
                        var wanStatus = await InvokeWanRequestAsync(wanStatusBody);
                        // Ok must be true and the inner response must carry status 200 with a
                        // non-empty base64 body.
                        bool wanStatusOk = wanStatus.Ok && wanStatus.Response is { Status: 200 } && !string.IsNullOrEmpty(wanStatus.Response.BodyBase64);

                        // Same local gate guards the WAN inner dispatcher.
                        var gatedWanStatus = await runtime.HttpServer.DispatchWanRequestAsync(wanStatusRequest, "HP-TEST-IPHONE");
                        record("WanSharedRequestGate", gatedWanStatus.Status == 409,
                            "changing transports does not execute the same request again");

                        // The speaker route is expected to be LAN-only, so over WAN it must be
                        // refused even with a valid request.
                        var speakerJson = """{"active":false,"mute_host":false}""";
                        var wanSpeaker = await InvokeWanRequestAsync(WanBody(CreateInnerRequest("POST", "/api/v2/speaker", speakerJson)));
                        string wanSpeakerBody = "";
                        string? wanSpeakerEncoded = wanSpeaker.Response?.BodyBase64;
                        if (!string.IsNullOrEmpty(wanSpeakerEncoded))
                        {
                            // A body that is not valid base64 leaves wanSpeakerBody empty, so the
                            // wan_lan_only check below fails rather than throwing.
                            try { wanSpeakerBody = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(wanSpeakerEncoded)); }
                            catch (FormatException) { }
                        }
                        bool wanLanOnlyOk = wanSpeaker.Ok && wanSpeaker.Response is { Status: 403 } &&
                                            wanSpeakerBody.Contains("wan_lan_only", StringComparison.Ordinal);
                        // The stream planner must apply the same LAN-only rule as request
                        // dispatch, returning status 403 and the error wan_lan_only for the
                        // speaker path.
                        var wanStreamPlan = runtime.HttpServer.TryPlanWanStream("/api/v2/speaker", "");
                        bool wanPipeLanOnlyOk = wanStreamPlan.Status == 403 &&
                                                string.Equals(wanStreamPlan.Error, "wan_lan_only", StringComparison.Ordinal);

                        // The body already used in wanStatusBody is posted again over plain HTTP
                        // to the WAN endpoint. A 409 Conflict shows that a WAN request counts as a
                        // replay across transports.
                        using var wanReplayResp = await http.PostAsync("/api/v2/wan_e2ee", new StringContent(wanStatusBody, System.Text.Encoding.UTF8, "application/json"));
                        bool wanReplayBlocked = wanReplayResp.StatusCode == System.Net.HttpStatusCode.Conflict;

                        // A freshly built request, not a replay, so the 403 here can come only
                        // from the disabled switch. The switch is turned back on right after so
                        // the rest of the run sees remote access enabled again.
                        runtime.SetRemoteAccessEnabled(false);
                        using var wanDisabledResp = await http.PostAsync("/api/v2/wan_e2ee", new StringContent(WanBody(CreateInnerRequest("GET", "/api/v2/status")), System.Text.Encoding.UTF8, "application/json"));
                        bool wanDisabledBlocked = wanDisabledResp.StatusCode == System.Net.HttpStatusCode.Forbidden;
                        runtime.SetRemoteAccessEnabled(true);

                        using var wolBadResp = await SignedReq(HttpMethod.Post, "/api/v2/wol", "{\"macAddress\":\"nope\"}");
                        using var wolGoodResp = await SignedReq(HttpMethod.Post, "/api/v2/wol", "{\"macAddress\":\"AA:BB:CC:DD:EE:FF\"}");
                        // A malformed MAC must give 400. For a well-formed MAC, either 200 or 500
                        // is accepted, so this pins down input validation and not whether the wake
                        // packet went out.
                        bool wolRouteOk = wolBadResp.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                                          (wolGoodResp.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.InternalServerError);
                        bool wanE2EEOk = wanStatusOk && wanLanOnlyOk && wanPipeLanOnlyOk && wanReplayBlocked && wanDisabledBlocked && wolRouteOk;

                        // 4. Protocol v2 HTTP routes that need authenticated transport.
                        using var railResp = await SignedReq(HttpMethod.Get, "/api/v2/windows/rail");
                        using var edResp = await SignedReq(HttpMethod.Get, "/api/v2/ed?sel=1");
                        using var volResp = await SignedReq(HttpMethod.Get, "/api/v2/vol");
                        using var volStatusResp = await SignedReq(HttpMethod.Get, "/api/v2/vol?action=status");
                        using var cmdVolResp = await SignedReq(HttpMethod.Get, "/api/v2/cmd?c=vol");
                        // A POST with no body at all must still succeed.
                        using var emptyCopyResp = await SignedReq(HttpMethod.Post, "/api/v2/copy");
                        // Starting the speaker may return either 200 or 503, and only the stop
                        // request below has to succeed.
                        using var spkPrunedResp = await SignedReq(HttpMethod.Post, "/api/v2/speaker", "{\"active\":true,\"mute_host\":false}");
                        using var spkStopResp = await SignedReq(HttpMethod.Post, "/api/v2/speaker", "{\"active\":false,\"mute_host\":false}");
                        // The mediascrub command is expected to be refused with 400.
                        using var scrubPrunedResp = await SignedReq(HttpMethod.Get, "/api/v2/cmd?c=mediascrub");

                        // The body {bad_json is not valid JSON, and both the eyedropper and shield
                        // routes must answer it with 400 rather than 500.
                        using var badEyeResp = await SignedReq(HttpMethod.Post, "/api/v2/eyedropper", "{bad_json");
                        using var stopEyeResp = await SignedReq(HttpMethod.Post, "/api/v2/eyedropper", "{\"action\":\"stop\"}");
                        using var badShieldResp = await SignedReq(HttpMethod.Post, "/api/v2/shield", "{bad_json");

                        // Raw TCP malformed-request resilience. A bogus request line must
                        // get a clean 400 (not a server crash), and a bad percent-escape in the URL
                        // must be handled without breaking the listener for the next request.
                        bool rawHttpResilienceOk = false;
                        try
                        {
                            bool badLine400;
                            using (var rawTcp1 = new System.Net.Sockets.TcpClient("127.0.0.1", tcpPort))
                            using (var s1 = rawTcp1.GetStream())
                            {
                                // This line has no method, path or version. Only the first read of
                                // up to 256 bytes is examined, and it must begin with an HTTP/1.1
                                // 400 status line.
                                await s1.WriteAsync(System.Text.Encoding.ASCII.GetBytes("BADLINE\r\n\r\n"));
                                var b1 = new byte[256];
                                int n1 = await s1.ReadAsync(b1);
                                badLine400 = n1 > 0 && System.Text.Encoding.ASCII
                                    .GetString(b1, 0, n1).StartsWith("HTTP/1.1 400 ", StringComparison.Ordinal);
                            }

                            bool badPctSafe;
                            using (var rawTcp2 = new System.Net.Sockets.TcpClient("127.0.0.1", tcpPort))
                            using (var s2 = rawTcp2.GetStream())
                            {
                                // %ZZ is not a valid percent-escape. Either 200 or 400 passes,
                                // since the check is only that the listener still answers. It runs
                                // on a new connection after the bad request line, which also shows
                                // the listener survived that request.
                                await s2.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                                    "GET /api/v2/ping?x=%ZZ HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n"));
                                var b2 = new byte[256];
                                int n2 = await s2.ReadAsync(b2);
                                var resp = n2 > 0 ? System.Text.Encoding.ASCII.GetString(b2, 0, n2) : "";
                                badPctSafe = resp.StartsWith("HTTP/1.1 200 ", StringComparison.Ordinal)
                                          || resp.StartsWith("HTTP/1.1 400 ", StringComparison.Ordinal);
                            }

                            // Connection or socket errors skip this line, so the flag stays false
                            // and routesOk fails through auditRoutesOk.
                            rawHttpResilienceOk = badLine400 && badPctSafe;
                        }
                        catch { /* raw request failed; contributes nothing to routesOk */ }

                        // Window peek, main display, mixer, inline shot and clip batch routes
                        // return their defined responses.
                        using var peekLegacyResp = await SignedReq(HttpMethod.Post, "/api/v2/window_peek", "{\"action\":\"begin\"}");
                        using var peekSwitchResp = await SignedReq(HttpMethod.Post, "/api/v2/window/peek", "{\"action\":\"switch\"}");
                        using var peekEndResp = await SignedReq(HttpMethod.Post, "/api/v2/window/peek", "{\"action\":\"end\"}");
                        // Display id 99999 is expected to get 501 Not Implemented.
                        using var dispMainResp = await SignedReq(HttpMethod.Post, "/api/v2/displays/main", "{\"main_display_id\":99999}");

                        // With no display reported as main, this check passes by default.
                        // Otherwise choosing the real primary display as main must succeed.
                        var primaryDisp = WinScreenCaptureService.ListDisplays().FirstOrDefault(d => d.IsMain);
                        bool dispMainPrimaryOk = true;
                        if (primaryDisp != null)
                        {
                            using var primaryResp = await SignedReq(HttpMethod.Post, "/api/v2/displays/main", $"{{\"main_display_id\":{primaryDisp.DisplayId}}}");
                            dispMainPrimaryOk = primaryResp.IsSuccessStatusCode;
                        }

                        // /mixer with scalar=-1/delta=0 is accepted but must not change volume (read-only probe).
                        var volBeforeMixer = runtime.AudioEngine.GetVolumeState();
                        using var mixerSentinelResp = await SignedReq(HttpMethod.Post, "/api/v2/mixer", "{\"rail\":\"volume\",\"scalar\":-1,\"deltaSteps\":0}");
                        var volAfterMixer = runtime.AudioEngine.GetVolumeState();
                        bool mixerSentinelOk = mixerSentinelResp.IsSuccessStatusCode &&
                            (!volBeforeMixer.Available || (Math.Abs(volBeforeMixer.VolumeScalar - volAfterMixer.VolumeScalar) < 0.01 && volBeforeMixer.IsMuted == volAfterMixer.IsMuted));

                        // /shot?inline=1: a JPEG response must carry X-Shot-Display-Id.
                        using var shotInlineResp = await SignedReq(HttpMethod.Get, "/api/v2/shot?inline=1&w=320");
                        // The display-id header is required only when the reply is a JPEG. Any
                        // other successful content type passes without it.
                        bool shotDisplayHdrOk = shotInlineResp.IsSuccessStatusCode &&
                            (shotInlineResp.Content.Headers.ContentType?.MediaType != "image/jpeg" ||
                             shotInlineResp.Headers.Contains("X-Shot-Display-Id"));

                        // /clip/batch without file access => 403; /macmedia/list and /macfiles/list return JSON object.
                        runtime.FileMediaService.IsFileAccessEnabled = false;
                        using var batchDeniedResp = await SignedReq(HttpMethod.Post, "/api/v2/clip/batch", "{\"mac_media_ids\":[\"0123456789abcdef\"],\"paste\":false}");
                        runtime.FileMediaService.IsFileAccessEnabled = true;

                        using var mediaListResp = await SignedReq(HttpMethod.Get, "/api/v2/macmedia/list?folder=all&limit=5");
                        using var filesListResp = await SignedReq(HttpMethod.Get, "/api/v2/macfiles/list?folder=all&category=files&limit=5");
                        using var foldersListResp = await SignedReq(HttpMethod.Get, "/api/v2/macfiles/folders");

                        // mediaHttpOk starts false and is set only when all three listings
                        // succeed. rawStream and range start true, so having no eligible file is
                        // not a failure.
                        bool mediaHttpOk = false;
                        bool rawStreamHttpOk = true;
                        bool rangeHttpOk = true;
                        if (mediaListResp.IsSuccessStatusCode && filesListResp.IsSuccessStatusCode && foldersListResp.IsSuccessStatusCode)
                        {
                            using var mDoc = JsonDocument.Parse(await mediaListResp.Content.ReadAsStringAsync());
                            using var fDoc = JsonDocument.Parse(await filesListResp.Content.ReadAsStringAsync());
                            using var dDoc = JsonDocument.Parse(await foldersListResp.Content.ReadAsStringAsync());
                            mediaHttpOk = mDoc.RootElement.GetProperty("ok").GetBoolean() &&
                                          mDoc.RootElement.TryGetProperty("total_count", out _) &&
                                          mDoc.RootElement.TryGetProperty("folder", out _) &&
                                          fDoc.RootElement.GetProperty("ok").GetBoolean() &&
                                          fDoc.RootElement.GetProperty("category").GetString() == "files" &&
                                          fDoc.RootElement.TryGetProperty("total_count", out _) &&
                                          dDoc.RootElement.GetProperty("ok").GetBoolean();

                            // Raw stream + Range against the first listed file of at most 2 MB:
                            // full length, a partial range, and a 416 for a range beyond the end.
                            foreach (var item in fDoc.RootElement.GetProperty("items").EnumerateArray())
                            {
                                // Only the first item with 1 to 2,097,152 bytes (2 MiB) and a
                                // non-empty id is tested, and larger or empty entries are skipped.
                                long byteCount = item.GetProperty("byte_count").GetInt64();
                                string fid = item.GetProperty("id").GetString() ?? "";
                                if (byteCount <= 0 || byteCount > 2 * 1024 * 1024 || string.IsNullOrEmpty(fid)) continue;
                                using var rawResp = await SignedReq(HttpMethod.Get, "/api/v2/macfiles/raw?id=" + fid);
                                // The full body length must match the listed byte_count exactly.
                                rawStreamHttpOk = rawResp.IsSuccessStatusCode &&
                                    (await rawResp.Content.ReadAsByteArrayAsync()).Length == byteCount;
                                using var rangeResp = await SignedReq(HttpMethod.Get, "/api/v2/macfiles/raw?id=" + fid, rangeHeader: "bytes=0-99");
                                byte[] partial = await rangeResp.Content.ReadAsByteArrayAsync();
                                // bytes=0-99 asks for 100 bytes, so a 40-byte file must return 40
                                // and a 5,000-byte file 100. The reply must also have status 206,
                                // Accept-Ranges bytes and a Content-Range starting at 0.
                                bool partialOk = rangeResp.StatusCode == System.Net.HttpStatusCode.PartialContent
                                    && partial.Length == Math.Min(100, byteCount)
                                    && rangeResp.Headers.AcceptRanges.Contains("bytes")
                                    && rangeResp.Content.Headers.ContentRange?.From == 0;
                                // 999999999 is far past the end of any file up to 2 MiB, so the
                                // reply must be 416 with a Content-Range whose unit is bytes.
                                using var beyondEndResp = await SignedReq(HttpMethod.Get, "/api/v2/macfiles/raw?id=" + fid, rangeHeader: "bytes=999999999-");
                                rangeHttpOk = partialOk
                                    && beyondEndResp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
                                    && beyondEndResp.Content.Headers.ContentRange is { } cr
                                    && string.Equals(cr.Unit, "bytes", StringComparison.OrdinalIgnoreCase);
                                // Stops after the first eligible file, so one sample stands for
                                // the whole listing.
                                break;
                            }
                        }

                        // The audit route set: volume status, speaker stop, eyedropper and shield
                        // JSON validation, raw HTTP resilience, window peek, main display, mixer,
                        // inline shot, clip batch and raw file streaming.
                        bool auditRoutesOk = volStatusResp.IsSuccessStatusCode
                            && spkStopResp.IsSuccessStatusCode
                            && badEyeResp.StatusCode == System.Net.HttpStatusCode.BadRequest
                            && stopEyeResp.IsSuccessStatusCode
                            && badShieldResp.StatusCode == System.Net.HttpStatusCode.BadRequest
                            && rawHttpResilienceOk
                            && peekLegacyResp.IsSuccessStatusCode
                            && peekSwitchResp.IsSuccessStatusCode
                            && peekEndResp.IsSuccessStatusCode
                            && dispMainResp.StatusCode == System.Net.HttpStatusCode.NotImplemented
                            && dispMainPrimaryOk
                            && mixerSentinelOk
                            && shotDisplayHdrOk
                            && batchDeniedResp.StatusCode == System.Net.HttpStatusCode.Forbidden
                                    && rawStreamHttpOk
                                    && rangeHttpOk;

                        // Gathers every route check from step 4, including the listing checks and
                        // auditRoutesOk. The pruned speaker start may return 200 or 503, and the
                        // media scrub command must return 400.
                        bool routesOk = railResp.IsSuccessStatusCode &&
                                        edResp.IsSuccessStatusCode &&
                                        volResp.IsSuccessStatusCode &&
                                        cmdVolResp.IsSuccessStatusCode &&
                                        emptyCopyResp.IsSuccessStatusCode &&
                                        (spkPrunedResp.StatusCode == System.Net.HttpStatusCode.OK || spkPrunedResp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) &&
                                        scrubPrunedResp.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                                        mediaHttpOk &&
                                        auditRoutesOk;

                        // 5. Screen recording control (first-class v2 endpoint): unsigned calls are
                        //    refused, then idle status, a real start, an active status after three
                        //    seconds, a stop that leaves a valid MP4, and an inactive status afterwards.
                        string? createdRecordingPath = null;
                        // The finally below deletes whatever recording path was captured, even
                        // when a later step throws.
                        try
                        {
                            // Odd logical resolutions must be clamped to an even encoder size
                            // (for example 2561x1441).
                            var (odd1Width, odd1Height) = WinScreenRecorder.ComputeEvenTargetSize(3840, 2160, 2560);
                            var (odd2Width, odd2Height) = WinScreenRecorder.ComputeEvenTargetSize(2561, 1441, 2560);
                            var (evenWidth, evenHeight) = WinScreenRecorder.ComputeEvenTargetSize(1920, 1080, 2560);
                            // The asserted results: 3840x2160 with 2560 as the third argument
                            // gives 2560x1440. The odd 2561x1441 lands on the same even 2560x1440,
                            // and 1920x1080 comes back unchanged.
                            bool sizeClampOk = odd1Width == 2560 && odd1Height == 1440
                                           && odd2Width == 2560 && odd2Height == 1440
                                           && evenWidth == 1920 && evenHeight == 1080;

                            // These go through the plain client with no signature headers, and
                            // both the toggle POST and the status GET must be refused with 403.
                            using var recInvalidResp = await http.PostAsync(
                                "/api/v2/screen-record/toggle",
                                new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
                            using var recGetResp = await http.GetAsync("/api/v2/screen-record/status");
                            bool auth403Ok = recInvalidResp.StatusCode == System.Net.HttpStatusCode.Forbidden &&
                                              recGetResp.StatusCode == System.Net.HttpStatusCode.Forbidden;
                            using var recIdleResp = await SignedReq(HttpMethod.Get, "/api/v2/screen-record/status");
                            var idleResult = JsonSerializer.Deserialize<ScreenRecordToggleResponse>(
                                await recIdleResp.Content.ReadAsStringAsync(), MRJson.Options);
                            // Before any start, status must report Ok, not recording and zero
                            // elapsed seconds.
                            bool idleOk = recIdleResp.IsSuccessStatusCode &&
                                          idleResult is { Ok: true, Recording: false, ElapsedSec: 0 };

                            using var recStartResp = await SignedReq(HttpMethod.Post,
                                "/api/v2/screen-record/toggle", "{\"action\":\"start\"}");
                            var startResult = JsonSerializer.Deserialize<ScreenRecordToggleResponse>(
                                await recStartResp.Content.ReadAsStringAsync(), MRJson.Options);
                            // Captured straight after the start, so the file is cleaned up even if
                            // the stop or anything after it fails.
                            createdRecordingPath = startResult?.FilePath;
                            // The path must be non-blank and end in .mp4, compared without regard
                            // to case.
                            bool startOk = recStartResp.IsSuccessStatusCode &&
                                           startResult is { Ok: true, Recording: true } &&
                                           !string.IsNullOrWhiteSpace(startResult.FilePath) &&
                                           startResult.FilePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);

                            bool statusActiveOk = false;
                            if (startOk)
                            {
                                // The 3-second wait against a threshold of at least 2 seconds
                                // leaves a one-second margin for start-up and rounding.
                                await Task.Delay(3_000);
                                using (var activeStatusResp = await SignedReq(HttpMethod.Get, "/api/v2/status"))
                                {
                                    string activeStatusBody = await activeStatusResp.Content.ReadAsStringAsync();
                                    using var activeStatusDoc = JsonDocument.Parse(activeStatusBody);
                                    // Both the general status route and the recording status route
                                    // must agree that recording is active with at least 2 elapsed
                                    // seconds.
                                    bool hasActive = activeStatusDoc.RootElement.TryGetProperty("screen_recording_active", out var saRec) && saRec.GetBoolean();
                                    bool hasElapsed = activeStatusDoc.RootElement.TryGetProperty("screen_recording_elapsed_sec", out var seRec) && seRec.GetInt32() >= 2;
                                    using var recMidResp = await SignedReq(HttpMethod.Get, "/api/v2/screen-record/status");
                                    var mid = JsonSerializer.Deserialize<ScreenRecordToggleResponse>(await recMidResp.Content.ReadAsStringAsync(), MRJson.Options);
                                    statusActiveOk = hasActive && hasElapsed && mid is { Ok: true, Recording: true, ElapsedSec: >= 2 };
                                }
                            }

                            // Sends action toggle rather than stop, so it stops only because a
                            // recording is running. It is sent even when the start check failed.
                            using var recStopResp = await SignedReq(HttpMethod.Post,
                                "/api/v2/screen-record/toggle", "{\"action\":\"toggle\"}");
                            string recStopBody = await recStopResp.Content.ReadAsStringAsync();
                            var stopResult = JsonSerializer.Deserialize<ScreenRecordToggleResponse>(recStopBody, MRJson.Options);
                            // A path in the stop reply replaces the one from the start reply.
                            // Otherwise the start path is kept for validation and deletion.
                            if (!string.IsNullOrWhiteSpace(stopResult?.FilePath))
                            {
                                createdRecordingPath = stopResult.FilePath;
                            }

                            long recordingBytes = 0;
                            bool hasFtyp = false, hasMoov = false;
                            // The byte count and the two flags from ValidateMp4Container are used
                            // only in the detail string, and mp4Valid alone decides the result.
                            bool mp4Valid = !string.IsNullOrWhiteSpace(createdRecordingPath) &&
                                            WinScreenRecorder.ValidateMp4Container(createdRecordingPath, out recordingBytes, out hasFtyp, out hasMoov);

                            using (var postStatusResp = await SignedReq(HttpMethod.Get, "/api/v2/status"))
                            {
                                string postStatusBody = await postStatusResp.Content.ReadAsStringAsync();
                                using var postStatusDoc = JsonDocument.Parse(postStatusBody);
                                // After stopping, status must show screen_recording_active false
                                // and elapsed seconds reset to 0.
                                bool postStatusOk = postStatusDoc.RootElement.TryGetProperty("screen_recording_active", out var paRec) && !paRec.GetBoolean() &&
                                                    postStatusDoc.RootElement.TryGetProperty("screen_recording_elapsed_sec", out var peRec) && peRec.GetInt32() == 0;

                                // The stop reply must report at least 2 elapsed seconds, which
                                // matches the 3-second wait above.
                                bool ok = recStopResp.IsSuccessStatusCode &&
                                          stopResult is { Ok: true, Recording: false } &&
                                          stopResult.ElapsedSec >= 2;

                                // In the detail string, -1 stands for a missing stop reply and
                                // none for a missing error.
                                record("ScreenRecording_MF_H264_3s_EndToEnd",
                                    sizeClampOk && auth403Ok && idleOk && startOk && statusActiveOk && ok && mp4Valid && postStatusOk,
                                    $"sizeClamp={sizeClampOk}, auth403={auth403Ok}, idle={idleOk}, start={startOk}, activeStatus={statusActiveOk}, stop={ok}(elapsed={stopResult?.ElapsedSec ?? -1}s,clip={stopResult?.CopiedToClipboard == true},err={stopResult?.Error ?? "none"}), mp4Valid={mp4Valid}(bytes={recordingBytes},ftyp={hasFtyp},moov={hasMoov}), postInactive={postStatusOk}");
                            }
                        }
                        finally
                        {
                            // Delete errors are swallowed so that cleanup never hides the recorded
                            // result or an exception already in flight.
                            if (!string.IsNullOrWhiteSpace(createdRecordingPath))
                            {
                                try
                                {
                                    if (File.Exists(createdRecordingPath))
                                    {
                                        File.Delete(createdRecordingPath);
                                    }
                                }
                                catch { }
                            }
                        }

                        // 6. UDP Handshake & Dispatch v2
                        var udpKey = MRCrypto.DeriveUdpSessionKey(_secret);
                        var devHash = MRCrypto.DeviceIdHash("HP-TEST-IPHONE");

                        using (var clientUdp = new System.Net.Sockets.UdpClient(0))
                        {
                            var seq = 1UL;
                            var ts = (ulong)System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // Heartbeat sequence 1 is sealed with seq 1, and the ack check below
                            // expects Seq 1 back.
                            var pkt = new MRPacket.Heartbeat(1, ts).SealFrame(devHash, seq, udpKey, MRPacketDirection.ClientToServer);

                            await clientUdp.SendAsync(pkt, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, udpPort));

                            bool udpAckOk = false;
                            var recvTask = clientUdp.ReceiveAsync();
                            // A reply that takes longer than 2000 ms counts as a failure. The
                            // pending receive is left to end when the socket is disposed.
                            if (await Task.WhenAny(recvTask, Task.Delay(2000)) == recvTask)
                            {
                                var result = await recvTask;
                                var buffer = result.Buffer;

                                // The reply is opened with the server-to-client direction and the
                                // same key. The frame must decode as an Ack for seq 1 that is
                                // marked trusted.
                                if (MRPacket.TryOpenFrame(buffer, udpKey, MRPacketDirection.ServerToClient, out var sh, out var decoded))
                                {
                                    if (decoded is MRPacket.Ack ack)
                                    {
                                        udpAckOk = ack.Seq == 1UL && ack.Trusted;
                                    }
                                }
                            }

                            // 7. Revocation evicts the signed UDP peer.
                            _revokeFired = false;
                            runtime.DeviceStore.DeviceRemoved += OnSelfTestDeviceRemoved;
                            bool removedOk = runtime.DeviceStore.RemoveDevice("HP-TEST-IPHONE");

                            using (var revokedUdp = new System.Net.Sockets.UdpClient(0))
                            {
                                var revokedSeq = 2UL;
                                var revokedTs = (ulong)System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // A fresh socket sends a frame built with the same key and hash
                                // and a new sequence, 2. Since the frame is otherwise valid, a
                                // lack of reply can only come from the revocation.
                                var revokedPkt = new MRPacket.Heartbeat(2, revokedTs).SealFrame(devHash, revokedSeq, udpKey, MRPacketDirection.ClientToServer);
                                await revokedUdp.SendAsync(revokedPkt, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, udpPort));

                                bool udpRevokedDropped = false;
                                try
                                {
                                    // Any reply within 350 ms means the revoked peer was still
                                    // served. Only a cancellation counts as dropped, and other
                                    // socket errors propagate.
                                    using var dropCts = new CancellationTokenSource(350);
                                    _ = await revokedUdp.ReceiveAsync(dropCts.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    udpRevokedDropped = true;
                                }

                                // Revocation passes only if all three hold: the removal event
                                // fired, RemoveDevice returned true and the UDP frame got no
                                // reply.
                                bool revokeOk = _revokeFired && removedOk && udpRevokedDropped;

                                // This is the main result. It fails if any one step flag is false,
                                // and the detail string shows each flag so a maintainer can see
                                // which step failed.
                                record("LiveHTTP_UDP_V1EndToEnd",
                                    pingOk && capsOk && originBlocked && uriOk && pairOk && proofOk && replayBlocked && routesOk && wanStatusFieldsOk && wanE2EEOk && udpAckOk && revokeOk,
                                    $"profile={profile.Id}, ping={pingOk}, caps={capsOk}, csrf={originBlocked}, pair={pairOk}, proof={proofOk}, replay={replayBlocked}, routes={routesOk}(audit={auditRoutesOk},rawHttp={rawHttpResilienceOk},shot={shotDisplayHdrOk},rawStream={rawStreamHttpOk},range={rangeHttpOk}), wanStatus={wanStatusFieldsOk}, wanE2EE={wanE2EEOk}(status={wanStatusOk},lanOnly={wanLanOnlyOk},replay={wanReplayBlocked},disabled={wanDisabledBlocked},wol={wolRouteOk}), udpAck={udpAckOk}, revokeEvict={revokeOk}");

                                // Returning from inside the using blocks still disposes the
                                // sockets and responses and runs both finally blocks.
                                return;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The client is disposed here, before the runtime's using scope ends and before
                // the temp folder is deleted.
                http.Dispose();
            }
        }
        finally
        {
            // Cleanup errors, such as files still locked, are swallowed so they cannot mask the
            // results or an exception already propagating.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }
}
