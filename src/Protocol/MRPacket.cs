/*
 * Turns each typed packet record into a payload of one type byte followed by fixed-order fields,
 * and parses such payloads back. Parsing rejects unknown types, short input, invalid enum or bool
 * bytes, non-finite floats, bad UTF-8, oversize blobs and trailing bytes. EncodePayload and
 * TryDecodePayload must stay field-for-field mirrors, so a change to one case's order or width
 * needs the same change in the other. SealFrame encodes the payload, writes a frame header and
 * encrypts the payload into the space between header and tag. TryOpenFrame parses the header,
 * decrypts the rest and hands the plaintext to TryDecodePayload. Multi-byte fields are big-endian
 * except in SpeakerAudio, which is little-endian.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Base type for all MR wire packets. Inner concrete records hold the typed payloads.
/// </summary>
public abstract record MRPacket(MRPacketType PacketType)
{
    /// <summary>Encode this packet's payload (type byte + per-type bytes).</summary>
    public byte[] EncodePayload()
    {
        // Capacity 64 is only a starting size. The stream grows for long strings or audio, and
        // ToArray below copies just the bytes written.
        using var ms = new MemoryStream(64);
        // The type byte always leads so the decoder can pick a case before reading any field. It
        // comes from PacketType, which each nested record fixes in its base constructor call.
        ms.WriteByte((byte)PacketType);

        // The switch matches on the runtime record type, not on PacketType. A new packet record
        // therefore needs a case here and a matching case in TryDecodePayload, or it falls to the
        // default and throws.
        switch (this)
        {
            // Move is 10 bytes after the type byte: two 4-byte floats and a 2-byte millisecond
            // delta. A non-finite Dx or Dy throws from WriteFloatBE instead of producing a
            // payload.
            case Move(var dx, var dy, var dtMs):
                WriteFloatBE(ms, dx);
                WriteFloatBE(ms, dy);
                WriteUInt16BE(ms, dtMs);
                break;

            // Both phase bytes are plain enum casts. The decoder checks each against
            // MRScrollPhase, so a value outside the enum encodes here but is rejected when read
            // back.
            case Scroll(var dx, var dy, var phase, var momentum):
                WriteFloatBE(ms, dx);
                WriteFloatBE(ms, dy);
                ms.WriteByte((byte)phase);
                ms.WriteByte((byte)momentum);
                break;

            case Magnify(var delta, var phase):
                WriteFloatBE(ms, delta);
                ms.WriteByte((byte)phase);
                break;

            // ClickState is written raw with no range check, and the decoder accepts any byte for
            // it.
            case Button(var mouseButton, var action, var clickState):
                ms.WriteByte((byte)mouseButton);
                ms.WriteByte((byte)action);
                ms.WriteByte(clickState);
                break;

            case WinDrag(var dx, var dy, var scale):
                WriteFloatBE(ms, dx);
                WriteFloatBE(ms, dy);
                WriteFloatBE(ms, scale);
                break;

            // Wire order is backspace count, return flag, then the length-prefixed text, which
            // differs from the record's parameter order. ReadStringAtEnd reads the flag and string
            // in this same order. Example: 2 backspaces, "hi", no return gives 00 02 00 00 02 68
            // 69 after the type byte.
            case TypeDelta(var backspaces, var text, var pressReturn):
                WriteUInt16BE(ms, backspaces);
                ms.WriteByte(BoolByte(pressReturn));
                WriteStringBE(ms, text);
                break;

            // The repeat count goes first and the spec string last, the reverse of the record's
            // parameter order, and the decoder reads them in this wire order.
            case KeyCombo(var spec, var repeatCount):
                ms.WriteByte(repeatCount);
                WriteStringBE(ms, spec);
                break;

            // Heartbeat is 12 bytes after the type byte: a 4-byte sequence then an 8-byte client
            // time.
            case Heartbeat(var seq, var clientTimeMs):
                WriteUInt32BE(ms, seq);
                WriteUInt64BE(ms, clientTimeMs);
                break;

            // The fixed fields come first (seq, echo time, trusted flag, transport byte), then two
            // length-prefixed strings. The record's parameter order differs from this wire order,
            // so keep the decoder's reads in step with these writes rather than with the
            // constructor.
            case Ack(var seq, var echoClientTimeMs, var frontAppName, var frontBundleId,
                     var trusted, var transport, var frontWindowTitle):
                WriteUInt32BE(ms, seq);
                WriteUInt64BE(ms, echoClientTimeMs);
                ms.WriteByte(BoolByte(trusted));
                ms.WriteByte((byte)transport);
                WriteStringBE(ms, frontAppName);
                WriteStringBE(ms, frontBundleId);
                // Optional title tail (length-prefixed). An absent tail decodes as "".
                // Never sent when empty so the shape stays byte-identical for the common case.
                if (!string.IsNullOrEmpty(frontWindowTitle))
                    WriteStringBE(ms, frontWindowTitle);
                break;

            // ShotFrame is a bool byte, a 4-byte display id and four floats: 21 bytes after the
            // type byte.
            case ShotFrame(var show, var displayId, var x, var y, var w, var h):
                ms.WriteByte(BoolByte(show));
                WriteUInt32BE(ms, displayId);
                WriteFloatBE(ms, x);
                WriteFloatBE(ms, y);
                WriteFloatBE(ms, w);
                WriteFloatBE(ms, h);
                break;

            case AudioPcm(var streamId, var seq, var sampleRate, var pcm16):
                // The 4096-byte cap is checked before any field is written. It also guarantees
                // that the (ushort) length cast below never truncates, and the decoder enforces
                // the same limit.
                if (pcm16.Length > MRConstants.MaxAudioPayloadBytes)
                    throw new ArgumentOutOfRangeException(
                        nameof(AudioPcm.Pcm16), "AudioPcm payload exceeds 4096 bytes.");
                // Layout: stream id (2), seq (4), sample rate (4), byte length (2), then the raw
                // bytes. An empty Pcm16 therefore yields a 12-byte body and no data bytes.
                WriteUInt16BE(ms, streamId);
                WriteUInt32BE(ms, seq);
                WriteUInt32BE(ms, sampleRate);
                WriteUInt16BE(ms, (ushort)pcm16.Length);
                if (pcm16.Length > 0)
                    ms.Write(pcm16);
                break;

            case MicDemand(var active):
                ms.WriteByte(BoolByte(active));
                break;

            case MicState(var driverReady, var needsUpdate, var standby, var demanding):
                // The flags are packed one per bit from bit 0: DriverReady=1, NeedsUpdate=2,
                // Standby=4, Demanding=8. Example: ready plus demanding gives 0x09. The decoder
                // tests only these four bits, so the upper four are ignored on read.
                ms.WriteByte((byte)((driverReady ? 1 : 0) | (needsUpdate ? 2 : 0) | (standby ? 4 : 0) | (demanding ? 8 : 0)));
                break;

            case MediaScrub(var phase, var deltaX, var precision):
                ms.WriteByte((byte)phase);
                WriteFloatBE(ms, deltaX);
                WriteFloatBE(ms, precision);
                break;

            case MediaState(var videoActive, var hasDirectBar, var progress):
                // Bit 0 is VideoActive and bit 1 is HasDirectBar. Progress follows as a float with
                // no range check on either side.
                ms.WriteByte((byte)((videoActive ? 1 : 0) | (hasDirectBar ? 2 : 0)));
                WriteFloatBE(ms, progress);
                break;

            // Mode is an enum byte and SecureInput is a 0/1 byte. The decoder reads only bit 0 of
            // that second byte.
            case SessionState(var mode, var secureInput):
                ms.WriteByte((byte)mode);
                ms.WriteByte(BoolByte(secureInput));
                break;

            case SiriState(var active):
                ms.WriteByte(BoolByte(active));
                break;

            case CamDemand(var active):
                ms.WriteByte(BoolByte(active));
                break;

            case CamState(var extReady, var needsApproval, var standby, var demanding, var streaming):
                // The five flags take bits 0 to 4: ExtReady, NeedsApproval, Standby, Demanding,
                // Streaming. Example: standby plus streaming gives 4|16 = 0x14.
                ms.WriteByte((byte)((extReady ? 1 : 0) | (needsApproval ? 2 : 0) | (standby ? 4 : 0)
                    | (demanding ? 8 : 0) | (streaming ? 16 : 0)));
                break;

            // Kind is validated against its enum on decode, while EdgeMask passes through as a raw
            // byte on both sides.
            case CursorTerrain(var kind, var edgeMask):
                ms.WriteByte((byte)kind);
                ms.WriteByte(edgeMask);
                break;

            case EyedropperColor(var active, var r, var g, var b):
                ms.WriteByte(BoolByte(active));
                ms.WriteByte(r);
                ms.WriteByte(g);
                ms.WriteByte(b);
                break;

            case AudioAura(var active, var bass, var mid):
                ms.WriteByte(BoolByte(active));
                ms.WriteByte(bass);
                ms.WriteByte(mid);
                break;

            // Index and total are independent ushorts. Nothing here checks that the index is below
            // the total.
            case PresenterState(var active, var slideIndex, var slideTotal):
                ms.WriteByte(BoolByte(active));
                WriteUInt16BE(ms, slideIndex);
                WriteUInt16BE(ms, slideTotal);
                break;

            case PresenterPointer(var mode, var x, var y):
                ms.WriteByte((byte)mode);
                WriteFloatBE(ms, x);
                WriteFloatBE(ms, y);
                break;

            // DeltaSteps is signed, and the byte cast keeps its two's-complement bits. For
            // example, -3 is sent as 0xFD and the decoder's (sbyte) cast restores -3.
            case MixerControl(var rail, var deltaSteps, var scalar):
                ms.WriteByte((byte)rail);
                ms.WriteByte((byte)deltaSteps);   // sbyte → byte cast
                WriteFloatBE(ms, scalar);
                break;

            case ShieldState(var active, var muteAudio):
                // Bit 0 is Active and bit 1 is MuteAudio. The decoder ignores any higher bits.
                ms.WriteByte((byte)((active ? 1 : 0) | (muteAudio ? 2 : 0)));
                break;

            case SpeakerAudio(var seq, var sampleRate, var channels, var codec, var flags, var payload):
                // This uses the same 4096-byte cap as AudioPcm, but this case writes its integers
                // little-endian.
                if (payload.Length > MRConstants.MaxAudioPayloadBytes)
                    throw new ArgumentOutOfRangeException(
                        nameof(SpeakerAudio.Payload), "SpeakerAudio payload exceeds 4096 bytes.");
                // Layout after the type byte: seq (4, LE), sample rate (4, LE), channels, codec,
                // flags, one zero byte, payload length (2, LE), then the payload. That makes 14
                // bytes before the payload.
                WriteUInt32LE(ms, seq);
                WriteUInt32LE(ms, sampleRate);
                ms.WriteByte(channels);
                ms.WriteByte(codec);
                ms.WriteByte(flags);
                // This padding byte is always written as zero. The decoder reads and discards it
                // whatever its value.
                ms.WriteByte(0);
                WriteUInt16LE(ms, (ushort)payload.Length);
                if (payload.Length > 0)
                    ms.Write(payload);
                break;

            // Active and MuteHost are written as 0/1, but the decoder treats any nonzero byte as
            // true for both.
            case SpeakerControl(var active, var muteHost, var flags):
                ms.WriteByte(BoolByte(active));
                ms.WriteByte(BoolByte(muteHost));
                ms.WriteByte(flags);
                break;

            case GamepadState(var profile, var flags, var buttons, var leftTrigger, var rightTrigger,
                               var leftX, var leftY, var rightX, var rightY, var gyroX, var gyroY):
                ms.WriteByte((byte)profile);
                ms.WriteByte(flags);
                WriteUInt16BE(ms, buttons);
                ms.WriteByte(leftTrigger);
                ms.WriteByte(rightTrigger);
                // Profile, flags, buttons and the two triggers take 6 bytes and the six axes take
                // 12, so the body is 18 bytes. Signed axis values go out as their unsigned bit
                // pattern: -1 becomes 0xFFFF, and the decoder's (short) cast reverses it.
                WriteUInt16BE(ms, (ushort)leftX);
                WriteUInt16BE(ms, (ushort)leftY);
                WriteUInt16BE(ms, (ushort)rightX);
                WriteUInt16BE(ms, (ushort)rightY);
                WriteUInt16BE(ms, (ushort)gyroX);
                WriteUInt16BE(ms, (ushort)gyroY);
                break;

            // Rumble is 4 bytes after the type byte: two motor levels and a 2-byte duration.
            case GamepadRumble(var largeMotor, var smallMotor, var durationMs):
                ms.WriteByte(largeMotor);
                ms.WriteByte(smallMotor);
                WriteUInt16BE(ms, durationMs);
                break;

            // Only metadata is sent: an 8-byte change count, kind and flags bytes, and an 8-byte
            // size, 18 bytes in all.
            case ClipboardChanged(var changeCount, var kind, var flags, var byteCount):
                WriteUInt64BE(ms, changeCount);
                ms.WriteByte(kind);
                ms.WriteByte(flags);
                WriteUInt64BE(ms, byteCount);
                break;

            case CursorTerrainPatch(var payload):
                // A null Payload is treated as empty. It encodes as a zero length prefix and
                // decodes back as an empty array rather than null.
                var patchPayload = payload ?? Array.Empty<byte>();
                // The 900-byte cap is mirrored in the decoder, which rejects any larger length
                // prefix.
                if (patchPayload.Length > 900)
                    throw new ArgumentOutOfRangeException(
                        nameof(CursorTerrainPatch.Payload), "CursorTerrainPatch payload exceeds 900 bytes.");
                WriteUInt16BE(ms, (ushort)patchPayload.Length);
                if (patchPayload.Length > 0)
                    ms.Write(patchPayload, 0, patchPayload.Length);
                break;

            default:
                // This is reached by any MRPacket subtype without a case above, before anything
                // beyond the type byte has been written.
                throw new NotSupportedException($"Unsupported packet type: {PacketType}");
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Attempt to decode a packet payload (type byte + per-type bytes).
    /// Malformed / unknown / truncated input returns false.
    /// </summary>
    public static bool TryDecodePayload(ReadOnlySpan<byte> data, out MRPacket? packet)
    {
        // packet is cleared first so that early returns leave it null. A false result from the
        // final length check comes after packet is already assigned, so callers should rely on the
        // return value rather than on packet being null.
        packet = null;
        // An empty span has no type byte, so it cannot name a packet.
        if (data.IsEmpty) return false;

        var pos = 0;
        // pos tracks the next unread byte. Every Read helper advances it past what it consumed, so
        // each case must read its fields in exactly the encoder's order.
        var typeByte = data[pos++];
        // Type bytes that name no MRPacketType member are rejected before the switch.
        if (!Enum.IsDefined(typeof(MRPacketType), typeByte)) return false;
        var type = (MRPacketType)typeByte;

        // The Read helpers signal short or malformed input by throwing. The catch below turns any
        // such exception into a false result, so most cases need no bounds checks of their own.
        try
        {
            switch (type)
            {
                case MRPacketType.Move:
                {
                    var dx = ReadFloatBE(data, ref pos);
                    var dy = ReadFloatBE(data, ref pos);
                    var dt = ReadUInt16BE(data, ref pos);
                    packet = new Move(dx, dy, dt);
                    break;
                }
                case MRPacketType.Scroll:
                {
                    var dx = ReadFloatBE(data, ref pos);
                    var dy = ReadFloatBE(data, ref pos);
                    var phase = ReadEnum<MRScrollPhase>(data, ref pos);
                    var momentum = ReadEnum<MRScrollPhase>(data, ref pos);
                    packet = new Scroll(dx, dy, phase, momentum);
                    break;
                }
                case MRPacketType.Magnify:
                {
                    var delta = ReadFloatBE(data, ref pos);
                    var phase = ReadEnum<MRScrollPhase>(data, ref pos);
                    packet = new Magnify(delta, phase);
                    break;
                }
                case MRPacketType.Button:
                {
                    var button = ReadEnum<MRMouseButton>(data, ref pos);
                    var action = ReadEnum<MRButtonAction>(data, ref pos);
                    var clickState = ReadByte(data, ref pos);
                    packet = new Button(button, action, clickState);
                    break;
                }
                case MRPacketType.WinDrag:
                {
                    var dx = ReadFloatBE(data, ref pos);
                    var dy = ReadFloatBE(data, ref pos);
                    var scale = ReadFloatBE(data, ref pos);
                    packet = new WinDrag(dx, dy, scale);
                    break;
                }
                case MRPacketType.TypeDelta:
                {
                    var backspaces = ReadUInt16BE(data, ref pos);
                    // The helper reads the return flag before the text, matching the encoder's
                    // order of flag then string.
                    var text = ReadStringAtEnd(data, ref pos, out var pressReturn);
                    packet = new TypeDelta(backspaces, text, pressReturn);
                    break;
                }
                case MRPacketType.KeyCombo:
                {
                    // The repeat byte is read before the spec string, which is the wire order
                    // rather than the constructor order.
                    var repeatCount = ReadByte(data, ref pos);
                    var spec = ReadStringBE(data, ref pos);
                    packet = new KeyCombo(spec, repeatCount);
                    break;
                }
                case MRPacketType.Heartbeat:
                {
                    var seq = ReadUInt32BE(data, ref pos);
                    var ts = ReadUInt64BE(data, ref pos);
                    packet = new Heartbeat(seq, ts);
                    break;
                }
                case MRPacketType.Ack:
                {
                    var seq = ReadUInt32BE(data, ref pos);
                    var echo = ReadUInt64BE(data, ref pos);
                    var trusted = ReadBool(data, ref pos);
                    var transport = ReadEnum<MRTransportKind>(data, ref pos);
                    var appName = ReadStringBE(data, ref pos);
                    var bundleId = ReadStringBE(data, ref pos);
                    // Optional title tail — absent when the sender had no title.
                    var title = pos < data.Length ? ReadStringBE(data, ref pos) : "";
                    // Example: a payload that ends right after the bundle id decodes with title
                    // "". One with a further length prefix reads the title, and any bytes after
                    // that title still fail the trailing check.
                    packet = new Ack(seq, echo, appName, bundleId, trusted, transport, title);
                    break;
                }
                case MRPacketType.ShotFrame:
                {
                    var show = ReadBool(data, ref pos);
                    var displayId = ReadUInt32BE(data, ref pos);
                    var x = ReadFloatBE(data, ref pos);
                    var y = ReadFloatBE(data, ref pos);
                    var w = ReadFloatBE(data, ref pos);
                    var h = ReadFloatBE(data, ref pos);
                    packet = new ShotFrame(show, displayId, x, y, w, h);
                    break;
                }
                case MRPacketType.AudioPcm:
                {
                    var streamId = ReadUInt16BE(data, ref pos);
                    var seq = ReadUInt32BE(data, ref pos);
                    var rate = ReadUInt32BE(data, ref pos);
                    var length = ReadUInt16BE(data, ref pos);
                    // This is checked before reading the bytes, so an oversize length prefix fails
                    // even when enough data follows it.
                    if (length > MRConstants.MaxAudioPayloadBytes) return false;
                    var pcm = ReadBytes(data, ref pos, length);
                    packet = new AudioPcm(streamId, seq, rate, pcm);
                    break;
                }
                case MRPacketType.MicDemand:
                {
                    var active = ReadBool(data, ref pos);
                    packet = new MicDemand(active);
                    break;
                }
                case MRPacketType.MicState:
                {
                    var bits = ReadByte(data, ref pos);
                    packet = new MicState((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0, (bits & 8) != 0);
                    break;
                }
                case MRPacketType.MediaScrub:
                {
                    var phase = ReadEnum<MRMediaScrubPhase>(data, ref pos);
                    var dx = ReadFloatBE(data, ref pos);
                    var prec = ReadFloatBE(data, ref pos);
                    packet = new MediaScrub(phase, dx, prec);
                    break;
                }
                case MRPacketType.MediaState:
                {
                    var bits = ReadByte(data, ref pos);
                    var progress = ReadFloatBE(data, ref pos);
                    packet = new MediaState((bits & 1) != 0, (bits & 2) != 0, progress);
                    break;
                }
                case MRPacketType.SessionState:
                {
                    var mode = ReadEnum<MRSessionMode>(data, ref pos);
                    // Only bit 0 is tested, so unlike ReadBool any byte value passes: 0x03 gives
                    // true and 0x02 gives false.
                    var secure = (ReadByte(data, ref pos) & 1) != 0;
                    packet = new SessionState(mode, secure);
                    break;
                }
                case MRPacketType.SiriState:
                {
                    var active = ReadBool(data, ref pos);
                    packet = new SiriState(active);
                    break;
                }
                case MRPacketType.CamDemand:
                {
                    var active = ReadBool(data, ref pos);
                    packet = new CamDemand(active);
                    break;
                }
                case MRPacketType.CamState:
                {
                    var bits = ReadByte(data, ref pos);
                    packet = new CamState(
                        (bits & 1) != 0,  (bits & 2) != 0,  (bits & 4) != 0,
                        (bits & 8) != 0,  (bits & 16) != 0);
                    break;
                }
                case MRPacketType.CursorTerrain:
                {
                    var kind = ReadEnum<MRCursorTerrainKind>(data, ref pos);
                    var edgeMask = ReadByte(data, ref pos);
                    packet = new CursorTerrain(kind, edgeMask);
                    break;
                }
                case MRPacketType.EyedropperColor:
                {
                    var active = ReadBool(data, ref pos);
                    var r = ReadByte(data, ref pos);
                    var g = ReadByte(data, ref pos);
                    var b = ReadByte(data, ref pos);
                    packet = new EyedropperColor(active, r, g, b);
                    break;
                }
                case MRPacketType.AudioAura:
                {
                    var active = ReadBool(data, ref pos);
                    var bass = ReadByte(data, ref pos);
                    var mid = ReadByte(data, ref pos);
                    packet = new AudioAura(active, bass, mid);
                    break;
                }
                case MRPacketType.PresenterState:
                {
                    var active = ReadBool(data, ref pos);
                    var slideIndex = ReadUInt16BE(data, ref pos);
                    var slideTotal = ReadUInt16BE(data, ref pos);
                    packet = new PresenterState(active, slideIndex, slideTotal);
                    break;
                }
                case MRPacketType.PresenterPointer:
                {
                    var mode = ReadEnum<MRPresenterPointerMode>(data, ref pos);
                    var x = ReadFloatBE(data, ref pos);
                    var y = ReadFloatBE(data, ref pos);
                    packet = new PresenterPointer(mode, x, y);
                    break;
                }
                case MRPacketType.MixerControl:
                {
                    var rail = ReadEnum<MRMixerRail>(data, ref pos);
                    // Reinterprets the raw byte as signed, so 0xFD becomes -3, mirroring the
                    // encoder's cast.
                    var deltaSteps = (sbyte)ReadByte(data, ref pos);
                    var scalar = ReadFloatBE(data, ref pos);
                    packet = new MixerControl(rail, deltaSteps, scalar);
                    break;
                }
                case MRPacketType.ShieldState:
                {
                    var bits = ReadByte(data, ref pos);
                    packet = new ShieldState((bits & 1) != 0, (bits & 2) != 0);
                    break;
                }
                case MRPacketType.SpeakerAudio:
                {
                    var seq = ReadUInt32LE(data, ref pos);
                    var sampleRate = ReadUInt32LE(data, ref pos);
                    var channels = ReadByte(data, ref pos);
                    var codec = ReadByte(data, ref pos);
                    var flags = ReadByte(data, ref pos);
                    // This reads the padding byte without checking it, so only its presence
                    // matters.
                    ReadByte(data, ref pos);
                    var length = ReadUInt16LE(data, ref pos);
                    // This is the same cap the encoder enforces, checked before the payload bytes
                    // are copied.
                    if (length > MRConstants.MaxAudioPayloadBytes) return false;
                    var payload = ReadBytes(data, ref pos, length);
                    packet = new SpeakerAudio(seq, sampleRate, channels, codec, flags, payload);
                    break;
                }
                case MRPacketType.SpeakerControl:
                {
                    // These use a nonzero test instead of ReadBool, so bytes other than 0 and 1
                    // are accepted here.
                    var active = ReadByte(data, ref pos) != 0;
                    var muteHost = ReadByte(data, ref pos) != 0;
                    var flags = ReadByte(data, ref pos);
                    packet = new SpeakerControl(active, muteHost, flags);
                    break;
                }
                case MRPacketType.GamepadState:
                {
                    var profile    = ReadEnum<MRGamepadProfile>(data, ref pos);
                    var flags      = ReadByte(data, ref pos);
                    var buttons    = ReadUInt16BE(data, ref pos);
                    var leftTrig   = ReadByte(data, ref pos);
                    var rightTrig  = ReadByte(data, ref pos);
                    // The (short) casts restore the signed axis values from their 16-bit patterns,
                    // so 0x8000 becomes -32768.
                    var leftX      = (short)ReadUInt16BE(data, ref pos);
                    var leftY      = (short)ReadUInt16BE(data, ref pos);
                    var rightX     = (short)ReadUInt16BE(data, ref pos);
                    var rightY     = (short)ReadUInt16BE(data, ref pos);
                    var gyroX      = (short)ReadUInt16BE(data, ref pos);
                    var gyroY      = (short)ReadUInt16BE(data, ref pos);
                    packet = new GamepadState(profile, flags, buttons, leftTrig, rightTrig,
                                              leftX, leftY, rightX, rightY, gyroX, gyroY);
                    break;
                }
                case MRPacketType.GamepadRumble:
                {
                    var largeMotor  = ReadByte(data, ref pos);
                    var smallMotor  = ReadByte(data, ref pos);
                    var durationMs  = ReadUInt16BE(data, ref pos);
                    packet = new GamepadRumble(largeMotor, smallMotor, durationMs);
                    break;
                }
                case MRPacketType.ClipboardChanged:
                {
                    var changeCount = ReadUInt64BE(data, ref pos);
                    var kind = ReadByte(data, ref pos);
                    var flags = ReadByte(data, ref pos);
                    var byteCount = ReadUInt64BE(data, ref pos);
                    packet = new ClipboardChanged(changeCount, kind, flags, byteCount);
                    break;
                }
                case MRPacketType.CursorTerrainPatch:
                {
                    var length = ReadUInt16BE(data, ref pos);
                    // Both the 900-byte cap and the remaining-length check are done inline rather
                    // than through ReadBytes, returning false directly. A zero length yields the
                    // shared empty array.
                    if (length > 900 || pos + length > data.Length) return false;
                    var patch = length > 0 ? data.Slice(pos, length).ToArray() : Array.Empty<byte>();
                    pos += length;
                    packet = new CursorTerrainPatch(patch);
                    break;
                }
                default:
                    // This is reached only for a type byte that is defined in MRPacketType but has
                    // no case here.
                    return false;
            }

            // Reject trailing garbage now that every field has been consumed.
            return pos == data.Length;
        }
        catch
        {
            // This catches every exception from the Read helpers, including EndOfStreamException,
            // InvalidDataException and the strict UTF-8 decoder's errors.
            packet = null;
            return false;
        }
    }

    /// <summary>Seal a payload into a full v2 frame (header + ciphertext + tag).</summary>
    public byte[] SealFrame(
        ulong deviceIdHash,
        ulong seq,
        ReadOnlySpan<byte> key,
        MRPacketDirection direction)
    {
        // Encoding runs first, so an oversize blob or non-finite float throws before any frame
        // buffer is allocated.
        var payload = EncodePayload();
        // Frame size is header plus payload plus tag, and the ciphertext is the same length as the
        // payload. For example, a 13-byte Heartbeat payload gives HeaderSize + 13 + TagSize bytes.
        var frame = new byte[MRFrameHeader.HeaderSize + payload.Length + MRFrameHeader.TagSize];

        var headerSpan = frame.AsSpan(0, MRFrameHeader.HeaderSize);
        var header = new MRFrameHeader(MRFrameHeader.DefaultVersion, deviceIdHash, seq);
        // The header is encoded into the frame before encryption because the same span is passed
        // to Encrypt as its last argument.
        header.Encode(headerSpan);

        // The nonce is built from direction and seq alone and is not stored in the frame. The
        // receiver supplies the same inputs from its own direction argument and the seq carried in
        // the header.
        Span<byte> nonce = stackalloc byte[MRFrameHeader.NonceSize];
        MRCrypto.BuildNonce((uint)direction, seq, nonce);

        // The ciphertext is written straight into the frame after the header and the tag into the
        // final TagSize bytes, so no separate output buffers are needed.
        ChaCha20Poly1305Aead.Encrypt(
            key,
            nonce,
            payload,
            frame.AsSpan(MRFrameHeader.HeaderSize, payload.Length),
            frame.AsSpan(MRFrameHeader.HeaderSize + payload.Length, MRFrameHeader.TagSize),
            headerSpan);

        return frame;
    }

    /// <summary>
    /// Open a full v2 frame: validates header, decrypts, and decodes the inner packet.
    /// Returns false on bad header/auth/payload.
    /// </summary>
    public static bool TryOpenFrame(
        ReadOnlySpan<byte>        frame,
        ReadOnlySpan<byte>        key,
        MRPacketDirection         direction,
        out MRFrameHeader         header,
        out MRPacket?             packet)
    {
        packet = null;
        // header is assigned by TryParse here and keeps its value even if decryption or decoding
        // fails later. Only a true result means it belongs to a valid packet.
        if (!MRFrameHeader.TryParse(frame, out header)) return false;

        // Everything after the header is ciphertext plus tag. It is passed along with the raw
        // header bytes, the caller's direction and the header seq, the same values SealFrame used.
        var ciphertextWithTag = frame[MRFrameHeader.HeaderSize..];
        if (!MRCrypto.TryOpen(ciphertextWithTag, key, direction, header.Seq,
                              frame[..MRFrameHeader.HeaderSize],
                              out var payload))
            return false;

        // Decryption alone does not finish the job: the plaintext must also pass every payload
        // check, including the trailing-byte rule.
        return TryDecodePayload(payload, out packet);
    }

    // ------------------------------------------------------------------
    // Byte helpers
    // ------------------------------------------------------------------

    private static byte BoolByte(bool v) => v ? (byte)1 : (byte)0;

    /// <summary>
    /// Each writer formats into a small stack buffer and writes it in one call, avoiding a heap
    /// array per field.
    /// </summary>
    private static void WriteUInt16BE(Stream s, ushort v)
    {
        Span<byte> tmp = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(tmp, v);
        s.Write(tmp);
    }

    private static void WriteUInt32BE(Stream s, uint v)
    {
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tmp, v);
        s.Write(tmp);
    }

    private static void WriteUInt64BE(Stream s, ulong v)
    {
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(tmp, v);
        s.Write(tmp);
    }

    private static void WriteFloatBE(Stream s, float v)
    {
        // Non-finite values are rejected at encode time.
        if (!float.IsFinite(v))
            throw new ArgumentOutOfRangeException(nameof(v), $"Cannot encode non-finite float value: {v}");
        // The float's raw IEEE 754 bits are sent big-endian, so 1.0f is 0x3F800000, written 3F 80
        // 00 00.
        WriteUInt32BE(s, BitConverter.SingleToUInt32Bits(v));
    }

    /// <summary>
    /// Only SpeakerAudio uses the little-endian writers and readers.
    /// </summary>
    private static void WriteUInt16LE(Stream s, ushort v)
    {
        Span<byte> tmp = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(tmp, v);
        s.Write(tmp);
    }

    private static void WriteUInt32LE(Stream s, uint v)
    {
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(tmp, v);
        s.Write(tmp);
    }

    private static void WriteStringBE(Stream s, string text)
    {
        // Encoding.UTF8 substitutes U+FFFD for unpaired surrogates instead of throwing, so its
        // output is always valid UTF-8 that StrictUtf8 can read back. The length limit counts
        // encoded bytes, not characters: "é" is one char but two bytes, with prefix 00 02.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        if (bytes.Length > ushort.MaxValue)
            throw new InvalidOperationException("String exceeds 65535 bytes.");
        WriteUInt16BE(s, (ushort)bytes.Length);
        if (bytes.Length > 0)
            s.Write(bytes);
    }

    /// <summary>
    /// Every reader throws EndOfStreamException when fewer bytes remain than it needs, and
    /// TryDecodePayload's catch turns that into false.
    /// </summary>
    private static byte ReadByte(ReadOnlySpan<byte> d, ref int pos)
    {
        if (pos >= d.Length) throw new EndOfStreamException();
        return d[pos++];
    }

    private static bool ReadBool(ReadOnlySpan<byte> d, ref int pos)
    {
        var b = ReadByte(d, ref pos);
        // Only 0 and 1 are valid, and any other byte throws, so a malformed flag fails the whole
        // decode.
        return b switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException($"Invalid bool byte {b}")
        };
    }

    private static T ReadEnum<T>(ReadOnlySpan<byte> d, ref int pos) where T : struct, Enum
    {
        var b = ReadByte(d, ref pos);
        // This rejects bytes that name no member of T, such as an out-of-range phase or button
        // byte.
        if (!Enum.IsDefined(typeof(T), b))
            throw new InvalidDataException($"Invalid enum byte {b}");
        return (T)(object)b;
    }

    /// <summary>TypeDelta: the return flag, then the length-prefixed inserted string.</summary>
    private static string ReadStringAtEnd(ReadOnlySpan<byte> d, ref int pos, out bool pressReturn)
    {
        // The flag must be read before the string because the encoder writes it first, and the
        // string's length prefix follows it.
        pressReturn = ReadBool(d, ref pos);
        return ReadStringBE(d, ref pos);
    }

    private static ushort ReadUInt16BE(ReadOnlySpan<byte> d, ref int pos)
    {
        // Bounds are checked before slicing, so a short buffer raises EndOfStreamException and pos
        // stays unchanged.
        if (pos + 2 > d.Length) throw new EndOfStreamException();
        var v = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos, 2));
        pos += 2;
        return v;
    }

    private static uint ReadUInt32BE(ReadOnlySpan<byte> d, ref int pos)
    {
        if (pos + 4 > d.Length) throw new EndOfStreamException();
        var v = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(pos, 4));
        pos += 4;
        return v;
    }

    private static ulong ReadUInt64BE(ReadOnlySpan<byte> d, ref int pos)
    {
        if (pos + 8 > d.Length) throw new EndOfStreamException();
        var v = BinaryPrimitives.ReadUInt64BigEndian(d.Slice(pos, 8));
        pos += 8;
        return v;
    }

    private static float ReadFloatBE(ReadOnlySpan<byte> d, ref int pos)
    {
        var raw = ReadUInt32BE(d, ref pos);
        var v = BitConverter.UInt32BitsToSingle(raw);
        // This mirrors WriteFloatBE: NaN and infinities are rejected on read as well, so no float
        // field can carry them through a decode.
        if (!float.IsFinite(v))
            throw new InvalidDataException($"Non-finite float value in packet: {v}");
        return v;
    }

    private static ushort ReadUInt16LE(ReadOnlySpan<byte> d, ref int pos)
    {
        if (pos + 2 > d.Length) throw new EndOfStreamException();
        var v = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(pos, 2));
        pos += 2;
        return v;
    }

    private static uint ReadUInt32LE(ReadOnlySpan<byte> d, ref int pos)
    {
        if (pos + 4 > d.Length) throw new EndOfStreamException();
        var v = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(pos, 4));
        pos += 4;
        return v;
    }

    private static byte[] ReadBytes(ReadOnlySpan<byte> d, ref int pos, int count)
    {
        // The negative-count guard covers callers that pass a computed int. The two
        // length-prefixed callers pass a ushort, which is never negative.
        if (count < 0 || pos + count > d.Length) throw new EndOfStreamException();
        var bytes = d.Slice(pos, count).ToArray();
        pos += count;
        return bytes;
    }

    // One shared encoding that rejects malformed UTF-8 instead of substituting U+FFFD.
    private static readonly System.Text.UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static string ReadStringBE(ReadOnlySpan<byte> d, ref int pos)
    {
        // The length prefix counts bytes, not characters. StrictUtf8 throws on invalid sequences,
        // which fails the whole decode, and pos advances only after a successful decode.
        var len = ReadUInt16BE(d, ref pos);
        if (pos + len > d.Length) throw new EndOfStreamException();
        var s = StrictUtf8.GetString(d.Slice(pos, len));
        pos += len;
        return s;
    }

    /// <summary>Relative pointer motion.</summary>
    public sealed record Move(float Dx, float Dy, ushort DtMs)
        : MRPacket(MRPacketType.Move);

    /// <summary>Two-finger scroll with an explicit gesture phase.</summary>
    public sealed record Scroll(float Dx, float Dy, MRScrollPhase Phase, MRScrollPhase Momentum)
        : MRPacket(MRPacketType.Scroll);

    /// <summary>Pinch zoom.</summary>
    public sealed record Magnify(float Delta, MRScrollPhase Phase)
        : MRPacket(MRPacketType.Magnify);

    /// <summary>Mouse button action + multi-click counter.</summary>
    public sealed record Button(MRMouseButton MouseButton, MRButtonAction Action, byte ClickState)
        : MRPacket(MRPacketType.Button);

    /// <summary>Window drag.</summary>
    public sealed record WinDrag(float Dx, float Dy, float Scale)
        : MRPacket(MRPacketType.WinDrag);

    /// <summary>Text insertion delta: N backspaces, optional text, optional return.</summary>
    public sealed record TypeDelta(ushort Backspaces, string Text, bool PressReturn)
        : MRPacket(MRPacketType.TypeDelta);

    /// <summary>Key combination spec (e.g. "cmd+c", "enter").</summary>
    public sealed record KeyCombo(string Spec, byte RepeatCount)
        : MRPacket(MRPacketType.KeyCombo);

    /// <summary>Transport keepalive.</summary>
    public sealed record Heartbeat(uint Seq, ulong ClientTimeMs)
        : MRPacket(MRPacketType.Heartbeat);

    /// <summary>
    /// Acknowledgement echo. FrontAppName / FrontBundleId are always length-prefixed
    /// (possibly empty). <paramref name="FrontWindowTitle"/> is an optional trailing field;
    /// when absent on the wire it decodes as "".
    /// </summary>
    public sealed record Ack(
        uint Seq,
        ulong EchoClientTimeMs,
        string FrontAppName,
        string FrontBundleId,
        bool Trusted,
        MRTransportKind Transport,
        string FrontWindowTitle = "")
        : MRPacket(MRPacketType.Ack);

    /// <summary>Live shot-mode frame.</summary>
    public sealed record ShotFrame(
        bool   Show,
        uint   DisplayId,
        float  X,
        float  Y,
        float  Width,
        float  Height)
        : MRPacket(MRPacketType.ShotFrame);

    /// <summary>PCM audio payload for the microphone stream.</summary>
    public sealed record AudioPcm(
        ushort StreamId,
        uint   Seq,
        uint   SampleRate,
        byte[] Pcm16)
        : MRPacket(MRPacketType.AudioPcm);

    /// <summary>Request mic driver activation.</summary>
    public sealed record MicDemand(bool Active) : MRPacket(MRPacketType.MicDemand);

    /// <summary>Mic driver state bitmask.</summary>
    public sealed record MicState(
        bool DriverReady,
        bool NeedsUpdate,
        bool Standby,
        bool Demanding)
        : MRPacket(MRPacketType.MicState);

    /// <summary>Video timeline scrub gesture event.</summary>
    public sealed record MediaScrub(
        MRMediaScrubPhase Phase,
        float             DeltaX,
        float             Precision)
        : MRPacket(MRPacketType.MediaScrub);

    /// <summary>Video playback context and progress.</summary>
    public sealed record MediaState(
        bool  VideoActive,
        bool  HasDirectBar,
        float Progress)
        : MRPacket(MRPacketType.MediaState);

    /// <summary>Session mode and secure-input state.</summary>
    public sealed record SessionState(MRSessionMode Mode, bool SecureInput)
        : MRPacket(MRPacketType.SessionState);

    /// <summary>Siri activation signal.</summary>
    public sealed record SiriState(bool Active) : MRPacket(MRPacketType.SiriState);

    /// <summary>Request cam driver streaming.</summary>
    public sealed record CamDemand(bool Active) : MRPacket(MRPacketType.CamDemand);

    /// <summary>Cam driver state bitmask.</summary>
    public sealed record CamState(
        bool ExtReady,
        bool NeedsApproval,
        bool Standby,
        bool Demanding,
        bool Streaming)
        : MRPacket(MRPacketType.CamState);

    /// <summary>Cursor terrain state.</summary>
    public sealed record CursorTerrain(MRCursorTerrainKind Kind, byte EdgeMask)
        : MRPacket(MRPacketType.CursorTerrain);

    /// <summary>Eyedropper color sample.</summary>
    public sealed record EyedropperColor(bool Active, byte R, byte G, byte B)
        : MRPacket(MRPacketType.EyedropperColor);

    /// <summary>Audio aura (bass/mid levels).</summary>
    public sealed record AudioAura(bool Active, byte Bass, byte Mid)
        : MRPacket(MRPacketType.AudioAura);

    /// <summary>Presenter mode state.</summary>
    public sealed record PresenterState(bool Active, ushort SlideIndex, ushort SlideTotal)
        : MRPacket(MRPacketType.PresenterState);

    /// <summary>Presenter pointer mode.</summary>
    public sealed record PresenterPointer(MRPresenterPointerMode Mode, float X, float Y)
        : MRPacket(MRPacketType.PresenterPointer);

    /// <summary>Mixer rail control.</summary>
    public sealed record MixerControl(MRMixerRail Rail, sbyte DeltaSteps, float Scalar)
        : MRPacket(MRPacketType.MixerControl);

    /// <summary>Shield state.</summary>
    public sealed record ShieldState(bool Active, bool MuteAudio)
        : MRPacket(MRPacketType.ShieldState);

    /// <summary>Speaker mirror audio frame.</summary>
    public sealed record SpeakerAudio(
        uint   Seq,
        uint   SampleRate,
        byte   Channels,
        byte   Codec,
        byte   Flags,
        byte[] Payload)
        : MRPacket(MRPacketType.SpeakerAudio);

    /// <summary>Speaker mirror control.</summary>
    public sealed record SpeakerControl(bool Active, bool MuteHost, byte Flags = 0)
        : MRPacket(MRPacketType.SpeakerControl);

    /// <summary>
    /// Gamepad state packet.
    /// </summary>
    public sealed record GamepadState(
        MRGamepadProfile Profile,
        byte             Flags,
        ushort           Buttons,
        byte             LeftTrigger,
        byte             RightTrigger,
        short            LeftX,
        short            LeftY,
        short            RightX,
        short            RightY,
        short            GyroX = 0,
        short            GyroY = 0)
        : MRPacket(MRPacketType.GamepadState);

    /// <summary>
    /// Rumble command.
    /// </summary>
    public sealed record GamepadRumble(byte LargeMotor, byte SmallMotor, ushort DurationMs = 0)
        : MRPacket(MRPacketType.GamepadRumble);

    /// <summary>Clipboard-changed metadata (no clipboard contents).</summary>
    public sealed record ClipboardChanged(
        ulong ChangeCount,
        byte  Kind,
        byte  Flags,
        ulong ByteCount)
        : MRPacket(MRPacketType.ClipboardChanged);

    /// <summary>Cursor terrain patch data.</summary>
    public sealed record CursorTerrainPatch(byte[] Payload)
        : MRPacket(MRPacketType.CursorTerrainPatch);
}
