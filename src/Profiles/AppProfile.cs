/*
 * Defines the two editions the server can run as (release and developer) as two fixed, immutable
 * records, and turns an edition name into one of them. The rest of the server reads its ports,
 * service names and URI scheme from the chosen record. From the same record it derives the
 * per-edition data and upload folders and the names of its single-instance mutex and activation
 * events, so the two editions can run side by side without sharing files or named objects.
 */
using HiddenPadWin.Native;

namespace HiddenPadWin.Profiles;

/// <summary>
/// 双应用隔离 — Profile 抽象 / AppProfile Abstraction
///
/// 同一份源码提供两个 Profile 实例：
///
///   HiddenPad     (端口 19801/19802)
///   HiddenPad Dev (端口 19811/19812)
///
/// 该类的设计原则：
///
/// 1. 所有 "per-app 可变" 字符串都通过 Profile 访问。
/// 2. Profile 不可变（sealed record + init-only）。
/// </summary>
public sealed record AppProfile(
    string Id,                    // "hiddenpad" / "hiddenpad-dev"
    string DisplayName,           // "HiddenPad" / "HiddenPad"
    string DisplayNameZh,         // "黑灯触控板" / "黑灯触控板"
    string TitleSuffix,           // "" / "Dev"
    string TrackBadgeLabel,       // "" / "DEV"
    string TrackBadgeHex,         // "#A9D8F7" / "#F2BE6A"
    string VersionTag,            // "v1.0" / "v1.0 · Dev"
    string UriScheme,             // "hiddenpad" / "hiddenpad-dev"
    string BonjourTcpService,     // "_hiddenpad._tcp" / "_hiddenpad-dev._tcp"
    string BonjourUdpService,     // "_hiddenpad-udp._udp" / "_hiddenpad-dev-udp._udp"
    ushort DefaultTcpPort,        // 19801 / 19811
    ushort DefaultUdpPort,        // 19802 / 19812
    string DataFolderName,        // "HiddenPad" / "HiddenPadDev"
    string UploadsSubFolderName,  // "HiddenPad" / "HiddenPadDev"
    string AccentHex               // App2 仍沿用黑灯蓝 #A9D8F7
)
{
    // ---- 内建 Profile 实例 ----

    public static readonly AppProfile HiddenPad = new(
        Id: "hiddenpad",
        DisplayName: "HiddenPad",
        DisplayNameZh: "黑灯触控板",
        TitleSuffix: "",
        TrackBadgeLabel: "",
        TrackBadgeHex: "#A9D8F7",
        VersionTag: "v1.0",
        UriScheme: "hiddenpad",
        BonjourTcpService: "_hiddenpad._tcp",
        BonjourUdpService: "_hiddenpad-udp._udp",
        DefaultTcpPort: 19801,
        DefaultUdpPort: 19802,
        DataFolderName: "HiddenPad",
        UploadsSubFolderName: "HiddenPad",
        AccentHex: "#A9D8F7"
    );

    public static readonly AppProfile HiddenPadDev = new(
        Id: "hiddenpad-dev",
        DisplayName: "HiddenPad",
        DisplayNameZh: "黑灯触控板",
        TitleSuffix: "Dev",
        TrackBadgeLabel: "DEV",
        TrackBadgeHex: "#F2BE6A",
        VersionTag: "v1.0 · Dev",
        UriScheme: "hiddenpad-dev",
        BonjourTcpService: "_hiddenpad-dev._tcp",
        BonjourUdpService: "_hiddenpad-dev-udp._udp",
        DefaultTcpPort: 19811,
        DefaultUdpPort: 19812,
        DataFolderName: "HiddenPadDev",
        UploadsSubFolderName: "HiddenPadDev",
        // Dev 仍然走黑灯蓝 #A9D8F7。
        AccentHex: "#A9D8F7"
    );

    /// <summary>编译期默认 Profile。</summary>
    public static AppProfile CompileTimeDefault => HiddenPad;

    /// <summary>
    /// 解析 Profile 名称（hiddenpad / app1 / release 或 hiddenpad-dev / hiddenpaddev / dev / app2）。
    /// 名称为空时返回编译期默认 Profile。
    /// </summary>
    public static AppProfile Resolve(string? name)
    {
        // A null, empty or whitespace-only name yields the release edition through
        // CompileTimeDefault, so a missing setting never throws.
        if (string.IsNullOrWhiteSpace(name))
            return CompileTimeDefault;
        // Matching ignores case and surrounding spaces: " DEV " becomes "dev" and resolves to
        // HiddenPadDev, while any name outside the listed aliases throws ArgumentException.
        var key = name.Trim().ToLowerInvariant();
        return key switch
        {
            "hiddenpad" or "app1" or "release" => HiddenPad,
            "hiddenpad-dev" or "hiddenpaddev" or "dev" or "app2" => HiddenPadDev,
            _ => throw new ArgumentException($"Unknown profile '{name}'. Expected: hiddenpad or hiddenpad-dev."),
        };
    }

    /// <summary>真实显示名（i18n 友好）。</summary>
    public string FullDisplayName(bool zh)
    {
        var baseName = zh ? DisplayNameZh : DisplayName;
        // The suffix is appended only when it is non-empty: the release edition gives "HiddenPad",
        // and the developer edition with zh false gives "HiddenPad Dev".
        return string.IsNullOrEmpty(TitleSuffix) ? baseName : $"{baseName} {TitleSuffix}";
    }

    /// <summary>数据根目录：%LOCALAPPDATA%\HiddenPad 或 %LOCALAPPDATA%\HiddenPadDev。</summary>
    public string ResolveDataDirectory(string? overrideDir = null)
    {
        // An override wins and is made absolute, so a relative override is resolved against the
        // current working directory.
        if (!string.IsNullOrWhiteSpace(overrideDir))
            return Path.GetFullPath(overrideDir);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // If the local application data path comes back blank, the folder is placed under the
        // executable's base directory instead; the directory itself is not created here.
        return Path.Combine(string.IsNullOrWhiteSpace(local) ? AppContext.BaseDirectory : local, DataFolderName);
    }

    /// <summary>上传目录（优先下载文件夹）。</summary>
    public string ResolveUploadDirectory()
    {
        // There are three fallbacks, in order: the known-folder lookup, then Downloads under the
        // user profile, then the data directory. An earlier candidate is kept only if it is
        // non-blank and exists.
        string? desktop = Win32Native.TryGetKnownFolderPath(FolderIdDownloads);
        if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
            desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(desktop))
            desktop = ResolveDataDirectory();
        // Only the path is built here; the per-edition subfolder is not created.
        return Path.Combine(desktop, UploadsSubFolderName);
    }

    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    // ---- Mutex / NamedEvent 名称 ----

    public string MutexName => $"Local\\HiddenPadWinCompanion_{Id}";
    /// <summary>
    /// The Local\ prefix scopes these kernel object names to the current logon session. Embedding
    /// Id gives each edition its own names, so a release instance and a developer instance never
    /// open each other's mutex or events.
    /// </summary>
    public string ActivateEventName => $"Local\\HiddenPadWinCompanion_{Id}_Activate";
    public string ReplaceEventName => $"Local\\HiddenPadWinCompanion_{Id}_Replace";
}
