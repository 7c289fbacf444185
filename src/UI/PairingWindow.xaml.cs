/*
 * Runs the companion's main window: it reads state and preferences from a shared CompanionRuntime
 * and rebuilds its status, QR, device and gallery views from it. Runtime and vault change events
 * are posted back onto the window's dispatcher, and each handler does nothing once a real close is
 * allowed. Closing is normally cancelled, so the window either hides or asks the application to
 * shut down, and visibility changes trigger a full refresh. Short one-shot timers turn armed
 * confirmations and "copied" feedback back to their resting state. Once the native handle exists,
 * dark, rounded Desktop Window Manager chrome is applied and the size is fitted to the work area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace HiddenPadWin.UI
{
    public partial class PairingWindow : Window
    {
        /// <summary>
        /// Attribute indices passed as the second argument to DwmSetWindowAttribute in
        /// ApplyWin11DwmChrome.
        /// </summary>
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmWindowCornerPreference = 33;
        private const int DwmBorderColor = 34;
        private const int DwmSystemBackdropType = 38;

        private readonly CompanionRuntime _runtime;

        private string _verifiedDeviceId;

        private void VerifyPointer_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while input is blocked; otherwise it picks the first stored device
            // that is online and also has a live client and a recent click on the UDP server.
            if (_runtime.InputEngine.IsInputBlockedByUipi) return;
            var connected = _runtime.DeviceStore.ListDevices()
                .FirstOrDefault(d => d.IsOnline && _runtime.UdpServer.HasLiveClient(d.DeviceId) && _runtime.UdpServer.HasRecentClick(d.DeviceId));
            if (connected == null) return; // no device is truly connected yet — stay silent
            _verifiedDeviceId = connected.DeviceId;
            RefreshStatus();
        }
        /// <summary>
        /// Repeating one-second timer whose ticks drive the countdown; every other timer below is
        /// built as one-shot by MakeOneShotTimer.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _unlinkRevertTimer;
        private readonly DispatcherTimer _pinCopyTimer;
        private readonly DispatcherTimer _uriCopyTimer;
        private readonly DispatcherTimer _wanResetTimer;
        private readonly DispatcherTimer _wanCopyTimer;
        private readonly DispatcherTimer _galleryClearTimer;
        private readonly DispatcherTimer _galleryCopyTimer;
        private readonly string _wanIntroMarkerPath;
        private Storyboard _waveStoryboard;
        private Storyboard _dotBreathStoryboard;

        /// <summary>
        /// Handlers are kept in fields so the same delegate instances that were subscribed to the
        /// runtime and vault events stay reachable.
        /// </summary>
        private readonly Action _stateChangedHandler;
        private readonly Action _prefsChangedHandler;
        private readonly Action _vaultChangedHandler;

        private string _currentUri = "";
        private string _currentPin = "";
        private string _lastRenderedToken = "";
        private string _lastRenderedIp = "";
        private string _pendingUnlinkDeviceId;
        private string _lastDevicesSignature = "";
        private string _lastGallerySignature = "";
        private string _wanTestMessage = "";

        // Gallery UI state
        private readonly HashSet<string> _selectedVaultIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-card visuals keyed by vault item id with ordinal comparison, so case-different ids
        /// are separate entries.
        /// </summary>
        private readonly Dictionary<string, (Border ThumbFrame, Border CheckBadge, TextBlock KindLabel, WinVaultItem Item)> _galleryCardVisuals =
            new Dictionary<string, (Border, Border, TextBlock, WinVaultItem)>(StringComparer.Ordinal);
        private string _copiedVaultId;
        private string _lastClickedVaultId;
        private int _batchCopiedVaultCount;
        private bool _galleryClearArmed;
        private bool _galleryMarqueeMode;
        private bool _isMarqueeDragging;
        /// <summary>
        /// Selection held when a marquee drag begins, letting the drag's hit set be combined with
        /// it.
        /// </summary>
        private HashSet<string> _marqueeBaseSelection = new HashSet<string>(StringComparer.Ordinal);
        private Point _marqueeStartPt;

        private HPFirewallProbeState _firewallState;
        private bool _firewallProbeInFlight;
        private bool _firewallFixRunning;

        private bool _allowRealClose;
        private bool _waveAnimating;
        private bool _wanIntroSeen;

        private bool _wanResetArmed;
        private bool _wanRelayExpanded;

        // null = not yet probed, true = reachable, false = failed.
        private bool? _wanTestOk;
        private int _wanTestLatencyMs;

        private bool _updateBusy;
        private WinAppcastManifest _availableUpdateManifest;
        private string _updateStatusOverrideZh;
        /// <summary>
        /// Chinese and English update status overrides are kept as a pair, matching the IsChinese
        /// switch used for labels elsewhere.
        /// </summary>
        private string _updateStatusOverrideEn;

        public PairingWindow(CompanionRuntime runtime)
        {
            // InitializeComponent must run first because the timer callbacks and handlers below
            // reach named elements such as WanFingerprintCopyLabel and TabGallery.
            InitializeComponent();
            LoadEmbeddedWindowIcon();
            _runtime = runtime;
            _wanIntroMarkerPath = Path.Combine(_runtime.DataDirectory, "wan_intro_seen.marker");
            // Any failure while checking the marker file counts as "intro not seen" instead of
            // stopping construction.
            try
            {
                _wanIntroSeen = File.Exists(_wanIntroMarkerPath);
            }
            catch
            {
                _wanIntroSeen = false;
            }

            _wanResetTimer = MakeOneShotTimer(TimeSpan.FromSeconds(5), DisarmWanReset);
            _wanCopyTimer = MakeOneShotTimer(TimeSpan.FromMilliseconds(1600), () =>
            {
                WanFingerprintCopyLabel.Text = _runtime.IsChinese ? "复制" : "Copy";
                WanFingerprintCopyLabel.Foreground = Ink1Brush;
            });
            _galleryClearTimer = MakeOneShotTimer(TimeSpan.FromSeconds(5), DisarmGalleryClear);
            // Clearing the copied id, the batch count and the stored gallery signature before
            // refreshing puts the cards back in their normal state after the feedback period.
            _galleryCopyTimer = MakeOneShotTimer(TimeSpan.FromMilliseconds(1400), () =>
            {
                _copiedVaultId = null;
                _batchCopiedVaultCount = 0;
                _lastGallerySignature = "";
                RefreshGalleryList();
                UpdateGallerySelectionBar();
            });

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => UpdateCountdownAndRefreshIfExpired();

            _unlinkRevertTimer = MakeOneShotTimer(TimeSpan.FromSeconds(5), () =>
            {
                // If nothing is pending any more, for example because the unlink already went
                // ahead, the timer does nothing; otherwise the armed unlink is dropped and the
                // device list is rebuilt.
                if (_pendingUnlinkDeviceId == null) return;
                _pendingUnlinkDeviceId = null;
                _lastDevicesSignature = "";
                RefreshDevicesList(_runtime.DeviceStore.ListDevices());
            });
            _pinCopyTimer = MakeOneShotTimer(TimeSpan.FromMilliseconds(1600), () =>
            {
                PinCopyIcon.Text = "\uE8C8";
                PinCopyIcon.Foreground = Ink2Brush;
            });
            _uriCopyTimer = MakeOneShotTimer(TimeSpan.FromMilliseconds(1600), () =>
            {
                LanCopyIcon.Text = "\uE8C8";
                LanCopyIcon.Foreground = Ink2Brush;
                CopyUriSettingsLabel.Text = _runtime.IsChinese ? "复制配对链接" : "Copy Pair URI";
            });

            PreviewKeyDown += PairingWindow_PreviewKeyDown;
            StateChanged += (_, _) => SyncWindowChromeForState();
            ConfigureProfileIdentity();

            _stateChangedHandler = () =>
            {
                // Once _allowRealClose is set, events arriving during shutdown are ignored; the
                // other work is posted through BeginInvoke so it runs on the window's dispatcher
                // thread.
                if (_allowRealClose) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsVisible) RefreshStatus();
                }));
            };
            _prefsChangedHandler = () =>
            {
                if (_allowRealClose) return;
                Dispatcher.BeginInvoke(new Action(ApplyLocalizationAndPrefs));
            };
            _vaultChangedHandler = () =>
            {
                if (_allowRealClose) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateGalleryBadges();
                    // Badges always update, but the gallery list is rebuilt only while the window
                    // is shown and the gallery tab is visible.
                    if (IsVisible && TabGallery.Visibility == Visibility.Visible)
                    {
                        _lastGallerySignature = "";
                        RefreshGalleryList();
                    }
                }));
            };
            _runtime.StateChanged += _stateChangedHandler;
            _runtime.PrefsChanged += _prefsChangedHandler;
            WinMediaVaultStore.Shared.Changed += _vaultChangedHandler;

            Closing += (_, e) =>
            {
                // Unless a real close was allowed, closing is cancelled: with HideToTrayOnClose
                // the window only hides, otherwise Shutdown is posted to run after this handler
                // returns.
                if (_allowRealClose) return;
                e.Cancel = true;
                if (_runtime.Prefs.HideToTrayOnClose)
                {
                    Hide();
                    return;
                }
                Dispatcher.BeginInvoke(new Action(() => Application.Current?.Shutdown()));
            };
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    ApplyLocalizationAndPrefs();
                    RefreshQr(false);
                    RefreshStatus();
                }
                // Called on every visibility change, activation, deactivation and state change, as
                // well as at the end of construction.
                UpdateRuntimeTimerState();
            };
            Activated += (_, _) =>
            {
                UpdateRuntimeTimerState();
                // The firewall probe is started on each activation, but only when not running as a
                // packaged MSIX.
                if (!MsixPackagingHelper.IsPackagedMsix())
                {
                    TriggerFirewallProbeAsync();
                }
            };
            Deactivated += (_, _) => UpdateRuntimeTimerState();
            StateChanged += (_, _) => UpdateRuntimeTimerState();

            // Initial pass so the window has content before it is first shown.
            StartDotBreathing();
            ApplyLocalizationAndPrefs();
            RefreshQr(false);
            RefreshStatus();
            UpdateRuntimeTimerState();
        }

        private static DispatcherTimer MakeOneShotTimer(TimeSpan interval, Action onTick)
        {
            var t = new DispatcherTimer { Interval = interval };
            // Stopping before the callback makes each Start produce exactly one callback.
            t.Tick += (_, _) =>
            {
                t.Stop();
                onTick();
            };
            return t;
        }

        private static void RestartTimer(DispatcherTimer t)
        {
            // Stop then Start restarts the interval, so the delay is counted again from now.
            t.Stop();
            t.Start();
        }

        /// <summary>
        /// The window handle exists only from this point on, so DWM calls and work-area fitting
        /// happen here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyWin11DwmChrome();
            ClampToWorkArea();
            SyncWindowChromeForState();
        }

        /// <summary>
        /// Shrinks only, never grows, and MinWidth/MinHeight win over the work area: with a
        /// 1366-wide area, MinWidth 800 and Width 1500, Width becomes min(1500, max(800, 1342)) =
        /// 1342; if MinHeight 720 exceeds a 700-high area minus 24, Height stays at least 720.
        /// </summary>
        private void ClampToWorkArea()
        {
            try
            {
                Rect workArea = SystemParameters.WorkArea;
                if (workArea.Width <= 0 || workArea.Height <= 0) return;
                Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 24));
                Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 24));
            }
            catch
            {
            }
        }

        private void ApplyWin11DwmChrome()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // With no handle yet there is nothing to style, so the method returns and the
                // window keeps the default chrome.
                if (hwnd == IntPtr.Zero) return;
                int darkMode = 1;
                int roundCorners = 2;
                uint borderColor = 0x001E1A1Au;
                // Each attribute value is a 4-byte integer passed by reference, matching the size
                // argument.
                Win32Native.DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref darkMode, 4);
                Win32Native.DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref roundCorners, 4);
                Win32Native.DwmSetWindowAttribute(hwnd, DwmBorderColor, ref borderColor, 4);
                // The system backdrop attribute is set only on build 22621 or later; all
                // exceptions from these calls are swallowed so styling failures never block the
                // window.
                if (Environment.OSVersion.Version.Build >= 22621)
                {
                    int backdrop = 2;
                    Win32Native.DwmSetWindowAttribute(hwnd, DwmSystemBackdropType, ref backdrop, 4);
                }
            }
            catch
            {
            }
        }

        private void ConfigureProfileIdentity()
        {
            AppProfile profile = _runtime.Profile;
            // An empty or null badge label hides the badge entirely, and its text and colours are
            // not touched.
            if (string.IsNullOrEmpty(profile.TrackBadgeLabel))
            {
                TrackBadge.Visibility = Visibility.Collapsed;
            }
            else
            {
                TrackBadge.Visibility = Visibility.Visible;
                TrackBadgeText.Text = profile.TrackBadgeLabel;
                try
                {
                    // If the hex string cannot be parsed, the badge keeps its default colours; the
                    // background reuses the same RGB at alpha 40 out of 255.
                    var color = (Color)ColorConverter.ConvertFromString(profile.TrackBadgeHex);
                    TrackBadgeText.Foreground = FreezeBrush(color);
                    TrackBadge.Background = FreezeBrush(Color.FromArgb(40, color.R, color.G, color.B));
                }
                catch
                {
                }
            }
            // The version text is set whether or not the badge is shown.
            RailVersionText.Text = profile.VersionTag;
        }
    }
}
