/*
 * Turns an editable-field check plus a foreground-window snapshot into a paste-or-save decision.
 * Evaluate first settles the app identity and a lowercase exe stem through ExtractExeStem. It then
 * runs fixed checks in order, and the first one that matches returns. The window class comes from
 * GetWindowClass and is read only after the identity and blocklist checks have passed. No instance
 * state exists; only the two static stem sets are read.
 */
using System.Text;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

/// <summary>
/// 注入前把 <see cref="EditableCheckResponse"/> + 前台窗口快照，翻成“这次到底 Ctrl+V 还是就地落盘”的决策。
/// 判定顺序：先密码框/无身份 → 再 App 黑名单 → 再资源管理器与桌面类窗口 → 最后可编辑/富文本白名单/存在前台窗口。
/// 本方法无副作用，探测器自身只给决策，不动 UI。
/// </summary>
public sealed record WinSmartPasteDecision(
    bool ShouldPaste,
    bool IsExplorer,
    string AppName,
    string BundleId);

public static class WinSmartPasteProbe
{
    /// <summary>Chat/编辑器/富文本容器等“空画布”类 App：即使没有文本光标也允许粘贴。</summary>
    private static readonly HashSet<string> RichCanvasExeStems = new(StringComparer.OrdinalIgnoreCase)
    {
        // WPS / Office 系
        "wps", "wpp", "et", "wpscloudsvr", "winword", "powerpnt", "excel", "onenote",
        // 画图 / 设计 / 笔记
        "mspaint", "paint", "photoshop", "illustrator", "figma", "obsidian", "typora", "notion", "feishu", "lark",
        // 聊天
        "wechat", "weixin", "qq", "tim", "dingtalk",
        // 白板 / 画布
        "xmind", "canva",
        // GIMP / Krita / Affinity
        "gimp-2.10", "gimp", "krita", "affinityphoto2", "affinitydesigner2",
    };

    /// <summary>本宿主 / 终端 / 系统外壳 / 播放器等黑名单 App：命中即不粘，直接就地落盘。</summary>
    private static readonly HashSet<string> BlockedExeStems = new(StringComparer.OrdinalIgnoreCase)
    {
        // 本宿主进程与本机调试进程
        "hiddenpadwin", "hiddenpaddevwin", "hiddenpad",
        // 终端
        "windowsterminal", "wt", "cmd", "powershell", "pwsh", "conhost", "mintty",
        "wezterm-gui", "alacritty", "kitty", "hyper", "putty", "xshell", "tabby",
        // Win 系统
        "shellexperiencehost", "searchhost", "searchapp", "startmenuexperiencehost",
        "lockapp", "textinputhost", "taskmgr", "systemsettings", "control", "mmc", "regedit",
        "screenclippinghost", "snippingtool",
        // 播放器
        "vlc", "potplayermini64", "potplayermini", "mpv", "wmplayer", "video.ui", "music.ui",
    };

    public static WinSmartPasteDecision Evaluate(EditableCheckResponse editable, ForegroundAppSnapshot fg)
    {
        // App 身份优先取前台快照，取不到再退回 editable-check 的结果。
        var bundleId = !string.IsNullOrWhiteSpace(fg.BundleId) ? fg.BundleId.Trim() : (editable.BundleId ?? "").Trim();
        // App name and bundle id fall back independently, so the two can come from different
        // sources. For example, the snapshot may supply a bundle id while its app name is blank,
        // in which case the name comes from the editable check.
        var appName  = !string.IsNullOrWhiteSpace(fg.AppName)  ? fg.AppName.Trim()  : (editable.AppName  ?? "").Trim();
        // A path such as "C:\Apps\Foo.EXE" yields the stem "foo", and every stem comparison below
        // relies on this lowercase form.
        var exe      = ExtractExeStem(bundleId);

        // [1] 密码框，或完全拿不到 App 身份 → 不粘。
        if (editable.Secure == true || (string.IsNullOrEmpty(bundleId) && string.IsNullOrEmpty(appName)))
        {
            // Secure is compared to true, so a null Secure counts as not a password field.
            return new WinSmartPasteDecision(false, false, appName, bundleId);
        }

        // [2] App 黑名单（exe stem 精确匹配，或本宿主前缀）。
        if (!string.IsNullOrEmpty(exe))
        {
            // The prefix test matches any stem beginning with "hiddenpad", including variants that
            // are not in the set.
            if (BlockedExeStems.Contains(exe) || exe.StartsWith("hiddenpad", StringComparison.OrdinalIgnoreCase))
            {
                return new WinSmartPasteDecision(false, false, appName, bundleId);
            }
        }

        // The class is an empty string when the handle is zero or the lookup fails, so none of the
        // class comparisons below can match then.
        var cls = GetWindowClass(fg.Hwnd);

        // [3] 资源管理器：只有文件夹窗口（CabinetWClass / ExploreWClass）可粘，其余（桌面等）不粘。
        if (exe == "explorer")
        {
            // IsExplorer is true even when pasting is refused, for example on the desktop. When
            // appName is empty, a fixed display name is used instead.
            var isShellCanvas = string.Equals(cls, "CabinetWClass", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(cls, "ExploreWClass", StringComparison.OrdinalIgnoreCase);
            return new WinSmartPasteDecision(isShellCanvas, true,
                string.IsNullOrEmpty(appName) ? "文件资源管理器" : appName, bundleId);
        }

        // [4] 桌面占位窗口 / 任务栏类纯背景
        if (cls.Equals("Progman", StringComparison.OrdinalIgnoreCase) ||
            cls.Equals("WorkerW", StringComparison.OrdinalIgnoreCase) ||
            cls.Equals("Shell_TrayWnd", StringComparison.OrdinalIgnoreCase) ||
            cls.Equals("Shell_SecondaryTrayWnd", StringComparison.OrdinalIgnoreCase))
        {
            // This is reached only for non-explorer stems, so these shell background classes are
            // refused here whichever process owns them.
            return new WinSmartPasteDecision(false, false, appName, bundleId);
        }

        // [5] 可编辑、富文本容器白名单，或存在前台窗口且未命中上面任一黑名单 → 粘贴。
        if (editable.Editable == true
            || (!string.IsNullOrEmpty(exe) && RichCanvasExeStems.Contains(exe))
            || fg.Hwnd != IntPtr.Zero)
        {
            // Any non-zero Hwnd passes this clause on its own. The Editable flag and the
            // rich-canvas set therefore decide the outcome only when no foreground handle exists.
            return new WinSmartPasteDecision(true, false, appName, bundleId);
        }

        // This is reached only with a zero handle, a field that is not editable and a stem outside
        // the rich-canvas set.
        return new WinSmartPasteDecision(false, false, appName, bundleId);
    }

    private static string ExtractExeStem(string bundleOrExe)
    {
        if (string.IsNullOrWhiteSpace(bundleOrExe)) return "";
        try
        {
            var name = Path.GetFileName(bundleOrExe.Trim());
            // Only a trailing ".exe" is stripped, so "tool.bin" stays "tool.bin".
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            return name.ToLowerInvariant();
        }
        catch
        {
            // If parsing throws, the whole trimmed input is lowercased, and any directory part or
            // ".exe" suffix is kept.
            return bundleOrExe.Trim().ToLowerInvariant();
        }
    }

    private static string GetWindowClass(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return "";
        try
        {
            var sb = new StringBuilder(128);
            // The buffer holds 128 characters; a zero return from the API means failure and maps
            // to an empty class.
            return Win32Native.GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }
        catch
        {
            return "";
        }
    }
}
