/*
 * Pins the realtime UDP wire format and its sealing. A fixed vector guards the exact bytes of a
 * sealed Move frame, seal and open are round-tripped under both directions, and a payload carrying
 * an unknown enum byte is rejected.
 */
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Every test here seals and opens with this one session key, derived from a fixed base64
    /// secret.
    /// </summary>
    private static readonly byte[] Key = MRCrypto.DeriveUdpSessionKey("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=");

    [Fact]
    public void SealedMoveFrameMatchesTheWireVectorAndOpens()
    {
        ulong hash = MRCrypto.DeviceIdHash("IPHONE-16-PRO-001");
        var frame = new MRPacket.Move(7.5f, -3.25f, 8).SealFrame(hash, 1001UL, Key, MRPacketDirection.ClientToServer);

        // The expected hex fixes every byte of the header, payload encoding and tag. Any change to
        // layout, hashing, key derivation or the cipher makes this fail.
        Assert.Equal("4d5202e4f0aa298a52388e00000000000003e979c7f896072880a562a99802ecf382efe73a40c5f81b6e8644dc18",
            Convert.ToHexString(frame).ToLowerInvariant());
        Assert.True(MRPacket.TryOpenFrame(frame, Key, MRPacketDirection.ClientToServer, out var header, out var packet));
        Assert.Equal(1001UL, header.Seq);
        // Record equality checks that both floats and the integer field survive the round trip.
        Assert.Equal(new MRPacket.Move(7.5f, -3.25f, 8), packet);
    }

    [Fact]
    public void TamperedTagOrWrongDirectionFailsToOpen()
    {
        var sealedBytes = MRCrypto.Seal("hello"u8, Key, MRPacketDirection.ServerToClient, 7);
        Assert.True(MRCrypto.TryOpen(sealedBytes, Key, MRPacketDirection.ServerToClient, 7, default, out var plain));
        Assert.Equal("hello"u8.ToArray(), plain);

        // Opening with the opposite direction fails, so the direction is bound into the seal.
        Assert.False(MRCrypto.TryOpen(sealedBytes, Key, MRPacketDirection.ClientToServer, 7, default, out _));
        // Flipping one bit of the final byte, in the tag, also makes opening fail.
        sealedBytes[^1] ^= 1;
        Assert.False(MRCrypto.TryOpen(sealedBytes, Key, MRPacketDirection.ServerToClient, 7, default, out _));
    }

    [Fact]
    public void PayloadWithUnknownEnumByteIsRejected()
    {
        var payload = new MRPacket.Button(MRMouseButton.Right, MRButtonAction.Up, 1).EncodePayload();
        Assert.True(MRPacket.TryDecodePayload(payload, out var decoded));
        Assert.Equal(new MRPacket.Button(MRMouseButton.Right, MRButtonAction.Up, 1), decoded);

        // Byte 1 holds one of the enum fields; 0xEE matches no member, so decoding returns false.
        payload[1] = 0xEE;
        Assert.False(MRPacket.TryDecodePayload(payload, out _));
    }
}
