/*
 * Drives the pairing window's software-update row and its final shutdown. ApplyUpdateUi redraws
 * the row from shared fields: the cached update manifest, the busy flag and a pair of
 * Chinese/English status overrides. The click handler sends the user to an install when a manifest
 * is cached and to a check otherwise. Both async methods set the busy flag, redraw, await the
 * update service, record the outcome in those fields, then clear the flag and redraw unless the
 * window is closing. Each update path returns early for MSIX-packaged builds, and ForceClose
 * unhooks events, stops timers and animations, then closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using HiddenPadWin.Core;
using SM = System.Windows.Media;

namespace HiddenPadWin.UI;

public partial class PairingWindow : Window
{
    private void ApplyUpdateUi(bool zh)
    {
        UpdateRowTitle.Text = zh ? "软件更新" : "Software Updates";
        var ver = WinAutoUpdateService.CurrentVersionString();
        var build = WinAutoUpdateService.CurrentBuildNumber();
        // Example: version "1.2.0" with build 34 gives "v1.2.0 (b34)", and a build of 0 or less
        // gives just "v1.2.0".
        var curLabel = build > 0 ? $"v{ver} (b{build})" : $"v{ver}";

        if (MsixPackagingHelper.IsPackagedMsix())
        {
            // Microsoft Store (MSIX) build: Store manages updates, hide our check button.
            _availableUpdateManifest = null;
            UpdateStatusText.Text = zh
                ? $"当前版本 {curLabel} · 由 Microsoft Store 自动管理更新"
                : $"Current version {curLabel} · Managed by Microsoft Store";
            UpdateStatusText.Foreground = Ink2Brush;
            CheckUpdateBtn.Visibility = Visibility.Collapsed;
            CheckUpdateBtn.IsEnabled = false;
            return;
        }

        CheckUpdateBtn.Visibility = Visibility.Visible;

        // A cached manifest takes priority over any status override, so error or "up to date" text
        // only appears when no update is pending.
        if (_availableUpdateManifest is { } manifest)
        {
            var newLabel = manifest.Build is { } b && b > 0
                ? $"v{manifest.Version} (b{b})"
                : $"v{manifest.Version}";
            UpdateStatusText.Text = zh
                ? $"发现新版本 {newLabel} · 当前 {curLabel}"
                : $"Update available: {newLabel} (current {curLabel})";
            UpdateStatusText.Foreground = OkBrush;
            CheckUpdateBtnLabel.Text = _updateBusy
                ? (zh ? "正在下载…" : "Downloading…")
                : (zh ? "立即更新" : "Install Update");
        }
        else
        {
            // The check and install methods set these overrides, and a null or empty value falls
            // back to the plain current-version text.
            var status = zh ? _updateStatusOverrideZh : _updateStatusOverrideEn;
            UpdateStatusText.Text = string.IsNullOrEmpty(status)
                ? (zh ? $"当前版本 {curLabel}" : $"Current version {curLabel}")
                : status;
            UpdateStatusText.Foreground = Ink2Brush;
            CheckUpdateBtnLabel.Text = _updateBusy
                ? (zh ? "正在检查…" : "Checking…")
                : (zh ? "检查更新" : "Check Updates");
        }
        // Disabling the button while busy, along with the _updateBusy guards in the async methods,
        // keeps check and install runs from overlapping.
        CheckUpdateBtn.IsEnabled = !_updateBusy;
    }

    private void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (MsixPackagingHelper.IsPackagedMsix())
        {
            return;
        }

        if (_availableUpdateManifest is not null)
        {
            // The returned task is discarded, and its outcome reaches the UI only through the
            // fields it sets and the redraw in its finally block.
            _ = InstallAvailableUpdateAsync();
        }
        else
        {
            _ = CheckForUpdatesInteractiveAsync();
        }
    }

    private async Task CheckForUpdatesInteractiveAsync()
    {
        if (MsixPackagingHelper.IsPackagedMsix() || _updateBusy) return;
        _updateBusy = true;
        // Clearing the overrides before the first redraw shows "Checking…" beside the current
        // version instead of a stale message.
        _updateStatusOverrideZh = null;
        _updateStatusOverrideEn = null;
        ApplyUpdateUi(_runtime.IsChinese);
        try
        {
            var result = await WinAutoUpdateService.CheckForUpdatesAsync(null);
            // An error is handled before availability, so a failed check also drops any previously
            // cached manifest.
            if (!string.IsNullOrEmpty(result.Error))
            {
                _availableUpdateManifest = null;
                _updateStatusOverrideZh = $"检查更新失败：{result.Error}";
                _updateStatusOverrideEn = $"Update check failed: {result.Error}";
            }
            else if (result.UpdateAvailable && result.Manifest is { } m)
            {
                // The overrides stay cleared, so the redraw shows the update-available line and
                // the button switches to install.
                _availableUpdateManifest = m;
            }
            else
            {
                _availableUpdateManifest = null;
                var curLabel = result.CurrentBuild > 0
                    ? $"v{result.CurrentVersion} (b{result.CurrentBuild})"
                    : $"v{result.CurrentVersion}";
                _updateStatusOverrideZh = $"已是最新版本（{curLabel}）";
                _updateStatusOverrideEn = $"Up to date ({curLabel})";
            }
        }
        finally
        {
            _updateBusy = false;
            // The redraw is skipped once ForceClose has set _allowRealClose, so a check finishing
            // after close does not touch the closed window's controls.
            if (!_allowRealClose) ApplyUpdateUi(_runtime.IsChinese);
        }
    }

    private async Task InstallAvailableUpdateAsync()
    {
        if (MsixPackagingHelper.IsPackagedMsix() || _updateBusy) return;
        // Copying the manifest to a local keeps this download on the same manifest even if the
        // field changes during the await.
        if (_availableUpdateManifest is not { } manifest) return;
        _updateBusy = true;
        ApplyUpdateUi(_runtime.IsChinese);
        try
        {
            var (ok, err) = await WinAutoUpdateService.DownloadAndLaunchInstallerAsync(manifest);
            if (!ok)
            {
                // Dropping the manifest on failure switches the button back to checking and lets
                // the failure override show.
                _availableUpdateManifest = null;
                _updateStatusOverrideZh = $"下载更新失败：{err ?? "未知错误"}";
                _updateStatusOverrideEn = $"Update download failed: {err ?? "unknown"}";
            }
            else
            {
                // The manifest stays cached after success, so ApplyUpdateUi keeps showing the
                // update-available line and hides this text until a later check clears it.
                _updateStatusOverrideZh = "已启动安装程序，请按提示完成升级…";
                _updateStatusOverrideEn = "Installer launched — follow prompts to finish updating…";
            }
        }
        finally
        {
            _updateBusy = false;
            if (!_allowRealClose) ApplyUpdateUi(_runtime.IsChinese);
        }
    }

    public void BringToFront()
    {
        Show();
        // The window is restored from minimized before Activate, so it is visible when raised.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Activate() alone can be rejected; force the window to the
        // foreground via Win32.
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle is zero when no native window exists yet, and in that case only the WPF
            // calls above apply.
            if (hwnd != IntPtr.Zero) Native.WinWindowManager.ActivateWindow(hwnd);
        }
        catch { }
    }

    public void ForceClose()
    {
        // This is set first so update methods still awaiting skip their redraw.
        _allowRealClose = true;
        // Unsubscribing stops the runtime and the shared vault store from calling back into this
        // window after it closes.
        _runtime.StateChanged -= _stateChangedHandler;
        _runtime.PrefsChanged -= _prefsChangedHandler;
        Native.WinMediaVaultStore.Shared.Changed -= _vaultChangedHandler;
        _timer.Stop();
        _unlinkRevertTimer.Stop();
        _pinCopyTimer.Stop();
        _uriCopyTimer.Stop();
        _wanResetTimer.Stop();
        _wanCopyTimer.Stop();
        _galleryClearTimer.Stop();
        _galleryCopyTimer.Stop();
        StopWaveAnimation();
        _dotBreathStoryboard?.Stop();
        Close();
    }

    /// <summary>
    /// Frozen brushes cannot be changed and can be shared across threads.
    /// </summary>
    private static SM.SolidColorBrush FreezeBrush(SM.Color c) { var b = new SM.SolidColorBrush(c); b.Freeze(); return b; }
}
