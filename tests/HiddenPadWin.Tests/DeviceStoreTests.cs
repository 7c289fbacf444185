/*
 * Exercises DeviceStore against a fresh temporary folder per test, and MdnsResponder on its own.
 * The store tests pair a device with the current pairing code and then check signed HTTP requests:
 * nonce reuse, a changed path and an old timestamp. They also cover the wrong-PIN limit and
 * loading devices.json at startup, including authenticating a sealed UDP heartbeat. The mDNS tests
 * inspect a built announcement packet for the service names, port and address bytes. They also
 * send a one-shot query on loopback and check that the direct reply echoes the query and has the
 * expected record layout.
 */
using System.Net;
using System.Text;
using HiddenPadWin.Core;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class DeviceStoreTests
{
    /// <summary>
    /// Each call creates a new uniquely named folder, so tests never share store files; every test
    /// deletes it in its finally block.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("hpw-store-").FullName;

    [Fact]
    public void PairedDeviceSignsRequestsOnceAndTamperingIsRefused()
    {
        var dir = TempDir();
        try
        {
            var store = new DeviceStore(dir);
            // Pairing uses the token of whichever code is current, creating one if none exists,
            // and returns a record holding the new per-device secret.
            var pair = store.ConsumePairingCode(store.GetOrRefreshPairingCode().Token, "PHONE", "Phone");
            Assert.True(pair.Ok);
            var secret = pair.Record!.Secret;
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The signature covers device id, timestamp, method, path and nonce, so changing any
            // of them must invalidate it.
            var sig = MRCrypto.SignControlRequest("PHONE", ts, "GET", "/api/v2/status", secret, "n1");

            Assert.Equal(MRHmacStatus.Valid, store.VerifyHttpRequest("PHONE", ts.ToString(), "GET", "/api/v2/status", sig, "n1").Status);
            // Same request and nonce a second time: the nonce was recorded by the first check, so
            // this replay is refused.
            Assert.NotEqual(MRHmacStatus.Valid, store.VerifyHttpRequest("PHONE", ts.ToString(), "GET", "/api/v2/status", sig, "n1").Status);
            // The status signature with a different path and a fresh nonce no longer matches,
            // since the path is part of the signed text.
            Assert.NotEqual(MRHmacStatus.Valid, store.VerifyHttpRequest("PHONE", ts.ToString(), "GET", "/api/v2/devices", sig, "n2").Status);
            // A timestamp 1000 seconds old, signed correctly, must fail as StaleTimestamp rather
            // than a signature mismatch.
            var old = ts - 1000;
            var staleSig = MRCrypto.SignControlRequest("PHONE", old, "GET", "/api/v2/status", secret, "n3");
            Assert.Equal(MRHmacStatus.StaleTimestamp, store.VerifyHttpRequest("PHONE", old.ToString(), "GET", "/api/v2/status", staleSig, "n3").Status);

            // Once a device has paired, the code still reported as current cannot pair a second
            // device.
            Assert.False(store.ConsumePairingCode(store.CurrentPairingRecord()!.Token, "OTHER", "Other").Ok);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void WrongPinsRotateTheCodeAfterTheLimit()
    {
        var dir = TempDir();
        try
        {
            var store = new DeviceStore(dir);
            var code = store.RefreshPairingCode();
            // Picks a PIN guaranteed to differ from the real one.
            var wrongPin = code.Pin == "000000" ? "111111" : "000000";
            // Each failed attempt before the last reports the attempts left; with a limit of 5 the
            // loop expects 4, 3, 2, 1.
            for (int i = 1; i < DeviceStore.MaxPinAttempts; i++)
                Assert.Equal(DeviceStore.MaxPinAttempts - i, store.ConsumePairingCode(wrongPin, "PHONE", "Phone").PinRemaining);
            // The attempt that reaches the limit answers 429 and replaces the code, so the old
            // token no longer pairs.
            var last = store.ConsumePairingCode(wrongPin, "PHONE", "Phone");
            Assert.Equal(429, last.HttpStatus);
            Assert.True(last.RotatedAfterLocked);
            Assert.False(store.ConsumePairingCode(code.Token, "PHONE", "Phone").Ok);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void DevicesFileIsReadOnTheNextStart()
    {
        var dir = TempDir();
        try
        {
            var secret = MRCrypto.GenerateSecretBase64();
            File.WriteAllText(Path.Combine(dir, "devices.json"),
                $"{{\"PHONE\":{{\"secret\":\"{secret}\",\"name\":\"Kept\",\"bound_at\":1,\"last_seen\":2}},\"BROKEN\":{{\"secret\":\"not base64!\",\"name\":\"x\"}}}}");
            var store = new DeviceStore(dir);
            Assert.Equal("Kept", Assert.Single(store.ListDevices()).Name);
            // Builds a heartbeat sealed with the hashed device id and a UDP key derived from the
            // stored secret, as a client would.
            var frame = new MRPacket.Heartbeat(1, 1).SealFrame(MRCrypto.DeviceIdHash("PHONE"), 5, MRCrypto.DeriveUdpSessionKey(secret), MRPacketDirection.ClientToServer);
            Assert.True(store.TryAuthenticateUdpFrame(frame, MRTransportKind.Lan, out var id, out _));
            Assert.Equal("PHONE", id);
            // Presenting the identical frame again is refused.
            Assert.False(store.TryAuthenticateUdpFrame(frame, MRTransportKind.Lan, out _, out _));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MdnsAnnouncementCarriesTheServicesAndPorts()
    {
        using var mdns = new MdnsResponder(AppProfile.CompileTimeDefault, "Test PC", 19801, 19802, () => MRSessionMode.Desktop);
        var packet = mdns.BuildAnnouncementPacket(120, IPAddress.Parse("192.168.1.20"));
        var text = Encoding.ASCII.GetString(packet);
        Assert.Contains("_hiddenpad", text);
        Assert.Contains("_hiddenpad-udp", text);
        Assert.Contains("Test", text);
        var port = new byte[] { 19801 >> 8, 19801 & 0xFF };
        // The TCP port appears big-endian: 19801 >> 8 is 77 and 19801 & 0xFF is 89.
        Assert.True(packet.AsSpan().IndexOf(port) > 0);
        Assert.True(packet.AsSpan().IndexOf(new byte[] { 192, 168, 1, 20 }) > 0);
    }

    [Fact]
    public async Task OneShotMdnsQueryGetsAUnicastReplyItsResolverAccepts()
    {
        var profile = AppProfile.CompileTimeDefault;
        using var mdns = new MdnsResponder(profile, "Test PC", 19801, 19802, () => MRSessionMode.Desktop);
        mdns.Start();
        // Question for the TCP service name, followed by type 12 (PTR) and class 1 (IN).
        var question = MdnsResponder.EncodeDomainName(profile.BonjourTcpService + ".local").Concat(new byte[] { 0, 12, 0, 1 }).ToArray();
        // DNS header: id 0x1234, flags zero, one question, no other records.
        var query = new byte[] { 0x12, 0x34, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }.Concat(question).ToArray();
        using var resolver = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Sending from an ephemeral port rather than the mDNS port makes this a one-shot query,
        // which must be answered directly to the sender.
        await resolver.SendAsync(query, new IPEndPoint(IPAddress.Loopback, MdnsResponder.MulticastPort));
        var reply = (await resolver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        // The reply echoes the query id, reports one question and repeats the question verbatim
        // after the 12-byte header.
        Assert.Equal(new byte[] { 0x12, 0x34 }, reply[..2]);
        Assert.Equal(1, reply[5]);
        Assert.Equal(question, reply[12..(12 + question.Length)]);
        // The first answer's name is the DNS-SD service enumeration name, so its type, class and
        // TTL start right after that encoded name: PTR, IN without the cache-flush bit, TTL 10.
        var firstAnswer = 12 + question.Length + MdnsResponder.EncodeDomainName("_services._dns-sd._udp.local").Length;
        Assert.Equal(new byte[] { 0, 12, 0, 1, 0, 0, 0, 10 }, reply[firstAnswer..(firstAnswer + 8)]);
        // The host's A record closes the reply: class IN without the cache-flush bit, TTL 10.
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 10 }, reply[^12..^6]);
    }
}
