/*
 * Helpers of the live-server check: the paired test device's secret, signed requests as that
 * device over the runner's HTTP client, WAN envelopes sealed with the secret, and the revocation
 * hook.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.SelfTest;

public static partial class SelfTestRunner
{
    private const string SelfTestDeviceId = "HP-TEST-IPHONE";
    private static string _secret = "";
    private static HttpClient _http = null!;
    private static bool _revokeFired;

    private static Task<HttpResponseMessage> SignedReq(HttpMethod method, string pathAndQuery, string? body = null, string? nonce = null, string? rangeHeader = null) =>
        _http.SendAsync(BuildSignedRequest(method, pathAndQuery, SelfTestDeviceId, _secret, body, nonce, rangeHeader));

    /// <summary>Signs method, path and query, a fresh (or given) nonce and the body hash with the device's secret.</summary>
    internal static HttpRequestMessage BuildSignedRequest(HttpMethod method, string pathAndQuery, string deviceId, string secret,
        string? body = null, string? nonce = null, string? rangeHeader = null)
    {
        var req = new HttpRequestMessage(method, pathAndQuery);
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        nonce ??= MRCrypto.GenerateHexToken(16);
        string? bodySha = null;
        if (body is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            bodySha = MRCrypto.Sha256Hex(bytes);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            req.Headers.Add(MRConstants.HeaderBodySha256, bodySha);
        }
        req.Headers.Add(MRConstants.HeaderDevice, deviceId);
        req.Headers.Add(MRConstants.HeaderTimestamp, ts.ToString());
        req.Headers.Add(MRConstants.HeaderNonce, nonce);
        req.Headers.Add(MRConstants.HeaderSignature, MRCrypto.SignControlRequest(deviceId, ts, method.Method, pathAndQuery, secret, nonce, bodySha));
        if (rangeHeader is not null) req.Headers.TryAddWithoutValidation("Range", rangeHeader);
        return req;
    }

    /// <summary>The wan_e2ee body: the inner request sealed with the paired secret, as base64.</summary>
    private static string WanBody(WANInnerRequest inner) =>
        JsonSerializer.Serialize(new WANEnvelopeBody(Convert.ToBase64String(
            MRCrypto.SealWanEnvelope(JsonSerializer.SerializeToUtf8Bytes(inner, MRJson.Options), _secret))), MRJson.Options);

    /// <summary>Posts the envelope and opens the sealed reply; false when the HTTP call or the opening fails.</summary>
    private static async Task<(bool Ok, WANInnerResponse? Response)> InvokeWanRequestAsync(string wanBody)
    {
        using var resp = await _http.PostAsync("/api/v2/wan_e2ee", new StringContent(wanBody, Encoding.UTF8, "application/json"));
        if (!resp.IsSuccessStatusCode) return (false, null);
        var envelope = JsonSerializer.Deserialize<WANEnvelopeBody>(await resp.Content.ReadAsStringAsync(), MRJson.Options);
        if (envelope is null || !MRCrypto.TryOpenWanEnvelope(Convert.FromBase64String(envelope.Data), _secret, ReadOnlySpan<byte>.Empty, out var plain))
            return (false, null);
        return (true, JsonSerializer.Deserialize<WANInnerResponse>(plain, MRJson.Options));
    }

    private static void OnSelfTestDeviceRemoved(string deviceId)
    {
        if (deviceId == SelfTestDeviceId) _revokeFired = true;
    }
}
