/*
 * Tests the WAN remote service in two parts. RemoteWanServiceTests checks its pure pieces:
 * settings persisted in a directory, Wake-on-LAN packets, probe freshness and the encrypted pipe
 * framing. RelayLinkTests runs the service against a loopback HttpListener acting as the relay.
 * The service connects out to /ws and takes sealed RPC signals there, opens /pipe sockets per
 * request to stream files both ways, and performs a UDP punch to a phone socket, after which
 * realtime frames flow peer to peer.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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
            // Both instances share one directory and device store, so the second reads back what
            // the first saved.
            var first = new RemoteWanService(AppProfile.CompileTimeDefault, dir, store, () => 1, () => 2);
            first.SetRemoteAccessEnabled(false);
            first.SetKeepAwakeEnabled(true);
            // The signal URL is given without a scheme and with a trailing slash; the relay
            // endpoint is given with spaces around it.
            first.SetSignalUrl("signal.example.org/");
            first.SetRelayEndpoint(" relay.example.org:9000 ");
            // Turning remote access off puts the link state at "off" straight away.
            Assert.Equal("off", first.WanLinkState);

            var second = new RemoteWanService(AppProfile.CompileTimeDefault, dir, store, () => 1, () => 2);
            Assert.False(second.RemoteAccessEnabled);
            Assert.True(second.KeepAwakeEnabled);
            // Normalisation adds https and drops the trailing slash, and the relay endpoint is
            // trimmed.
            Assert.Equal("https://signal.example.org", second.SignalBaseUrl);
            Assert.Equal("relay.example.org:9000", second.RelayBaseUrl);
            // The host id is kept in the directory, so a restart keeps it, and it is never blank.
            Assert.Equal(first.WanHostId, second.WanHostId);
            Assert.False(string.IsNullOrWhiteSpace(second.WanHostId));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MagicPacketShapeAndMacParsing()
    {
        Assert.True(RemoteWanService.TryBuildMagicPacket("aa-bb-cc-dd-ee-ff", out var packet));
        // A magic packet is six 0xFF bytes followed by the six MAC bytes repeated 16 times: 6 + 16
        // × 6 = 102.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (int i = 0; i < 16; i++) Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, packet[(6 + i * 6)..(12 + i * 6)]);
        // Three dot-separated groups of four hex digits are accepted as well as dash-separated
        // pairs.
        Assert.True(RemoteWanService.TryParseMacAddress("aabb.ccdd.eeff", out _));
        // Rejected: five bytes only, a non-hex group, the all-zeros and all-ones addresses, an
        // empty string and null.
        foreach (var bad in new[] { "AA:BB:CC:DD:EE", "ZZ:BB:CC:DD:EE:FF", "00:00:00:00:00:00", "FF:FF:FF:FF:FF:FF", "", null })
            Assert.False(RemoteWanService.TryBuildMagicPacket(bad, out _));
    }

    [Fact]
    public void ProbeNeedsTheSameIdAndAFreshTime()
    {
        var probe = Encoding.UTF8.GetBytes("{\"ts\":1000,\"reqId\":\"p1\"}");
        // The probe is accepted with a matching reqId up to 90 seconds after its ts; at 91
        // seconds, with a different id, or when it is not JSON, it fails.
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
        // Frame layout: a 4-byte big-endian length of everything after it, a 12-byte nonce, the
        // ciphertext, then a 16-byte tag. Here that is 12 + 5 + 16 = 33.
        var frame = new byte[4 + 12 + plain.Length + 16];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        ChaCha20Poly1305Aead.Encrypt(key, nonce, plain, frame.AsSpan(16, plain.Length), frame.AsSpan(16 + plain.Length), default);

        using (var ok = new MemoryStream(frame))
        {
            Assert.Equal(plain, await RemoteWanService.ReadPipeFrameAsync(ok, key));
            // A second read at the clean end of the stream returns null, which is how callers
            // detect the end of a pipe.
            Assert.Null(await RemoteWanService.ReadPipeFrameAsync(ok, key));
        }
        // Ten bytes cut the frame inside the nonce, so the read throws EndOfStreamException
        // instead of returning null.
        await Assert.ThrowsAsync<EndOfStreamException>(() => RemoteWanService.ReadPipeFrameAsync(new MemoryStream(frame[..10]), key));
        frame[^1] ^= 1;
        // Flipping the last tag bit makes decryption throw, not return altered bytes.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => RemoteWanService.ReadPipeFrameAsync(new MemoryStream(frame), key));
    }
}

public class RelayLinkTests
{
    /// <summary>A paired control server and a loopback relay that the WAN service's link has reached.</summary>
    private sealed class Relay : IDisposable
    {
        public readonly HttpServerHarness Http = new();
        public readonly HttpListener Listener = new();
        public RemoteWanService Wan = null!;
        public WebSocket Link = null!;

        /// <summary>
        /// Pairs a device through the HTTP harness, then starts the service against a local
        /// listener. The optional setup runs before Start, so handlers are in place before the link
        /// comes up. The relay socket on /ws is accepted before returning.
        /// </summary>
        public static async Task<Relay> StartAsync(Action<RemoteWanService>? setup = null)
        {
            var r = new Relay();
            (await r.Http.PairAsync()).Dispose();
            // Binding to port 0 and stopping again finds a free loopback port for the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            r.Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            r.Listener.Start();
            r.Wan = new RemoteWanService(AppProfile.CompileTimeDefault, r.Http.Dir, r.Http.Store, () => 1, () => 2);
            // The signal URL points at loopback port 9, and the relay endpoint at the listener.
            r.Wan.SetSignalUrl("http://127.0.0.1:9");
            r.Wan.SetRelayEndpoint($"http://127.0.0.1:{port}");
            // The dispatcher and HTTP server are attached before Start, so incoming RPC and pipe
            // requests are routed to the harness server.
            r.Wan.AttachDispatcher(r.Http.Server.DispatchWanRequestAsync);
            r.Wan.AttachHttpServer(r.Http.Server);
            setup?.Invoke(r.Wan);
            r.Wan.Start();
            r.Link = await r.AcceptAsync("/ws");
            return r;
        }

        /// <summary>
        /// Accepts the next connection within ten seconds and checks its path and topic. The topic
        /// is derived from the pairing secret and host id. The reqId query must equal the one
        /// given: null for the main link, the request's id for a pipe.
        /// </summary>
        public async Task<WebSocket> AcceptAsync(string path, string? reqId = null)
        {
            var context = await Listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(path, context.Request.Url!.AbsolutePath);
            Assert.Equal(MRCrypto.DeriveWanTopic(Http.Secret, Wan.WanHostId), context.Request.QueryString["topic"]);
            Assert.Equal(reqId, context.Request.QueryString["reqId"]);
            return (await context.AcceptWebSocketAsync(null)).WebSocket;
        }

        /// <summary>
        /// Serialises with the shared JSON options and seals the bytes into a WAN envelope under
        /// the pairing secret.
        /// </summary>
        public byte[] Seal(object value) => MRCrypto.SealWanEnvelope(JsonSerializer.SerializeToUtf8Bytes(value, MRJson.Options), Http.Secret);

        /// <summary>
        /// Wraps the sealed value as base64 data in a signal payload with the host id, the paired
        /// device id, the reqId and the current Unix seconds. It is sent as one complete text
        /// message on the link.
        /// </summary>
        public Task SendAsync(string kind, string reqId, object sealedValue) =>
            Link.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new WANSignalPayload(kind, Wan.WanHostId, Http.DeviceId, reqId,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Convert.ToBase64String(Seal(sealedValue))), MRJson.Options), WebSocketMessageType.Text, true, default);

        /// <summary>The next signal on the link, its kind checked and its data opened.</summary>
        public async Task<byte[]> ReceiveAsync(string kind)
        {
            // A single 64 KiB receive is expected to hold the whole reply signal.
            var buffer = new byte[64 * 1024];
            var got = await Link.ReceiveAsync(buffer, default).WaitAsync(TimeSpan.FromSeconds(10));
            var reply = JsonSerializer.Deserialize<WANSignalPayload>(buffer.AsSpan(0, got.Count), MRJson.Options)!;
            Assert.Equal(kind, reply.Kind);
            return MRCrypto.OpenWanEnvelope(Convert.FromBase64String(reply.Data!), Http.Secret);
        }

        public void Dispose()
        {
            Wan?.Dispose();
            Listener.Close();
            Http.Dispose();
        }
    }

    /// <summary>
    /// Builds an inner request stamped with the current Unix time, with an empty query by default.
    /// </summary>
    private static WANInnerRequest Inner(string reqId, string method, string path, string query = "") =>
        new(reqId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), method, path, query);

    [Fact]
    public async Task RpcThroughTheRelayLinkReachesTheRouterAndComesBackSealed()
    {
        using var r = await Relay.StartAsync();
        // The rpc signal carries the request, and its reqId is both on the signal and inside the
        // sealed request.
        await r.SendAsync(WANSignalPayload.KindRpc, "relay-1", Inner("relay-1", "GET", "/api/v2/ping"));
        var response = JsonSerializer.Deserialize<WANInnerResponse>(await r.ReceiveAsync(WANSignalPayload.KindRpcResult), MRJson.Options)!;
        Assert.Equal(("relay-1", 200), (response.ReqId, response.Status));
        // After an RPC over the relay, the service reports the link as relayed and names the
        // client the harness paired.
        Assert.Equal("relay", r.Wan.WanLinkState);
        Assert.Equal("Test Phone", r.Wan.ActiveRemoteClientName);
    }

    [Fact]
    public async Task PipeStreamsAFileWholeOrRangedRefusesAsPlannedAndTakesAnUpload()
    {
        using var r = await Relay.StartAsync();
        // A 5 MiB random file is written into the harness's files folder, so it appears as the
        // single desktop listing item.
        var data = RandomNumberGenerator.GetBytes(5 * 1024 * 1024);
        File.WriteAllBytes(Path.Combine(r.Http.Dir, "files", "big.bin"), data);
        var id = Uri.EscapeDataString(r.Http.Files.ListFiles("desktop", null, null, null, 0, 10).Items.Single().Id);
        var key = MRCrypto.DeriveWanKey(r.Http.Secret);

        // Sends a pipe-open signal, then accepts the host's /pipe connection for that reqId. The
        // first frame is the response head as JSON. Later frames are body chunks read until a
        // clean end returns null.
        async Task<(WANInnerResponse Head, byte[] Body)> PipeAsync(string reqId, string path, string query)
        {
            await r.SendAsync(WANSignalPayload.KindPipeOpen, reqId, Inner(reqId, "GET", path, query));
            await using var pipe = WebSocketStream.Create(await r.AcceptAsync("/pipe", reqId), WebSocketMessageType.Binary, ownsWebSocket: true);
            var head = JsonSerializer.Deserialize<WANInnerResponse>((await RemoteWanService.ReadPipeFrameAsync(pipe, key))!, MRJson.Options)!;
            using var body = new MemoryStream();
            while (await RemoteWanService.ReadPipeFrameAsync(pipe, key) is { } chunk) body.Write(chunk);
            return (head, body.ToArray());
        }

        var whole = await PipeAsync("pipe-1", "/api/v2/macfiles/raw", "id=" + id);
        // A whole-file response is 200 with a Content-Length equal to the file size.
        Assert.Equal((200, data.Length.ToString()), (whole.Head.Status, whole.Head.Headers["Content-Length"]));
        Assert.Equal(data, whole.Body);
        // The range is URL-escaped as bytes=100-199. The HTTP end is inclusive, so 100 bytes come
        // back, matching the exclusive C# range 100..200, with an unknown total of "*".
        var part = await PipeAsync("pipe-2", "/api/v2/macfiles/raw", $"id={id}&range=bytes%3D100-199");
        Assert.Equal((206, "bytes 100-199/*"), (part.Head.Status, part.Head.Headers["Content-Range"]));
        Assert.Equal(data[100..200], part.Body);
        // A range starting at 9,000,000, past the file's 5,242,880 bytes, gives 416 and an empty
        // body.
        var badRange = await PipeAsync("pipe-3", "/api/v2/macfiles/raw", $"id={id}&range=bytes%3D9000000-");
        Assert.Equal((416, 0), (badRange.Head.Status, badRange.Body.Length));
        // This route is refused over WAN with 403 and the "wan_lan_only" error.
        var lanOnly = await PipeAsync("pipe-4", "/api/v2/speaker", "");
        Assert.Equal((403, "wan_lan_only"), (lanOnly.Head.Status, lanOnly.Head.Error));

        // For an upload, the test sends sealed frames over the pipe and half-closes it. The result
        // comes back as an rpc-result signal on the main link, not over the pipe.
        await r.SendAsync(WANSignalPayload.KindPipeOpen, "pipe-5", Inner("pipe-5", "POST", "/api/v2/upload", "name=up.bin&clip=0"));
        var upload = await r.AcceptAsync("/pipe", "pipe-5");
        foreach (var part2 in new[] { "hello "u8.ToArray(), "pipe"u8.ToArray() })
            await upload.SendAsync(RemoteWanService.SealPipeFrame(part2, key), WebSocketMessageType.Binary, true, default);
        await upload.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        var uploaded = JsonSerializer.Deserialize<WANInnerResponse>(await r.ReceiveAsync(WANSignalPayload.KindRpcResult), MRJson.Options)!;
        Assert.Equal(("pipe-5", 200), (uploaded.ReqId, uploaded.Status));
        // Both chunks land in the uploads folder, joined in the order they were sent.
        Assert.Equal("hello pipe", File.ReadAllText(Path.Combine(r.Http.Dir, "uploads", "up.bin")));
    }

    [Fact]
    public async Task PunchReachesThePhonesPeerWhichThenCarriesRealtimeFramesAsP2p()
    {
        // The realtime handler echoes every frame back through its reply callback, which lets the
        // test see traffic on the punched path.
        using var r = await Relay.StartAsync(wan => wan.SetRealtimeUdpHandler((frame, reply) => reply(frame)));
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var peer = phone.Client.LocalEndPoint!.ToString()!;
        // The punch request names the phone socket's local endpoint as the peer to reach.
        var ask = new Dictionary<string, object> { ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["reqId"] = "punch-1", ["peer"] = peer };
        await r.SendAsync(WANSignalPayload.KindPunch, "punch-1", ask);

        // The host's first datagram to the peer must open as a WAN envelope under the pairing
        // secret.
        var hostPunch = await phone.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(MRCrypto.TryOpenWanEnvelope(hostPunch.Buffer, r.Http.Secret, default, out _));
        // Answering the host's endpoint with the sealed request completes the punch. The host then
        // reports reached with the same peer and switches its link state to p2p.
        await phone.SendAsync(r.Seal(ask), hostPunch.RemoteEndPoint);
        using var outcome = JsonDocument.Parse(await r.ReceiveAsync(WANSignalPayload.KindPunchResult));
        Assert.True(outcome.RootElement.GetProperty("reached").GetBoolean());
        Assert.Equal(peer, outcome.RootElement.GetProperty("peer").GetString());
        Assert.Equal("p2p", r.Wan.WanLinkState);

        // A plain datagram is now handed to the realtime handler and echoed. Replies of other
        // lengths are skipped until the 5-byte echo arrives.
        await phone.SendAsync("frame"u8.ToArray(), hostPunch.RemoteEndPoint);
        UdpReceiveResult echoed;
        do echoed = await phone.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (echoed.Buffer.Length != 5);
        Assert.Equal("frame"u8.ToArray(), echoed.Buffer);
    }
}
