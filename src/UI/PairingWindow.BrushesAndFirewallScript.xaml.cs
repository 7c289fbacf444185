/*
 * Holds the window's shared brushes and icon font, starts or pauses its refresh timer and dot
 * animation from the window and gamepad state, and builds PowerShell text that replaces inbound
 * firewall rules. AddRule quotes its name and protocol through QuoteForPowerShell. Each fragment
 * it returns ends in a separator so that several can be joined into one script, which must set $p
 * before they run.
 */
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HiddenPadWin.Core;
using HiddenPadWin.Protocol;
using LanguageManager = HiddenPadWin.Localization.LocalizationManager;
using Color = System.Windows.Media.Color;

namespace HiddenPadWin.UI;

/// <summary>
/// 主窗口（rail + Connect/Gallery/Devices/Settings tab 架构）。
/// </summary>
public partial class PairingWindow : Window
{
    #region 缓存的常量 Brush

    // Brush 对象冻结后可在不同控件间安全共享（减少频繁创建产生的 GC 压力）
    private static readonly SolidColorBrush IceBrush = FreezeBrush(Color.FromRgb(0xA9, 0xD8, 0xF7));
    private static readonly SolidColorBrush OnIceBrush = FreezeBrush(Color.FromRgb(0x06, 0x14, 0x1D));
    private static readonly SolidColorBrush OkBrush = FreezeBrush(Color.FromRgb(0x6F, 0xD9, 0xA8));
    /// <summary>
    /// Each Soft brush keeps the RGB of its base brush and lowers the alpha, so 0x22 gives about
    /// 13% opacity.
    /// </summary>
    private static readonly SolidColorBrush OkSoftBrush = FreezeBrush(Color.FromArgb(0x22, 0x6F, 0xD9, 0xA8));
    private static readonly SolidColorBrush WarnBrush = FreezeBrush(Color.FromRgb(0xF2, 0xBE, 0x6A));
    private static readonly SolidColorBrush WarnSoftBrush = FreezeBrush(Color.FromArgb(0x22, 0xF2, 0xBE, 0x6A));
    private static readonly SolidColorBrush DangerBrush = FreezeBrush(Color.FromRgb(0xF2, 0x7D, 0x76));
    private static readonly SolidColorBrush DangerSoftBrush = FreezeBrush(Color.FromArgb(0x24, 0xF2, 0x7D, 0x76));
    /// <summary>
    /// The three Ink levels are white with alpha falling from 0xEB to 0x9E to 0x66, so lower
    /// numbers draw brighter text.
    /// </summary>
    private static readonly SolidColorBrush Ink1Brush = FreezeBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush Ink2Brush = FreezeBrush(Color.FromArgb(0x9E, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush Ink3Brush = FreezeBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// The surface brushes are white at very low alpha (0x0F and 0x17), so they lighten whatever
    /// sits behind them.
    /// </summary>
    private static readonly SolidColorBrush Surface1Brush = FreezeBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush Surface2Brush = FreezeBrush(Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush TransparentBrush = FreezeBrush(Colors.Transparent);

    // Link0-3 绿 / 青蓝 / 蓝 / 橙 四色
    private static readonly SolidColorBrush Link0Brush = FreezeBrush(Color.FromRgb(48, 209, 88));
    private static readonly SolidColorBrush Link1Brush = FreezeBrush(Color.FromRgb(64, 200, 224));
    private static readonly SolidColorBrush Link2Brush = FreezeBrush(Color.FromRgb(10, 132, 255));
    private static readonly SolidColorBrush Link3Brush = FreezeBrush(Color.FromRgb(255, 159, 10));
    /// <summary>
    /// The Link soft variants reuse each link colour's RGB at alpha 0x29, about 16% opacity.
    /// </summary>
    private static readonly SolidColorBrush Link0SoftBrush = FreezeBrush(Color.FromArgb(0x29, 48, 209, 88));
    private static readonly SolidColorBrush Link1SoftBrush = FreezeBrush(Color.FromArgb(0x29, 64, 200, 224));
    private static readonly SolidColorBrush Link2SoftBrush = FreezeBrush(Color.FromArgb(0x29, 10, 132, 255));
    private static readonly SolidColorBrush Link3SoftBrush = FreezeBrush(Color.FromArgb(0x29, 255, 159, 10));
    private static readonly SolidColorBrush DimInkBrush = FreezeBrush(Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush OffDotBrush = FreezeBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush CardDefaultBgBrush = FreezeBrush(Color.FromRgb(0x1A, 0x1A, 0x1E));
    private static readonly SolidColorBrush CardSelectedBgBrush = FreezeBrush(Color.FromArgb(0x36, 0xA9, 0xD8, 0xF7));
    private static readonly SolidColorBrush CardCheckOffBgBrush = FreezeBrush(Color.FromArgb(0x88, 0x10, 0x12, 0x16));
    /// <summary>
    /// WPF reads the comma-separated family list in order and uses the second font when the first
    /// is not installed.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    #endregion

    private void UpdateRuntimeTimerState()
    {
        // The timer runs only when all four conditions hold, so it pauses when the window is
        // hidden, loses focus or is minimized, or while the gamepad service is active.
        var shouldRun = IsVisible
            && IsActive
            && WindowState != WindowState.Minimized
            && !_runtime.GamepadService.IsActive;

        if (shouldRun)
        {
            _timer.Start();
            // The null-conditional call skips the animation when the storyboard has not been
            // assigned.
            _dotBreathStoryboard?.Begin();
        }
        else
        {
            _timer.Stop();
            // The wave animation is only stopped here and is never started by this method.
            StopWaveAnimation();
            _dotBreathStoryboard?.Stop();
        }
    }

    // PowerShell 单引号字符串字面量转义
    internal static string QuoteForPowerShell(string s)
    {
        // Inside a PowerShell single-quoted literal, a quote is written by doubling it, so O'Brien
        // becomes 'O''Brien'.
        return $"'{s.Replace("'", "''", StringComparison.Ordinal)}'";
    }

    // 构建一条放行指定端口的入站规则（绑定当前程序路径 $p，仅限本地子网）
    internal static string AddRule(string name, string proto, int port)
    {
        // The rule is deleted before it is added, so repeated runs leave a single rule. For
        // example, AddRule("Pad", "UDP", 5000) yields name='Pad' and protocol='UDP' with
        // localport=5000 unquoted, because port is an int.
        return $"netsh advfirewall firewall delete rule name={QuoteForPowerShell(name)} | Out-Null; " +
               $"netsh advfirewall firewall add rule name={QuoteForPowerShell(name)} dir=in action=allow protocol={QuoteForPowerShell(proto)} localport={port} program=$p profile=any remoteip=localsubnet | Out-Null; ";
    }
}
