/*
 * Drives the pairing window's text and status display. ApplyLocalizationAndPrefs rewrites the
 * window's localized labels for the current language and preferences, then hands off to
 * RefreshStatus. RefreshStatus gathers channel readiness, service health, the device list and UIPI
 * blocking, passes them to HPOnboardingPolicy.Evaluate, and renders the hero status, channel
 * pills, health alert and device list from the result. A background firewall probe started from
 * RefreshStatus reports back on the dispatcher and re-enters RefreshStatus when its result
 * changes. When pairing may be shown, RefreshStatus calls RefreshQr, which shares _currentUri,
 * _currentPin, _lastRenderedToken and _lastRenderedIp with it to decide when the QR bitmap must be
 * redrawn.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using HiddenPadWin.Core;
using HiddenPadWin.Protocol;
using HiddenPadWin.Profiles;

namespace HiddenPadWin.UI
{
    public partial class PairingWindow
    {
        /// <summary>
        /// Reapplies every language-dependent string and preference-driven control state, reading
        /// _runtime.IsChinese once so all labels switch together. It touches WPF elements directly,
        /// so it must run on the UI thread. It ends by calling RefreshStatus, so the status texts
        /// that method writes also come out in the new language.
        /// </summary>
        private void ApplyLocalizationAndPrefs()
        {
            bool isCn = _runtime.IsChinese;
            var profile = _runtime.Profile;
            Title = profile.FullDisplayName(isCn);
            RailWordmark.Text = isCn ? profile.DisplayNameZh : profile.DisplayName;
            NavConnectLabel.Text = isCn ? "连接" : "Connect";
            NavGalleryLabel.Text = isCn ? "图库" : "Gallery";
            NavDevicesLabel.Text = isCn ? "设备" : "Devices";
            NavSettingsLabel.Text = isCn ? "设置" : "Settings";
            GallerySectionTitle.Text = isCn ? "伴侣图库" : "Media Gallery";
            GalleryMarqueeLabel.Text = isCn ? "框选" : "Select";
            GalleryMarqueeBtn.ToolTip = isCn ? "开启后从任意图片上拖动也可框选多张" : "When on, drag from anywhere (even over thumbnails) to marquee-select";
            GalleryOpenFolderLabel.Text = isCn ? "打开目录" : "Open Folder";
            // The gallery clear button is two-step. While _galleryClearArmed is set, the label
            // shows the confirm wording in DangerBrush, and switching language keeps that armed
            // look instead of resetting it.
            GalleryClearLabel.Text = _galleryClearArmed
                ? (isCn ? "确认清空" : "Confirm Clear")
                : (isCn ? "清空" : "Clear");
            GalleryClearLabel.Foreground = _galleryClearArmed ? DangerBrush : Ink2Brush;
            GallerySelectAllLabel.Text = isCn ? "全选" : "All";
            GalleryBatchDeleteLabel.Text = isCn ? "删除" : "Delete";
            GalleryClearSelLabel.Text = isCn ? "取消" : "Done";
            GalleryEmptyTitle.Text = isCn ? "还没有收到图片" : "No Received Images Yet";
            GalleryEmptySub.Text = isCn
                ? "从 iPhone 或 Mac 传来的图片会自动保存在这里，支持框选多张、批量复制或直接拖入任意应用。"
                : "Images received from iPhone or Mac are kept here. Drag to marquee-select, batch copy, or drag straight into any app.";
            // Emptied before the gallery updates below, in the same way _lastDevicesSignature is
            // emptied just before RefreshStatus at the end.
            _lastGallerySignature = "";
            UpdateGalleryBadges();
            UpdateGallerySelectionBar();
            // The gallery list is rebuilt only when its tab is showing. Otherwise only the badges
            // and the selection bar are refreshed here.
            if (TabGallery.Visibility == Visibility.Visible) RefreshGalleryList();
            DevicesSectionTitle.Text = isCn ? "已配对设备" : "Paired Devices";
            DevicesEmptyTitle.Text = isCn ? "尚未配对任何 iPhone" : "No Paired iPhones Yet";
            DevicesEmptySub.Text = isCn
                ? "前往「连接」页面扫描二维码即可安全绑定设备。"
                : "Open the Connect tab and scan the QR code to pair securely.";
            SettingsSectionTitle.Text = isCn ? "设置" : "Settings";
            LangRowTitle.Text = isCn ? "界面语言" : "Language";
            LangRowSub.Text = isCn ? "实时切换窗口与系统托盘语言" : "Switch window & tray language instantly";
            HideCloseRowTitle.Text = isCn ? "关闭窗口时最小化到托盘" : "Hide to tray on close";
            HideCloseRowSub.Text = isCn ? "保持后台连接服务持续在线" : "Keep companion active in system tray";
            MdnsRowTitle.Text = isCn ? "mDNS 局域网自动发现" : "mDNS LAN Auto-Discovery";
            MdnsRowSub.Text = isCn ? "通过 Bonjour 自动向附近 iPhone 广播本机" : "Advertise host automatically over Bonjour";
            AdminModeRowTitle.Text = isCn ? "本机弹窗辅助" : "Local dialog help";
            ApplyAdminModeUi(isCn);
            CopyUriSettingsLabel.Text = isCn ? "复制配对链接" : "Copy Pair URI";
            HideToTraySettingsLabel.Text = isCn ? "隐藏到托盘" : "Hide to Tray";
            SettingsNetHeader.Text = isCn ? "网络与安全" : "Network & Security";
            SettingsSecurityDetail.Text = isCn ? "配对密钥已使用 Windows DPAPI (CurrentUser) 加密存储" : "Device secrets encrypted at rest with Windows DPAPI (CurrentUser)";
            ApplyUpdateUi(isCn);
            SpeakerTitleText.Text = isCn ? "无线扬声器" : "Wireless Speaker";
            PinLabelText.Text = isCn ? "配对码" : "PIN";
            LanChannelText.Text = isCn ? "局域网" : "LAN";
            // The USB label reads the same in both languages.
            UsbChannelText.Text = "USB";
            HotspotChannelText.Text = isCn ? "热点" : "Hotspot";
            RemoteChannelText.Text = isCn ? "远程 5G" : "Remote 5G";
            FixFirewallButton.Content = isCn ? "允许局域网连接" : "Allow LAN";
            ElevateAlertButton.Content = isCn ? "弹窗辅助" : "Dialog help";
            QrOfflineTitle.Text = isCn ? "当前无法连接" : "No Network Available";
            QrOfflineBody.Text = isCn ? "请连接 Wi-Fi、插 USB 线或开启热点后重试" : "Connect Wi-Fi, USB cable, or Hotspot and retry";
            FirewallExplainTitle.Text = isCn ? "允许局域网连接" : "Allow Local Network Access";
            // The text interpolates the live TCP and UDP ports from _runtime, so it must be
            // reapplied if those ports change. Port 5353 is the standard mDNS port.
            FirewallExplainBody.Text = isCn
                ? $"黑灯触控板需要为当前程序放行本地子网入站规则（TCP {_runtime.TcpPort}、UDP {_runtime.UdpPort} 与 mDNS 5353），以便同网 iPhone 自动发现并直连此电脑。"
                : $"HiddenPad needs Windows Firewall inbound rules on your local subnet (TCP {_runtime.TcpPort}, UDP {_runtime.UdpPort}, and mDNS 5353) so your iPhone can discover and connect to this PC.";
            FirewallExplainNote.Text = isCn
                ? "点击下方「允许局域网连接」后将弹出 Windows 系统权限确认框（UAC）。若选择取消，不会修改系统设置，仍可随时重试或改用 USB 直连。"
                : "Clicking \"Allow LAN Connection\" will open a Windows UAC prompt. If you cancel, nothing is changed and you can retry anytime or connect via USB.";
            FirewallConfirmLaterLabel.Text = isCn ? "稍后设置" : "Set Up Later";
            FirewallConfirmAllowLabel.Text = isCn ? "允许局域网连接" : "Allow LAN Connection";

            WanGroupTitle.Text = isCn ? "远程访问（5G 跨网）" : "Remote Access (5G WAN)";
            WanMasterTitle.Text = isCn ? "允许 5G 远程访问" : "Allow 5G Remote Access";
            WanMasterSub.Text = isCn ? "关闭后 iPhone 无法通过蜂窝网络连接本机" : "When off, iPhone cannot reach this PC over cellular";
            KeepAwakeTitle.Text = isCn ? "远程待命（息屏不休眠）" : "Remote Standby (stay awake)";
            KeepAwakeSub.Text = isCn ? "息屏后仍保持远程可连，仅接电源时生效" : "Keeps the host reachable with the display off (AC power only)";
            WanLinkTitle.Text = isCn ? "链路状态" : "Link";
            WolTitle.Text = isCn ? "网卡唤醒能力" : "Wake-on-LAN";
            WanRelayTitle.Text = isCn ? "自定义中继节点" : "Custom Relay Nodes";
            WanRelaySub.Text = isCn ? "默认零配置信令，可切换自建商用节点" : "Zero-config signaling by default; point to your own relay";
            WanSignalLabel.Text = isCn ? "信令地址" : "Signal URL";
            WanRelayLabel.Text = isCn ? "中继地址" : "Relay URL";
            WanTestRelayLabel.Text = isCn ? "测试连接" : "Test Connection";
            WanFingerprintCopyLabel.Text = isCn ? "复制" : "Copy";
            // Mirrors the gallery clear button. While _wanResetArmed is set, the reset label shows
            // confirm wording in DangerBrush.
            WanResetKeyLabel.Text = _wanResetArmed
                ? (isCn ? "确认重置" : "Confirm")
                : (isCn ? "重置" : "Reset");
            WanResetKeyLabel.Foreground = _wanResetArmed ? DangerBrush : Ink2Brush;
            WanFingerprintCopyBtn.ToolTip = isCn ? "复制密钥指纹" : "Copy key fingerprint";
            WanResetKeyBtn.ToolTip = isCn ? "解除全部已配对设备并重新生成配对码" : "Unlink all paired devices and rotate the pairing code";
            WanIntroTitle.Text = isCn ? "端到端加密远程访问" : "End-to-End Encrypted Remote Access";
            WanIntroBody.Text = isCn ? "密钥仅存本机，绝不上传服务器。中继只转发密文，服务器无法解密；可随时关闭并重置密钥。" : "Keys stay on this PC and are never uploaded. The relay only forwards ciphertext it cannot decrypt. Turn it off and reset keys anytime.";
            WanIntroFpLabel.Text = isCn ? "密钥指纹（可与 iPhone / Mac 端比对）" : "Key fingerprint (compare with iPhone / Mac)";
            WanIntroCloseLabel.Text = isCn ? "知道了" : "Got it";

            MinimizeCaptionBtn.ToolTip = isCn ? "最小化" : "Minimize";
            UpdateMaximizeCaptionVisual(isCn);
            // The close button's tooltip follows the HideToTrayOnClose preference: with it on,
            // closing hides to the tray; with it off, the tooltip says Quit.
            CloseCaptionBtn.ToolTip = _runtime.Prefs.HideToTrayOnClose ? (isCn ? "隐藏到托盘" : "Hide to tray") : (isCn ? "退出" : "Quit");
            RefreshQrButton.ToolTip = isCn ? "刷新二维码与配对码" : "Refresh QR & PIN";
            PinPillButton.ToolTip = isCn ? "点击复制 6 位配对码" : "Click to copy 6-digit PIN";
            LanIpPillButton.ToolTip = isCn ? "点击复制配对链接" : "Click to copy Pair URI";

            // The active language button gets the IceBrush fill with OnIceBrush text, and the
            // other becomes transparent with Ink2Brush text.
            LangZhBtn.Background = isCn ? IceBrush : TransparentBrush;
            LangZhBtn.Foreground = isCn ? OnIceBrush : Ink2Brush;
            LangEnBtn.Background = isCn ? TransparentBrush : IceBrush;
            LangEnBtn.Foreground = isCn ? Ink2Brush : OnIceBrush;

            HideOnCloseToggle.IsChecked = _runtime.Prefs.HideToTrayOnClose;
            MdnsToggle.IsChecked = _runtime.Prefs.MdnsEnabled;
            // Redraws the relay test result in the new language. The second argument is true
            // whenever the test button is currently disabled.
            RenderWanTestResult(isCn, WanTestRelayBtn.IsEnabled == false);
            // Emptied just before RefreshStatus, which passes the device list to
            // RefreshDevicesList.
            _lastDevicesSignature = "";
            RefreshStatus();
        }

        /// <summary>
        /// Builds or reuses the pairing URI, PIN and QR. force is passed to TryBuildPairingUri and
        /// also forces a bitmap redraw. If no URI can be built, or no record comes back, every
        /// cached pairing field is blanked and the offline box is shown. Because the cache is
        /// blank, the next successful call always redraws.
        /// </summary>
        public void RefreshQr(bool force)
        {
            if (!_runtime.TryBuildPairingUri(force, out var uri, out var record, out var ip) || record is null)
            {
                _currentUri = "";
                _currentPin = "";
                _lastRenderedToken = "";
                _lastRenderedIp = "";
                QrImage.Source = null;
                PairPinText.Text = "—";
                LanIpText.Text = _runtime.IsChinese ? "无可用地址" : "Offline";
                // A non-positive UDP port is shown as a dash rather than a number.
                UdpPortCaption.Text = _runtime.UdpPort > 0 ? $"UDP {_runtime.UdpPort}" : "UDP —";
                ApplyPairingAvailabilityUi(canShowPairing: false);
                return;
            }

            _currentUri = uri;
            _currentPin = record.Pin ?? "";
            // A six-character PIN is split into two groups for readability, so "123456" becomes
            // "123 456". Any other length, including an empty string from a null Pin, shows a
            // dash.
            PairPinText.Text = _currentPin.Length == 6 ? _currentPin.Substring(0, 3) + " " + _currentPin[3..] : "—";
            ApplyPairingAvailabilityUi(canShowPairing: true);
            // The QR bitmap is regenerated only when forced, when the token differs from the last
            // one drawn, or when the IP differs by ordinal comparison. Otherwise repeated status
            // refreshes reuse the existing image, while the address text and countdown below are
            // still updated on every call.
            if (force || record.Token != _lastRenderedToken || !string.Equals(ip, _lastRenderedIp, StringComparison.Ordinal))
            {
                _lastRenderedToken = record.Token;
                _lastRenderedIp = ip;
                RenderQrBitmap(uri);
            }

            LanIpText.Text = $"{ip}:{_runtime.TcpPort}";
            UdpPortCaption.Text = $"UDP {_runtime.UdpPort}";
            UpdateCountdownVisuals(record.RemainingSeconds(null));
        }

        /// <summary>
        /// Switches the whole pairing area between two modes. The QR card, glow, countdown, PIN
        /// pill, address pill and UDP caption all appear together, and the offline box appears only
        /// when they are hidden. The copy-URI settings button is also disabled and dimmed to 0.45
        /// opacity.
        /// </summary>
        private void ApplyPairingAvailabilityUi(bool canShowPairing)
        {
            QrCardBox.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            QrGlowBorder.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            QrOfflineBox.Visibility = canShowPairing ? Visibility.Collapsed : Visibility.Visible;
            CountdownBar.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            PinPillButton.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            LanIpPillButton.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            UdpPortCaption.Visibility = canShowPairing ? Visibility.Visible : Visibility.Collapsed;
            CopyUriSettingsBtn.IsEnabled = canShowPairing;
            CopyUriSettingsBtn.Opacity = canShowPairing ? 1.0 : 0.45;
        }

        /// <summary>
        /// Starts an inbound firewall rule check on a worker thread without blocking the UI.
        /// MSIX-packaged builds skip the probe and are treated as Allowed. No probe starts while
        /// one is running or while a firewall fix is in progress.
        /// </summary>
        private void TriggerFirewallProbeAsync()
        {
            if (MsixPackagingHelper.IsPackagedMsix())
            {
                _firewallState = HPFirewallProbeState.Allowed;
                return;
            }
            if (_firewallProbeInFlight || _firewallFixRunning)
            {
                return;
            }
            _firewallProbeInFlight = true;
            // Only the first check shows Checking. On a re-probe, the previous result stays in
            // place until the new one arrives.
            if (_firewallState == HPFirewallProbeState.NotYetChecked)
            {
                _firewallState = HPFirewallProbeState.Checking;
            }
            // The probe result is marshaled back with Dispatcher.BeginInvoke, so both the
            // _firewallProbeInFlight flag and _firewallState are written only on the UI thread.
            // RefreshStatus runs only if the state actually changed and the window is visible.
            _ = Task.Run(() =>
            {
                var probed = ProbeInboundFirewallRule();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _firewallProbeInFlight = false;
                    if (_firewallState != probed)
                    {
                        _firewallState = probed;
                        if (IsVisible)
                        {
                            RefreshStatus();
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// Recomputes the whole connection picture on each call and renders it. The order matters:
        /// the verified-device check and device choice come first, then the policy evaluation that
        /// every later branch reads. Pairing fields are handled last, because RefreshQr may be
        /// called at the end.
        /// </summary>
        public void RefreshStatus()
        {
            bool isCn = _runtime.IsChinese;
            var (hasLan, hasUsb, hasHotspot) = NetworkInterfaces.GetChannelReadiness();
            var reachable = NetworkInterfaces.TryBestReachableIPv4(out var bestIp);
            string activeAdapter = reachable ? NetworkInterfaces.ActiveLanAdapterName() : (isCn ? "离线" : "Offline");

            // Services count as ready only if both the HTTP and UDP servers report running and
            // both ports are positive.
            bool servicesOk = _runtime.HttpServer.IsRunning && _runtime.UdpServer.IsRunning && _runtime.TcpPort > 0 && _runtime.UdpPort > 0;
            // A local channel counts only if at least one of LAN, USB or hotspot is up and a
            // reachable IPv4 address was also found.
            bool legacyChannelReady = (hasLan || hasUsb || hasHotspot) && reachable;
            // Any of the three WAN link states counts as a remote connection. Every other value,
            // including null, counts as none.
            bool remoteConnected = _runtime.WanLinkState is "ipv6" or "p2p" or "relay";
            // When no IPv4 address is reachable, the settings line leaves out the IP and shows the
            // offline adapter text instead.
            SettingsNetDetail.Text = reachable
                ? $"{activeAdapter} · {bestIp} · TCP {_runtime.TcpPort} · UDP {_runtime.UdpPort} · {_runtime.Profile.BonjourTcpService}"
                : $"{activeAdapter} · TCP {_runtime.TcpPort} · UDP {_runtime.UdpPort} · {_runtime.Profile.BonjourTcpService}";

            var devices = _runtime.DeviceStore.ListDevices();
            // Clears the pointer verification when UIPI is blocking input, or when no online
            // device with the verified id still has a live UDP client. The user must then verify
            // again after a drop.
            if (_runtime.InputEngine.IsInputBlockedByUipi || !devices.Any(d => d.IsOnline && d.DeviceId == _verifiedDeviceId && _runtime.UdpServer.HasLiveClient(d.DeviceId)))
            {
                _verifiedDeviceId = null;
            }
            // Picks the device to display in priority order: first the verified device, then any
            // online device with a live UDP client, then any online device at all. The result is
            // null if none are online.
            var onlineDevice = devices.FirstOrDefault(d => d.IsOnline && d.DeviceId == _verifiedDeviceId)
                ?? devices.FirstOrDefault(d => d.IsOnline && _runtime.UdpServer.HasLiveClient(d.DeviceId))
                ?? devices.FirstOrDefault(d => d.IsOnline);
            // The pairing channel and the pair URI both come from the local channel plus service
            // checks. A paired device means at least one stored device exists. A fresh live session
            // requires the chosen device to have a live UDP client. Verified control requires it to
            // be the verified device with no UIPI block, and a UIPI block restricts control.
            var state = HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(
                HasReachablePairingChannel: legacyChannelReady && servicesOk,
                HasValidPairUri: legacyChannelReady && servicesOk,
                HasActiveRemoteSession: remoteConnected && onlineDevice is not null,
                HasPairedDevice: devices.Count > 0,
                HasFreshLiveSession: onlineDevice is not null && _runtime.UdpServer.HasLiveClient(onlineDevice.DeviceId),
                ControlVerified: onlineDevice is not null && onlineDevice.DeviceId == _verifiedDeviceId && !_runtime.InputEngine.IsInputBlockedByUipi,
                IsControlRestricted: _runtime.InputEngine.IsInputBlockedByUipi));
            // The verify button appears only in the ConnectedPendingVerification state.
            VerifyPointerButton.Visibility = state.State == HPOnboardingReadinessState.ConnectedPendingVerification
                ? Visibility.Visible : Visibility.Collapsed;
            VerifyPointerButton.Content = isCn ? "用手机或 iPad 移动光标，点这里验证" : "Move the pointer from your device and click here";

            // The policy decides whether pairing is shown. When it is, the address pill uses the
            // freshly found best IP, which can differ from the one RefreshQr last drew.
            ApplyPairingAvailabilityUi(state.CanShowPairingCode);
            if (state.CanShowPairingCode)
            {
                LanIpText.Text = $"{bestIp}:{_runtime.TcpPort}";
                UdpPortCaption.Text = $"UDP {_runtime.UdpPort}";
            }

            // The states that name a device also require onlineDevice to be non-null. If it is
            // null, they fall through to the final waiting-to-pair branch.
            if (state.State == HPOnboardingReadinessState.Controllable && onlineDevice is not null)
            {
                HeroStatusDot.Fill = OkBrush;
                HeroStatusTitle.Text = isCn ? "已连接 · " + onlineDevice.Name : "Connected · " + onlineDevice.Name;
                HeroSubtitle.Text = isCn ? "已验证指针点击。键盘和剪贴板可分别在使用时确认。" : "Pointer click verified. Test typing and clipboard separately.";
                RailStatusDot.Fill = OkBrush;
                RailDeviceName.Text = onlineDevice.Name;
                RailDeviceName.Foreground = Ink1Brush;
            }
            else if (state.State == HPOnboardingReadinessState.ControlRestricted && onlineDevice is not null)
            {
                HeroStatusDot.Fill = WarnBrush;
                HeroStatusTitle.Text = isCn ? "控制受限 · " + onlineDevice.Name : "Control Restricted · " + onlineDevice.Name;
                // Packaged builds get a hint to switch windows manually, while other builds point
                // to the phone's switch-back action.
                HeroSubtitle.Text = MsixPackagingHelper.IsPackagedMsix()
                    ? (isCn ? "当前前台为管理员窗口，Windows 暂拦截远程输入；切回普通窗口即可恢复。" : "An elevated window is blocking remote input via Windows UIPI. Switch back to a standard window to resume.")
                    : (isCn ? "当前前台为管理员窗口，Windows 暂拦截远程输入；请在手机点「一键切回」。" : "An elevated window is blocking remote input via Windows UIPI. Tap Switch Back on the phone.");
                RailStatusDot.Fill = WarnBrush;
                RailDeviceName.Text = onlineDevice.Name;
                RailDeviceName.Foreground = Ink1Brush;
            }
            else if (state.State == HPOnboardingReadinessState.ChannelUnavailable)
            {
                HeroStatusDot.Fill = WarnBrush;
                // ChannelUnavailable is split by cause. These texts replace the QR offline title
                // and body that ApplyLocalizationAndPrefs set, so the offline box names the actual
                // reason.
                if (!servicesOk)
                {
                    HeroStatusTitle.Text = isCn ? "服务尚未就绪" : "Service Not Running";
                    HeroSubtitle.Text = isCn ? "本地连接监听服务尚未启动，暂不生成二维码与配对码。" : "Local companion listeners are not active yet; pairing QR and PIN are hidden.";
                    QrOfflineTitle.Text = isCn ? "服务未启动" : "Service Paused";
                    QrOfflineBody.Text = isCn ? "启动本地监听后将自动生成配对二维码" : "Start local service to generate a pairing QR code";
                    RailDeviceName.Text = isCn ? "未启动" : "Stopped";
                }
                else
                {
                    HeroStatusTitle.Text = isCn ? "当前无法连接" : "No Network Channel";
                    // When only the remote link is up, the subtitle explains that existing control
                    // still works but new pairing needs a local network.
                    HeroSubtitle.Text = remoteConnected
                        ? (isCn ? "本地 Wi-Fi / USB 不可用，仅远程 5G 通道在线；恢复本地网络后可扫码新增设备。" : "Local Wi-Fi / USB unavailable (5G Remote active). Reconnect LAN or USB to pair new devices.")
                        : (isCn ? "未检测到可用的 Wi-Fi、USB 或热点连接，接入网络后将自动生成配对二维码。" : "No Wi-Fi, USB, or Hotspot network detected. Connect to a network to generate a pairing QR code.");
                    QrOfflineTitle.Text = isCn ? "当前无法连接" : "No Network Available";
                    QrOfflineBody.Text = isCn ? "请连接 Wi-Fi、插 USB 线或开启热点后重试" : "Connect Wi-Fi, USB cable, or Hotspot and retry";
                    RailDeviceName.Text = isCn ? "无网络" : "Offline";
                }
                RailStatusDot.Fill = WarnBrush;
                RailDeviceName.Foreground = Ink2Brush;
            }
            else if (state.State == HPOnboardingReadinessState.PairedAwaitingConnection)
            {
                HeroStatusDot.Fill = IceBrush;
                HeroStatusTitle.Text = isCn ? "已配对，等待手机连接" : "Paired — Waiting for Phone";
                HeroSubtitle.Text = isCn ? "打开 iPhone 或 iPad 上的黑灯触控板即可自动重连，或扫描左侧二维码添加新设备。" : "Open HiddenPad on your iPhone to reconnect, or scan the QR code to add another device.";
                RailStatusDot.Fill = Ink3Brush;
                RailDeviceName.Text = isCn ? "等待连接" : "Waiting";
                RailDeviceName.Foreground = Ink2Brush;
            }
            else if (state.State == HPOnboardingReadinessState.ConnectedPendingVerification && onlineDevice is not null)
            {
                HeroStatusDot.Fill = IceBrush;
                HeroStatusTitle.Text = isCn ? "已连接 · " + onlineDevice.Name + "（待验证）" : "Connected · " + onlineDevice.Name;
                HeroSubtitle.Text = isCn ? "请用已连接的设备点击下方按钮。" : "Click below using your connected device.";
                RailStatusDot.Fill = OkBrush;
                RailDeviceName.Text = onlineDevice.Name;
                RailDeviceName.Foreground = Ink1Brush;
            }
            else
            {
                HeroStatusDot.Fill = IceBrush;
                HeroStatusTitle.Text = isCn ? "等待扫码配对" : "Waiting to Pair";
                HeroSubtitle.Text = isCn ? "用 iPhone 或 iPad 扫描左侧二维码，即可通过局域网直连控制这台电脑。" : "Open the companion app on iPhone and scan the QR code over Wi-Fi LAN.";
                RailStatusDot.Fill = Ink3Brush;
                RailDeviceName.Text = isCn ? "等待连接" : "Waiting";
                RailDeviceName.Foreground = Ink2Brush;
            }

            // The local channel pills all use the Link0 brushes. ApplyChannelPill receives each
            // one's readiness flag.
            ApplyChannelPill(LanChannelPill, LanChannelDot, LanChannelText, hasLan, Link0Brush, Link0SoftBrush);
            ApplyChannelPill(UsbChannelPill, UsbChannelDot, UsbChannelText, hasUsb, Link0Brush, Link0SoftBrush);
            ApplyChannelPill(HotspotChannelPill, HotspotChannelDot, HotspotChannelText, hasHotspot, Link0Brush, Link0SoftBrush);

            // remote 5G tri-state link quality pill
            var (remoteConn, remoteDot, remoteSoft) = _runtime.WanLinkState switch
            {
                "ipv6" => (true, Link1Brush, Link1SoftBrush),
                "p2p" => (true, Link2Brush, Link2SoftBrush),
                "relay" => (true, Link3Brush, Link3SoftBrush),
                _ => (false, Link0Brush, Link0SoftBrush)
            };
            // For the remote pill, each WAN link kind gets its own brush pair. Any other state is
            // drawn as disconnected with the same Link0 brushes as the local pills.
            ApplyChannelPill(RemoteChannelPill, RemoteChannelDot, RemoteChannelText, remoteConn, remoteDot, remoteSoft);
            ApplyWanUi(isCn);

            bool msixPackaged = MsixPackagingHelper.IsPackagedMsix();
            // This is the only place RefreshStatus starts a probe, and only for unpackaged builds
            // that have never been checked.
            if (!msixPackaged && _firewallState == HPFirewallProbeState.NotYetChecked)
            {
                TriggerFirewallProbeAsync();
            }

            // Both action buttons are hidden first, so at most the one branch chosen below shows a
            // button again.
            FixFirewallButton.Visibility = Visibility.Collapsed;
            ElevateAlertButton.Visibility = Visibility.Collapsed;

            // The alert row shows a single message chosen in priority order: no network, firewall
            // rule missing, firewall check failed, then UIPI blocking. Otherwise the row is
            // hidden.
            if (!legacyChannelReady)
            {
                HealthAlertRow.Visibility = Visibility.Visible;
                HealthAlertText.Text = isCn
                    ? "未检测到可用网络，请连 Wi-Fi、插 USB 线或开启热点。"
                    : "No network found. Connect Wi-Fi, USB cable, or Hotspot.";
            }
            else if (!msixPackaged && _firewallState == HPFirewallProbeState.Missing)
            {
                HealthAlertRow.Visibility = Visibility.Visible;
                FixFirewallButton.Visibility = Visibility.Visible;
                HealthAlertText.Text = isCn
                    ? "防火墙尚未放行本地入站连接，手机可能无法发现本机。"
                    : "Firewall inbound rule missing; phone discovery may be blocked.";
            }
            else if (!msixPackaged && _firewallState == HPFirewallProbeState.Failed)
            {
                HealthAlertRow.Visibility = Visibility.Visible;
                FixFirewallButton.Visibility = Visibility.Visible;
                HealthAlertText.Text = isCn
                    ? "无法验证 Windows 防火墙状态，如手机无法发现可手动放行本地连接。"
                    : "Could not verify Windows Firewall rules. Allow LAN access if your phone cannot discover this PC.";
            }
            else if (_runtime.InputEngine.IsInputBlockedByUipi)
            {
                // If the blocked app's name is blank, a generic elevated-window label is used
                // instead.
                string target = string.IsNullOrWhiteSpace(_runtime.InputEngine.UipiBlockedAppName) ? (isCn ? "管理员窗口" : "Admin app") : _runtime.InputEngine.UipiBlockedAppName;
                HealthAlertRow.Visibility = Visibility.Visible;
                // The elevate button is offered only when this process is not already elevated and
                // the build is not MSIX-packaged.
                ElevateAlertButton.Visibility = _runtime.InputEngine.IsRunningElevated || msixPackaged ? Visibility.Collapsed : Visibility.Visible;
                HealthAlertText.Text = msixPackaged
                    ? (isCn ? $"「{target}」为管理员窗口，Windows 暂拦截远程键鼠；可在 iPhone 一键切回普通窗口。" : $"\"{target}\" is elevated (Windows UIPI paused remote input). Switch back to a standard window from iPhone.")
                    : (isCn ? $"「{target}」为管理员窗口，Windows 暂拦截远程键鼠；可在 iPhone 一键切回普通窗口。" : $"\"{target}\" is elevated (Windows UIPI paused remote input). Use Switch Back on iPhone.");
            }
            else
            {
                HealthAlertRow.Visibility = Visibility.Collapsed;
            }

            ApplyAdminModeUi(isCn);
            UpdateSpeakerCard(isCn);
            // The device count badge counts all stored devices, not just the online ones.
            DevicesCountBadge.Text = devices.Count.ToString();

            RefreshDevicesList(devices);

            // When pairing must be hidden, the cached URI, PIN, token and IP are blanked and the
            // QR image is dropped. Returning here skips the record check, and the empty
            // _currentUri makes the next allowed refresh take the forced path below.
            if (!state.CanShowPairingCode)
            {
                _currentUri = "";
                _currentPin = "";
                _lastRenderedToken = "";
                _lastRenderedIp = "";
                QrImage.Source = null;
                return;
            }

            // Forces a new pairing URI when there is no record, or it is used or expired, or
            // nothing has been drawn yet. Otherwise, a change of best IP triggers a non-forced
            // refresh. For example, if the IP moves from one address to another, RefreshQr(false)
            // sees the new IP differ from _lastRenderedIp and redraws the QR without forcing the
            // build.
            var record = _runtime.DeviceStore.CurrentPairingRecord();
            if (record is null || record.Used || record.IsExpired() || string.IsNullOrEmpty(_currentUri))
            {
                RefreshQr(force: true);
            }
            else if (!string.Equals(bestIp, _lastRenderedIp, StringComparison.Ordinal))
            {
                RefreshQr(force: false);
            }
        }
    }
}
