/*
 * Runs HttpControlServer on a loopback port through a harness that wires the Windows services over
 * a temporary folder and keeps one HttpClient. PairAsync posts the current pairing code and stores
 * the returned secret. SignedAsync then signs each later request with that device id and secret,
 * so a test must pair before calling it. The tests cover pairing, the server proof header, nonce
 * replay and the loopback token for device listing. They also cover device removal, 404 and 400
 * answers, the sensory config event, WAN relay dispatch with request-id replay and LAN-only
 * routes, and Range header parsing.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using HiddenPadWin.SelfTest;
using Xunit;

namespace HiddenPadWin.Tests;

/// <summary>A control server on a loopback port over a throwaway data folder, with one paired device.</summary>
public sealed class HttpServerHarness : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("hpw-http-").FullName;
    public readonly DeviceStore Store;
    public readonly WinFileMediaService Files;
    public readonly HttpControlServer Server;
    public readonly HttpClient Http;
    public string DeviceId = "TEST-PHONE";
    /// <summary>
    /// Empty until PairAsync succeeds; signed requests made before pairing carry an unusable
    /// secret.
    /// </summary>
    public string Secret = "";

    public HttpServerHarness()
    {
        Store = new DeviceStore(Dir);
        var windows = new WinWindowManager();
        var input = new WinInputEngine(windows);
        var clipboard = new WinClipboardService();
        var audio = new WasapiAudioEngine();
        // The file service gets a single root named desktop, placed under the temporary folder so
        // Dispose removes it.
        Files = new WinFileMediaService(clipboard, input, [("desktop", Directory.CreateDirectory(Path.Combine(Dir, "files")).FullName)]);
        // The lambda supplies the UDP port that pairing reports to the client, which the first
        // test checks as 4242.
        Server = new HttpControlServer(AppProfile.CompileTimeDefault, Store, input, windows, new WinScreenCaptureService(Dir),
            clipboard, audio, Files, WpfFreeExtras(), () => 4242, Path.Combine(Dir, "uploads"));
        // Start returns the port actually bound, which becomes the client's base address.
        var port = Server.Start(0);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>WinExtrasService holds WPF windows, which Linux cannot load; no routed test reaches it.</summary>
    private static WinExtrasService WpfFreeExtras() =>
        (WinExtrasService)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(WinExtrasService));

    public async Task<HttpResponseMessage> PairAsync(string? clientPub = null)
    {
        var code = Store.GetOrRefreshPairingCode().Token;
        var body = JsonSerializer.Serialize(new { code, device_id = DeviceId, device_name = "Test Phone", client_pub = clientPub });
        var resp = await Http.PostAsync("/api/v2/pair", new StringContent(body, Encoding.UTF8, "application/json"));
        // Secret is replaced only on success, so a refused pairing leaves the earlier value in
        // place.
        if (resp.IsSuccessStatusCode)
            Secret = JsonSerializer.Deserialize<PairResponse>(await resp.Content.ReadAsStringAsync(), MRJson.Options)!.Secret!;
        return resp;
    }

    public Task<HttpResponseMessage> SignedAsync(HttpMethod method, string target, string? json = null, string? nonce = null, string? range = null) =>
        Http.SendAsync(SelfTestRunner.BuildSignedRequest(method, target, DeviceId, Secret, json, nonce, range));

    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
        // Deletion errors are swallowed so a locked file cannot fail the test during cleanup.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

public class HttpControlServerTests
{
    [Fact]
    public async Task PairedDeviceGetsSignedStatusWithProofAndAReplayIsRefused()
    {
        using var h = new HttpServerHarness();
        using var pair = await h.PairAsync();
        Assert.Equal(HttpStatusCode.OK, pair.StatusCode);
        var paired = JsonSerializer.Deserialize<PairResponse>(await pair.Content.ReadAsStringAsync(), MRJson.Options)!;
        Assert.Equal("windows", paired.Platform);
        Assert.Equal((ushort)4242, paired.UdpPort);

        var nonce = MRCrypto.GenerateHexToken(16);
        using var status = await h.SignedAsync(HttpMethod.Get, "/api/v2/status", nonce: nonce);
        Assert.True(status.StatusCode == HttpStatusCode.OK, await status.Content.ReadAsStringAsync());
        // The proof header must verify against this request's nonce and the shared secret, tying
        // the response to this request.
        Assert.True(MRCrypto.VerifyServerProof(h.DeviceId, nonce, status.Headers.GetValues(MRConstants.HeaderServerProof).First(), h.Secret));
        using var doc = JsonDocument.Parse(await status.Content.ReadAsStringAsync());
        var caps = doc.RootElement.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Contains("speaker", caps);
        Assert.True(doc.RootElement.GetProperty("trusted").GetBoolean());

        // Reusing the nonce is refused with 403 even though the signature itself is valid.
        using var replay = await h.SignedAsync(HttpMethod.Get, "/api/v2/status", nonce: nonce);
        Assert.Equal(HttpStatusCode.Forbidden, replay.StatusCode);
    }

    [Fact]
    public async Task BadClientKeyIsRefusedWithoutUsingTheCode()
    {
        using var h = new HttpServerHarness();
        var offCurve = new byte[65];
        offCurve[0] = 4;
        // Pairing with this client key is refused with 400 and stores no device.
        using var bad = await h.PairAsync(Convert.ToBase64String(offCurve));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Empty(h.Store.ListDevices());
        // A normal pairing afterwards still succeeds, showing the refused attempt did not use up
        // the code.
        using var good = await h.PairAsync();
        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
    }

    [Fact]
    public async Task DevicesNeedTheLoopbackTokenOrASignatureAndCanBeRemoved()
    {
        using var h = new HttpServerHarness();
        (await h.PairAsync()).Dispose();
        // Without either the loopback token header or a signature, listing devices is forbidden.
        using var unsigned = await h.Http.GetAsync("/api/v2/devices");
        Assert.Equal(HttpStatusCode.Forbidden, unsigned.StatusCode);

        var list = new HttpRequestMessage(HttpMethod.Get, "/api/v2/devices");
        list.Headers.Add(MRConstants.HeaderLocalToken, h.Server.LocalLoopbackToken);
        using var listed = await h.Http.SendAsync(list);
        var devices = JsonSerializer.Deserialize<DevicesListResponse>(await listed.Content.ReadAsStringAsync(), MRJson.Options)!;
        Assert.Equal(h.DeviceId, Assert.Single(devices.Devices).DeviceId);

        using var removed = await h.SignedAsync(HttpMethod.Post, "/api/v2/devices/remove", $"{{\"device_id\":\"{h.DeviceId}\"}}");
        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
        Assert.Empty(h.Store.ListDevices());
        // After removal the old secret no longer authenticates, so the status request is
        // forbidden.
        using var afterRemoval = await h.SignedAsync(HttpMethod.Get, "/api/v2/status");
        Assert.Equal(HttpStatusCode.Forbidden, afterRemoval.StatusCode);
    }

    [Fact]
    public async Task UnknownPathAnswers404BadJson400AndSensoryConfigIsHandedOn()
    {
        using var h = new HttpServerHarness();
        (await h.PairAsync()).Dispose();
        using var unknown = await h.SignedAsync(HttpMethod.Get, "/api/v2/nothing-here");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // Malformed JSON on a known route gives 400, not 404.
        using var badShield = await h.SignedAsync(HttpMethod.Post, "/api/v2/shield", "{bad_json");
        Assert.Equal(HttpStatusCode.BadRequest, badShield.StatusCode);

        SensoryConfigRequest? sensory = null;
        h.Server.SensoryConfigChanged += c => sensory = c;
        // The snake_case key terrain_enabled must arrive in the event's TerrainEnabledSnake
        // property as false.
        using var config = await h.SignedAsync(HttpMethod.Post, "/api/v2/sensory/config", "{\"terrain_enabled\":false}");
        Assert.Equal(HttpStatusCode.OK, config.StatusCode);
        Assert.False(sensory!.TerrainEnabledSnake);
    }

    [Fact]
    public async Task WanRequestReachesTheRouterOnceAndLanOnlyRoutesAreRefused()
    {
        using var h = new HttpServerHarness();
        (await h.PairAsync()).Dispose();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var inner = new WANInnerRequest("req-1", now, "GET", "/api/v2/status");
        // A WAN request is dispatched in-process for the given device without HTTP signing; the
        // status body is base64 and names relay as its transport.
        var first = await h.Server.DispatchWanRequestAsync(inner, h.DeviceId);
        Assert.Equal(200, first.Status);
        using var doc = JsonDocument.Parse(Convert.FromBase64String(first.BodyBase64!));
        Assert.Equal("relay", doc.RootElement.GetProperty("transport").GetString());
        // Dispatching the same request id again yields 409.
        Assert.Equal(409, (await h.Server.DispatchWanRequestAsync(inner, h.DeviceId)).Status);

        // The speaker route is LAN-only, so over WAN it answers 403 with wan_lan_only in the body.
        var speaker = new WANInnerRequest("req-2", now, "POST", "/api/v2/speaker", BodyBase64: Convert.ToBase64String("{\"active\":true}"u8.ToArray()));
        var refused = await h.Server.DispatchWanRequestAsync(speaker, h.DeviceId);
        Assert.Equal(403, refused.Status);
        Assert.Contains("wan_lan_only", Encoding.UTF8.GetString(Convert.FromBase64String(refused.BodyBase64!)));
    }

    [Fact]
    public void RangeHeaderParsing()
    {
        Assert.Equal(HttpControlServer.RangeParseStatus.None, HttpControlServer.ParseRangeHeader(null, 1000).Status);
        // An end past the file is clamped to length minus one: bytes=100-5000 on 1000 bytes gives
        // 100 to 999.
        Assert.Equal((100L, 999L), (HttpControlServer.ParseRangeHeader("bytes=100-5000", 1000).Start, HttpControlServer.ParseRangeHeader("bytes=100-5000", 1000).End));
        // A start equal to the length lies past the last byte (999), so the range is
        // unsatisfiable.
        Assert.Equal(HttpControlServer.RangeParseStatus.Unsatisfiable, HttpControlServer.ParseRangeHeader("bytes=1000-", 1000).Status);
        // A start after the end is malformed, as is a list of several ranges on the next line.
        Assert.Equal(HttpControlServer.RangeParseStatus.Malformed, HttpControlServer.ParseRangeHeader("bytes=500-100", 1000).Status);
        Assert.Equal(HttpControlServer.RangeParseStatus.Malformed, HttpControlServer.ParseRangeHeader("bytes=0-1,5-6", 1000).Status);
    }
}
