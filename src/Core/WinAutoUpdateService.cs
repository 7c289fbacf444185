/*
 * Checks a JSON version feed over HTTPS, compares its version and build with the running
 * assembly's, and can download the advertised installer, verify its SHA-256 digest and start it
 * silently. CheckForUpdatesAsync returns the parsed manifest, which the caller passes to
 * DownloadAndLaunchInstallerAsync; both stop early for MSIX-packaged installs. Both share one
 * static HttpClient, and they catch failures in their network and file steps and return them as
 * error text.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

/// <summary>Wire format for appcast JSON feeds.</summary>
public sealed record WinAppcastManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string? Sha256 = null,
    [property: JsonPropertyName("notes_zh")] string? NotesZh = null,
    [property: JsonPropertyName("notes_en")] string? NotesEn = null,
    [property: JsonPropertyName("build")] long? Build = null);

/// <summary>
/// UpdateAvailable is false whenever Error is set; Manifest is filled only when the feed held both
/// a version and a download URL.
/// </summary>
public sealed record WinUpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    WinAppcastManifest? Manifest = null,
    string? Error = null,
    long CurrentBuild = 0);

/// <summary>
/// Lightweight update probe + installer download.
///
/// Microsoft Store packages are updated by Store itself; no installer is
/// launched there.
/// </summary>
public sealed class WinAutoUpdateService
{
    public const string DefaultFeedUrl = "https://downloads.example/releases/hiddenpad-win-appcast.json";

    /// <summary>
    /// Shared by every request; the 12-second timeout applies to each one.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>Reads AssemblyVersion — falls back to a conservative string.</summary>
    public static string CurrentVersionString()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Revision is dropped and Math.Max turns an undefined build (-1) into 0, so 2.5 reports as
        // "2.5.0".
        var ver = asm.GetName().Version;
        if (ver is null) return "1.0.0";
        // Report as major.minor.build.
        return $"{ver.Major}.{ver.Minor}.{Math.Max(0, ver.Build)}";
    }

    /// <summary>
    /// Takes the first BuildNumber metadata entry (key matched ignoring case) that parses to a
    /// positive long, skipping values like "0" or "abc"; 0 means none was found, so any positive
    /// remote build wins a version tie.
    /// </summary>
    public static long CurrentBuildNumber()
    {
        foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(attr.Key, "BuildNumber", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(attr.Value, out var b)
                && b > 0)
                return b;
        }
        return 0;
    }

    public static async Task<WinUpdateCheckResult> CheckForUpdatesAsync(string? feedUrl = null)
    {
        var cur = CurrentVersionString();
        var curBuild = CurrentBuildNumber();
        if (MsixPackagingHelper.IsPackagedMsix())
        {
            return new WinUpdateCheckResult(false, cur, null, "Updates are managed by Microsoft Store.", curBuild);
        }

        try
        {
            var url = string.IsNullOrWhiteSpace(feedUrl)
                ? DefaultFeedUrl
                : feedUrl.Trim();

            // Relative URLs and non-https schemes are refused before any request is sent.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var feedUri) ||
                !string.Equals(feedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return new WinUpdateCheckResult(false, cur, null, "Feed URL must use HTTPS.", curBuild);
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, feedUri);
            req.Headers.UserAgent.ParseAdd("HiddenPadWin/" + cur);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return new WinUpdateCheckResult(false, cur, null, $"HTTP {(int)resp.StatusCode}", curBuild);

            var body = await resp.Content.ReadAsStringAsync();
            var manifest = JsonSerializer.Deserialize<WinAppcastManifest>(body, MRJson.Options);
            // Null JSON or a missing version or url yields invalid_manifest with no manifest
            // attached.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                return new WinUpdateCheckResult(false, cur, null, "invalid_manifest", curBuild);
            }

            var newer = IsUpdateNewer(manifest.Version, manifest.Build, cur, curBuild);
            return new WinUpdateCheckResult(newer, cur, manifest, null, curBuild);
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and malformed JSON end here with UpdateAvailable false.
            return new WinUpdateCheckResult(false, cur, null, ex.Message, curBuild);
        }
    }

    /// <summary>
    /// Downloads Setup to %TEMP%, verifies SHA-256, launches Setup.
    /// </summary>
    public static async Task<(bool ok, string? error)> DownloadAndLaunchInstallerAsync(WinAppcastManifest manifest)
    {
        if (MsixPackagingHelper.IsPackagedMsix())
        {
            return (false, "Updates are managed by Microsoft Store.");
        }

        // Declared outside the try so the catch can delete a partial download.
        string? tempPath = null;
        try
        {
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri))
                return (false, "Update URL must use HTTPS.");

            // Only HTTPS downloads are accepted.
            if (!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return (false, "Update URL must use HTTPS.");

            // A SHA-256 digest is 32 bytes, so exactly 64 hex characters must remain after
            // trimming.
            var expectedHex = (manifest.Sha256 ?? "").Trim();
            if (expectedHex.Length != 64)
                return (false, "Update manifest missing valid SHA-256 digest.");
            byte[] expectedSha256;
            try
            {
                expectedSha256 = Convert.FromHexString(expectedHex);
            }
            catch (FormatException)
            {
                return (false, "Update manifest SHA-256 format invalid.");
            }

            // Version 1.2.0 with build 57 gives HiddenPadSetup-1.2.0-b57.exe in the temp folder;
            // without a positive build the -b part is omitted.
            var buildTag = manifest.Build is > 0 ? $"-b{manifest.Build.Value}" : "";
            tempPath = Path.Combine(Path.GetTempPath(), "HiddenPadSetup-" +
                                                        SanitizeVersionFileToken(manifest.Version) + buildTag + ".exe");

            // One five-minute token covers both download and hashing; reading from headers streams
            // the body instead of buffering it in memory.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var resp = await Http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();

            // These blocks close the file before hashing, so every written byte is on disk when it
            // is reopened.
            await using (var src = await resp.Content.ReadAsStreamAsync(cts.Token))
            await using (var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                await src.CopyToAsync(dst, cts.Token);

            // Verify SHA-256 before execution (mandatory).
            {
                await using var fs = File.OpenRead(tempPath);
                var actual = await SHA256.HashDataAsync(fs, cts.Token);
                // FixedTimeEquals is also false on a length mismatch; the rejected file is deleted
                // before returning.
                if (!CryptographicOperations.FixedTimeEquals(actual, expectedSha256))
                {
                    try { File.Delete(tempPath); } catch { /* ignore */ }
                    return (false, "SHA-256 verification failed.");
                }
            }

            var psi = new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                UseShellExecute = true
            };
            // Success means the process started; setup is not awaited and its handle is just
            // disposed.
            using var proc = Process.Start(psi);
            return (true, null);
        }
        catch (Exception ex)
        {
            // Also covers HTTP errors from EnsureSuccessStatusCode and failed writes; delete
            // errors are swallowed so the original message is returned.
            if (!string.IsNullOrEmpty(tempPath))
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* ignore */ }
            }
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The build number only breaks a version tie: remote 1.2 build 57 beats local 1.2.0 build 56,
    /// a null or zero remote build never wins a tie, and an older remote version loses whatever its
    /// build.
    /// </summary>
    public static bool IsUpdateNewer(
        string remoteVersion,
        long? remoteBuild,
        string localVersion,
        long localBuild)
    {
        // Unparseable input, e.g. an empty string normalized to ".0.0", reports no update.
        if (!Version.TryParse(NormalizeVersion(remoteVersion), out var rv) ||
            !Version.TryParse(NormalizeVersion(localVersion), out var lv))
        {
            return false;
        }

        if (rv > lv) return true;
        if (rv == lv && remoteBuild is > 0 && remoteBuild.Value > localBuild)
            return true;
        return false;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_', up to 32 of them, so "1.2/3 beta"
    /// becomes "1.23beta"; with no path separators left the name stays in the temp folder, and an
    /// empty result becomes "latest".
    /// </summary>
    private static string SanitizeVersionFileToken(string? raw)
    {
        var sb = new StringBuilder(32);
        var t = (raw ?? "").Trim();
        foreach (var ch in t)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')
                sb.Append(ch);

            if (sb.Length >= 32) break;
        }

        var s = sb.ToString().Trim('.');
        return s.Length > 0 ? s : "latest";
    }

    /// <summary>Strips pre-release suffix: "0.1.1-rc1" → compare as 0.1.1.</summary>
    private static string NormalizeVersion(string raw)
    {
        var t = raw.Trim().TrimStart('v', 'V');
        var dash = t.IndexOf('-');
        if (dash >= 0) t = t[..dash];
        var parts = t.Split('.');
        return parts.Length switch
        {
            1 => parts[0] + ".0.0",
            2 => parts[0] + "." + parts[1] + ".0",
            _ => $"{parts[0]}.{parts[1]}.{parts[2]}"
        };
    }
}
