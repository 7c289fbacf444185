/*
 * Drives the audio-streaming card, the remote-access settings and the paired-device list from the
 * shared `_runtime`, and ticks the pairing code's countdown ring. Each Update/Apply/Refresh method
 * reads runtime state and restyles existing controls, except the device list, which is rebuilt
 * from code. Click handlers write settings back through `_runtime` setters, and they use
 * per-window fields for state: armed flags, the pending unlink id, cached test results and the
 * list signature. `_wanResetTimer`, `_unlinkRevertTimer` and `_wanCopyTimer` each bound a
 * temporary state. Every visible string has two variants, chosen by `zh` or `_runtime.IsChinese`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using HiddenPadWin.Core;
using HiddenPadWin.Protocol;
using QRCoder;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace HiddenPadWin.UI
{
    public partial class PairingWindow
    {
        // Speaker card: pill text + colour (LIVE / MUTED / IDLE standby) and the
        // subtitle follow the streaming and host-mute state.
        private void UpdateSpeakerCard(bool zh)
        {
            // Streaming and host-mute are read once, so the whole card reflects one snapshot.
            // `method` only names which loopback capture the engine reports using.
            bool streaming = _runtime.AudioEngine.IsStreaming;
            bool muted = _runtime.AudioEngine.MuteHost;
            string method = _runtime.AudioEngine.UsingProcessLoopback
                ? "48kHz WASAPI Process Loopback"
                : "48kHz WASAPI Loopback";

            if (streaming)
            {
                // The wave animation is started or stopped on every update, following the
                // streaming flag.
                StartWaveAnimation();
                SpeakerSubText.Text = muted
                    ? (zh ? $"{method} · 本机已静音" : $"{method} · PC Muted")
                    : (zh ? $"{method} · 双端播放" : $"{method} · Dual Audio");
                // While streaming, host mute switches the pill to the warn palette. Otherwise it
                // uses the ok palette.
                SpeakerPillBorder.Background = muted ? WarnSoftBrush : OkSoftBrush;
                SpeakerPillText.Foreground = muted ? WarnBrush : OkBrush;
                SpeakerPillText.Text = muted
                    ? ( zh ? "本机静音" : "MUTED")
                    : (zh ? "直播中" : "LIVE");
            }
            else
            {
                StopWaveAnimation();
                SpeakerSubText.Text = zh
                    ? "待机 · 48kHz WASAPI Process Loopback 就绪"
                    : "Standby · 48kHz Process Loopback ready";
                SpeakerPillBorder.Background = Surface2Brush;
                SpeakerPillText.Foreground = Ink2Brush;
                SpeakerPillText.Text = zh ? "待机" : "IDLE";
            }
        }

        /// <summary>
        /// Callers choose only the accent pair. An inactive pill always falls back to the shared
        /// surface, off-dot and dim-ink brushes.
        /// </summary>
        private static void ApplyChannelPill(Border pill, Ellipse dot, TextBlock label, bool active, SolidColorBrush accent, SolidColorBrush accentSoft)
        {
            pill.Background = active ? accentSoft : Surface1Brush;
            dot.Fill = active ? accent : OffDotBrush;
            label.Foreground = active ? Ink1Brush : DimInkBrush;
        }

        private void ApplyWanUi(bool zh)
        {
            bool on = _runtime.RemoteAccessEnabled;
            bool awake = _runtime.KeepAwakeEnabled;
            // guarded: setting IsChecked unconditionally fires Click ->
            // handler -> Apply* -> same assignment again (ping-pong loop).
            if (WanMasterToggle.IsChecked != on) WanMasterToggle.IsChecked = on;
            if (KeepAwakeToggle.IsChecked != awake) KeepAwakeToggle.IsChecked = awake;
            // Keep-awake only applies with remote access on, so its row is dimmed and its toggle
            // disabled otherwise. `WanMasterToggle_Click` also turns keep-awake off when remote
            // access is switched off.
            KeepAwakeRow.Opacity = on ? 1.0 : 0.4;
            KeepAwakeToggle.IsEnabled = on;

            // Known link states map to a brush and label. Any other string, including "standby",
            // falls to the default Standby entry.
            string state = _runtime.WanLinkState;
            (SolidColorBrush color, string text) = state switch
            {
                "ipv6" => (Link1Brush, zh ? "直连" : "Direct"),
                "p2p" => (Link2Brush, zh ? "打洞" : "P2P"),
                "relay" => (Link3Brush, zh ? "中继" : "Relay"),
                "off" => (OffDotBrush, zh ? "已关闭" : "Off"),
                _ => (DimInkBrush, zh ? "待机" : "Standby"),
            };
            WanStatusDot.Fill = color;
            WanLinkStatusText.Text = text;
            // Only "off" and the literal "standby" get the secondary ink. An unrecognised state
            // still shows "Standby" text but in primary ink.
            WanLinkStatusText.Foreground = state is "off" or "standby" ? Ink2Brush : Ink1Brush;

            // An empty fingerprint means no paired credential, or that the lookup threw (see
            // `CurrentFingerprint`). Both cases render as not paired.
            string fp = CurrentFingerprint();
            WanFingerprintText.Text = fp.Length > 0
                ? (zh ? "密钥指纹  " + fp : "Fingerprint  " + fp)
                : (zh ? "密钥指纹 · 尚未配对" : "Fingerprint · not paired yet");
            // keep an open intro modal in sync so it never displays a stale/empty fingerprint.
            if (WanIntroOverlay.IsVisible) SetIntroFingerprint(fp, zh);
            WanFingerprintText.Foreground = fp.Length > 0 ? Ink1Brush : Ink3Brush;
            // The copy button is disabled for an empty fingerprint. Its click handler still
            // re-checks, since the fingerprint is fetched again at click time.
            WanFingerprintCopyBtn.IsEnabled = fp.Length > 0;
            WanFingerprintCopyLabel.Opacity = fp.Length > 0 ? 1.0 : 0.45;

            // only push the saved value while the box is not focused, so typing is never overwritten.
            if (!WanSignalBox.IsKeyboardFocusWithin) WanSignalBox.Text = _runtime.WanSignalUrl;
            if (!WanRelayBox.IsKeyboardFocusWithin) WanRelayBox.Text = _runtime.WanRelayEndpoint ?? "";

            // A null WakeOnLan and a wired adapter without support both show "No wake-capable
            // NIC". Only wireless-only adapters get the limited-support text.
            var wol = _runtime.WakeOnLan;
            WolDetailText.Text = wol is null
                ? (zh ? "未检测到可唤醒物理网卡" : "No wake-capable NIC detected")
                : wol.Supported
                    ? (zh ? "以太网物理网卡就绪，可被同网设备唤醒" : "Ethernet NIC ready; wakeable on LAN")
                    : wol.IsWirelessOnly
                        ? (zh ? "仅无线网卡，唤醒能力受限" : "Wi-Fi only; wake support limited")
                        : (zh ? "未检测到可唤醒物理网卡" : "No wake-capable NIC detected");
            WolMacText.Text = wol?.MacAddress ?? "";
            // The MAC line collapses when the address is null or empty, so no blank row is left.
            WolMacText.Visibility = string.IsNullOrEmpty(wol?.MacAddress) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Fingerprints only the first paired credential's key (its Secret). An empty list or any
        /// exception yields "", which every caller treats as unpaired.
        /// </summary>
        private string CurrentFingerprint()
        {
            try
            {
                var creds = _runtime.RemoteWan.PairedCredentials();
                return creds.Count == 0 ? "" : RemoteWanService.ComputeKeyFingerprint(creds[0].Secret);
            }
            catch { return ""; }
        }

        private void WanMasterToggle_Click(object sender, RoutedEventArgs e)
        {
            // WPF has already flipped `IsChecked` before Click fires, so this is the new desired
            // state.
            bool on = WanMasterToggle.IsChecked == true;
            // Keep-awake is switched off before remote access is disabled, so it cannot stay
            // enabled while its toggle is greyed out.
            if (!on && _runtime.KeepAwakeEnabled) _runtime.SetKeepAwakeEnabled(false);
            _runtime.SetRemoteAccessEnabled(on);
            // first enable -> the trust & privacy sheet (one-time)
            if (on && !_wanIntroSeen) ShowWanIntro();
            ApplyLocalizationAndPrefs();
        }

        private void KeepAwakeToggle_Click(object sender, RoutedEventArgs e)
        {
            _runtime.SetKeepAwakeEnabled(KeepAwakeToggle.IsChecked == true);
        }

        // ------------------------------------------------------------------
        // WAN intro modal
        // ------------------------------------------------------------------

        private void SetIntroFingerprint(string fp, bool zh) =>
            WanIntroFingerprintText.Text = fp.Length > 0 ? fp : (zh ? "—（尚无已配对设备）" : "— (no paired device yet)");

        private void ShowWanIntro()
        {
            // The fingerprint is fetched fresh on open. While the overlay stays visible,
            // `ApplyWanUi` keeps it current.
            SetIntroFingerprint(CurrentFingerprint(), _runtime.IsChinese);
            WanIntroOverlay.Visibility = Visibility.Visible;
            // Focus goes to the close button, so keyboard users can dismiss the sheet straight
            // away.
            WanIntroCloseBtn.Focus();
        }

        private void WanIntroCloseBtn_Click(object sender, RoutedEventArgs e) => CloseWanIntro();

        private void WanIntroOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the backdrop itself closes the sheet. Clicks that bubble up from the
            // sheet's content have a different `OriginalSource` and are ignored.
            if (ReferenceEquals(e.OriginalSource, WanIntroOverlay)) CloseWanIntro();
        }

        private void CloseWanIntro()
        {
            WanIntroOverlay.Visibility = Visibility.Collapsed;
            // The flag is set before the marker write, so the sheet stays dismissed for this
            // session even if the file write fails and its exception is swallowed.
            _wanIntroSeen = true;
            try { File.WriteAllText(_wanIntroMarkerPath, "seen"); } catch { }
        }

        private void WanFingerprintCopyBtn_Click(object sender, RoutedEventArgs e)
        {
            string fp = CurrentFingerprint();
            // With nothing paired there is nothing to copy, and the label is left unchanged.
            if (fp.Length == 0) return;
            _runtime.ClipboardService.WriteText(fp, false);
            WanFingerprintCopyLabel.Text = _runtime.IsChinese ? "已复制" : "Copied";
            WanFingerprintCopyLabel.Foreground = OkBrush;
            // sticky transient label: every copy press re-arms the hold
            RestartTimer(_wanCopyTimer);
        }

        private void WanResetKeyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Two-step reset. The first press only arms the button, relabels it and starts
            // `_wanResetTimer`. A second press while armed performs the reset.
            if (!_wanResetArmed)
            {
                // two-step inline confirm (never instant)
                _wanResetArmed = true;
                WanResetKeyLabel.Text = _runtime.IsChinese ? "确认重置" : "Confirm";
                WanResetKeyLabel.Foreground = DangerBrush;
                RestartTimer(_wanResetTimer);
                return;
            }
            // The timer is stopped before disarming, so a pending tick cannot act on an
            // already-consumed confirmation.
            _wanResetTimer.Stop();
            DisarmWanReset();
            // Every stored device is removed, which discards all paired credentials and therefore
            // the fingerprint source.
            foreach (var d in _runtime.DeviceStore.ListDevices())
                _runtime.DeviceStore.RemoveDevice(d.DeviceId);
            // fresh pairing code so devices re-pair cleanly
            _runtime.DeviceStore.RefreshPairingCode(MRConstants.PairingTtlSeconds);
            // A forced QR refresh shows the new 300-second pairing code at once, and
            // `RefreshStatus` then redraws the rest of the window.
            RefreshQr(true);
            RefreshStatus();
        }

        private void DisarmWanReset()
        {
            _wanResetArmed = false;
            WanResetKeyLabel.Text = _runtime.IsChinese ? "重置" : "Reset";
            WanResetKeyLabel.Foreground = Ink2Brush;
        }

        private void WanRelayHeaderBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only visibility and the chevron glyph change; the panel's contents persist while
            // collapsed.
            _wanRelayExpanded = !_wanRelayExpanded;
            WanRelayPanel.Visibility = _wanRelayExpanded ? Visibility.Visible : Visibility.Collapsed;
            WanRelayChevron.Text = _wanRelayExpanded ? "\uE70D" : "\uE76C";
        }

        /// <summary>
        /// Values are saved only on focus loss. This pairs with `ApplyWanUi`, which skips
        /// overwriting a focused box.
        /// </summary>
        private void WanSignalBox_LostFocus(object sender, RoutedEventArgs e)
            => _runtime.SetWanSignalUrl(WanSignalBox.Text);

        private void WanRelayBox_LostFocus(object sender, RoutedEventArgs e)
            => _runtime.SetWanRelayEndpoint(WanRelayBox.Text);

        private async void WanTestRelayBtn_Click(object sender, RoutedEventArgs e)
        {
            bool zh = _runtime.IsChinese;
            // The button is disabled so tests cannot overlap. The `finally` block re-enables it on
            // success and on exceptions alike.
            WanTestRelayBtn.IsEnabled = false;
            RenderWanTestResult(zh, testing: true);
            try
            {
                // The test uses the boxes' current text, not the saved values, so unsaved edits
                // can be tried before focus leaves.
                var result = await _runtime.RemoteWan.TestRelayConnectionAsync(WanSignalBox.Text, WanRelayBox.Text);
                // Results are kept in fields so that later calls to `RenderWanTestResult` can
                // redraw the last outcome.
                _wanTestOk = result.Ok;
                _wanTestLatencyMs = result.LatencyMs;
                _wanTestMessage = result.Message ?? string.Empty;
                RenderWanTestResult(zh, testing: false);
            }
            catch (Exception ex)
            {
                _wanTestOk = false;
                // On an exception, `_wanTestLatencyMs` keeps its previous value. It is not shown,
                // though, because the failure branch only displays the message.
                _wanTestMessage = ex.Message;
                // The language is read again here, since it may have changed during the await.
                RenderWanTestResult(_runtime.IsChinese, testing: false);
            }
            finally { WanTestRelayBtn.IsEnabled = true; }
        }

        private void RenderWanTestResult(bool zh, bool testing)
        {
            if (testing)
            {
                WanTestResultText.Foreground = Ink2Brush;
                WanTestResultText.Text = zh ? "测试中…" : "Testing…";
                return;
            }
            // A null `_wanTestOk` means no test has run yet, so the line stays blank.
            if (!_wanTestOk.HasValue)
            {
                WanTestResultText.Foreground = Ink2Brush;
                WanTestResultText.Text = "";
                return;
            }
            if (_wanTestOk.Value)
            {
                WanTestResultText.Foreground = OkBrush;
                WanTestResultText.Text = zh ? $"连接成功 · 延迟 {_wanTestLatencyMs} ms" : $"Connected · {_wanTestLatencyMs} ms";
            }
            else
            {
                WanTestResultText.Foreground = WarnBrush;
                // A failure with a blank message falls back to a generic localised text.
                WanTestResultText.Text = string.IsNullOrWhiteSpace(_wanTestMessage)
                    ? (zh ? "连接失败" : "Connection failed")
                    : _wanTestMessage;
            }
        }

        // Dynamic device rows (deliberately not virtualized).
        // Pending-unlink state changes call this directly, so the arm/revert feels
        // instant, while the signature only rebuilds the panel when something
        // actually differs.
        private void RefreshDevicesList(List<PairedDeviceInfo> devices)
        {
            // Setting the signature to "empty" ensures the next non-empty list never matches and
            // always rebuilds.
            if (devices.Count == 0)
            {
                DevicesEmptyState.Visibility = Visibility.Visible;
                DevicesScroller.Visibility = Visibility.Collapsed;
                _lastDevicesSignature = "empty";
                return;
            }
            DevicesEmptyState.Visibility = Visibility.Collapsed;
            DevicesScroller.Visibility = Visibility.Visible;
            bool zh = _runtime.IsChinese;
            // Current time in epoch seconds with a millisecond fraction, compared against
            // `LastSeen` to get each offline device's age.
            double nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            // The signature captures everything a row shows. For example, zh false, nothing
            // pending and one online phone give "False||A:Pad:True:lan:1200:". `LastSeen` is cast
            // to long, so fractional-second changes alone do not trigger a rebuild; an offline
            // row's age text is part of it, so the row is rebuilt when that text changes.
            string signature = $"{zh}|{_pendingUnlinkDeviceId}|" + string.Join(";",
                devices.Select(d => $"{d.DeviceId}:{d.Name}:{d.IsOnline}:{d.Transport}:{(long)d.LastSeen}:{(d.IsOnline ? "" : FormatLastSeen(nowEpoch - d.LastSeen, zh))}"));
            // The signature is identical, so the existing rows are kept and no rebuild happens.
            if (signature == _lastDevicesSignature) return;
            _lastDevicesSignature = signature;

            DevicesPanel.Children.Clear();
            foreach (var d in devices)
            {
                // Ordinal comparison, so only an exact id match marks the row as pending.
                bool isPending = string.Equals(_pendingUnlinkDeviceId, d.DeviceId, StringComparison.Ordinal);
                var rowBorder = new System.Windows.Controls.Border
                {
                    Height = 56,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 0, 12, 0),
                    Margin = new Thickness(0, 0, 0, 4),
                    Background = isPending ? Surface1Brush : TransparentBrush
                };
                // Pending rows keep a fixed highlight. Only ordinary rows get the hover highlight.
                if (!isPending)
                {
                    rowBorder.MouseEnter += (_, _) => rowBorder.Background = Surface1Brush;
                    rowBorder.MouseLeave += (_, _) => rowBorder.Background = TransparentBrush;
                }

                var grid = new Grid();
                // Three columns: icon (auto), name and status (stretches), buttons (auto).
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var monitor = new System.Windows.Controls.Border
                {
                    Width = 32, Height = 32,
                    CornerRadius = new CornerRadius(8),
                    Background = Surface2Brush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "\uE8EA", FontFamily = IconFont, FontSize = 15,
                        Foreground = d.IsOnline ? IceBrush : Ink2Brush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    }
                };
                Grid.SetColumn(monitor, 0);
                grid.Children.Add(monitor);

                var middle = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 12, 0)
                };
                var nameLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                nameLine.Children.Add(new TextBlock
                {
                    Text = d.Name,
                    FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = Ink1Brush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 210
                });
                if (d.IsOnline)
                {
                    nameLine.Children.Add(new Ellipse
                    {
                        Width = 6, Height = 6,
                        Fill = OkBrush,
                        Margin = new Thickness(8, 1, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                middle.Children.Add(nameLine);

                // A null transport is treated as "lan". Any unrecognised value also shows "Wi-Fi
                // LAN".
                string transport = (d.Transport ?? "lan").ToLowerInvariant() switch
                {
                    "usb" => zh ? "USB 有线" : "USB Cable",
                    "awdl" => "AWDL",
                    "relay" => zh ? "中继连接" : "Relay",
                    _ => "Wi-Fi LAN"
                };
                // Offline rows show the age instead. For example, now 1000 and `LastSeen` 700 give
                // 300 s, which reads "Last seen 5m ago".
                var lastSeenText = d.IsOnline ? (zh ? $"在线 · {transport}" : $"Online · {transport}") : FormatLastSeen(nowEpoch - d.LastSeen, zh);
                middle.Children.Add(new TextBlock
                {
                    Text = lastSeenText,
                    FontSize = 11,
                    Foreground = Ink2Brush,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(middle, 1);
                grid.Children.Add(middle);

                var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The id is copied into a local so the button lambdas capture this row's device.
                string devIdCopy = d.DeviceId;
                if (isPending)
                {
                    // Cancel clears the pending id and stops the revert timer. It then blanks the
                    // signature, so the list rebuilds immediately.
                    trailing.Children.Add(CreateInlineRowButton(zh ? "取消" : "Cancel", Surface2Brush, Ink1Brush, () =>
                    {
                        _pendingUnlinkDeviceId = null;
                        _unlinkRevertTimer.Stop();
                        _lastDevicesSignature = "";
                        RefreshDevicesList(_runtime.DeviceStore.ListDevices());
                    }));
                    var unlink = CreateInlineRowButton(zh ? "解除配对" : "Unlink", DangerSoftBrush, DangerBrush, () =>
                    {
                        // Pending state is cleared and the timer stopped before removal, so a
                        // later rebuild draws no leftover confirm buttons.
                        _pendingUnlinkDeviceId = null;
                        _unlinkRevertTimer.Stop();
                        _runtime.DeviceStore.RemoveDevice(devIdCopy);
                    });
                    unlink.Margin = new Thickness(6, 0, 0, 0);
                    trailing.Children.Add(unlink);
                }
                else
                {
                    trailing.Children.Add(CreateInlineRowButton(zh ? "解除" : "Unlink", TransparentBrush, Ink2Brush, () =>
                    {
                        // Arming replaces any previously pending id, so at most one row shows the
                        // Cancel/Unlink pair.
                        _pendingUnlinkDeviceId = devIdCopy;
                        // renews the revert window on each re-arm — never stacks
                        RestartTimer(_unlinkRevertTimer);
                        // The blank signature forces the rebuild that swaps this row into its
                        // confirm state.
                        _lastDevicesSignature = "";
                        RefreshDevicesList(_runtime.DeviceStore.ListDevices());
                    }));
                }
                Grid.SetColumn(trailing, 2);
                grid.Children.Add(trailing);

                rowBorder.Child = grid;
                DevicesPanel.Children.Add(rowBorder);
            }
        }

        // Button template: rounded Border bound to the button's Background
        // (and optionally Padding) around a centered ContentPresenter.
        private static ControlTemplate MakeButtonTemplate(double radius, bool withPadding)
        {
            // The template is built in code. Binding to TemplatedParent lets each button's own
            // Background, and optionally its Padding, show through the rounded border.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            if (withPadding) border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            return template;
        }

        private static Button CreateInlineRowButton(string text, SolidColorBrush bg, SolidColorBrush fg, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                Background = bg,
                Foreground = fg,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 5, 10, 5),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Template = MakeButtonTemplate(7, withPadding: true)
            };
            // The click wraps the caller's action, so every row button uses the same simple
            // callback shape.
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Age thresholds: under 90 s reads "Just now", then minutes, hours and days, each using
        /// Math.Round. Its default banker's rounding means 5400 s (1.5 h) reads 2h and 9000 s (2.5
        /// h) also reads 2h.
        /// </summary>
        private static string FormatLastSeen(double ageSeconds, bool zh)
        {
            if (ageSeconds < 90) return zh ? "刚刚连接" : "Just now";
            if (ageSeconds < 3600) { int min = (int)Math.Round(ageSeconds / 60); return zh ? $"上次连接 · {min} 分钟前" : $"Last seen {min}m ago"; }
            if (ageSeconds < 86400) { int hr = (int)Math.Round(ageSeconds / 3600); return zh ? $"上次连接 · {hr} 小时前" : $"Last seen {hr}h ago"; }
            int day = (int)Math.Round(ageSeconds / 86400); return zh ? $"上次连接 · {day} 天前" : $"Last seen {day}d ago";
        }

        // ------------------------------------------------------------------
        // 1Hz timer: countdown + UIPI re-check + QR refresh on expiry
        // ------------------------------------------------------------------

        private void UpdateCountdownAndRefreshIfExpired()
        {
            // Hidden windows skip the whole tick, including the UIPI re-check.
            if (!IsVisible) return;
            _runtime.InputEngine.RefreshUipiStatus();
            // Without a current pairing URI there is no countdown to show, so only the status is
            // refreshed.
            if (string.IsNullOrEmpty(_currentUri)) { RefreshStatus(); return; }

            var record = _runtime.DeviceStore.CurrentPairingRecord();
            // A missing, used or expired record forces a new QR. The countdown is not updated on
            // this tick.
            if (record is null || record.Used || record.IsExpired(default))
            {
                RefreshQr(true);
                return;
            }
            UpdateCountdownVisuals(record.RemainingSeconds());
        }

        private void UpdateCountdownVisuals(int seconds)
        {
            // Seconds are clamped to the 300-second window and formatted as mm:ss, so 75 shows
            // "01:15".
            int clamped = Math.Clamp(seconds, 0, 300);
            CountdownText.Text = $"{clamped / 60:D2}:{clamped % 60:D2}";

            // The last 15 seconds switch both the text and the ring to the warn colour.
            bool expiring = clamped <= 15;
            CountdownText.Foreground = expiring ? WarnBrush : Ink2Brush;
            CountdownArc.Stroke = expiring ? WarnBrush : IceBrush;
            // The fill fraction is the remaining share of 300 seconds, so 150 seconds draws half a
            // ring.
            CountdownArc.Data = BuildArcGeometry(7, 7, 5.8, clamped / 300.0);
        }

        private static Geometry BuildArcGeometry(double cx, double cy, double r, double fraction)
        {
            // At 0.005 or below (1.5 s of 300) no arc is drawn.
            if (fraction <= 0.005) return Geometry.Empty;
            // The fraction is capped below 1, because an arc whose end point equals its start
            // point renders nothing, and a full ring would vanish.
            double clamped = Math.Min(0.999, fraction);
            // With the start at 12 o'clock, fraction 0.25 gives angle 0, so the arc ends at (cx +
            // r, cy), the 3 o'clock point.
            double angle = clamped * 2 * Math.PI - Math.PI / 2; // start at 12 o'clock
            var figure = new PathFigure { StartPoint = new Point(cx, cy - r), IsClosed = false };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)),
                Size = new Size(r, r),
                IsLargeArc = clamped > 0.5,
                SweepDirection = SweepDirection.Clockwise,
            });
            var g = new PathGeometry();
            g.Figures.Add(figure);
            // The geometry is frozen so it cannot be modified later and WPF can skip change
            // tracking on it.
            g.Freeze();
            return g;
        }
    }
}
