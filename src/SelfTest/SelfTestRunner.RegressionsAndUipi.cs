/*
 * Self-test checks run against the real Windows services, each reporting one pass flag and a
 * detail string through the supplied record callback. The first check exercises several components
 * in turn: file-name sanitising, mDNS name reading, a clipboard round trip, and file streaming
 * under a throwaway temp tree that holds junctions. Every resource it creates is removed in
 * finally blocks. The second check feeds fixed handles, ticks and samples to WinUipiBlockTracker.
 * It also passes fake send callbacks to WinInputEngine.ExecuteClickSequence, so no real input is
 * sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using HiddenPadWin.Core;
using HiddenPadWin.Native;

namespace HiddenPadWin.SelfTest;

public static partial class SelfTestRunner
{
    /// <summary>
    /// Computes four flags: safe plus lenOk, mdnsLoopGuard, jpegClip and streamJunction. Each
    /// defaults to or falls back to false when its step throws, and all four must hold for the
    /// single record call to pass.
    /// </summary>
    private static void VerifyBugfixRegressionGuards(Action<string, bool, string> record)
    {
        // Reserved device names keep their extension but gain a leading underscore, for example
        // "COM1.log" becomes "_COM1.log". A traversal path such as "..\\..\\evil.exe" must reduce
        // to its last component.
        bool safe = HttpControlServer.SafeFileName("CON.txt") == "_CON.txt"
                    && HttpControlServer.SafeFileName("nul") == "_nul"
                    && HttpControlServer.SafeFileName("COM1.log") == "_COM1.log"
                    && HttpControlServer.SafeFileName("..\\..\\evil.exe") == "evil.exe";
        // A name of 140 CJK characters plus ".png" is 144 characters, so it must be cut to 120 or
        // fewer while the ".png" extension survives.
        string longName = HttpControlServer.SafeFileName(new string('图', 140) + ".png");
        bool lenOk = longName.Length <= 120 && longName.EndsWith(".png", StringComparison.Ordinal);

        // Each TryReadDomainName call advances its own ref offset, so every case gets a separate
        // counter that starts at zero.
        int loopOffset = 0, truncatedOffset = 0, nameOffset = 0;
        // The first two hand-built byte arrays must be rejected. A name produced by
        // EncodeDomainName must then read back unchanged from offset 0.
        bool mdnsLoopGuard = !MdnsResponder.TryReadDomainName(new byte[] { 0xC0, 0x00 }, ref loopOffset, out _)
                             && !MdnsResponder.TryReadDomainName(new byte[] { 1, (byte)'a', 0xC0, 0x00 }, ref truncatedOffset, out _)
                             && MdnsResponder.TryReadDomainName(MdnsResponder.EncodeDomainName("_hiddenpad._tcp.local"), ref nameOffset, out string instance)
                             && instance == "_hiddenpad._tcp.local";

        bool jpegClip = false;
        try
        {
            byte[] jpegBytes;
            // Renders a 16x16 solid-colour bitmap and saves it as JPEG in memory, so the clipboard
            // receives non-PNG bytes.
            using (var jbmp = new System.Drawing.Bitmap(16, 16))
            {
                using (var gfx = System.Drawing.Graphics.FromImage(jbmp)) { gfx.Clear(System.Drawing.Color.MediumSeaGreen); }
                using var jms = new MemoryStream();
                jbmp.Save(jms, System.Drawing.Imaging.ImageFormat.Jpeg);
                jpegBytes = jms.ToArray();
            }
            using var clip = new HiddenPadWin.Native.WinClipboardService();
            bool setOk = clip.WritePngImage(jpegBytes, null).Ok;
            // The check confirms the input lacks the PNG signature, so a PNG signature on the
            // read-back data proves the service converted it.
            bool isPlainJpeg = !HiddenPadWin.Native.WinClipboardService.IsPngMagic(jpegBytes);
            var rd = clip.ReadFull(true, false, false);
            jpegClip = isPlainJpeg && setOk && rd.Ok && rd.Kind == "image" && rd.BinaryData != null
                       && HiddenPadWin.Native.WinClipboardService.IsPngMagic(rd.BinaryData);
        }
        catch { jpegClip = false; }

        // 真实临时目录里的流式契约 + junction 守卫
        string tempRoot = Path.Combine(Path.GetTempPath(), "HiddenPadWin_SecTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Uses a separate random folder outside tempRoot as the junction target, so a guard that
        // misses the junction would reach a real file outside the listed root.
        string outsideDir = Path.Combine(Path.GetTempPath(), "HiddenPadWin_Outside_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Declared outside the try so the outer finally can remove the junction before the
        // recursive deletes.
        string? junctionPath = null;
        bool streamJunction = false;
        try
        {
            string desktop = Path.Combine(tempRoot, "Desktop");
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(outsideDir);
            string inside = Path.Combine(desktop, "中文文档测试.txt");
            File.WriteAllText(inside, "HiddenPad streaming payload 测试");
            string outsideFile = Path.Combine(outsideDir, "secret.txt");
            File.WriteAllText(outsideFile, "outside secret");
            using var wmGuard = new HiddenPadWin.Native.WinWindowManager();
            using var clipGuard = new HiddenPadWin.Native.WinClipboardService();
            using var inputGuard = new HiddenPadWin.Native.WinInputEngine(wmGuard);
            var mediaGuard = new HiddenPadWin.Native.WinFileMediaService(clipGuard, inputGuard,
                new[] { ("desktop", desktop) });
            // Takes the id of the first listed entry, or an empty string when nothing is listed,
            // in which case the stream status check below fails.
            string token = mediaGuard.ListFiles("desktop", null, "all", null, 0, 10).Items.FirstOrDefault()?.Id ?? "";
            var stream = mediaGuard.PrepareRawFileStream(token);
            // One valid token and one bogus token must resolve to exactly one path, so unknown
            // tokens are dropped rather than raising an error.
            var resolved = mediaGuard.ResolvePaths(new[] { token, "invalid_token" });
            // The listed file must stream with its full path and exact byte length. The link check
            // must also report false for a file directly under the root and true for a file
            // outside it.
            bool contractOk = stream.Status == HiddenPadWin.Native.MediaReadStatus.Ok
                              && stream.FullPath == Path.GetFullPath(inside)
                              && stream.ByteLength == new FileInfo(inside).Length
                              && resolved.Count == 1 && resolved[0] == Path.GetFullPath(inside)
                              && !HiddenPadWin.Native.WinFileMediaService.HasSymlinkOrJunctionInRelativePath(desktop, inside)
                              && HiddenPadWin.Native.WinFileMediaService.HasSymlinkOrJunctionInRelativePath(desktop, outsideFile);

            junctionPath = Path.Combine(desktop, "escape_junc");
            // Both flags start true, so when mklink fails to create a junction the matching check
            // is skipped and counts as passed.
            bool junctionGuard = true;
            bool thumbOrientationOk = true;
            string downloadsRoot = Path.Combine(tempRoot, "RelocatedDownloads");
            string junctionDownloads = Path.Combine(tempRoot, "DownloadsJunction");
            try
            {
                // Runs cmd's mklink /J with output redirected and no window, then waits at most
                // three seconds before checking whether the directory exists.
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c mklink /J \"{junctionPath}\" \"{outsideDir}\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit(3000);
                if (Directory.Exists(junctionPath))
                {
                    // The escape junction sits inside the Desktop root, so a path through it to
                    // secret.txt must be reported as crossing a link.
                    junctionGuard = HiddenPadWin.Native.WinFileMediaService.HasSymlinkOrJunctionInRelativePath(desktop, Path.Combine(junctionPath, "secret.txt"));
                }

                Directory.CreateDirectory(downloadsRoot);
                string screenshots = Path.Combine(downloadsRoot, "Screenshots");
                Directory.CreateDirectory(screenshots);
                string photo = Path.Combine(screenshots, "phone_photo.heic");
                File.WriteAllBytes(photo, Encoding.ASCII.GetBytes("ftypheic_mock_payload"));
                var jt = new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c mklink /J \"{junctionDownloads}\" \"{downloadsRoot}\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var jp = System.Diagnostics.Process.Start(jt);
                jp?.WaitForExit(3000);
                if (Directory.Exists(junctionDownloads))
                {
                    // Set false before the checks, so an exception caught by the empty catch
                    // leaves this part failed.
                    thumbOrientationOk = false;
                    // The root passed in is itself a junction. With the third argument true, a
                    // path equal to that root must not count as a link.
                    bool rootBoundaryOk = !HiddenPadWin.Native.WinFileMediaService.HasSymlinkOrJunctionInRelativePath(junctionDownloads, junctionDownloads, true);
                    var mediaGuard2 = new HiddenPadWin.Native.WinFileMediaService(clipGuard, inputGuard,
                        new[] { ("pictures", downloadsRoot), ("pictures", junctionDownloads), ("pictures", Path.Combine(junctionDownloads, "Screenshots")) });
                    var jListed = mediaGuard2.ListMedia("pictures", 0, 10);
                    // Holds a read-write handle that shares read, write and delete while the
                    // thumbnail is read, so the read must succeed alongside another open handle.
                    using (new FileStream(photo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var thumb = jListed.Items.Count == 1 ? mediaGuard2.ReadMediaOrThumb(jListed.Items[0].Id, 600, false, 0.82) : default;
                        // The .heic payload is only ASCII bytes, yet the read must still return Ok
                        // with content type "image/heic".
                        thumbOrientationOk = rootBoundaryOk && jListed.Items.Count == 1 && thumb.Status == HiddenPadWin.Native.MediaReadStatus.Ok && thumb.ContentType == "image/heic";
                    }
                }
            }
            catch { }
            finally
            {
                // Removes the downloads junction non-recursively before the outer cleanup, so the
                // recursive delete of tempRoot meets only ordinary folders.
                try { if (Directory.Exists(junctionDownloads)) Directory.Delete(junctionDownloads, false); } catch { }
            }
            streamJunction = contractOk && junctionGuard && thumbOrientationOk;
        }
        finally
        {
            // Removal order matters: the escape junction goes first, then tempRoot recursively,
            // then the outside folder.
            try { if (junctionPath != null && Directory.Exists(junctionPath)) Directory.Delete(junctionPath, false); } catch { }
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
            try { if (Directory.Exists(outsideDir)) Directory.Delete(outsideDir, true); } catch { }
        }

        record("BugfixRegressionGuards", safe && lenOk && mdnsLoopGuard && jpegClip && streamJunction,
            $"safeFileName={safe && lenOk}, mdnsLoopGuard={mdnsLoopGuard}, jpegToPngClip={jpegClip}, stream+junctionGuard={streamJunction}");
    }

    /// <summary>确定性回归：用注入的样本/tick 序列驱动 WinUipiBlockTracker，
    /// 并用回调验证 ExecuteClickSequence 的 down/up 配对——不发送真实输入。</summary>
    private static void VerifyUipiEvidenceAndClickIntegrity(Action<string, bool, string> record)
    {
        // 1) 提升前台：无分类、未阻断
        var t1 = new WinUipiBlockTracker();
        // Three distinct handle values are used: w1 and w2 for elevated windows and w3 for a
        // normal one.
        nint w1 = new IntPtr(0x1001), w2 = new IntPtr(0x1002), w3 = new IntPtr(0x2001);
        // A first elevated foreground must return false from UpdateForeground and must not set
        // IsBlocked.
        bool noClaim = !t1.UpdateForeground(w1, true, "ZeroCastWinHost") && !t1.IsBlocked && t1.IsForegroundElevated;

        // 2) 无样本的整包发送：验证不成立、不阻断
        t1.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 1000, 5010, true, 5000, false, 0, 0, false, out bool dropOutcome, true);
        // A full send of 2 of 2 with no sample yields an outcome, but verifying at the same tick
        // must not confirm a block.
        bool dropVerified = t1.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 5000, false, 0, 0);
        bool noSameTickFP = dropOutcome && !dropVerified && !t1.IsBlocked;

        // 3) 带样本的静默丢弃 → 阻断成立
        t1.RecordSendOutcome(1, 1, false, w1, true, "ZeroCastWinHost", 1200, 5200, true, 5000, true, 2618, 2159, true, out bool silentOutcome, true);
        // Here the send carries a sample whose values stay unchanged at verification, and that
        // must confirm the block and record the app name.
        bool silentVerified = t1.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 5000, true, 2618, 2159);
        bool silentDrop = silentOutcome && silentVerified && t1.IsBlocked && t1.BlockedAppName == "ZeroCastWinHost";

        // 4) 阻断期内送达 → 清除阻断
        t1.RecordSendOutcome(1, 1, false, w1, true, "ZeroCastWinHost", 1300, 5300, true, 5000, true, 2618, 2159, true, out _, true);
        // Changed sample values (tick 5305, first value 2624) count as delivery. Verify returns
        // true, the block clears and BlockedAppName becomes empty.
        bool deliveryClears = t1.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 5305, true, 2624, 2159)
                              && !t1.IsBlocked && t1.BlockedAppName == "";

        // 5) sent=1/requested=2（中途拒绝/Partial）→ 阻断成立
        bool partial = t1.RecordSendOutcome(1, 2, false, w1, true, "ZeroCastWinHost", 1400, 5400, true, 5305, false, 0, 0, false, out _, true)
                       && t1.IsBlocked && WinUipiBlockTracker.ClassifySend(1, 2) == WinSendInputVerdict.Partial;

        // 6) 切到新的提升前台，再回到非提升前台（explorer）
        bool newElev = t1.UpdateForeground(w2, true, "Taskmgr") && !t1.IsBlocked && t1.ForegroundHwnd == w2;
        // A failed 0-of-1 send under the Taskmgr foreground returns true. Switching to the
        // non-elevated explorer window must then return true and clear both the block and the
        // elevated state.
        bool prior = t1.RecordSendOutcome(0, 1, false, w2, true, "Taskmgr", 1500, 5500, false, 0, false, 0, 0, false, out _, true);
        bool backToNormal = t1.UpdateForeground(w3, false, "explorer");
        bool normalRec = prior && backToNormal && !t1.IsBlocked && !t1.IsForegroundElevated
                         && WinUipiBlockTracker.ClassifySend(0, 1) == WinSendInputVerdict.Failed;

        // 7) 点击序列编排回归：down/up 配对
        var normalFlags = new List<uint>();
        // The callback records each input's dwFlags and reports every input as sent. The normal
        // path must send the down flag and then the up flag in one call of size 2.
        var normalResult = WinInputEngine.ExecuteClickSequence(false, 0x0002u, 0x0004u,
            arr => { foreach (var x in arr) normalFlags.Add(x.U.mi.dwFlags); return (uint)arr.Length; });
        bool clickNormal = normalResult.size == 2 && !normalResult.downSkipped && !normalResult.upCalled
                           && !normalResult.stuck
                           && normalFlags.SequenceEqual(new uint[] { 0x0002u, 0x0004u });
        var stuckFlags = new List<uint>();
        // With the first argument true, a lone up is sent before the down/up pair, giving the flag
        // order 0x0004, 0x0002, 0x0004 and downSkipped true.
        var stuckResult = WinInputEngine.ExecuteClickSequence(true, 0x0002u, 0x0004u,
            arr => { foreach (var x in arr) stuckFlags.Add(x.U.mi.dwFlags); return (uint)arr.Length; });
        bool clickStuck = stuckResult.size == 2 && stuckResult.downSkipped && !stuckResult.upCalled
                          && !stuckResult.stuck && stuckFlags.SequenceEqual(new uint[] { 0x0004u, 0x0002u, 0x0004u });
        // partial（中途拒绝）：补发 up 成功
        var partialFlags = new List<uint>();
        int callIdx = 0;
        // Each call reports one input sent. The first call sends the down/up pair and gets back 1,
        // a partial result, so a single up is sent again and succeeds, leaving stuck false.
        var partialResult = WinInputEngine.ExecuteClickSequence(false, 0x0002u, 0x0004u, arr =>
        {
            foreach (var x in arr) partialFlags.Add(x.U.mi.dwFlags);
            return (uint)(++callIdx == 1 ? 1 : 1);
        });
        bool clickPartialComp = partialResult.size == 1 && partialResult.upCalled
                                && !partialResult.stuck
                                && partialFlags.SequenceEqual(new uint[] { 0x0002u, 0x0004u, 0x0004u });
        // partial 且补发 up 失败 → stuck
        var partialFailResult = WinInputEngine.ExecuteClickSequence(false, 0x0002u, 0x0004u,
            arr => (uint)(arr.Length == 2 ? 1 : 0));
        bool clickPartialFail = partialFailResult.size == 1 && partialFailResult.upCalled
                                && partialFailResult.stuck;

        // 8) 非提升前台下的失败发送，随后切到提升前台 → 阻断成立
        var misFailTracker = new WinUipiBlockTracker();
        misFailTracker.UpdateForeground(w3, false, "msedge");
        // This overload also returns the send tick. A failed send under a non-elevated foreground
        // must not block at once, yet must still become a block once the elevated window takes the
        // foreground.
        bool immediateBlock = misFailTracker.RecordSendOutcome(0, 1, false, w1, false, null, 2000, 6000, true, 5900, false, 0, 0, false,
            out bool misFailOutcome, out long misFailTick, false);
        bool becameElevated = misFailTracker.UpdateForeground(w1, true, "ZeroCastWinHost");
        bool misFail = !immediateBlock && misFailOutcome && misFailTick > 0 && becameElevated && misFailTracker.IsBlocked && misFailTracker.BlockedAppName == "ZeroCastWinHost";

        // 9) 待验证窗口内的时间守卫
        var ageGuardTracker = new WinUipiBlockTracker();
        ageGuardTracker.UpdateForeground(w1, true, "ZeroCastWinHost");
        // The send at tick 3000 leaves a pending verification and returns its tick in pend1.
        ageGuardTracker.RecordSendOutcome(1, 1, false, w1, true, "ZeroCastWinHost", 3000, 7000,
            true, 6900, true, 100, 100, true, out _, out long pend1, true);
        // At tick 3006 verification must not complete. It leaves the block clear, keeps the
        // pending entry and reports age0 of at least 26.
        bool delivered0 = ageGuardTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 6900, true, 100, 100,
                              3006, out int age0, null);
        bool unblockedB = !ageGuardTracker.IsBlocked;
        bool retained = ageGuardTracker.HasPendingVerify;
        // At tick 3036 the same evidence must complete verification, set the block and report age1
        // as 0.
        bool delivered1 = ageGuardTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 6900, true, 100, 100,
                              3036, out int age1, null);
        bool ageGuardOk = pend1 > 0 && !delivered0 && unblockedB && age0 >= 26 && retained && delivered1 && ageGuardTracker.IsBlocked && age1 == 0;

        // 10) 连续两次发送：后一次样本接续前一次并完成验证
        var chainTracker = new WinUipiBlockTracker();
        chainTracker.UpdateForeground(w1, true, "ZeroCastWinHost");
        chainTracker.RecordSendOutcome(1, 1, false, w1, true, "ZeroCastWinHost", 4000, 8000,
            true, 7900, true, 100, 100, true, out _, out long firstTick, true);
        // A second send at 4050 while verification is still pending must chain, returning a later
        // tick than the first send.
        chainTracker.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 4050, 8050,
            true, 8005, true, 110, 100, false, out bool chained, out long secondTick, true);
        bool delivered2 = chainTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 8005, true, 110, 100,
                              4090, out _, null);
        bool chainRecOk = chained && secondTick > firstTick && delivered2 && chainTracker.IsBlocked;

        // 11) 点击序列全部失败 → stuck
        var allFailResult = WinInputEngine.ExecuteClickSequence(true, 0x0002u, 0x0004u, _ => 0);
        bool stuckAllFail = allFailResult.size == 0 && !allFailResult.downSkipped && allFailResult.stuck;

        // 12) 以最新样本 tick 作为证据 → 判定阻断
        var decUpgradeTracker = new WinUipiBlockTracker();
        decUpgradeTracker.UpdateForeground(w1, true, "ZeroCastWinHost");
        decUpgradeTracker.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 5000, 9010, true, 9000, false, 0, 0, false, out _, out long upgradeFirstTick, true);
        decUpgradeTracker.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 5018, 9028, true, 9000, false, 0, 0, false, out bool upgradeChained, out long upgradeTick, true);
        // The last argument is upgradeTick, the tick from the second send, and with it verification at
        // 5055 must detect a block.
        bool upgradeDetected = decUpgradeTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 9000, false, 0, 0,
                                5055, out _, upgradeTick);
        bool decUpgradeOk = upgradeChained && upgradeTick > upgradeFirstTick && upgradeDetected && decUpgradeTracker.IsBlocked;

        // 13) 样本绑定：旧样本证据不得完成验证，最新样本证据验证成功
        var sampleBindTracker = new WinUipiBlockTracker();
        sampleBindTracker.UpdateForeground(w1, true, "ZeroCastWinHost");
        sampleBindTracker.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 6000, 10010, true, 10000, false, 0, 0, false, out _, out long bindFirstTick, true);
        sampleBindTracker.RecordSendOutcome(2, 2, false, w1, true, "ZeroCastWinHost", 6018, 10028, true, 10000, false, 0, 0, false, out _, out long bindEvidenceTick, true);
        // Evidence from the older send must not complete verification. The pending entry stays,
        // and PendingSampleId stays equal to the newer send's tick.
        bool staleSampleRefused = !sampleBindTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 10005, false, 0, 0,
                            6060, out _, bindFirstTick) && sampleBindTracker.HasPendingVerify && sampleBindTracker.PendingSampleId == bindEvidenceTick;
        bool bindVerified = sampleBindTracker.CompleteDeferredVerify(w1, true, "ZeroCastWinHost", false, true, 10000, false, 0, 0,
                            6060, out _, bindEvidenceTick) && sampleBindTracker.IsBlocked;
        bool sampleBindOk = staleSampleRefused && bindVerified && sampleBindTracker.BlockedWindow == w1;
        // A switch to another foreground window must reset BlockedWindow to zero.
        sampleBindTracker.UpdateForeground(w2, true, "Other");
        sampleBindOk = sampleBindOk && sampleBindTracker.BlockedWindow == IntPtr.Zero;

        // Every scenario flag must hold for the check to pass, and each flag is also written into
        // the detail string passed to record.
        bool pass = noClaim && noSameTickFP && silentDrop && deliveryClears && partial && newElev && normalRec
                    && clickNormal && clickStuck && clickPartialComp && clickPartialFail
                    && misFail && ageGuardOk && chainRecOk && stuckAllFail && decUpgradeOk && sampleBindOk;

        record("UipiEvidenceAndClickIntegrity", pass,
            $"noClaim={noClaim}, noSameTickFP={noSameTickFP}, silentDrop={silentDrop}, deliveryClears={deliveryClears}, " +
            $"partial={partial}, newElev={newElev}, normalRec={normalRec}, clickNorm={clickNormal}, clickStuck={clickStuck}, " +
            $"clickPartComp={clickPartialComp}, clickPartFail={clickPartialFail}, " +
            $"stuckAllFail={stuckAllFail}, misFail={misFail}, ageGuard={ageGuardOk}, " +
            $"chainRec={chainRecOk}, decUpgrade={decUpgradeOk}, sampleBind={sampleBindOk}");
    }
}
