/*
 * Checks that forcing the packaged-store state makes the driver install, installer download,
 * update check and admin auto-start paths refuse, then checks that the forced state is cleared. It
 * reports one named result whose detail string lists every flag. The override is set inside try
 * and cleared in finally, so the final check sees the real state.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Hidden.Windows;
using HiddenPadWin.Core;
using HiddenPadWin.Protocol;
using HiddenPadWin.Native;

namespace HiddenPadWin.SelfTest;

/// <summary>
/// Headless self-test for the Windows host.
/// </summary>
public static partial class SelfTestRunner
{
    /// <summary>
    /// Uses a 16-length hex token, the current Unix seconds, an empty string and null, and the body
    /// as Base64 of its UTF-8 bytes, so "{}" becomes "e30=" and a null body stays null.
    /// </summary>
    internal static WANInnerRequest CreateInnerRequest(string method, string path, string? bodyJson = null) => new(
        MRCrypto.GenerateHexToken(16), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), method, path, "", null,
        bodyJson == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(bodyJson)));

    private static async Task VerifyMsixStoreCertificationGuardsAsync(Action<string, bool, string> record)
    {
        bool unpackaged;
        bool rcMap;
        bool updateBlocked;
        bool checkBlocked;
        bool autoStartBlocked;
        bool driverCheckOnly;
        bool restored;
        // Read before the override is set, so the test expects an unpackaged process.
        unpackaged = !MsixPackagingHelper.IsPackagedMsix();
        // Result codes 0 and 122 must read as packaged, and 15700 and 87 as not packaged.
        rcMap =
            MsixPackagingHelper.InterpretPackageFullNameResult(0) &&
            MsixPackagingHelper.InterpretPackageFullNameResult(122) &&
            !MsixPackagingHelper.InterpretPackageFullNameResult(15700) &&
            !MsixPackagingHelper.InterpretPackageFullNameResult(87);
        // If a step throws, the finally still clears the override, but the exception leaves this
        // method and record is never called.
        updateBlocked = false;
        checkBlocked = false;
        autoStartBlocked = false;
        driverCheckOnly = false;
        try
        {
            MsixPackagingHelper.PackagedOverrideForTests = true;
            using (var gamepad = new WinGamepadService())
            {
                var driverStatus = gamepad.HandleControlRequest(new GamepadControlRequest("install_driver", null, null, null), "test");
                // The driver must stay inactive, and Ok must equal NativeAvailable; without native
                // support the status must fall back to "kbm" with "driver_unavailable".
                driverCheckOnly = !driverStatus.Active &&
                                  driverStatus.Ok == driverStatus.NativeAvailable &&
                                  (driverStatus.NativeAvailable || (driverStatus.Backend == "kbm" && driverStatus.Error == "driver_unavailable"));
            }
            const string digest = "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa" + "aaaaaaaa";
            var install = await WinAutoUpdateService.DownloadAndLaunchInstallerAsync(new WinAppcastManifest(
                "9.9.9", "https://updates.example/releases/HiddenPadSetup.exe", digest, null, null, null));
            // A null message makes the "== true" comparison false, so the check fails.
            updateBlocked = !install.ok &&
                            install.error?.Contains("Microsoft Store", StringComparison.OrdinalIgnoreCase) == true;
            var check = await WinAutoUpdateService.CheckForUpdatesAsync("https://updates.example/releases/hiddenpad-win-appcast.json");
            checkBlocked = !check.UpdateAvailable &&
                           check.Error?.Contains("Microsoft Store", StringComparison.OrdinalIgnoreCase) == true;
            autoStartBlocked =
                WinAutoStartService.IsRetiredRequest(["--install-admin-autostart"]) &&
                WinAutoStartService.IsRetiredRequest(["--register-admin-autostart"]) &&
                WindowAssist.RunLocal(MsixPackagingHelper.IsPackagedMsix(), ["--local-dialog-assist", new string('A', 64)]) == 2;
        }
        finally
        {
            MsixPackagingHelper.PackagedOverrideForTests = null;
        }

        // Reads the real state again, which must be unpackaged once the override is null.
        restored = !MsixPackagingHelper.IsPackagedMsix();
        var ok = unpackaged && rcMap && updateBlocked && checkBlocked && autoStartBlocked && driverCheckOnly && restored;
        record(
            "MsixStoreCertificationGuards",
            ok,
            $"unpackaged={unpackaged}, rcMap={rcMap}, updateBlocked={updateBlocked}, checkBlocked={checkBlocked}, autoStartBlocked={autoStartBlocked}, driverCheckOnly={driverCheckOnly}, restored={restored}");
    }
}
