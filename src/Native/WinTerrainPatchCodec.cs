/*
 * Packs pointer-terrain snapshots into a big-endian binary message and reads them back. Every
 * message starts with the same 30-byte header written by WriteHeader. EncodeInvalidation and
 * EncodeAnchor send the header alone. EncodeFull appends a 16-byte region, a one-byte count and 13
 * bytes per item, storing each item's rectangle in half-unit steps relative to the anchor.
 * TryDecode checks the header and parses a body only when the valid flag is set and the
 * anchor-only flag is clear. FoldKey64 turns 64-bit keys into the nonzero 32-bit keys that items
 * carry, with zero meaning no key.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace HiddenPadWin.Native;

/// <summary>Terrainfeld-Wire v1 — Swift TerrainPatchCodec 1:1.</summary>
internal static class WinTerrainPatchCodec
{
    /// <summary>
    /// TryDecode rejects any message whose first byte differs from this value.
    /// </summary>
    public const byte CurrentVersion = 1;
    /// <summary>
    /// Caps both how many items EncodeFull packs and the count TryDecode accepts; at 48 items a
    /// full message is 30 + 17 + 48 × 13 = 671 bytes.
    /// </summary>
    public const int MaxItems = 48;
    /// <summary>
    /// Upper bound in bytes for any message that is encoded or accepted.
    /// </summary>
    public const int MaxWireBytes = 900;
    /// <summary>
    /// Header layout: version, flags, then epoch, seq and hostMonoMs as big-endian uint32 at
    /// offsets 2, 6 and 10, then anchor X, anchor Y and scale as float32 at 14, 18 and 22, then the
    /// current key at 26.
    /// </summary>
    public const int HeaderByteCount = 30;

    /// <summary>
    /// Bits of header byte 1; a message without FlagValid, or with FlagAnchorOnly, has no body.
    /// </summary>
    public const byte FlagValid = 0x01;
    public const byte FlagIsWindows = 0x02;
    public const byte FlagAnchorOnly = 0x04;
    public const byte FlagCursorInside = 0x08;

    /// <summary>
    /// XORs the high and low 32-bit halves; zero stays zero, and a nonzero key that folds to zero,
    /// such as 0x0000_0001_0000_0001, becomes 1 so it is not confused with the empty key that
    /// EncodeFull skips.
    /// </summary>
    public static uint FoldKey64(ulong key)
    {
        if (key == 0) return 0;
        var folded = (uint)((key ^ (key >> 32)) & 0xFFFF_FFFF);
        return folded == 0 ? 1u : folded;
    }

    /// <summary>
    /// Header-only message without FlagValid, with a zero anchor, scale 1 and no current key;
    /// TryDecode accepts it only at exactly 30 bytes.
    /// </summary>
    public static byte[] EncodeInvalidation(uint epoch, uint seq, uint hostMonoMs)
    {
        var buf = new byte[HeaderByteCount];
        WriteHeader(buf, FlagIsWindows, epoch, seq, hostMonoMs, 0, 0, 1f, 0);
        return buf;
    }

    public static byte[] EncodeAnchor(
        uint epoch, uint seq, uint hostMonoMs, float anchorX, float anchorY, float coordScale, uint currentKey)
    {
        // FlagCursorInside is set whenever a nonzero current key is passed.
        var flags = (byte)(FlagValid | FlagIsWindows | FlagAnchorOnly | (currentKey != 0 ? FlagCursorInside : 0));
        var buf = new byte[HeaderByteCount];
        // A NaN or infinite scale falls back to 1; other values are clamped to 0.5–4, which lies
        // inside the 0.25–8 range that TryDecode accepts.
        var scale = float.IsFinite(coordScale) ? Math.Clamp(coordScale, 0.5f, 4f) : 1f;
        WriteHeader(buf, flags, epoch, seq, hostMonoMs, anchorX, anchorY, scale, currentKey);
        return buf;
    }

    public static byte[]? EncodeFull(
        uint epoch,
        uint seq,
        uint hostMonoMs,
        float anchorX,
        float anchorY,
        float coordScale,
        uint currentKey,
        WinTerrainRect region,
        ReadOnlySpan<WinTerrainCell> items)
    {
        // Returns null instead of a message when the anchor is not finite or the region is
        // invalid.
        if (!float.IsFinite(anchorX) || !float.IsFinite(anchorY) || !region.IsValid) return null;
        var scale = float.IsFinite(coordScale) ? Math.Clamp(coordScale, 0.5f, 4f) : 1f;

        var packed = new List<(uint Key, byte Kind, short Rx, short Ry, ushort Rw, ushort Rh)>(
            Math.Min(items.Length, MaxItems));
        // Stops after 48 kept items rather than 48 inputs, so skipped items do not use up the cap
        // and input order decides which items survive.
        for (var i = 0; i < items.Length && packed.Count < MaxItems; i++)
        {
            var item = items[i];
            // The decoder would drop a zero key or zero kind, so such items are skipped here.
            if (item.KeyHash == 0 || (byte)item.Kind == 0) continue;
            if (!item.Rect.IsValid) continue;
            // Offsets and sizes are stored in half units relative to the anchor: with anchor X 100
            // and rect X 105.3, rx = round(10.6) = 11, which decodes back to 105.5; Math.Round
            // sends exact halves to the even neighbour.
            var rx = Math.Round((item.Rect.X - anchorX) * 2.0);
            var ry = Math.Round((item.Rect.Y - anchorY) * 2.0);
            var rw = Math.Round(item.Rect.Width * 2.0);
            var rh = Math.Round(item.Rect.Height * 2.0);
            // Items whose offsets do not fit a signed 16-bit value (about ±16384 units from the
            // anchor), or whose width or height rounds below one half unit, are dropped rather
            // than clamped.
            if (rx < short.MinValue || rx > short.MaxValue || ry < short.MinValue || ry > short.MaxValue
                || rw < 1 || rw > ushort.MaxValue || rh < 1 || rh > ushort.MaxValue)
                continue;
            packed.Add((item.KeyHash, (byte)item.Kind, (short)rx, (short)ry, (ushort)rw, (ushort)rh));
        }

        var itemsBytes = packed.Count * 13;
        // 30-byte header, plus 16 bytes of region and one count byte, plus 13 bytes per item.
        var totalSize = 30 + 17 + itemsBytes;
        if (totalSize > MaxWireBytes) return null;

        var buf = new byte[totalSize];
        var flags = (byte)(FlagValid | FlagIsWindows | (currentKey != 0 ? FlagCursorInside : 0));
        WriteHeader(buf, flags, epoch, seq, hostMonoMs, anchorX, anchorY, scale, currentKey);
        var pos = HeaderByteCount;
        // Region bounds are narrowed from double to float32 and written as min and max corners,
        // not as origin and size.
        WriteF32BE(buf, ref pos, (float)region.MinX);
        WriteF32BE(buf, ref pos, (float)region.MinY);
        WriteF32BE(buf, ref pos, (float)region.MaxX);
        WriteF32BE(buf, ref pos, (float)region.MaxY);
        // The count fits in one byte because packed never exceeds 48 entries.
        buf[pos++] = (byte)packed.Count;
        for (var i = 0; i < packed.Count; i++)
        {
            var p = packed[i];
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(pos, 4), p.Key); pos += 4;
            buf[pos++] = p.Kind;
            BinaryPrimitives.WriteInt16BigEndian(buf.AsSpan(pos, 2), p.Rx); pos += 2;
            BinaryPrimitives.WriteInt16BigEndian(buf.AsSpan(pos, 2), p.Ry); pos += 2;
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(pos, 2), p.Rw); pos += 2;
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(pos, 2), p.Rh); pos += 2;
        }
        return buf;
    }

    /// <summary>
    /// Returns false on any structural problem; items with a bad key, kind or size are dropped one
    /// by one while the rest still decode.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> data,
        out byte flags,
        out uint epoch,
        out uint seq,
        out uint hostMonoMs,
        out float anchorX,
        out float anchorY,
        out float coordScale,
        out uint currentKey,
        out WinTerrainRect region,
        out WinTerrainCell[] items)
    {
        // All outputs are reset first; header fields read before a later failure stay set when
        // false is returned.
        flags = 0; epoch = 0; seq = 0; hostMonoMs = 0;
        anchorX = anchorY = 0; coordScale = 1; currentKey = 0;
        region = default;
        items = Array.Empty<WinTerrainCell>();
        if (data.Length < HeaderByteCount || data.Length > MaxWireBytes) return false;
        if (data[0] != CurrentVersion) return false;
        flags = data[1];
        epoch = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(2, 4));
        seq = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(6, 4));
        hostMonoMs = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(10, 4));
        anchorX = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.Slice(14, 4)));
        anchorY = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.Slice(18, 4)));
        coordScale = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.Slice(22, 4)));
        currentKey = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(26, 4));
        // Scale is accepted over 0.25–8, a wider range than the 0.5–4 the encoders produce.
        if (!float.IsFinite(anchorX) || !float.IsFinite(anchorY) || !float.IsFinite(coordScale)
            || coordScale < 0.25f || coordScale > 8f)
            return false;

        var isFull = (flags & FlagValid) != 0 && (flags & FlagAnchorOnly) == 0;
        // Invalidation and anchor messages carry no body, so any extra byte makes them invalid.
        if (!isFull) return data.Length == HeaderByteCount;
        // 47 = header + region + count byte, which is the size of a full message with zero items.
        if (data.Length < 47) return false;

        var pos = HeaderByteCount;
        var minX = ReadF32BE(data, ref pos);
        var minY = ReadF32BE(data, ref pos);
        var maxX = ReadF32BE(data, ref pos);
        var maxY = ReadF32BE(data, ref pos);
        if (!float.IsFinite(minX) || !float.IsFinite(minY) || !float.IsFinite(maxX) || !float.IsFinite(maxY)
            || maxX <= minX || maxY <= minY) return false;
        // Converted to origin plus size: min (10, 20) and max (110, 70) give width 100 and height
        // 50.
        region = new WinTerrainRect(minX, minY, maxX - minX, maxY - minY);
        var count = data[pos++];
        if (count > MaxItems) return false;
        // Trailing bytes must match the count exactly, so neither truncated nor padded bodies
        // pass.
        if (data.Length - pos != count * 13) return false;
        var decoded = new List<WinTerrainCell>(count);
        for (var i = 0; i < count; i++)
        {
            var key = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pos, 4)); pos += 4;
            var kind = data[pos++];
            var rx = BinaryPrimitives.ReadInt16BigEndian(data.Slice(pos, 2)); pos += 2;
            var ry = BinaryPrimitives.ReadInt16BigEndian(data.Slice(pos, 2)); pos += 2;
            var rw = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(pos, 2)); pos += 2;
            var rh = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(pos, 2)); pos += 2;
            // Only kinds 1 to 3 are kept.
            if (key == 0 || kind == 0 || kind > 3 || rw == 0 || rh == 0) continue;
            // Half units are scaled back by 0.5 and shifted by the anchor; for example, rw = 7
            // gives a width of 3.5.
            decoded.Add(new WinTerrainCell(
                key,
                (Protocol.MRCursorTerrainKind)kind,
                new WinTerrainRect(
                    anchorX + (double)rx * 0.5,
                    anchorY + (double)ry * 0.5,
                    (double)rw * 0.5,
                    (double)rh * 0.5)));
        }
        items = decoded.ToArray();
        return true;
    }

    /// <summary>
    /// Fills the first 30 bytes at fixed offsets, so buf must be at least HeaderByteCount long.
    /// </summary>
    private static void WriteHeader(
        byte[] buf, byte flags, uint epoch, uint seq, uint hostMonoMs,
        float ax, float ay, float scale, uint curKey)
    {
        buf[0] = CurrentVersion;
        buf[1] = flags;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(2, 4), epoch);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(6, 4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(10, 4), hostMonoMs);
        var pos = 14;
        WriteF32BE(buf, ref pos, ax);
        WriteF32BE(buf, ref pos, ay);
        WriteF32BE(buf, ref pos, scale);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(26, 4), curKey);
    }

    private static void WriteF32BE(byte[] buf, ref int pos, float v)
    {
        // Writes the raw IEEE-754 bit pattern big-endian, so the value crosses the wire without
        // any text conversion.
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(pos, 4), BitConverter.SingleToInt32Bits(v));
        pos += 4;
    }

    private static float ReadF32BE(ReadOnlySpan<byte> data, ref int pos)
    {
        // Reverses WriteF32BE and moves pos past the four bytes read.
        var value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data.Slice(pos, 4)));
        pos += 4;
        return value;
    }
}
