/*
 * Runs a real UdpRealtimeServer on a loopback port against one paired device. It checks heartbeat
 * acks, replay and forgery drops, a revoked device, dispatch of move and key packets, terrain
 * patches sent to the pointer device, and local speaker target selection. The harness pairs the
 * device in a temp store and derives the session key from its secret. It sends sealed frames from
 * a UdpClient and reads replies in the server-to-client direction. Activity events are gathered
 * under a lock, since the server raises them off the test thread.
 */
using System.Net;
using System.Net.Sockets;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class UdpRealtimeServerTests
{
    private sealed class Harness : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("hpw-udp-").FullName;
        public readonly DeviceStore Store;
        public readonly UdpRealtimeServer Server;
        public readonly UdpClient Client = new(0);
        public readonly byte[] Key;
        public readonly ulong Hash = MRCrypto.DeviceIdHash("UDP-PHONE");
        public readonly List<UdpActivitySnapshot> Activity = new();

        public Harness()
        {
            Store = new DeviceStore(Dir);
            // Consuming a fresh pairing code creates the device record whose secret yields the
            // session key for both sides.
            var record = Store.ConsumePairingCode(Store.GetOrRefreshPairingCode().Token, "UDP-PHONE", "Phone").Record!;
            Key = MRCrypto.DeriveUdpSessionKey(record.Secret);
            var windows = new WinWindowManager();
            var audio = new WasapiAudioEngine();
            // GetUninitializedObject builds the extras service without running any of its
            // constructors.
            var extras = (WinExtrasService)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(WinExtrasService));
            Server = new UdpRealtimeServer(Store, new WinInputEngine(windows), windows, audio, extras, new WinGamepadService(),
                new WinMixerControlDispatcher(audio, extras));
            Server.Activity += a => { lock (Activity) Activity.Add(a); };
            // Port 0 lets the system choose a port; sends use the port the server reports as
            // bound.
            Server.Start(0);
        }

        public Task SendAsync(byte[] frame) => Client.SendAsync(frame, new IPEndPoint(IPAddress.Loopback, Server.BoundPort)).AsTask();

        /// <summary>
        /// Waits at most 700 ms for a datagram. It returns null on timeout, and also when the
        /// datagram fails to open under the key in the server-to-client direction, so "no reply"
        /// and "unreadable reply" look the same.
        /// </summary>
        public async Task<MRPacket?> ReceiveAsync()
        {
            using var cts = new CancellationTokenSource(700);
            try
            {
                var result = await Client.ReceiveAsync(cts.Token);
                return MRPacket.TryOpenFrame(result.Buffer, Key, MRPacketDirection.ServerToClient, out _, out var p) ? p : null;
            }
            catch (OperationCanceledException) { return null; }
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    [Fact]
    public async Task HeartbeatIsAckedAndAReplayedFrameIsDropped()
    {
        using var h = new Harness();
        // The heartbeat's own sequence 5 and client time 1234 are echoed in the ack; 11 is the
        // frame sequence in the header.
        var frame = new MRPacket.Heartbeat(5, 1234).SealFrame(h.Hash, 11, h.Key, MRPacketDirection.ClientToServer);
        await h.SendAsync(frame);
        var ack = Assert.IsType<MRPacket.Ack>(await h.ReceiveAsync());
        Assert.Equal(5u, ack.Seq);
        Assert.Equal(1234UL, ack.EchoClientTimeMs);
        Assert.True(ack.Trusted);
        Assert.True(h.Server.HasLiveClient("UDP-PHONE"));

        // Resending the identical frame with the same sequence is treated as a replay, so no ack
        // arrives within the timeout.
        await h.SendAsync(frame);
        Assert.Null(await h.ReceiveAsync());
    }

    [Fact]
    public async Task ForgedOrRevokedFramesAreDropped()
    {
        using var h = new Harness();
        // A frame sealed with a key other than the session key fails to open and is dropped
        // without a reply.
        var forged = new MRPacket.Heartbeat(1, 1).SealFrame(h.Hash, 20, new byte[32], MRPacketDirection.ClientToServer);
        await h.SendAsync(forged);
        Assert.Null(await h.ReceiveAsync());

        // After the device is removed, a correctly sealed frame is dropped as well, and neither
        // frame raised any activity.
        h.Store.RemoveDevice("UDP-PHONE");
        await h.SendAsync(new MRPacket.Heartbeat(2, 2).SealFrame(h.Hash, 21, h.Key, MRPacketDirection.ClientToServer));
        Assert.Null(await h.ReceiveAsync());
        Assert.Empty(h.Activity);
    }

    [Fact]
    public async Task MoveAndKeyPacketsFromThePairedDeviceAreDispatched()
    {
        using var h = new Harness();
        await h.SendAsync(new MRPacket.Move(3, 4, 8).SealFrame(h.Hash, 30, h.Key, MRPacketDirection.ClientToServer));
        await h.SendAsync(new MRPacket.KeyCombo("cmd+c", 1).SealFrame(h.Hash, 31, h.Key, MRPacketDirection.ClientToServer));
        // Polls for up to one second (50 × 20 ms) for both packets to show up as activity.
        for (int i = 0; i < 50 && h.Activity.Count < 2; i++) await Task.Delay(20);
        lock (h.Activity)
        {
            Assert.Equal(2, h.Activity.Count);
            Assert.All(h.Activity, a => Assert.Equal("UDP-PHONE", a.DeviceId));
            Assert.Equal(MRTransportKind.Lan, h.Activity[0].Transport);
        }
    }

    [Fact]
    public async Task TerrainSnapshotGoesToThePointerDeviceAsAPatchUntilTerrainIsTurnedOff()
    {
        using var h = new Harness();
        // The heartbeat registers the client's endpoint, and the move makes this device the
        // pointer device the patch targets.
        await h.SendAsync(new MRPacket.Heartbeat(1, 1).SealFrame(h.Hash, 40, h.Key, MRPacketDirection.ClientToServer));
        Assert.IsType<MRPacket.Ack>(await h.ReceiveAsync());
        await h.SendAsync(new MRPacket.Move(3, 4, 8).SealFrame(h.Hash, 41, h.Key, MRPacketDirection.ClientToServer));
        for (int i = 0; i < 50 && h.Activity.Count < 2; i++) await Task.Delay(20);

        // One pointer cell with key 7 lies inside a region in which the cursor counts as inside,
        // and the snapshot carries a scale of 1.5.
        var button = new WinTerrainCell(7, MRCursorTerrainKind.Pointer, new WinTerrainRect(-10, -10, 40, 20));
        var snapshot = new WinLocalTerrainSnapshot(0, 99, 1, new WinTerrainRect(-100, -100, 400, 300), new WinTerrainRect(-100, -100, 400, 300), 5000, 1.5, [button]);
        h.Server.OnTerrainSnapshot(snapshot);
        var patch = Assert.IsType<MRPacket.CursorTerrainPatch>(await h.ReceiveAsync());
        // The decoded patch must carry the cursor-inside flag, the scale, the cell key, the region
        // and that single cell unchanged.
        Assert.True(WinTerrainPatchCodec.TryDecode(patch.Payload, out var flags, out _, out _, out _, out _, out _, out var scale, out var key, out var region, out var items));
        Assert.Equal((WinTerrainPatchCodec.FlagCursorInside, 1.5f, 7u), ((byte)(flags & WinTerrainPatchCodec.FlagCursorInside), scale, key));
        Assert.Equal(snapshot.Region, region);
        Assert.Equal(button, Assert.Single(items));

        // With terrain turned off in the sensory config, the same snapshot sends nothing.
        h.Server.ApplySensoryConfig(new SensoryConfigRequest(TerrainEnabledSnake: false));
        h.Server.OnTerrainSnapshot(snapshot);
        Assert.Null(await h.ReceiveAsync());
    }

    [Fact]
    public void SpeakerGoesOnlyToFreshLocalEndpoints()
    {
        var now = DateTimeOffset.UtcNow;
        var lan = new IPEndPoint(IPAddress.Parse("192.168.1.20"), 19802);
        // Each entry holds endpoint, transport, last-seen time and an optional send callback, the
        // shape the selector reads.
        var endpoints = new Dictionary<string, (IPEndPoint, MRTransportKind, DateTimeOffset, Action<byte[]>?)>
        {
            ["lan"] = (lan, MRTransportKind.Lan, now, null),
            ["cgnat"] = (new IPEndPoint(IPAddress.Parse("100.96.1.2"), 1), MRTransportKind.Lan, now, null),
            ["stale"] = (lan, MRTransportKind.Lan, now.AddMinutes(-5), null),
            ["relayed"] = (lan, MRTransportKind.Relay, now, _ => { }),
        };
        // The LAN entry, seen now and newer than the 30-second cutoff, is chosen with its
        // endpoint.
        Assert.True(UdpRealtimeServer.TrySelectLocalSpeakerTarget("lan", endpoints, now.AddSeconds(-30), out var id, out var ep));
        Assert.Equal(("lan", lan), (id, ep));
        // An address in the carrier-grade NAT range is not taken as local even though it is tagged
        // Lan.
        Assert.False(UdpRealtimeServer.TrySelectLocalSpeakerTarget("cgnat", endpoints, now.AddSeconds(-30), out _, out _));
        // Last seen five minutes ago, far before the 30-second cutoff, so it counts as stale.
        Assert.False(UdpRealtimeServer.TrySelectLocalSpeakerTarget("stale", endpoints, now.AddSeconds(-30), out _, out _));
        // A relay transport with a send callback is refused, and so is a null device id.
        Assert.False(UdpRealtimeServer.TrySelectLocalSpeakerTarget("relayed", endpoints, now.AddSeconds(-30), out _, out _));
        Assert.False(UdpRealtimeServer.TrySelectLocalSpeakerTarget(null, endpoints, now.AddSeconds(-30), out _, out _));
    }
}
