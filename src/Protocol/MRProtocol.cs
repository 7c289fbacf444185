/*
 * Holds the shared protocol vocabulary for talking to the Mac host. It covers transport, session
 * mode and gamepad profile enums with their string forms, plus constants for wire magic, version,
 * capabilities, flags, headers and API routes. Signal server URLs are normalized and ordered so
 * that a user-chosen address is tried before the built-in default. HMAC check results map to short
 * error strings. ReplayWindow accepts each sequence number at most once, within a 64-entry sliding
 * window.
 */
namespace HiddenPadWin.Protocol;

// ============================================================================
// 枚举 + 扩展（与 Mac 端 HiddenPadProtocol.swift 逐字节对齐）
// 任何修改必须同步另一端，破坏二进制兼容。
// ============================================================================

/// <summary>
/// 传输层类型；wire 用小写字符串。
/// </summary>
public enum MRTransportKind : byte
{
    /// <summary>
    /// Numeric values are explicit, so reordering members does not change them.
    /// </summary>
    Lan = 1,
    Awdl = 2,
    Usb = 3,
    Relay = 4
}

public static class MRTransportKindExtensions
{
    /// <summary>
    /// Any value outside the four members, such as a byte cast to the enum, is sent as "lan".
    /// </summary>
    public static string ToWireString(this MRTransportKind kind) => kind switch
    {
        MRTransportKind.Usb => "usb",
        MRTransportKind.Awdl => "awdl",
        MRTransportKind.Lan => "lan",
        MRTransportKind.Relay => "relay",
        _ => "lan"
    };
}

/// <summary>
/// 会话输出模式。Mac 锁屏开始处理锁屏界面，离开锁屏恢复桌面流。
/// </summary>
public enum MRSessionMode : byte
{
    Desktop = 1,
    Locked = 2,
    PreLogin = 3   // Mac 已开机停在登录界面,尚未输入密码
}

public static class MRSessionModeExtensions
{
    /// <summary>
    /// The wire form uses camel case for "preLogin", so comparisons on the other side must match
    /// case.
    /// </summary>
    public static string ToWireString(this MRSessionMode mode) => mode switch
    {
        MRSessionMode.Desktop => "desktop",
        MRSessionMode.Locked => "locked",
        MRSessionMode.PreLogin => "preLogin",
        _ => "desktop"
    };

    /// <summary>
    /// Bonjour TXT 压缩映射。与 Mac MRSessionMode.bonjourTag 严格对齐（d/l/p）。
    /// </summary>
    public static string ToBonjourTag(this MRSessionMode mode) => mode switch
    {
        MRSessionMode.Desktop => "d",
        MRSessionMode.Locked => "l",
        MRSessionMode.PreLogin => "p",
        _ => "d"
    };
}

/// <summary>
/// Mac 虚拟手柄的协议选择；与 Mac MRGamepadProfile rawValue 逐一对齐。
/// </summary>
public enum MRGamepadProfile : byte
{
    /// <summary>
    /// Auto is 0, so a default-initialized value of this enum is Auto.
    /// </summary>
    Auto = 0,
    Xbox360 = 1,
    DS4 = 2,
    KbmFPS = 3,
    KbmAction = 4,
    KbmPlatformer = 5,
    KbmRacing = 6
}

public static class MRGamepadProfileExtensions
{
    public static string ToWireString(this MRGamepadProfile profile) => profile switch
    {
        MRGamepadProfile.Auto => "auto",
        MRGamepadProfile.Xbox360 => "xbox360",
        MRGamepadProfile.DS4 => "ds4",
        MRGamepadProfile.KbmFPS => "kbm_fps",
        MRGamepadProfile.KbmAction => "kbm_action",
        MRGamepadProfile.KbmPlatformer => "kbm_platformer",
        MRGamepadProfile.KbmRacing => "kbm_racing",
        _ => "auto"
    };

    /// <summary>
    /// True for exactly the four Kbm profiles and false for Auto, Xbox360 and DS4.
    /// </summary>
    public static bool IsKbmOnly(this MRGamepadProfile profile) => profile is
        MRGamepadProfile.KbmFPS or MRGamepadProfile.KbmAction or
        MRGamepadProfile.KbmPlatformer or MRGamepadProfile.KbmRacing;

    /// <summary>
    /// 按名称解析手柄协议；接受 wire 名称和常用短名。
    /// </summary>
    public static MRGamepadProfile? Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "auto" => MRGamepadProfile.Auto,
        "xbox" or "x360" or "xbox360" or "xinput" => MRGamepadProfile.Xbox360,
        "ds4" or "ps4" or "dualshock4" or "ps" => MRGamepadProfile.DS4,
        "kbm_fps" or "kbm" or "fps" => MRGamepadProfile.KbmFPS,
        "action" or "kbm_action" => MRGamepadProfile.KbmAction,
        "platformer" or "kbm_platformer" => MRGamepadProfile.KbmPlatformer,
        "racing" or "kbm_racing" => MRGamepadProfile.KbmRacing,
        _ => null
    };
}

