/*
 * Runs three self-checks, each reporting one named pass/fail result with a detail string through
 * the supplied record callback. The secret-store check builds several DeviceStore instances over
 * one throwaway temp folder and reads the devices file directly to see what is on disk. The native
 * check probes the input struct size, displays, windows, UI Automation, local addresses and mDNS
 * announcements. The file/media check builds a fixture tree in temp, lists it through
 * WinFileMediaService, serializes the results with MRJson.Options and inspects the JSON keys. Both
 * temp-folder checks delete their folder in finally, so an exception skips record but not cleanup.
 */
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.SelfTest;

public static partial class SelfTestRunner
{
    /// <summary>
    /// Passes only if all three sub-checks hold; the detail string shows each flag, so a failure
    /// points to the one that broke.
    /// </summary>
    private static void VerifyDpapiSecretStore(Action<string, bool, string> record)
    {
        // 本段覆盖三件东西:① 新记录落盘为密文、明文 secret 不出现在磁盘;② DPAPI 加解密
        // (reload 后 ServerProof 仍与内存态一致,证明解密正确可用,而非仅"未变成明文");
        // ③ 老版明文 secret(没有 dpapi: 前缀)下次加载自动迁移为密文。
        string tempDir = Path.Combine(Path.GetTempPath(), "HiddenPadWin_DpapiTest_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // A fresh GUID-suffixed folder keeps this run's devices file separate, and every later
            // DeviceStore built on the same folder reads that same file.
            var store = new DeviceStore(tempDir);
            var qr = store.RefreshPairingCode(300);
            // The pairing code's token lets ConsumePairingCode bind a device; only the accept flag
            // and the device are kept from its six-part result.
            var (accepted, device, _, _, _, _) = store.ConsumePairingCode(qr.Token, "DPAPI-HP", "DPAPI Test");
            string diskAfterPair = File.ReadAllText(store.DevicesFilePath);
            // The flag is false at once if pairing failed; otherwise the raw file text must hold a
            // JSON string starting with dpapi: and must nowhere hold the in-memory secret.
            bool encrypted = accepted && device != null
                && diskAfterPair.Contains("\"dpapi:")
                && !diskAfterPair.Contains(device.Secret);

            // reload(模拟下次启动):新 DeviceStore 冷读这个文件
            var reloaded = new DeviceStore(tempDir);
            // One shared random challenge lets the two proofs be compared directly: the reloaded
            // store gives the same proof only if it decrypted the stored secret back to its
            // original value.
            string challenge = MRCrypto.GenerateHexToken(16);
            bool reloadProofMatches = store.ServerProof("DPAPI-HP", challenge)
                == reloaded.ServerProof("DPAPI-HP", challenge);

            // 老版明文记录迁移:手写一条带明文 secret 的记录,冷读一次应落盘为密文
            string legacySecret = MRCrypto.GenerateSecretBase64();
            // Mimics the older layout, a device id mapped to a snake_case record whose secret has
            // no dpapi: prefix.
            var legacyDocument = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["LEGACY-HP"] = new
                {
                    secret = legacySecret,
                    name = "Legacy",
                    bound_at = 1.0,
                    last_seen = 1.0,
                }
            };
            // Overwriting the devices file drops the DPAPI-HP record, so the migrated store only
            // has to handle LEGACY-HP.
            File.WriteAllText(store.DevicesFilePath, JsonSerializer.Serialize(legacyDocument));
            // Only constructing the store is expected to rewrite the file; no save is called
            // before the file is read back.
            var migratedReader = new DeviceStore(tempDir);
            string diskAfterMigration = File.ReadAllText(migratedReader.DevicesFilePath);
            // Migration is checked three ways: ciphertext present, plain value gone, and a proof
            // equal to one signed directly from the known plain secret, which shows decryption
            // returns the same value.
            bool legacyMigration = diskAfterMigration.Contains("\"dpapi:")
                && !diskAfterMigration.Contains(legacySecret)
                && migratedReader.ServerProof("LEGACY-HP", challenge)
                    == MRCrypto.SignServerProof("LEGACY-HP", challenge, legacySecret);

            record("DPAPI_SecretProtection", encrypted && reloadProofMatches && legacyMigration,
                $"encryptedOnDisk={encrypted}, reloadMatch={reloadProofMatches}, legacyMigration={legacyMigration}");
        }
        finally
        {
            // Errors are swallowed so a locked or already removed folder cannot throw out of
            // finally and replace the test's own outcome or exception.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Every probe runs before the verdict is formed, and the detail string lists each raw value
    /// next to the combined result.
    /// </summary>
    private static void VerifyNativeUiaAndNetwork(Action<string, bool, string> record)
    {
        // 1. Native Input Engine Structure / Spec Check
        // This strictly asserts that the native Win32 INPUT library binding matches the expected, stable size depending on process architecture (32-bit vs 64-bit)
        bool inputSizeOk = WinInputEngine.NativeInputStructSize == (IntPtr.Size == 8 ? 40 : 28);

        // 2. Native DXGI Display Probe
        var displays = WinScreenCaptureService.ListDisplays();

        // The window manager is shared with the input engine, and both are disposed when the
        // method returns.
        using var windowManager = new WinWindowManager();
        var rail = windowManager.GetWindowRailSnapshot();

        using var input = new WinInputEngine(windowManager);
        var editable = input.ProbeEditable();
        // The probe counts as working when it succeeds and names a role; whether the element is
        // editable or has a selection is only reported.
        bool editableOk = editable.Ok && !string.IsNullOrEmpty(editable.Role);

        // Win-p3h:地形探针自测——采样点用一个恒定的桌面点位,不依赖此刻前台窗口;
        // 断言以"探针可执行"为主,kind 本身不强断
        var (terrainUiaOk, terrainKind, terrainKey) = WinCursorTerrainProbe.ProbePointOnce(new Win32Native.POINT
        {
            X = displays.Count > 0 ? displays[0].Width / 2 : 100,
            Y = displays.Count > 0 ? Math.Max(4, displays[0].Height - 20) : 100,
        });

        // 3. Network Cleanliness Check (prevent VPN/Tailscale leakage into paired QR Codes)
        bool ipVerifyOk = NetworkInterfaces.AllActiveLanIPv4Addresses()
            .All(ip =>
            {
                var b = ip.GetAddressBytes();
                return !(b[0] == 100 && b[1] >= 64 && b[1] <= 127) && !(b[0] == 169 && b[1] == 254);
            });

        bool endpointVerifyOk = NetworkInterfaces.AllTransportEndpoints().All(ep => !ep.Host.StartsWith("100.", StringComparison.Ordinal));

        // 4. mDNS responder packet validation (os=win、TCP/UDP 端口与会话模式须出现在公告包中)
        bool mdnsOk = true;
        // Both app flavors are checked, so each must advertise its own default TCP and UDP ports.
        foreach (var flavorName in new[] { "hiddenpad", "hiddenpad-dev" })
        {
            var profile = AppProfile.Resolve(flavorName);
            // The session-mode callback is fixed to Desktop, which the packet must encode as m=d.
            using var responder = new MdnsResponder(
                profile, "TestWinPC", profile.DefaultTcpPort, profile.DefaultUdpPort,
                () => MRSessionMode.Desktop);
            var packet = Encoding.UTF8.GetString(responder.BuildAnnouncementPacket(120, System.Net.IPAddress.Parse("192.0.2.1")));
            bool ok = packet.Contains("os=win")
                && packet.Contains($"tp={profile.DefaultTcpPort}")
                && packet.Contains($"up={profile.DefaultUdpPort}")
                && packet.Contains("m=d");
            // One failing flavor clears the flag, and the loop still checks the remaining flavor.
            if (!ok) mdnsOk = false;
        }

        // At least one display is required, so a session with no enumerable display fails even
        // when every other probe passes.
        record("Win32_UIA_Network_mDNS", inputSizeOk && displays.Count >= 1 && rail.Ok && editableOk && terrainUiaOk && ipVerifyOk && endpointVerifyOk && mdnsOk,
            $"INPUT={WinInputEngine.NativeInputStructSize}, displays={displays.Count}, " +
            $"windows={rail.Windows.Count}, uiaProbe(role={editable.Role},ed={editable.Editable},sel={editable.HasSelection}), " +
            $"terrainUia(ok={terrainUiaOk},kind={terrainKind},key=0x{terrainKey:X}), " +
            $"cleanNICs={ipVerifyOk & endpointVerifyOk}, mdns={mdnsOk}");
    }

    /// <summary>
    /// Fixed fixtures (one PNG, one WebP, one PDF in known places) let counts and folder mapping be
    /// asserted exactly; the live pass at the end only checks the shape of whatever it finds.
    /// </summary>
    private static void VerifyWinFileMediaJsonContract(Action<string, bool, string> record)
    {
        // 文件/媒体读取链的防回归(HiddenPadWin-v9e):
        // - JSON 契约:媒体/文件列表的字段与列表项键名恰为平台无关形状(无旧键)
        // - 图片缩略图为 JPEG
        // - PDF 缩略图不可用时返回 404 而非伪造缩略图,原文件仍可读取
        // - 子文件夹、权限拒绝信号与真实目录发现
        string issueRoot = Path.Combine(Path.GetTempPath(), "HiddenPadWin_MediaContract_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            string desktop = Path.Combine(issueRoot, "Desktop");
            string pictures = Path.Combine(issueRoot, "Pictures");
            string screenshots = Path.Combine(pictures, "Screenshots");
            string documents = Path.Combine(issueRoot, "Documents");
            string reports = Path.Combine(documents, "Reports");
            // Creating the deepest folders also creates Pictures and Documents; no downloads
            // folder is created or mapped.
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(screenshots);
            Directory.CreateDirectory(reports);

            // 32x16 的非方图:列表项须报告原始宽高
            string probeShot = Path.Combine(screenshots, "shot_test.png");
            // A real PNG is written through System.Drawing so the service can read its true 32x16
            // size and decode it for a thumbnail.
            using (var bmp = new System.Drawing.Bitmap(32, 16))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.Clear(System.Drawing.Color.CornflowerBlue);
                bmp.Save(probeShot, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The WebP file is only a short byte string; it counts toward the media total, but
            // nothing here reads its size or thumbnail.
            File.WriteAllBytes(Path.Combine(desktop, "photo_test.webp"), Encoding.ASCII.GetBytes("RIFF\x18\0\0\0WEBPVP8 \x0C\0\0\0testwebpdata").ToArray());
            // The PDF sits two levels down, so the same file serves both the recursive all listing
            // and the subfolder listing.
            File.WriteAllBytes(Path.Combine(reports, "summary.pdf"), Encoding.ASCII.GetBytes("%PDF-1.4\n%HiddenPad test document\n").ToArray());

            using var windowManager = new WinWindowManager();
            using var clipboard = new WinClipboardService();
            using var input = new WinInputEngine(windowManager);
            // Folder ids accepted in item checks; it includes ids with no fixture root so the live
            // pass can accept any discovered folder.
            var validFolders = new HashSet<string>(StringComparer.Ordinal) { "desktop", "downloads", "pictures", "documents", "icloud" };
            // Maps folder ids to the fixture paths, unlike the null root list given to the live
            // service later.
            var service = new WinFileMediaService(clipboard, input, new[]
            {
                ("desktop", desktop), ("pictures", pictures), ("documents", documents),
            });

            // list_media:根键 ok/folder/total_count,无 total/has_more;单项(id,name,mime_type,
            // byte_count,folder,folder_label,modified_at),无旧键 bytes/mtime
            using var jsonMedia = JsonDocument.Parse(JsonSerializer.Serialize(service.ListMedia("all", 0, 30), MRJson.Options));
            // A total_count of 2 means the PNG and the WebP are counted and the PDF is not treated
            // as media.
            var rootProps = jsonMedia.RootElement;
            bool mediaListOk = rootProps.GetProperty("ok").GetBoolean()
                && rootProps.GetProperty("folder").GetString() == "all"
                && rootProps.GetProperty("total_count").GetInt32() == 2
                && !rootProps.TryGetProperty("total", out _)
                && !rootProps.TryGetProperty("has_more", out _);
            var mediaItems = rootProps.GetProperty("items").EnumerateArray().ToList();
            // Ids are checked only for length 16; their content is not assumed.
            bool mediaItemSchemaOk = mediaItems.Count == 2
                && mediaItems.All(it => it.GetProperty("id").GetString() is { Length: 16 }
                    && !string.IsNullOrEmpty(it.GetProperty("name").GetString())
                    && validFolders.Contains(it.GetProperty("folder").GetString() ?? "")
                    && !string.IsNullOrEmpty(it.GetProperty("folder_label").GetString())
                    && it.GetProperty("byte_count").GetInt64() > 0
                    && it.GetProperty("modified_at").GetDouble() > 0
                    && !string.IsNullOrEmpty(it.GetProperty("mime_type").GetString())
                    && !it.TryGetProperty("bytes", out _)
                    && !it.TryGetProperty("mtime", out _));

            // If the PNG is missing, FirstOrDefault yields a default JsonElement with ValueKind
            // Undefined; the Object checks here and below keep GetProperty from throwing on it.
            var shotInList = mediaItems.FirstOrDefault(it => it.GetProperty("name").GetString() == "shot_test.png");
            // Width 32 and height 16 differ on purpose, so swapped or squared dimensions fail; the
            // label must match the service's localized name for pictures.
            bool squareSchemaOk = shotInList.ValueKind == JsonValueKind.Object
                && shotInList.GetProperty("width").GetInt32() == 32
                && shotInList.GetProperty("height").GetInt32() == 16
                && shotInList.GetProperty("folder").GetString() == "pictures"
                && shotInList.GetProperty("folder_label").GetString() == "图片";
            string shotId = shotInList.ValueKind == JsonValueKind.Object ? shotInList.GetProperty("id").GetString() ?? "" : "";
            // A thumbnail read (third argument false) of the PNG must return JPEG bytes, checked
            // by the FF D8 start-of-image marker as well as the content type.
            var thumbRead = service.ReadMediaOrThumb(shotId, 16, false, 0.80);
            bool thumbOk = thumbRead.Status == MediaReadStatus.Ok
                && thumbRead.ContentType == "image/jpeg"
                && thumbRead.Data is { Length: > 2 } && thumbRead.Data[0] == 0xFF && thumbRead.Data[1] == 0xD8;

            // list_files:category 字段存在,单项带 file_ext/category,无旧键 ext/bytes/mtime
            using var jsonFiles = JsonDocument.Parse(JsonSerializer.Serialize(service.ListFiles("all", null, "files", null, 0, 30), MRJson.Options));
            var filesRoot = jsonFiles.RootElement;
            // In the files category only the PDF is counted, so images are left out of this
            // listing.
            bool filesListOk = filesRoot.GetProperty("ok").GetBoolean()
                && filesRoot.GetProperty("folder").GetString() == "all"
                && filesRoot.GetProperty("category").GetString() == "files"
                && filesRoot.GetProperty("total_count").GetInt32() == 1
                && !filesRoot.TryGetProperty("total", out _);
            var fileItems = filesRoot.GetProperty("items").EnumerateArray().ToList();
            bool fileItemSchemaOk = fileItems.Count == 1
                && fileItems[0].GetProperty("name").GetString() == "summary.pdf"
                && fileItems[0].GetProperty("file_ext").GetString() == "pdf"
                && fileItems[0].GetProperty("category").GetString() == "document"
                && fileItems[0].GetProperty("folder").GetString() == "documents"
                && fileItems[0].GetProperty("folder_label").GetString() == "文档"
                && fileItems[0].GetProperty("byte_count").GetInt64() > 0
                && fileItems[0].GetProperty("modified_at").GetDouble() > 0
                && !fileItems[0].TryGetProperty("ext", out _)
                && !fileItems[0].TryGetProperty("bytes", out _)
                && !fileItems[0].TryGetProperty("mtime", out _);
            // Falls back to an empty string rather than null when the PDF was not listed.
            string pdfId = fileItems.Count == 1 ? fileItems[0].GetProperty("id").GetString() ?? "" : "";

            // PDF 无缩略图 → 404;原文件可读
            bool pdfThumbNotFound = service.ReadMediaOrThumb(pdfId, 360, false, 0.82).Status == MediaReadStatus.NotFound;
            // Asking for the original (third argument true, size 0) returns the raw file with its
            // name; the fixture is longer than 10 bytes, so any real content passes the length
            // check.
            var pdfRaw = service.ReadMediaOrThumb(pdfId, 0, true, 0.82);
            bool pdfRawOk = pdfRaw.Status == MediaReadStatus.Ok
                && pdfRaw.FileName == "summary.pdf"
                && pdfRaw.Data is { Length: > 10 };

            // 文件夹列表:根 all/documents,子文件夹 Reports 挂在 documents 下
            var folders = service.ListFolders();
            // Reports must appear as a non-root folder whose parent is the documents root, not as
            // a root of its own.
            var reportsFolder = folders.Folders.FirstOrDefault(f => f.Name == "Reports" && !f.IsRoot);
            bool foldersOk = folders.Ok
                && folders.Folders.Any(f => f.Id == "all" && f.IsRoot)
                && folders.Folders.Any(f => f.Id == "documents" && f.IsRoot)
                && reportsFolder != null
                && reportsFolder.ParentFolder == "documents";
            // Stays false when Reports was not found, so a missing subfolder fails this flag as
            // well as foldersOk.
            bool subfolderOk = false;
            if (reportsFolder != null)
            {
                // Listing by the Reports id with category all must return only the PDF; the item
                // keeps documents as its folder id while its label becomes the subfolder name
                // Reports.
                var subFiles = service.ListFiles("all", reportsFolder.Id, "all", null, 0, 30);
                subfolderOk = subFiles != null && subFiles.Ok
                    && subFiles.Items.Count == 1
                    && subFiles.Items[0].Folder == "documents"
                    && subFiles.Items[0].FolderLabel == "Reports";
            }

            // 关闭文件访问后须返回权限拒绝信号
            service.IsFileAccessEnabled = false;
            // While access is off, listing must fail with permission_required and name at least
            // one denied folder.
            var deniedMedia = service.ListMedia("all", 0, 10);
            bool deniedOk = !deniedMedia.Ok
                && deniedMedia.Error == "permission_required"
                && deniedMedia.DeniedFolders is { Count: > 0 };
            service.IsFileAccessEnabled = true;

            // 真实目录发现:契约同样成立
            var liveService = new WinFileMediaService(clipboard, input, null);
            // Live results depend on the machine, so counts are not fixed: total_count must be at
            // least the number of items returned, and each item must fit the same schema.
            var liveMedia = liveService.ListMedia("all", 0, 30);
            using var jsonLive = JsonDocument.Parse(JsonSerializer.Serialize(liveMedia, MRJson.Options));
            var liveRoot = jsonLive.RootElement;
            bool liveSchemaOk = liveRoot.GetProperty("ok").GetBoolean()
                && liveRoot.GetProperty("folder").GetString() == "all"
                && liveRoot.GetProperty("total_count").GetInt32() >= liveMedia.Items.Count
                && liveMedia.Items.All(it => it.Id.Length == 16
                    && validFolders.Contains(it.Folder)
                    && !string.IsNullOrEmpty(it.FolderLabel)
                    && it.ByteCount > 0
                    && it.ModifiedAt > 0
                    && !string.IsNullOrEmpty(it.MimeType));
            // An empty live listing passes; otherwise only the first item's thumbnail is read, at
            // size 480.
            bool liveThumbOk = liveMedia.Items.Count == 0
                || liveService.ReadMediaOrThumb(liveMedia.Items[0].Id, 480, false, 0.82).Status == MediaReadStatus.Ok;

            // All thirteen flags must be true; the detail groups them and reports the live total,
            // so an empty live listing is visible.
            bool allOk = mediaListOk & mediaItemSchemaOk & squareSchemaOk & thumbOk & filesListOk & fileItemSchemaOk
                & pdfThumbNotFound & pdfRawOk & foldersOk & subfolderOk & deniedOk & liveSchemaOk & liveThumbOk;
            record("WinFileMedia_JsonContract", allOk,
                $"media={mediaListOk & mediaItemSchemaOk & squareSchemaOk}, thumbJpeg={thumbOk}, " +
                $"files={filesListOk & fileItemSchemaOk}, pdfThumb404={pdfThumbNotFound}, pdfRaw={pdfRawOk}, " +
                $"folders+sub={foldersOk & subfolderOk}, deniedSignal={deniedOk}, " +
                $"liveDiscovered={liveMedia.TotalCount}(schema={liveSchemaOk},thumb={liveThumbOk})");
        }
        finally
        {
            // Removes the whole fixture tree, ignoring failures so cleanup cannot replace the
            // test's own outcome.
            try { if (Directory.Exists(issueRoot)) Directory.Delete(issueRoot, true); } catch { }
        }
    }
}
