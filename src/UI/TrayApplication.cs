/*
 * Keeps a notification-area icon and a dark context menu whose labels are rebuilt from runtime
 * state each time the menu opens and whenever the runtime raises StateChanged or PrefsChanged.
 * Work coming from other threads is funneled through BeginInvokeOnUi onto a hidden control created
 * on the constructing thread. This covers runtime events, a background single-instance listener
 * and toast callbacks. The WPF pairing window is built through a nested host on the first window
 * open. Quit, the replace event, a WPF Application exit and Dispose all pass one interlocked gate,
 * so ShutdownResources runs at most once, and it finally disposes the runtime.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using HiddenPadWin.Core;
using HiddenPadWin.Native;

namespace HiddenPadWin.UI;

/// <summary>
/// Serves as the message-loop context; RequestExit ends that loop through ExitThread.
/// </summary>
public sealed class TrayApplication : ApplicationContext
{
    private readonly CompanionRuntime _runtime;
    /// <summary>
    /// Handle index 0 in the listener's WaitAny; each signal queues the pairing window.
    /// </summary>
    private readonly EventWaitHandle _activateEvent;
    /// <summary>
    /// Optional handle index 2; a signal queues RequestExit and ends the listener.
    /// </summary>
    private readonly EventWaitHandle? _replaceEvent;
    /// <summary>
    /// Handle index 1; set by ShutdownResources to let the listener thread leave its loop.
    /// </summary>
    private readonly ManualResetEventSlim _stopActivateListener = new(false);
    /// <summary>
    /// Hidden control whose handle binds BeginInvoke to the thread that built the tray.
    /// </summary>
    private readonly Control _uiMarshal;
    private Thread? _activateThread;

    private NotifyIcon? _trayIcon;
    private ContextMenuStrip? _contextMenu;
    private Font? _menuFont;
    private Icon? _ownedTrayIcon;

    private ToolStripMenuItem? _statusItem;
    private ToolStripMenuItem? _hostItem;
    private ToolStripMenuItem? _openItem;
    private ToolStripMenuItem? _galleryItem;
    private ToolStripMenuItem? _copyUriItem;
    private ToolStripMenuItem? _speakerItem;
    private ToolStripMenuItem? _uploadsItem;
    private ToolStripMenuItem? _updateItem;
    private ToolStripMenuItem? _quitItem;

    /// <summary>
    /// Held as object and cast to LazyWpfPairingHost only inside the NoInlining helpers; null until
    /// the first window open and cleared again on close.
    /// </summary>
    private object? _lazyPairingHost;
    private Action? _stateChangedHandler;
    private Action? _prefsChangedHandler;
    /// <summary>
    /// Previous refresh's UIPI reading, so the admin-window balloon fires only on a false-to-true
    /// change.
    /// </summary>
    private bool _lastUipiBlocked;
    /// <summary>
    /// Environment.TickCount64 of the last UIPI balloon, used for the 60-second spacing.
    /// </summary>
    private long _lastUipiToastMs;
    // Atomic gate so RequestExit / Dispose do the teardown exactly once.
    private int _exiting;

    public TrayApplication(
        CompanionRuntime runtime,
        EventWaitHandle activateEvent,
        EventWaitHandle? replaceEvent = null,
        bool showWindowOnStart = true)
    {
        _runtime = runtime;
        _activateEvent = activateEvent;
        _replaceEvent = replaceEvent;
        // Reading Handle creates the window handle now, on this thread; otherwise IsHandleCreated
        // stays false and BeginInvokeOnUi drops every callback.
        _uiMarshal = new Control();
        _ = _uiMarshal.Handle;
        InitializeTrayShell(showWindowOnStart);
    }

    /// <summary>
    /// Queues the action on the UI thread without waiting. Calls made after the exit gate is set,
    /// or after the marshal control is disposed, are dropped, and BeginInvoke failures are
    /// swallowed, so callers never see an error. A queued action can still run after exit starts,
    /// which is why the Show methods recheck the gate.
    /// </summary>
    private void BeginInvokeOnUi(Action action)
    {
        if (Volatile.Read(ref _exiting) != 0)
        {
            return;
        }
        try
        {
            if (!_uiMarshal.IsDisposed && _uiMarshal.IsHandleCreated)
            {
                _uiMarshal.BeginInvoke(action);
            }
        }
        catch
        {
            /* shutting down */
        }
    }

    private void InitializeTrayShell(bool showWindowOnStart)
    {
        var displayName = _runtime.Profile.FullDisplayName(_runtime.IsChinese);

        // Owned here and disposed in ShutdownResources.
        _ownedTrayIcon = CreateTrayIcon(_runtime.Profile.TrackBadgeLabel, _runtime.Profile.TrackBadgeHex);
        // The tooltip is capped at 63 characters, the same cap UpdateTrayStatus applies; a
        // 70-character name keeps its first 63.
        _trayIcon = new NotifyIcon
        {
            Icon = _ownedTrayIcon,
            Visible = true,
            Text = displayName.Length > 63 ? displayName[..63] : displayName,
        };
        _trayIcon.DoubleClick += (_, _) => BeginInvokeOnUi(ShowPairingWindow);

        // Kept in a field so ShutdownResources can dispose it.
        _menuFont = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
        _contextMenu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            Renderer = new ObsidianTrayRenderer(),
            BackColor = Color.FromArgb(26, 26, 30),
            ForeColor = Color.FromArgb(235, 255, 255, 255),
            Font = _menuFont,
        };

        // Disabled info rows; UpdateTrayStatus fills their text, and the renderer still draws a
        // row in its own ForeColor when that differs from the strip's.
        _statusItem = new ToolStripMenuItem { Enabled = false };
        _hostItem = new ToolStripMenuItem { Enabled = false };
        // Action items start with empty text; UpdateTrayStatus supplies every label, including on
        // the first call at the end of setup.
        _openItem = new ToolStripMenuItem("", null, (_, _) => BeginInvokeOnUi(ShowPairingWindow));
        _galleryItem = new ToolStripMenuItem("", null, (_, _) => BeginInvokeOnUi(ShowGalleryWindow));
        // When no pairing URI can be built, shows a 2-second warning balloon and leaves the
        // clipboard alone; otherwise writes the URI and confirms with a 1.8-second balloon.
        // Balloon failures are ignored.
        _copyUriItem = new ToolStripMenuItem("", null, (_, _) =>
        {
            var zh = _runtime.IsChinese;
            if (!_runtime.TryBuildPairingUri(false, out var uri, out _, out _))
            {
                try
                {
                    _trayIcon?.ShowBalloonTip(
                        2000,
                        _runtime.Profile.FullDisplayName(zh),
                        zh ? "当前无可用局域网或 USB 通道，无法复制配对链接" : "No reachable LAN or USB channel — cannot copy Pair URI",
                        ToolTipIcon.Warning);
                }
                catch { /* tray balloon best-effort */ }
                return;
            }
            _runtime.ClipboardService.WriteText(uri, false);
            try
            {
                _trayIcon?.ShowBalloonTip(
                    1800,
                    _runtime.Profile.FullDisplayName(zh),
                    zh ? "配对链接已复制到剪贴板" : "Pair URI copied to clipboard",
                    ToolTipIcon.None);
            }
            catch { /* tray balloon best-effort */ }
        });
        _speakerItem = new ToolStripMenuItem { Enabled = false };
        // Creates the upload directory first so the shell has a folder to open, then disposes the
        // returned Process at once; any failure is swallowed.
        _uploadsItem = new ToolStripMenuItem("", null, (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(_runtime.HttpServer.UploadDirectory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _runtime.HttpServer.UploadDirectory,
                    UseShellExecute = true,
                })?.Dispose();
            }
            catch { /* tray menu item best-effort */ }
        });
        // In an MSIX package the update item is never created, so _updateItem stays null and later
        // code checks for that.
        _updateItem = MsixPackagingHelper.IsPackagedMsix()
            ? null
            : new ToolStripMenuItem("", null, (_, _) => BeginInvokeOnUi(ShowUpdateCheck));
        _quitItem = new ToolStripMenuItem("", null, (_, _) => RequestExit());

        // Both branches build the same menu; only the update item's presence differs.
        if (_updateItem is not null)
        {
            _contextMenu.Items.AddRange(
            [
                _statusItem, _hostItem,
                new ToolStripSeparator(),
                _openItem, _galleryItem, _copyUriItem, _speakerItem, _uploadsItem, _updateItem,
                new ToolStripSeparator(),
                _quitItem,
            ]);
        }
        else
        {
            _contextMenu.Items.AddRange(
            [
                _statusItem, _hostItem,
                new ToolStripSeparator(),
                _openItem, _galleryItem, _copyUriItem, _speakerItem, _uploadsItem,
                new ToolStripSeparator(),
                _quitItem,
            ]);
        }
        // Refreshing on Opening keeps network and device labels current even when no runtime event
        // fired.
        _contextMenu.Opening += (_, _) => UpdateTrayStatus();
        _trayIcon.ContextMenuStrip = _contextMenu;

        // Stored as fields so ShutdownResources can unsubscribe these exact delegates; the events
        // may fire off the UI thread, hence the marshalling.
        _stateChangedHandler = () => BeginInvokeOnUi(UpdateTrayStatus);
        _prefsChangedHandler = () => BeginInvokeOnUi(UpdateTrayStatus);
        _runtime.StateChanged += _stateChangedHandler;
        _runtime.PrefsChanged += _prefsChangedHandler;

        // Started with callbacks that marshal onto the UI thread; ShutdownResources stops it
        // first.
        MediaArrivalToastManager.Start(_runtime, () => BeginInvokeOnUi(ShowGalleryWindow), BeginInvokeOnUi);

        StartActivateListener();
        // First population of all labels, since the items were created with empty text.
        UpdateTrayStatus();

        if (showWindowOnStart)
        {
            // Queued rather than called, so the window opens once the message loop is pumping.
            BeginInvokeOnUi(ShowPairingWindow);
        }
    }

    private void StartActivateListener()
    {
        _activateThread = new Thread(() =>
        {
            // Array order fixes the indices WaitAny returns: 0 activate, 1 stop, 2 replace
            // (present only when a replace event was given).
            var handles = _replaceEvent is not null
                ? new[] { _activateEvent, _stopActivateListener.WaitHandle, _replaceEvent }
                : new[] { _activateEvent, _stopActivateListener.WaitHandle };
            while (true)
            {
                // When several handles are signaled, WaitAny reports the lowest index, so a
                // pending activation is handled before a stop.
                var idx = WaitHandle.WaitAny(handles);
                // Activation keeps the loop alive for further signals.
                if (idx == 0)
                {
                    BeginInvokeOnUi(ShowPairingWindow);
                    continue;
                }
                // Replace queues RequestExit; both stop and replace then fall through to break.
                if (idx == 2)
                {
                    BeginInvokeOnUi(RequestExit);
                }
                break;
            }
        })
        {
            // Background, so this thread never keeps the process alive.
            Name = "SingleInstance-ActivateListener",
            IsBackground = true,
        };
        _activateThread.Start();
    }

    // ---- LAZY WPF -----------------------------------------------------------
    // The WPF pairing window is created on first open only.

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowPairingWindow()
    {
        // Rechecked because the call may have been queued before exit began.
        if (Volatile.Read(ref _exiting) != 0)
        {
            return;
        }

        EnsureWpfPairingHost().ShowPairing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowGalleryWindow()
    {
        if (Volatile.Read(ref _exiting) != 0)
        {
            return;
        }

        EnsureWpfPairingHost().ShowGallery();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowUpdateCheck()
    {
        // The MSIX check is repeated here as well as where the menu item is built.
        if (MsixPackagingHelper.IsPackagedMsix() || Volatile.Read(ref _exiting) != 0)
        {
            return;
        }

        EnsureWpfPairingHost().ShowUpdateCheck();
    }

    /// <summary>
    /// Builds the host on first use and caches it; the callback routes a WPF Application exit into
    /// the tray's RequestExit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private LazyWpfPairingHost EnsureWpfPairingHost()
    {
        if (_lazyPairingHost is LazyWpfPairingHost existing)
        {
            return existing;
        }

        var host = new LazyWpfPairingHost(_runtime, () => BeginInvokeOnUi(RequestExit));
        _lazyPairingHost = host;
        return host;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseWpfPairingHostIfLoaded()
    {
        // The field is cleared before ForceClose, so a later EnsureWpfPairingHost builds a fresh
        // host.
        if (_lazyPairingHost is LazyWpfPairingHost host)
        {
            _lazyPairingHost = null;
            host.ForceClose();
        }
    }

    /// <summary>
    /// Interlocked.Exchange returns the old value: the first caller sees 0 and tears down, and
    /// every later caller sees 1.
    /// </summary>
    private void RequestExit()
    {
        // Single-shot teardown — repeated Quit calls are dropped on the same gate.
        if (Interlocked.Exchange(ref _exiting, 1) != 0)
        {
            return;
        }

        ShutdownResources();
        ExitThread();
    }

    /// <summary>
    /// If RequestExit already ran, the gate is 1 and only the base disposal runs; with disposing
    /// false no teardown happens.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref _exiting, 1) == 0)
        {
            ShutdownResources();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Order matters: stopping toasts and unsubscribing first stops new UI work from being queued.
    /// The listener is then signaled and given at most 400 ms to finish. Windows, tray objects and
    /// the marshal control are released after that, and the runtime goes last.
    /// </summary>
    private void ShutdownResources()
    {
        MediaArrivalToastManager.Stop();
        if (_stateChangedHandler is not null)
        {
            _runtime.StateChanged -= _stateChangedHandler;
        }
        if (_prefsChangedHandler is not null)
        {
            _runtime.PrefsChanged -= _prefsChangedHandler;
        }

        try
        {
            _stopActivateListener.Set();
        }
        catch { /* already disposed */ }

        try
        {
            // A bounded wait; shutdown continues even if the thread has not finished.
            _activateThread?.Join(400);
        }
        catch { /* best-effort */ }

        _stopActivateListener.Dispose();

        if (_lazyPairingHost is not null)
        {
            try
            {
                CloseWpfPairingHostIfLoaded();
            }
            catch { /* best-effort */ }
        }

        try
        {
            if (_trayIcon is not null)
            {
                // Hiding before disposal takes the icon out of the notification area; menu and
                // icon are detached because they are disposed separately below.
                _trayIcon.Visible = false;
                _trayIcon.ContextMenuStrip = null;
                _trayIcon.Icon = null;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            _contextMenu?.Dispose();
            _contextMenu = null;
            _menuFont?.Dispose();
            _menuFont = null;
            _ownedTrayIcon?.Dispose();
            _ownedTrayIcon = null;
            // Once disposed, BeginInvokeOnUi's IsDisposed check skips any later calls.
            _uiMarshal.Dispose();
        }
        catch { /* best-effort */ }

        // With the items nulled, a refresh that was already queued returns at the guard in
        // UpdateTrayStatus.
        _statusItem = _hostItem = _openItem = _galleryItem = _copyUriItem = _speakerItem = _uploadsItem = _updateItem = _quitItem = null;
        // This class owns the runtime and disposes it as the final step.
        _runtime.Dispose();
    }

    /// <summary>
    /// Recomputes every label from current state and assigns text and colour only when they differ.
    /// </summary>
    private void UpdateTrayStatus()
    {
        if (_trayIcon is null || _statusItem is null || _hostItem is null
            || _openItem is null || _galleryItem is null || _copyUriItem is null || _speakerItem is null
            || _uploadsItem is null || _quitItem is null)
        {
            return;
        }

        var zh = _runtime.IsChinese;
        var (hasLan, hasWlan, hasUsb) = NetworkInterfaces.GetChannelReadiness();
        var hasIp = NetworkInterfaces.TryBestReachableIPv4(out var lanIp);
        // Reachable needs at least one ready channel and a usable IPv4; a ready USB channel with
        // no IPv4 still shows Offline.
        var reachable = (hasLan | hasWlan | hasUsb) & hasIp;
        var displayName = _runtime.Profile.FullDisplayName(zh);
        var hostLine = reachable ? $"{lanIp}:{_runtime.TcpPort}" : (zh ? "离线" : "Offline");
        var devices = _runtime.DeviceStore.ListDevices();
        var onlineCount = devices.Count(d => d.IsOnline);

        var uipiBlocked = _runtime.InputEngine.IsInputBlockedByUipi;
        // The balloon needs three things: blocked now, not blocked on the last refresh, and at
        // least 60 s since the last balloon. If the block starts at t=0, clears, and returns at
        // t=30 s, no second balloon appears.
        if (uipiBlocked && !_lastUipiBlocked && Environment.TickCount64 - _lastUipiToastMs >= 60_000)
        {
            _lastUipiToastMs = Environment.TickCount64;
            var appName = string.IsNullOrWhiteSpace(_runtime.InputEngine.UipiBlockedAppName)
                ? (zh ? "管理员窗口" : "Admin window")
                : _runtime.InputEngine.UipiBlockedAppName;
            try
            {
                _trayIcon.ShowBalloonTip(
                    3500,
                    displayName,
                    zh
                        ? $"「{appName}」为管理员权限窗口，Windows 已拦截远程键鼠；切回普通窗口即可恢复。"
                        : $"\"{appName}\" is running as Administrator; Windows UIPI paused remote input.",
                    ToolTipIcon.Info);
            }
            catch { /* balloon best-effort */ }
        }
        // Updated on every refresh, whether or not a balloon was shown.
        _lastUipiBlocked = uipiBlocked;

        // An elevated process shows the Admin suffix even when UIPI reports a block; with neither,
        // the suffix is empty.
        var trustSuffix = _runtime.InputEngine.IsRunningElevated
            ? (zh ? " · 管理员模式" : " · Admin")
            : (uipiBlocked ? (zh ? " · 管理员窗口拦截" : " · Admin UIPI") : "");
        var hostLabel = zh
            ? $"{displayName} ({hostLine}) · {onlineCount}/{devices.Count} 在线{trustSuffix}"
            : $"{displayName} ({hostLine}) · {onlineCount}/{devices.Count} online{trustSuffix}";
        if (_hostItem.Text != hostLabel)
        {
            _hostItem.Text = hostLabel;
        }

        var (wanLine, wanColor) = BuildWanStatusLine(zh);
        if (_statusItem.Text != wanLine)
        {
            _statusItem.Text = wanLine;
        }
        if (_statusItem.ForeColor != wanColor)
        {
            _statusItem.ForeColor = wanColor;
        }

        // The gallery count appears in the label only when above zero.
        var mediaCount = WinMediaVaultStore.Shared.Count;
        SetTextIfChanged(_openItem, zh ? "打开配对窗口" : "Open Pairing Window");
        SetTextIfChanged(_galleryItem, mediaCount > 0
            ? (zh ? $"伴侣图库 ({mediaCount})" : $"Media Gallery ({mediaCount})")
            : (zh ? "伴侣图库" : "Media Gallery"));
        SetTextIfChanged(_copyUriItem, reachable
            ? (zh ? "复制配对链接" : "Copy Pair URI")
            : (zh ? "复制配对链接（当前离线）" : "Copy Pair URI (Offline)"));
        // Besides reachability, copying needs both the HTTP and UDP servers running; only the
        // label text reflects reachability alone.
        _copyUriItem.Enabled = reachable && _runtime.HttpServer.IsRunning && _runtime.UdpServer.IsRunning;
        SetTextIfChanged(_uploadsItem, zh ? "打开传输目录" : "Open Uploads Folder");
        if (_updateItem is not null)
        {
            SetTextIfChanged(_updateItem, zh ? "检查更新…" : "Check for Updates…");
        }
        SetTextIfChanged(_quitItem, zh ? "退出 " + displayName : "Quit " + displayName);

        SetTextIfChanged(_speakerItem, _runtime.AudioEngine.IsStreaming
            ? (zh ? "无线扬声器：直播中 (" + (_runtime.AudioEngine.MuteHost ? "本机已静音" : "双端播放") + ")" : "Wireless Speaker: Live (" + (_runtime.AudioEngine.MuteHost ? "PC Muted" : "Dual Audio") + ")")
            : (zh ? "无线扬声器：待机" : "Wireless Speaker: Standby"));

        // Same 63-character cap as at startup.
        var tooltip = displayName + " (" + hostLine + ")";
        if (tooltip.Length > 63)
        {
            tooltip = tooltip[..63];
        }
        if (_trayIcon.Text != tooltip)
        {
            _trayIcon.Text = tooltip;
        }
    }

    /// <summary>
    /// Maps WanLinkState to a status line and colour. "off" gives the idle line. A non-blank client
    /// name with state ipv6, p2p or relay gives a per-client line. Any other state without a client
    /// falls back to Standby.
    /// </summary>
    private (string line, Color color) BuildWanStatusLine(bool zh)
    {
        var colorDirect = Color.FromArgb(0x40, 0xC8, 0xE0);
        var colorP2P = Color.FromArgb(0x0A, 0x84, 0xFF);
        var colorRelay = Color.FromArgb(0xFF, 0x9F, 0x0A);
        var colorIdle = Color.FromArgb(140, 255, 255, 255);

        var linkState = _runtime.WanLinkState;
        if (linkState == "off")
        {
            return (zh ? "○ 远程访问 · 已关闭" : "○ Remote · Off", colorIdle);
        }

        var connectedClient = _runtime.ActiveRemoteClientName;
        var hasActiveClient = !string.IsNullOrWhiteSpace(connectedClient)
            && (linkState == "ipv6" || linkState == "p2p" || linkState == "relay");

        if (hasActiveClient)
        {
            // The discard arm can only see "ipv6" here, because hasActiveClient admits just those
            // three states.
            var (channelLabel, channelColor) = linkState switch
            {
                "p2p" => (zh ? "5G P2P" : "5G P2P", colorP2P),
                "relay" => (zh ? "加密中继" : "encrypted relay", colorRelay),
                _ => (zh ? "5G 直连" : "5G direct", colorDirect),
            };
            var statusSuffix = zh
                ? $"正通过 {channelLabel} 连接"
                : $"connected via {channelLabel}";
            return ($"● {connectedClient} {statusSuffix}", channelColor);
        }

        return linkState switch
        {
            "ipv6" => (
                zh ? "● 远程访问 · 直连" : "● Remote · Direct",
                colorDirect),
            "p2p" => (
                zh ? "● 远程访问 · 5G P2P" : "● Remote · 5G P2P",
                colorP2P),
            "relay" => (
                zh ? "● 远程访问 · 加密中继" : "● Remote · Relay",
                colorRelay),
            _ => (
                zh ? "○ 远程访问 · 待机" : "○ Remote · Standby",
                colorIdle),
        };
    }

    /// <summary>
    /// Loads the embedded icon at 32x32, returning a clone when there is no badge and otherwise
    /// drawing a badge over it. A missing resource or any exception falls back to a drawn glyph.
    /// The returned Icon belongs to the caller.
    /// </summary>
    private static Icon CreateTrayIcon(string? badgeLabel, string badgeHex)
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("HiddenPad.ico");
            if (stream is not null)
            {
                using var source = new Icon(stream, new Size(32, 32));
                if (string.IsNullOrEmpty(badgeLabel))
                {
                    // Cloned because the using block disposes source on return.
                    return (Icon)source.Clone();
                }
                using var bitmap = new Bitmap(32, 32);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.Clear(Color.Transparent);
                    graphics.DrawIcon(source, new Rectangle(0, 0, 32, 32));
                    var badgeColor = Color.FromArgb(184, 184, 255);
                    // An unparseable hex string keeps the default badge colour.
                    try { badgeColor = ColorTranslator.FromHtml(badgeHex); } catch { /* invalid hex — obsidian default */ }
                    using var track = new SolidBrush(Color.FromArgb(17, 17, 19));
                    using var iris = new SolidBrush(badgeColor);
                    // Badge: a dark 11-pixel disc spanning 20–31, with an 8-pixel coloured disc at
                    // 21.5–29.5; both are centred at 25.5.
                    graphics.FillEllipse(track, 20, 20, 11, 11);
                    graphics.FillEllipse(iris, 21.5f, 21.5f, 8f, 8f);
                }
                // Clone into a managed Icon, then destroy the temporary HICON.
                var hIcon = bitmap.GetHicon();
                try
                {
                    // Icon.FromHandle does not take ownership of the handle, so the clone must be
                    // made before DestroyIcon frees it.
                    using var iconHandle = Icon.FromHandle(hIcon);
                    return (Icon)iconHandle.Clone();
                }
                finally
                {
                    Win32Native.DestroyIcon(hIcon);
                }
            }
        }
        catch { /* fall back to the drawn icon */ }

        // Drawn fallback when the embedded icon resource cannot be used.
        var glyph = Color.FromArgb(169, 216, 247);
        // Fallback glyph: a dark 28-pixel disc, an outline ring and a centre dot, with the same
        // badge when a label is given.
        using var fallbackBitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(fallbackBitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using var fill = new SolidBrush(Color.FromArgb(17, 17, 19));
            using var pen = new Pen(glyph, 2.6f);
            graphics.FillEllipse(fill, 2, 2, 28, 28);
            graphics.DrawEllipse(pen, 3.5f, 3.5f, 25f, 25f);
            using var dot = new SolidBrush(glyph);
            graphics.FillEllipse(dot, 11.5f, 11.5f, 9f, 9f);
            if (!string.IsNullOrEmpty(badgeLabel))
            {
                var badgeColor = Color.FromArgb(184, 184, 255);
                try { badgeColor = ColorTranslator.FromHtml(badgeHex); } catch { /* invalid hex — obsidian default */ }
                using var track = new SolidBrush(Color.FromArgb(17, 17, 19));
                using var iris = new SolidBrush(badgeColor);
                graphics.FillEllipse(track, 20, 20, 11, 11);
                graphics.FillEllipse(iris, 21.5f, 21.5f, 8f, 8f);
            }
        }
        var hIconFallback = fallbackBitmap.GetHicon();
        try
        {
            using var iconHandle = Icon.FromHandle(hIconFallback);
            return (Icon)iconHandle.Clone();
        }
        finally
        {
            Win32Native.DestroyIcon(hIconFallback);
        }
    }

    /// <summary>
    /// Assigns the text only when it differs, so repeated refreshes leave unchanged items alone.
    /// </summary>
    internal static void SetTextIfChanged(ToolStripMenuItem item, string text)
    {
        if (item.Text != text)
        {
            item.Text = text;
        }
    }

    private sealed class ObsidianTrayRenderer : ToolStripProfessionalRenderer
    {
        public ObsidianTrayRenderer() : base(new ObsidianColorTable())
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var strip = e.ToolStrip;
            var stripFore = strip?.ForeColor ?? Color.FromArgb(235, 255, 255, 255);
            // Enabled items use their own ForeColor. Disabled items keep it only when it differs
            // from the strip's, which is how the status row shows its WAN colour. Other disabled
            // items are dimmed.
            e.TextColor = e.Item.Enabled || e.Item.ForeColor != stripFore
                ? e.Item.ForeColor
                : Color.FromArgb(120, 255, 255, 255);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Paints a hover fill only for enabled, selected items, inset 4 px on each side; base
            // is not called, so nothing else is drawn.
            if (e.Item.Selected && e.Item.Enabled)
            {
                using var hover = new SolidBrush(Color.FromArgb(0x24, 0xA9, 0xD8, 0xF7));
                e.Graphics.FillRectangle(hover, new Rectangle(4, 1, e.Item.Width - 8, e.Item.Height - 2));
            }
        }

        /// <summary>
        /// Empty override: separators leave a blank gap with no line.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
        }
    }

    private sealed class ObsidianColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Color.FromArgb(26, 26, 30);
        public override Color MenuBorder => Color.FromArgb(42, 42, 46);
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => Color.FromArgb(0x24, 0xA9, 0xD8, 0xF7);
        public override Color ImageMarginGradientBegin => Color.FromArgb(26, 26, 30);
        public override Color ImageMarginGradientMiddle => Color.FromArgb(26, 26, 30);
        public override Color ImageMarginGradientEnd => Color.FromArgb(26, 26, 30);
    }

    /// <summary>
    /// Constructs the WPF <see cref="PairingWindow"/> only on the first window open,
    /// so the idle tray stays on WinForms alone.
    /// </summary>
    private sealed class LazyWpfPairingHost
    {
        private readonly CompanionRuntime _runtime;
        private PairingWindow? _window;

        public LazyWpfPairingHost(CompanionRuntime runtime, Action onQuitRequested)
        {
            _runtime = runtime;
            try
            {
                // Sets software rendering for the whole process before any WPF window exists;
                // failure is ignored.
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
            catch { /* best-effort */ }

            // PairingWindow must be created under a WPF Application; its exit requests quitting the tray.
            if (System.Windows.Application.Current is null)
            {
                // Created only when no WPF Application exists. OnExplicitShutdown keeps it alive
                // when the window closes, and its Exit is forwarded to the tray's quit path.
                var app = new System.Windows.Application
                {
                    ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown,
                };
                app.Exit += (_, _) => onQuitRequested();
            }
        }

        public void ShowPairing()
        {
            // The window is built by whichever Show method runs first and is reused afterwards.
            _window ??= new PairingWindow(_runtime);
            _window.BringToFront();
        }

        public void ShowGallery()
        {
            _window ??= new PairingWindow(_runtime);
            _window.ShowGalleryTab();
            _window.BringToFront();
        }

        /// <summary>
        /// Opened from the tray「检查更新…」: build the WPF window if needed, show the
        /// settings and run the update check, then bring the window to front.
        /// </summary>
        public void ShowUpdateCheck()
        {
            _window ??= new PairingWindow(_runtime);
            _window.ShowSettingsAndCheckUpdates();
            _window.BringToFront();
        }

        public void ForceClose()
        {
            try
            {
                _window?.ForceClose();
            }
            catch { /* best-effort teardown */ }
            // Cleared even if ForceClose threw.
            _window = null;
        }
    }
}