/// <summary>
/// 纯协议常量；与 Mac 端 HiddenPadProtocol.swift 严格对齐。
/// </summary>
public static class MRConstants
{
    public const byte WireMagicByte0 = (byte)'M';
    public const byte WireMagicByte1 = (byte)'R';
    public const byte WireVersion = 0x02;
    public const string ProtocolVersion = "2.1";
    public const int ProtocolRevision = 2;
    /// <summary>
    /// Advertised feature names; a capability string absent from this array is not advertised by
    /// this client.
    /// </summary>
    public static readonly string[] WindowsCapabilities =
    [
        "trackpad", "keyboard", "windows", "screenshot", "clipboard",
        "upload", "media", "mac_files", "mac_photos", "speaker", "mixer",
        "brightness", "eyedropper", "shield", "window_peek", "presenter",
        "sensory", "auto_update", "remote_wan", "wol", "range_download", "gamepad"
    ];

    public const int SecretByteLength = 32;
    public const int MaxAudioPayloadBytes = 4_096;
    public const double PairingTtlSeconds = 300;
    public const double HmacMaxSkewSeconds = 300;
    public const double WanTimestampSkewSeconds = 90;
    /// <summary>
    /// Single-bit flags meant to be combined with OR; a muted host sending silence would set
    /// 0b0011.
    /// </summary>
    public const byte SpeakerFlagHostMuted = 0b0001;
    public const byte SpeakerFlagSilence = 0b0010;
    public const byte SpeakerFlagPermissionRequired = 0b0100;
    public const byte GamepadFlagActive = 0b0001;
    public const byte GamepadFlagRightTrackpadAim = 0b0010;
    public const byte GamepadFlagGyroActive = 0b0100;
    public const byte GamepadFlagReleaseAll = 0b1000;
    public static string? NormalizeSignalUrl(string? raw)
    {
        string value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // This check runs after Trim, so it only rejects whitespace or control characters inside
        // the value.
        foreach (char ch in value)
        {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                return null;
            }
        }

