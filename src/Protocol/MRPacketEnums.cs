/*
 * Byte-valued enums carried inside MRPacket payloads. Each value is one wire byte; MRPacket's
 * decoder rejects any byte that names no member, so a member added here is accepted on the wire.
 * MRPacketType numbers follow the order of the decoder's cases (GamepadState is 29, GamepadRumble
 * 30). MRPacketDirection is the nonce salt that keeps the two directions' nonces apart; the
 * client-to-server value is the one the self test's sealed Move vector opens with.
 */
namespace HiddenPadWin.Protocol;

public enum MRPacketType : byte
{
    Move = 1,
    Scroll = 2,
    Magnify = 3,
    Button = 4,
    WinDrag = 5,
    TypeDelta = 6,
    KeyCombo = 7,
    Heartbeat = 8,
    Ack = 9,
    ShotFrame = 10,
    AudioPcm = 11,
    MicDemand = 12,
    MicState = 13,
    MediaScrub = 14,
    MediaState = 15,
    SessionState = 16,
    SiriState = 17,
    CamDemand = 18,
    CamState = 19,
    CursorTerrain = 20,
    EyedropperColor = 21,
    AudioAura = 22,
    PresenterState = 23,
    PresenterPointer = 24,
    MixerControl = 25,
    ShieldState = 26,
    SpeakerAudio = 27,
    SpeakerControl = 28,
    GamepadState = 29,
    GamepadRumble = 30,
    ClipboardChanged = 31,
    CursorTerrainPatch = 32
}

public enum MRPacketDirection : uint
{
    ClientToServer = 0x4D524332, // "MRC2"
    ServerToClient = 0x4D525332  // "MRS2"
}

public enum MRMouseButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2
}

public enum MRButtonAction : byte
{
    Down = 0,
    Up = 1
}

public enum MRScrollPhase : byte
{
    None = 0,
    MayBegin = 1,
    Began = 2,
    Changed = 3,
    Ended = 4,
    Cancelled = 5
}

public enum MRMediaScrubPhase : byte
{
    Began = 0,
    Changed = 1,
    Ended = 2
}

public enum MRMixerRail : byte
{
    Output = 0,
    Brightness = 1
}

public enum MRPresenterPointerMode : byte
{
    Hidden = 0,
    Remote = 1,
    Spotlight = 2
}

public enum MRCursorTerrainKind : byte
{
    None = 0,
    Arrow = 1,
    Pointer = 2,
    IBeam = 3,
    IBeamVertical = 4
}
