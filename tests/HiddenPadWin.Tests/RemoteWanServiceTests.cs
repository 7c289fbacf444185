using System.Buffers.Binary;
using System.Text;
using HiddenPadWin.Core;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class RemoteWanServiceTests
{
    [Fact]
    public void SettingsSurviveARestartAndTheHostIdStays()
    {
        var dir = Directory.CreateTempSubdirectory("hpw-wan-").FullName;
        try
        {
            var store = new DeviceStore(dir);
            var first = new RemoteWanService(AppProfile.CompileTimeDefault, dir, store, () => 1, () => 2);
            first.SetRemoteAccessEnabled(false);
            first.SetKeepAwakeEnabled(true);
            first.SetSignalUrl("signal.example.org/");
            first.SetRelayEndpoint(" relay.example.org:9000 ");
            Assert.Equal("off", first.WanLinkState);

            var second = new RemoteWanService(AppProfile.CompileTimeDefault, dir, store, () => 1, () => 2);
            Assert.False(second.RemoteAccessEnabled);
            Assert.True(second.KeepAwakeEnabled);
            Assert.Equal("https://signal.example.org", second.SignalBaseUrl);
            Assert.Equal("relay.example.org:9000", second.RelayBaseUrl);
            Assert.Equal(first.WanHostId, second.WanHostId);
            Assert.False(string.IsNullOrWhiteSpace(second.WanHostId));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MagicPacketShapeAndMacParsing()
    {
        Assert.True(RemoteWanService.TryBuildMagicPacket("aa-bb-cc-dd-ee-ff", out var packet));
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (int i = 0; i < 16; i++) Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, packet[(6 + i * 6)..(12 + i * 6)]);
        Assert.True(RemoteWanService.TryParseMacAddress("aabb.ccdd.eeff", out _));
        foreach (var bad in new[] { "AA:BB:CC:DD:EE", "ZZ:BB:CC:DD:EE:FF", "00:00:00:00:00:00", "FF:FF:FF:FF:FF:FF", "", null })
            Assert.False(RemoteWanService.TryBuildMagicPacket(bad, out _));
    }

    [Fact]
    public void ProbeNeedsTheSameIdAndAFreshTime()
    {
        var probe = Encoding.UTF8.GetBytes("{\"ts\":1000,\"reqId\":\"p1\"}");
        Assert.True(RemoteWanService.IsValidProbe(probe, "p1", 1090));
        Assert.False(RemoteWanService.IsValidProbe(probe, "p2", 1000));
        Assert.False(RemoteWanService.IsValidProbe(probe, "p1", 1091));
        Assert.False(RemoteWanService.IsValidProbe("not json"u8.ToArray(), "p1", 1000));
    }

    [Fact]
    public async Task PipeFramesOpenAndTruncationOrTamperingFails()
    {
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var nonce = new byte[12];
        var plain = "chunk"u8.ToArray();
        var frame = new byte[4 + 12 + plain.Length + 16];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        ChaCha20Poly1305Aead.Encrypt(key, nonce, plain, frame.AsSpan(16, plain.Length), frame.AsSpan(16 + plain.Length), default);

        using (var ok = new MemoryStream(frame))
        {
            Assert.Equal(plain, await RemoteWanService.ReadPipeFrameAsync(ok, key));
            Assert.Null(await RemoteWanService.ReadPipeFrameAsync(ok, key));
        }
        await Assert.ThrowsAsync<EndOfStreamException>(() => RemoteWanService.ReadPipeFrameAsync(new MemoryStream(frame[..10]), key));
        frame[^1] ^= 1;
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => RemoteWanService.ReadPipeFrameAsync(new MemoryStream(frame), key));
    }
}

public class RelayLinkTests
{
    [Fact]
    public async Task RpcThroughTheSignalSocketReachesTheRouterAndComesBackSealed()
    {
        using var h = new HttpServerHarness();
        (await h.PairAsync()).Dispose();
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        var wan = new RemoteWanService(AppProfile.CompileTimeDefault, h.Dir, h.Store, () => 1, () => 2);
        wan.SetSignalUrl($"http://127.0.0.1:{port}");
        wan.AttachDispatcher(h.Server.DispatchWanRequestAsync);
        wan.Start();
        try
        {
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/ws", context.Request.Url!.AbsolutePath);
            Assert.Equal(MRCrypto.DeriveWanTopic(h.Secret, wan.WanHostId), context.Request.QueryString["topic"]);
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;

            var inner = new WANInnerRequest("relay-1", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "GET", "/api/v2/ping");
            var sealedInner = MRCrypto.SealWanEnvelope(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(inner, MRJson.Options), h.Secret);
            var rpc = new WANSignalPayload(WANSignalPayload.KindRpc, wan.WanHostId, h.DeviceId, "relay-1", inner.Ts, Convert.ToBase64String(sealedInner));
            await ws.SendAsync(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(rpc, MRJson.Options), System.Net.WebSockets.WebSocketMessageType.Text, true, default);

            var buffer = new byte[64 * 1024];
            var got = await ws.ReceiveAsync(buffer, default).WaitAsync(TimeSpan.FromSeconds(10));
            var reply = System.Text.Json.JsonSerializer.Deserialize<WANSignalPayload>(buffer.AsSpan(0, got.Count), MRJson.Options)!;
            Assert.Equal(WANSignalPayload.KindRpcResult, reply.Kind);
            var opened = MRCrypto.OpenWanEnvelope(Convert.FromBase64String(reply.Data!), h.Secret);
            var response = System.Text.Json.JsonSerializer.Deserialize<WANInnerResponse>(opened, MRJson.Options)!;
            Assert.Equal(("relay-1", 200), (response.ReqId, response.Status));
            Assert.Equal("relay", wan.WanLinkState);
            Assert.Equal("Test Phone", wan.ActiveRemoteClientName);
        }
        finally { wan.Dispose(); }
    }
}