        // A missing scheme defaults to https, never http.
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri is null)
        {
            return null;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        if (string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        // Returns the trimmed input text rather than uri.ToString(), so its casing and form are
        // kept apart from the prefix and slash removal.
        return value.TrimEnd('/');
    }

    /// <summary>
    /// Returns one or two URLs with the preferred one first and the default last. Null or invalid
    /// input on both sides yields only the default.
    /// </summary>
    public static IReadOnlyList<string> ResolvedSignalUrls(string? preferredDomain = null, string? overrideUrl = null)
    {
        string? normalizedPreferredDomain = NormalizeSignalUrl(preferredDomain);
        string? normalizedOverrideUrl = NormalizeSignalUrl(overrideUrl);
        // An override equal to the default, compared case-insensitively, is ignored here, so a
        // preferred domain can still win. Otherwise the override takes priority over the domain.
        string? preferredSignalUrl = normalizedOverrideUrl is not null &&
                                     string.Equals(normalizedOverrideUrl, DefaultSignalURL, StringComparison.OrdinalIgnoreCase)
            ? null
            : (normalizedOverrideUrl ?? normalizedPreferredDomain);
        // Falls back when the override was set to the default and no domain was given, so the
        // result is still the default.
        preferredSignalUrl ??= normalizedPreferredDomain ?? normalizedOverrideUrl;

        if (preferredSignalUrl is null)
        {
            return [DefaultSignalURL];
        }

        // No duplicate entry is added when the preferred URL is the default itself.
        if (!string.Equals(preferredSignalUrl, DefaultSignalURL, StringComparison.OrdinalIgnoreCase))
        {
            return [preferredSignalUrl, DefaultSignalURL];
        }

        return [preferredSignalUrl];
    }

    /// <summary>
    /// Both values are in seconds. The timestamp is accepted when it is within ±90 s of now,
    /// inclusive, so a timestamp 90 s ahead passes and 91 s ahead fails.
    /// </summary>
    internal static bool IsFreshWanTimestamp(long timestamp, long now)
    {
        // Subtracting in Int128 means extreme long values, such as long.MinValue against a
        // positive now, cannot overflow and wrap into range.
        Int128 delta = (Int128)timestamp - now;
        return delta >= -(Int128)MRConstants.WanTimestampSkewSeconds && delta <= (Int128)MRConstants.WanTimestampSkewSeconds;
    }

    /// <summary>默认 signal 底地址;更换地址时只需改 *这一个* 常量,
    /// 所有 URL 拼接点通过 <see cref="ResolvedSignalUrls"/> 统一取用 ——和 Mac 端对齐。</summary>
    public const string DefaultSignalURL = "http://203.0.113.10:8470";
    /// <summary>
    /// Candidate STUN endpoints as host:port strings; the first entry uses the same host as the
    /// default signal URL.
    /// </summary>
    public static readonly string[] DefaultStunServers =
    [
        "203.0.113.10:3478",
        "stun.chat.bilibili.com:3478",
        "stun.qq.com:3478",
        "stun.cloudflare.com:3478",
        "stun.miwifi.com:3478",
        "stun.nextcloud.com:443"
    ];
    /// <summary>
    /// Fixed strings whose names mark them as inputs to WAN key derivation; both ends have to use
    /// identical bytes.
    /// </summary>
    public const string WanKeySalt = "HiddenPad-WAN-Salt-v1";
    public const string WanKeyInfo = "HiddenPad-WAN-Key-v1";
    public const string WanTopicPrefix = "hp1-";

    public const string HeaderDevice = "X-MR-Device";
    public const string HeaderTimestamp = "X-MR-TS";
    public const string HeaderSignature = "X-MR-Sig";
    public const string HeaderNonce = "X-MR-Nonce";
    public const string HeaderBodySha256 = "X-MR-Body-SHA256";
    public const string HeaderServerProof = "X-MR-Server-Proof";
    public const string HeaderClipKind = "X-Clip-Kind";
    public const string HeaderClipName = "X-Clip-Name";
    public const string HeaderLocalToken = "X-MR-Local-Token";

    /// <summary>
    /// Every route shares the /api/v2 prefix.
    /// </summary>
    public static class Route
    {
        public const string Ping                = "/api/v2/ping";
        public const string Status              = "/api/v2/status";
        public const string Pair                = "/api/v2/pair";
        public const string Devices             = "/api/v2/devices";
        public const string DevicesRemove       = "/api/v2/devices/remove";
        public const string Cmd                 = "/api/v2/cmd";
        public const string Editable            = "/api/v2/ed";
        public const string Shot                = "/api/v2/shot";
        public const string ShotImage           = "/api/v2/shot/img";
        public const string ShotCrop            = "/api/v2/shot/crop";
        public const string ShotEdit            = "/api/v2/shot/edit";
        public const string ShotClip            = "/api/v2/shot/clip";
        public const string ShotFrame           = "/api/v2/shot/frame";
        public const string ScreenRecordToggle  = "/api/v2/screen-record/toggle";
        public const string ScreenRecordStatus  = "/api/v2/screen-record/status";
        public const string Clip                = "/api/v2/clip";
        public const string ClipGet             = "/api/v2/clip/get";
        public const string ClipBatch           = "/api/v2/clip/batch";
        public const string Copy                = "/api/v2/copy";
        public const string Upload              = "/api/v2/upload";
        public const string Paste               = "/api/v2/paste";
        public const string WindowRail          = "/api/v2/windows/rail";
        public const string Apps                = "/api/v2/apps";
        public const string AppIcon             = "/api/v2/appicon";
        public const string OpenApp             = "/api/v2/open";
        public const string Displays            = "/api/v2/displays";
        public const string DisplaysMain        = "/api/v2/displays/main";
        public const string Volume              = "/api/v2/vol";
        public const string NowPlaying          = "/api/v2/nowplaying";
        public const string Power               = "/api/v2/power";
        public const string MacMediaList        = "/api/v2/macmedia/list";
        public const string MacMediaImage       = "/api/v2/macmedia/img";
        public const string MacMediaDeliver     = "/api/v2/macmedia/deliver";
        public const string MacFilesList        = "/api/v2/macfiles/list";
        public const string MacFilesThumb       = "/api/v2/macfiles/thumb";
        public const string MacFilesRaw         = "/api/v2/macfiles/raw";
        public const string MacFilesDeliver     = "/api/v2/macfiles/deliver";
        public const string MacFilesFolders     = "/api/v2/macfiles/folders";
        public const string Speaker             = "/api/v2/speaker";
        public const string Gamepad             = "/api/v2/gamepad";
        public const string GamepadMetrics      = "/api/v2/gamepad/metrics";
        public const string Mixer               = "/api/v2/mixer";
        public const string Eyedropper          = "/api/v2/eyedropper";
        public const string Shield              = "/api/v2/shield";
        public const string WindowPeek          = "/api/v2/window/peek";
        public const string WindowPeekLegacy    = "/api/v2/window_peek";
        public const string PresenterNotes      = "/api/v2/presenter/notes";
        public const string SensoryConfig       = "/api/v2/sensory/config";
        public const string EditAction          = "/api/v2/edit/action";
        public const string EditSessionBegin    = "/api/v2/edit/session/begin";
        public const string EditSessionStep     = "/api/v2/edit/session/step";
        public const string EditSessionEnd      = "/api/v2/edit/session/end";
        public const string WanE2EE             = "/api/v2/wan_e2ee";
        public const string Wol                 = "/api/v2/wol";
        public const string RemoteStatus        = "/api/v2/remote/status";
    }
}

