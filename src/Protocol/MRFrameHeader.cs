/*
 * Writes and checks the 19-byte frame header: the ASCII marker MR, a version byte, then the device
 * hash and sequence number as big-endian 64-bit values at offsets 3 and 11.
 */
using System.Buffers.Binary;

namespace HiddenPadWin.Protocol;

public readonly record struct MRFrameHeader(byte Version, ulong DeviceIdHash, ulong Seq)
{
    public const int ByteCount = 19;
    public const int HeaderSize = ByteCount;
    public const int TagSize = ChaCha20Poly1305Aead.TagSize;
    public const int NonceSize = ChaCha20Poly1305Aead.NonceSize;
    public const byte DefaultVersion = MRConstants.WireVersion;
    /// <summary>
    /// Parsing needs at least 16 bytes after the header, so a 34-byte frame fails.
    /// </summary>
    public const int MinimumFrameByteCount = ByteCount + 16;

    public void Encode(Span<byte> dest)
    {
        dest[0] = (byte)'M';
        dest[1] = (byte)'R';
        dest[2] = Version;
        BinaryPrimitives.WriteUInt64BigEndian(dest.Slice(3, 8), DeviceIdHash);
        BinaryPrimitives.WriteUInt64BigEndian(dest.Slice(11, 8), Seq);
    }

    public static bool TryParse(ReadOnlySpan<byte> frame, out MRFrameHeader header)
    {
        header = default;
        // Only version 2 parses, and header stays default on failure.
        if (frame.Length < MinimumFrameByteCount || frame[0] != (byte)'M' || frame[1] != (byte)'R' || frame[2] != 2)
        {
            return false;
        }

        header = new MRFrameHeader(
            frame[2],
            BinaryPrimitives.ReadUInt64BigEndian(frame.Slice(3, 8)),
            BinaryPrimitives.ReadUInt64BigEndian(frame.Slice(11, 8)));
        return true;
    }
}