/// <summary>
/// HMAC 校验结果。Invalid* 状态不携带失败原因，业务层统一向客户端返回 generic "unauthorized"。
/// </summary>
public enum MRHmacStatus : byte
{
    Valid = 0,
    BadTimestamp,          // 数字解析失败或时钟偏差超过 ±5 分钟
    InvalidHeaders,        // 必需字段缺失或为空
    InvalidSecret,         // secret 长度不对或非合法 base64
    InvalidSignature,      // HMAC 比对不通过
    /// <summary>
    /// StaleTimestamp has no inline note; ToErrorCode reports it as "stale ts", separately from
    /// BadTimestamp.
    /// </summary>
    StaleTimestamp
}

public static class MRHmacStatusExtensions
{
    /// <summary>
    /// InvalidHeaders has no case of its own and falls to the generic "unauthorized"; only Valid
    /// maps to null.
    /// </summary>
    public static string? ToErrorCode(this MRHmacStatus status) => status switch
    {
        MRHmacStatus.Valid => null,
        MRHmacStatus.BadTimestamp => "bad ts",
        MRHmacStatus.StaleTimestamp => "stale ts",
        MRHmacStatus.InvalidSecret => "unauthorized device",
        MRHmacStatus.InvalidSignature => "bad sig",
        _ => "unauthorized"
    };
}

/// <summary>
/// 滑动窗口重放保护（RFC 4303 / Wireguard 启发）：
///   - 单调递增场景：highest 推进即接受
///   - 乱序到达：窗口内未见过的 seq 接受，<see cref="WindowSize"/>=64
///   - 落后 highest 达 64 及以上: 拒绝（视为重放或丢包过大）
///   - 窗口内已见过的 seq 回放: 拒绝
/// 线程不安全——外部调用方自行加锁。
/// </summary>
public struct ReplayWindow
{
    public const ulong WindowSize = 64;

    /// <summary>
    /// Stays false until the first Accept call, so the first sequence number is always accepted,
    /// whatever its value.
    /// </summary>
    private bool _initialized;
    private ulong _highestSeq;
    /// <summary>
    /// Bit k set means sequence number highest - k has been seen; bit 0 is the highest itself.
    /// </summary>
    private ulong _bitmap;

    public readonly ulong HighestSequence => _highestSeq;
    public readonly bool IsInitialized => _initialized;

    /// <summary>只读判定：seq 是否会被接受（不修改窗口）。</summary>
    public readonly bool CanAccept(ulong seq)
    {
        // Any seq above the highest is acceptable, because accepting it only moves the window
        // forward.
        if (!_initialized || seq > _highestSeq)
            return true;

        ulong offset = _highestSeq - seq;
        if (offset >= WindowSize)
            return false;

        // The offset is below 64 here, so the shift count is always in range for a 64-bit value.
        ulong bit = 1UL << (int)offset;
        return (_bitmap & bit) == 0;
    }

    /// <summary>接受 seq 并更新窗口；返回 false 表示已经被见过或过旧。</summary>
    public bool Accept(ulong seq)
    {
        if (!_initialized)
        {
            _initialized = true;
            _highestSeq = seq;
            _bitmap = 1UL;
            return true;
        }

        if (seq > _highestSeq)
        {
            ulong advance = seq - _highestSeq;
            // Shifts the history up by the amount of the advance. For example, with highest 100
            // and seq 102 the bitmap shifts left by 2 and bit 0 is set; a jump of 64 or more keeps
            // only the new number.
            _bitmap = advance >= WindowSize ? 1UL : (_bitmap << (int)advance) | 1UL;
            _highestSeq = seq;
            return true;
        }

        // With highest 100, seq 40 (offset 60) is checked against bit 60, while seq 36 (offset 64)
        // is rejected outright.
        ulong offset = _highestSeq - seq;
        if (offset >= WindowSize)
            return false;

        ulong bit = 1UL << (int)offset;
        if ((_bitmap & bit) != 0)
            return false;
        _bitmap |= bit;
        return true;
    }

    /// <summary>重置窗口，清除全部已见 seq 状态。</summary>
    public void Reset()
    {
        // Returning to the uninitialized state means the next Accept accepts any sequence number,
        // including ones seen before the reset.
        _initialized = false;
        _highestSeq = 0;
        _bitmap = 0;
    }
}
