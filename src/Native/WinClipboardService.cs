/*
 * Moves clipboard data in both directions: it reads the current clipboard as text, an image or a
 * file, and writes received text, images or file lists back. Every Windows Forms clipboard call is
 * queued by RunOnSta onto one STA worker thread. StaLoop runs each queued call under a short retry
 * loop, and the caller waits up to 10 seconds before taking a fallback value. Writes can be
 * marked: a counter is raised around them, and the clipboard sequence number each one produces is
 * recorded so readers can skip it. ReadFull keeps a PNG cache keyed by sequence number, and every
 * write except WriteText's clear path drops it. Dispose stops the worker loop.
 */
using System.Collections.Concurrent;
using System.IO;

namespace HiddenPadWin.Native;

/// <summary>
/// Windows 剪贴板服务（WPF + Forms 双 API）。
/// WinClipboard 的所有 Forms 调用集中在专用 STA 工作线程（Clipboard 须 STA）；
/// 事件驱动模型：后台线程 Wait，有工作立刻唤醒执行（无轮询延迟）。
/// </summary>
public sealed class WinClipboardService : IDisposable
{
    /// <summary>
    /// Limits in their own units: text characters, pixels on an image's long edge, bytes of a
    /// cached PNG (8 MiB), bytes of a file loaded into memory (32 MiB) and milliseconds a cached
    /// PNG stays reusable (30 s).
    /// </summary>
    private const int MaxMetadataInlineTextChars = 262144;
    private const int MaxClipboardBitmapEdgePx = 2560;
    private const int MaxCachedImagePngBytes = 8388608;
    private const long MaxClipboardFileBytes = 33554432L;
    private const long CachedImageTtlMs = 30000L;

    /// <summary>
    /// The only thread that runs the work items queued by RunOnSta, and with them every Forms
    /// clipboard call.
    /// </summary>
    private readonly Thread _staThread;
    // Dispose 之后 RunOnSta 直接返回 fallback，STA 循环随之退出。
    private volatile bool _disposed;
    // 同步写剪贴板期间计数，供其他线程判断当前变更是否来自本应用自己的写入。
    private int _syncWriteInProgress;                                   // 原子计数（Interlocked）
    /// <summary>
    /// Starts at -1, which no uint sequence number can equal, so IsSyncOriginSequence stays false
    /// until the first marked write records a real number.
    /// </summary>
    private long _lastSyncOriginSeq = -1;                                // 上次同步写剪贴板的 seq（Volatile.Read/Write）
    // 镜像缓存图片剪贴板的 PNG 编码结果：同一序号且在 TTL 内时跳过 GetImage + 重编码，
    // 直接复用上次编码出的 PNG 字节。
    private int _cachedImageChangeCount = -1;
    /// <summary>
    /// Set together with _cachedImageChangeCount and _cachedImageStoredAtMs in ReadFull, and only
    /// when the encoded PNG fits MaxCachedImagePngBytes.
    /// </summary>
    private byte[]? _cachedImagePngBytes;
    /// <summary>
    /// Compared against Environment.TickCount64 so that the TTL is measured on a monotonic counter,
    /// not wall-clock time.
    /// </summary>
    private long _cachedImageStoredAtMs;   // Environment.TickCount64 置入快照时间

    /// <summary>
    /// If any of these format names is present on the clipboard, IsSensitiveClipboardActiveOnSta
    /// treats the content as sensitive and both readers skip it.
    /// </summary>
    private static readonly string[] SensitiveClipboardFormats =
    {
        "ExcludeClipboardContentFromMonitorProcessing",
        "Clipboard Viewer Ignore",
        "org.nspasteboard.ConcealedType",
        "org.nspasteboard.TransientType",
        "com.agilebits.onepassword",
        "Bitwarden",
        "KeePass",
    };

    /// <summary>探测敏感剪贴板（密码管理器标记 / 禁止进入剪贴板历史）。须在 STA 线程调用。</summary>
    private static bool IsSensitiveClipboardActiveOnSta()
    {
        // Any exception while probing is swallowed and the method returns false, so a probe
        // failure never blocks a read.
        try
        {
            foreach (var fmt in SensitiveClipboardFormats)
            {
                if (System.Windows.Forms.Clipboard.ContainsData(fmt))
                {
                    return true;
                }
            }
            // Windows 10+ 标准隐私标记：'CanIncludeInClipboardHistory' 值为 DWORD 0 时表示此剪贴板
            // 数据禁止进入剪贴板历史。
            // Clipboard.GetData 对自定义格式返回 MemoryStream / IDataObject.GetData 返回 byte[]，统一两条路径。
            if (System.Windows.Forms.Clipboard.ContainsData("CanIncludeInClipboardHistory"))
            {
                // The marker counts only when its first four bytes read as an Int32 equal to zero;
                // a nonzero value, or fewer than four bytes, leaves the result false.
                var raw = System.Windows.Forms.Clipboard.GetData("CanIncludeInClipboardHistory");
                if (raw is System.IO.MemoryStream ms && ms.Length >= 4)
                {
                    var bytes = new byte[4];
                    ms.Position = 0;
                    if (ms.Read(bytes, 0, 4) == 4 && BitConverter.ToInt32(bytes, 0) == 0)
                    {
                        return true;
                    }
                }
                else if (raw is byte[] bytes && bytes.Length >= 4 && BitConverter.ToInt32(bytes, 0) == 0)
                {
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>只读当前剪贴板变更序号：调用方借此判断剪贴板是否变化，
    /// 未变化时免去读取内容；变了再调 ReadFull。</summary>
    public int CurrentSequenceNumber()
    {
        // The uint-to-int cast turns values above int.MaxValue negative; the readers apply the
        // same cast to the sequence they report, so comparisons between these values stay
        // consistent.
        return (int)Win32Native.GetClipboardSequenceNumber();
    }

    /// <summary>是否处于自己的剪贴板写入窗口。</summary>
    public bool IsSyncWriteInProgress => Volatile.Read(ref _syncWriteInProgress) > 0;

    /// <summary>该序号是否是本应用自己通过同步写入的。
    /// 对另一线程调用安全（Volatile.Read）。</summary>
    public bool IsSyncOriginSequence(uint seq) => Volatile.Read(ref _lastSyncOriginSeq) == seq;

    /// <summary>抑制包装：markSyncOrigin=false 时直接 RunOnSta；=true 时在写入窗口计数内执行。</summary>
    private T RunWithSyncGuard<T>(bool markSyncOrigin, Func<T> func, T fallback)
    {
        if (!markSyncOrigin)
        {
            return RunOnSta(func, fallback);
        }
        // Raised on the calling thread before the work is queued and lowered in finally after the
        // wait ends, including on timeout; a counter rather than a flag lets overlapping marked
        // writes from several threads nest correctly.
        Interlocked.Increment(ref _syncWriteInProgress);
        try
        {
            return RunOnSta(func, fallback);
        }
        finally
        {
            Interlocked.Decrement(ref _syncWriteInProgress);
        }
    }

    /// <summary>写入成功后按需记录本次剪贴板序号。</summary>
    private void RecordSyncOriginIfRequested(bool markSyncOrigin)
    {
        if (markSyncOrigin)
        {
            // Read on the STA thread right after the write, so the stored number is the one this
            // write produced; InspectSignalMetadata, and ReadFull with skipSyncOrigin, compare
            // against it.
            Volatile.Write(ref _lastSyncOriginSeq, Win32Native.GetClipboardSequenceNumber());
        }
    }

    /// <summary>在 STA 线程一次性取出剪贴板序号 + 类型标志 + 附加字节 + 大小。
    /// 标志：0 空或跳过（敏感内容 / 自身写入时附加字节为 1），1 文本（UTF-8 字节数），
    /// 2 图片（不计大小），3 文件（文件大小，附加字节为 2）。</summary>
    public (int Seq, byte Flag, byte X, ulong Size) InspectSignalMetadata()
    {
        // Read on the calling thread before queuing, so a timeout or a disposed service still
        // reports the current sequence with flag 0.
        int fallbackSeq = CurrentSequenceNumber();
        return RunOnSta(() =>
        {
            uint seq = Win32Native.GetClipboardSequenceNumber();
            int si = (int)seq;

            // 敏感格式激活或自身写入（sync-origin）：与 ReadFull 的 "sensitive_skipped" 一致
            if (IsSensitiveClipboardActiveOnSta() || IsSyncOriginSequence(seq))
            {
                return (si, (byte)0, (byte)1, (ulong)0);
            }

            // 文件（UNC 路径跳过 File.Exists —— 网络 stat 会阻塞 STA 线程）。
            if (System.Windows.Forms.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Forms.Clipboard.GetFileDropList();
                string path = files.Count > 0 ? files[0] : null;
                if (!string.IsNullOrEmpty(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(path))
                {
                    long size = 0;
                    // If FileInfo fails, the size stays 0 but the flag still reports a file.
                    try { size = new FileInfo(path).Length; } catch { }
                    return (si, (byte)3, (byte)2, (ulong)Math.Max(0L, size));
                }
            }
            // 图片：只报类型，不解码。
            if (System.Windows.Forms.Clipboard.ContainsImage())
            {
                return (si, (byte)2, (byte)0, (ulong)0);
            }
            // 文本
            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                var txt = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
                if (!string.IsNullOrEmpty(txt))
                {
                    // Size is the UTF-8 byte count, not characters: "héllo" is 5 characters but 6
                    // bytes.
                    return (si, (byte)1, (byte)0, (ulong)System.Text.Encoding.UTF8.GetByteCount(txt));
                }
            }
            // Also reached when the text is empty, or when the file entry fails its checks and no
            // image or text is present.
            return (si, (byte)0, (byte)0, (ulong)0);
        }, (fallbackSeq, (byte)0, (byte)0, (ulong)0));
    }

    /// <summary>显式释放缓存的 PNG 截图内存。
    /// 置 _cachedImageChangeCount=-1 会使下一次 ReadFull 的缓存命中判定失败，自动重编码。</summary>
    public void TrimCachedImage()
    {
        // Public and also called before every write and on a cache miss in ReadFull; count -1
        // makes the next cache comparison fail whatever the other two fields hold.
        Volatile.Write(ref _cachedImageChangeCount, -1);
        Volatile.Write(ref _cachedImagePngBytes, null);
        Volatile.Write(ref _cachedImageStoredAtMs, 0);
    }
    /// <summary>
    /// Filled from any thread by RunOnSta and drained only by StaLoop.
    /// </summary>
    private readonly ConcurrentQueue<Action> _staQueue = new();
    /// <summary>
    /// Auto-reset: one Set wakes the loop once. Because the loop drains the whole queue per wake,
    /// several items queued behind a single signal are not lost.
    /// </summary>
    private readonly AutoResetEvent _workEvent = new(false);

    /// <summary>
    /// The thread is a background thread, so it does not keep the process alive; its apartment must
    /// be set before Start.
    /// </summary>
    public WinClipboardService()
    {
        // Windows.Forms 的 Clipboard 必须在 STA 线程上调用，
        // 所以 Forms API 全部集中在这条专用 STA 线程上执行。
        _staThread = new Thread(StaLoop) { Name = "WinClipboard-STA", IsBackground = true };
        // The STA pump needs Windows; elsewhere the thread stays unstarted and calls time out.
        if (!OperatingSystem.IsWindows()) return;
        _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();
    }

    /// <summary>STA 工作线程：事件驱动，有工作立刻唤醒（无轮询延迟）。</summary>
    private void StaLoop()
    {
        // DangerousAddRef keeps the event's native handle open while its raw value sits in
        // nativeHandles for the native wait; the handle is released in finally only if the add
        // succeeded.
        bool handleAddedRef = false;
        var handle = _workEvent.SafeWaitHandle;
        try
        {
            handle.DangerousAddRef(ref handleAddedRef);
            var nativeHandles = new[] { handle.DangerousGetHandle() };
            while (!_disposed)
            {
                // Each item's exception is swallowed so one failure cannot stop the loop, because
                // RunOnSta's wrapper already reports results and errors through its
                // TaskCompletionSource. DoEvents after each item pumps window messages that
                // clipboard calls may leave pending.
                while (_staQueue.TryDequeue(out var act))
                {
                    try { act(); } catch { }
                    try { System.Windows.Forms.Application.DoEvents(); } catch { }
                }
                if (_disposed) break;
                const uint WAIT_OBJECT_0 = 0, MWMO_INPUTAVAILABLE = 0x4;
                const uint INFINITE = 0xFFFFFFFF;
                const uint QS_ALLINPUT = 0x04FF;
                // Waits with no timeout for either the work event or any message input.
                // MWMO_INPUTAVAILABLE also returns when input is already queued, so messages left
                // from an earlier pump do not stall the wait.
                uint wr = Win32Native.MsgWaitForMultipleObjectsEx(1, nativeHandles, INFINITE, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
                // A return of 0 means the event fired and the loop goes back to drain the queue; a
                // return of 1 means messages arrived, which are pumped before waiting again.
                if (wr == WAIT_OBJECT_0 + 1)
                {
                    try { System.Windows.Forms.Application.DoEvents(); } catch { }
                }
                // 其余返回值（有工作）回到循环
            }
        }
        catch (ObjectDisposedException) { }
        finally
        {
            if (handleAddedRef)
            {
                try { handle.DangerousRelease(); } catch { }
            }
        }
    }

    /// <summary>在 STA 线程执行并等待返回（WinClipboard Forms API 必须走这里）。</summary>
    private T RunOnSta<T>(Func<T> func, T fallback)
    {
        // After Dispose nothing is queued, so callers get the fallback at once.
        if (_disposed) return fallback;   // Dispose 后安全返回
        // RunContinuationsAsynchronously keeps TrySetResult from running the waiter's
        // continuations on the STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // STA 线程停转或卡住时执行体可能永不跑完 → 等待 10s 超时后回落 fallback，避免调用方无限阻塞。
        try
        {
            _staQueue.Enqueue(() =>
            {
                try { tcs.TrySetResult(WithClipboardRetry(func)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
            _workEvent.Set();
            // A timeout returns the fallback while the queued item may still run later. If func
            // failed on every retry, Wait throws an AggregateException, which the catch also turns
            // into the fallback.
            return tcs.Task.Wait(TimeSpan.FromSeconds(10)) ? tcs.Task.Result : fallback;
        }
        catch { return fallback; }
    }
    /// <summary>
    /// Up to six attempts, sleeping 25, 50, 75, 100, 125 and 150 ms after each failure (525 ms in
    /// all, the last sleep included) before the final exception is rethrown.
    /// </summary>
    private static T WithClipboardRetry<T>(Func<T> func)
    {
        Exception? last = null;
        for (int attempt = 0; attempt < 6; attempt++)   // 剪贴板被其他进程占用时退避重试
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(25 * (attempt + 1));
                // Pumping between attempts keeps the STA thread servicing its messages while it
                // waits for another process to release the clipboard.
                try { System.Windows.Forms.Application.DoEvents(); } catch { }
            }
        }
        throw last ?? new InvalidOperationException("Clipboard unavailable.");
    }

    /// <summary>读取当前剪贴板，跳过隐私/密码管理器标记的内容。</summary>
    public ClipboardPayload ReadFull(bool includeBinaryData = true, bool preferFilePath = false,
        bool skipSyncOrigin = false)
    {
        // Taken on the calling thread so the timeout fallback payload below still carries a
        // current sequence.
        int fallbackSeq = CurrentSequenceNumber();
        return RunOnSta(() =>
        {
            uint seq = Win32Native.GetClipboardSequenceNumber();
            int si = (int)seq;
            // 敏感内容，或按需跳过自己同步写入的序号
            if (IsSensitiveClipboardActiveOnSta() || (skipSyncOrigin && IsSyncOriginSequence(seq)))
            {
            // The final true together with the "sensitive_skipped" reason marks a skipped read;
            // sync-origin content is skipped only when the caller asks for it.
            return new ClipboardPayload(false, "empty", si, "application/octet-stream", "", "", 0, null, null, "sensitive_skipped", null, true);
            }

            // 复用上次图片快照（同 si 且在 TTL 内）；否则 GetImage → PNG。
            if (System.Windows.Forms.Clipboard.ContainsImage())
            {
                byte[]? png = null;
                long now = Environment.TickCount64;
                var cachedPng = Volatile.Read(ref _cachedImagePngBytes);
                if (Volatile.Read(ref _cachedImageChangeCount) == si
                    && cachedPng is not null
                    && (now - Volatile.Read(ref _cachedImageStoredAtMs)) <= CachedImageTtlMs)
                {
                    png = cachedPng;
                }
                else
                {
                    // Clears the old snapshot before decoding, so a failed GetImage leaves no
                    // stale PNG behind.
                    TrimCachedImage();
                    using (var img = System.Windows.Forms.Clipboard.GetImage())
                    {
                        if (img is not null)
                        {
                            using var ms = new System.IO.MemoryStream();
                            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            png = ms.ToArray();
                            // 只缓存不超过 MaxCachedImagePngBytes 的 PNG。
                            if (png.Length <= MaxCachedImagePngBytes)
                            {
                                Volatile.Write(ref _cachedImageChangeCount, si);
                                Volatile.Write(ref _cachedImagePngBytes, png);
                                Volatile.Write(ref _cachedImageStoredAtMs, now);
                            }
                        }
                    }
                }
                // If GetImage returned null, the read falls through to the file and text checks.
                if (png is not null)
                {
                    return new ClipboardPayload(
                        true, "image", si, "image/png",
                        "win-clipboard.png", "png", png.Length,
                        null, includeBinaryData ? png : null,
                        null, null, false);
                }
            }
            else
            {
                // 不含图片：作废上次缓存的快照，防止过期 PNG 被复用。
                _cachedImageChangeCount = -1;
                _cachedImagePngBytes = null;
            }
            // 文件剪贴板情况
            if (System.Windows.Forms.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Forms.Clipboard.GetFileDropList();
                // Only the first entry of a multi-file copy is reported.
                string path = files.Count > 0 ? files[0] : null;
                // UNC 路径跳过 File.Exists —— 网络 stat 会阻塞 STA 线程。
                if (!string.IsNullOrEmpty(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(path))
                {
                    var info = new FileInfo(path);
                    string ext = info.Extension.TrimStart('.').ToLowerInvariant();
                    byte[]? bin = null;
                    // 只在大小不超过 MaxClipboardFileBytes 时把文件内容读进内存；更大的文件只给路径。
                    if (includeBinaryData && !preferFilePath && info.Length > 0 && info.Length <= MaxClipboardFileBytes)
                    {
                        try { bin = File.ReadAllBytes(path); } catch { bin = null; }
                    }
                    return new ClipboardPayload(
                        true, "file", si, GuessMimeType(ext),
                        info.Name, string.IsNullOrEmpty(ext) ? "bin" : ext, info.Length,
                        null, bin,
                        null, path, false);
                }
            }
            // 文本情况
            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                string txt = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
                // Size always counts the full text, even when only a preview is returned.
                long sz = System.Text.Encoding.UTF8.GetByteCount(txt);
                // 含二进制或文本不超过 MaxMetadataInlineTextChars 时给全文，否则只给前 200 字符预览。
                string preview = (includeBinaryData || txt.Length <= MaxMetadataInlineTextChars)
                    ? txt
                    : txt.Substring(0, Math.Min(200, txt.Length));
                return new ClipboardPayload(
                    true, "text", si, "text/plain; charset=utf-8",
                    "clipboard.txt", "txt", sz,
                    preview, null,
                    null, null, false);
            }
            return new ClipboardPayload(false, "empty", si, "application/octet-stream", "", "", 0, null, null, "empty", null, false);
        }, new ClipboardPayload(false, "empty", fallbackSeq, "application/octet-stream", "", "", 0, null, null, "clipboard timeout", null, false));
    }

    /// <summary>
    /// Checks the eight-byte PNG file signature; anything shorter than eight bytes is not PNG.
    /// </summary>
    public static bool IsPngMagic(ReadOnlySpan<byte> data) =>
        data.Length >= 8
        && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
        && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A;

    /// <summary>
    /// Null or empty text clears the clipboard instead of writing an empty string; the sync-origin
    /// sequence is recorded either way.
    /// </summary>
    public bool WriteText(string text, bool markSyncOrigin = false) =>
        RunWithSyncGuard(markSyncOrigin, () =>
        {
            TrimCachedImage();   // 写入前丢弃缓存 PNG
            if (string.IsNullOrEmpty(text))
            {
                System.Windows.Forms.Clipboard.Clear();
            }
            else
            {
                System.Windows.Forms.Clipboard.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
            }
            RecordSyncOriginIfRequested(markSyncOrigin);
            return true;
        }, false);

    /// <summary>按 EXIF 方向标签（#86）把图片转正并移除该标签，避免再被转一次。返回是否实际旋转/翻转。</summary>
    internal static bool ApplyExifOrientation(System.Drawing.Image img)
    {
        // Any failure before the rotation returns false and leaves the pixels unchanged.
        try
        {
            if (!img.PropertyIdList.Contains(unchecked((int)0x0112)))   // EXIF 中方位 tag
            {
                return false;
            }

            var pi = img.GetPropertyItem(unchecked((int)0x0112));       // EXIF 中方位 tag
            var data = pi?.Value;
            if (data is null || data.Length < 2)
            {
                return false;
            }

            // Reads the tag's first two bytes as a ushort in machine byte order. Value 1 and
            // anything outside 2 to 8 map to no change; for example, 6 becomes Rotate90FlipNone.
            ushort exifOrientation = BitConverter.ToUInt16(data, 0);
            var rot = exifOrientation switch
            {
                2 => System.Drawing.RotateFlipType.RotateNoneFlipX,
                3 => System.Drawing.RotateFlipType.Rotate180FlipNone,
                4 => System.Drawing.RotateFlipType.Rotate180FlipX,
                5 => System.Drawing.RotateFlipType.Rotate90FlipX,
                6 => System.Drawing.RotateFlipType.Rotate90FlipNone,
                7 => System.Drawing.RotateFlipType.Rotate270FlipX,
                8 => System.Drawing.RotateFlipType.Rotate270FlipNone,
                _ => System.Drawing.RotateFlipType.RotateNoneFlipNone,
            };

            if (rot == System.Drawing.RotateFlipType.RotateNoneFlipNone)
            {
                return false;
            }

            img.RotateFlip(rot);
            try
            {
                // A failed tag removal is ignored, and the method still returns true because the
                // pixels were already turned.
                img.RemovePropertyItem(unchecked((int)0x0112));
            }
            catch { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>把图片字节解码为 Bitmap + PNG 流；System.Drawing 解码失败时回退 WPF BitmapDecoder（如错标 MIME 的 WebP）。
    /// 长边超过 MaxClipboardBitmapEdgePx 时高质量缩放（#87）。</summary>
    private static (System.Drawing.Bitmap Bitmap, System.IO.MemoryStream PngStream) DecodeClipboardImage(byte[] rawBytes)
    {
        // Any exception in this System.Drawing path, including during scaling or PNG encoding,
        // sends control to the catch below, which decodes the bytes again with WPF.
        try
        {
            using var decodeMs = new System.IO.MemoryStream(rawBytes, writable: false);
            using var img = System.Drawing.Image.FromStream(decodeMs);

            // EXIF 拍摄方向（#86）
            bool wasOriented = ApplyExifOrientation(img);

            int longEdge = Math.Max(img.Width, img.Height);
            bool needsScale = longEdge > MaxClipboardBitmapEdgePx;

            System.Drawing.Bitmap bmp;
            if (needsScale)
            {
                // A 5120×3840 image gets scale 0.5 and becomes 2560×1920; a 3000×100 image gets
                // scale about 0.853 and becomes 2560×85. Math.Max keeps very thin images at least
                // one pixel wide.
                double scale = MaxClipboardBitmapEdgePx / (double)longEdge;
                int newW = Math.Max(1, (int)Math.Round(img.Width * scale));
                int newH = Math.Max(1, (int)Math.Round(img.Height * scale));
                bmp = new System.Drawing.Bitmap(newW, newH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.DrawImage(img, 0, 0, newW, newH);
                }
            }
            else
            {
                // A copy, so the bitmap outlives img, which the using statement disposes on
                // return.
                bmp = new System.Drawing.Bitmap(img);
            }

            try
            {
                MemoryStream ms;
                // The original bytes are reused as the PNG stream only when they already are PNG
                // and the pixels were neither turned nor scaled; otherwise the PNG is encoded from
                // bmp so both formats show the same pixels.
                if (!wasOriented && !needsScale && IsPngMagic(rawBytes))
                {
                    ms = new MemoryStream(rawBytes, writable: false);
                }
                else
                {
                    ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                }
                return (bmp, ms);
            }
            catch
            {
                // Frees the bitmap if the stream step fails; the rethrow lands in the outer catch
                // and the WPF fallback.
                bmp.Dispose();
                throw;
            }
        }
        catch
        {
            // The WPF fallback takes the first frame only, scales it to the same edge limit,
            // encodes it to PNG and then decodes that PNG with System.Drawing to build the Bitmap.
            // No EXIF rotation is applied on this path.
            using var decodeMs = new System.IO.MemoryStream(rawBytes, writable: false);
            var wpfDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                decodeMs,
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            System.Windows.Media.Imaging.BitmapSource bmpSrc =
                wpfDecoder.Frames[0];

            int longEdge = Math.Max(bmpSrc.PixelWidth, bmpSrc.PixelHeight);
            if (longEdge > MaxClipboardBitmapEdgePx)
            {
                double scale = MaxClipboardBitmapEdgePx / (double)longEdge;
                bmpSrc = new System.Windows.Media.Imaging.TransformedBitmap(
                    bmpSrc,
                    new System.Windows.Media.ScaleTransform(scale, scale));
            }

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpSrc));

            var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;

            try
            {
                using var img = System.Drawing.Image.FromStream(ms);
                var bmp = new System.Drawing.Bitmap(img);
                // Rewinds because FromStream read the stream, so the caller gets the PNG from its
                // start; the caller owns both the bitmap and the stream.
                ms.Position = 0;
                return (bmp, ms);
            }
            catch
            {
                // If this last step fails, the stream is disposed and the exception reaches the
                // caller, with no further fallback.
                ms.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// 把图片字节解码后以 Bitmap + "PNG"（可选附带文件列表）写入剪贴板。
    /// </summary>
    public (bool Ok, string? Message) WritePngImage(byte[] imageBytes, string? filePath = null) =>
        RunOnSta(() =>
        {
            // This write is not wrapped in RunWithSyncGuard: no counter is raised and no sequence
            // is recorded.
            TrimCachedImage();   // 写入前丢弃缓存 PNG
            // 解码一次拿到 Bitmap + PNG 流
            var (bmp, pngMs) = DecodeClipboardImage(imageBytes);
            using (bmp)
            using (pngMs)
            {
                var data = new System.Windows.Forms.DataObject();
                // The bitmap is offered with autoConvert true so other image formats can be
                // derived from it, while "PNG" carries the encoded bytes unconverted; an existing
                // filePath adds a file drop list as well.
                data.SetData(System.Windows.Forms.DataFormats.Bitmap, true, bmp);
                data.SetData("PNG", false, pngMs);
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    data.SetFileDropList(new System.Collections.Specialized.StringCollection { filePath });
                }
                // copy: true asks Windows to keep the data after the process exits. A decoding
                // exception is retried like a clipboard error, and after six failures the caller
                // gets the fallback pair.
                System.Windows.Forms.Clipboard.SetDataObject(data, true);
            }
            return (true, (string?)null);
        }, (false, "clipboard write failed"));

    /// <summary>
    /// 把接收到的文件以 CF_HDROP 文件列表写入系统剪贴板
    /// （桌面粘贴 = 把真实文件粘出去，而非路径字符串）。
    /// 返回 (Ok, Message)。
    /// </summary>
    public (bool Ok, string? Message) WriteFileList(IEnumerable<string> paths, bool markSyncOrigin = false) =>
        RunWithSyncGuard(markSyncOrigin, () =>
        {
            TrimCachedImage();   // 写入前丢弃缓存 PNG
            // Missing paths are dropped silently; if none remain, the method returns without
            // touching the clipboard or recording a sequence.
            var existing = paths.Where(File.Exists).ToList();
            if (existing.Count == 0) return (false, "no existing files");

            var col = new System.Collections.Specialized.StringCollection();
            foreach (var pth in existing)
            {
                col.Add(pth);
            }
            // CF_HDROP 文件列表；单个图片文件另附 Bitmap + "PNG"
            var dataObject = new System.Windows.Forms.DataObject();
            dataObject.SetFileDropList(col);
            System.Drawing.Bitmap? bmp = null;
            System.IO.MemoryStream? pngMs = null;
            try
            {
                // 单个文件为图片 → 解码注入 Bitmap/PNG；大小超过 MaxClipboardFileBytes 的不读。
                if (existing.Count == 1 && ClassifyFile(existing[0], "") == "image")
                {
                    try
                    {
                        var fi = new FileInfo(existing[0]);
                        // Empty files and files over 32 MiB skip decoding and go onto the
                        // clipboard as a plain file list.
                        if (fi.Length > 0 && fi.Length <= MaxClipboardFileBytes)
                        {
                            var bytes = File.ReadAllBytes(existing[0]);
                            var (decBmp, decPng) = DecodeClipboardImage(bytes);
                            bmp = decBmp;
                            pngMs = decPng;
                            dataObject.SetData(System.Windows.Forms.DataFormats.Bitmap, true, bmp);
                            dataObject.SetData("PNG", false, pngMs);
                        }
                    }
                    catch { /* 图片解码失败 → 纯 HDROP */ }
                }
                // The finally block disposes the bitmap and stream only after SetDataObject has
                // been called.
                System.Windows.Forms.Clipboard.SetDataObject(dataObject, true);
                RecordSyncOriginIfRequested(markSyncOrigin);
                return (true, (string?)null);
            }
            finally { pngMs?.Dispose(); bmp?.Dispose(); }
        }, (false, "clipboard write failed"));

    /// <summary>
    /// 按文件类型决定是直接把图片像素放入剪贴板（可直接粘贴 =「你发我就能用」），
    /// 还是以文件列表放入剪贴板（可直接粘贴成真实文件）。
    /// preferImagePaste=true 时对图片走像素剪贴板（像素级直贴），其余文件走文件剪贴板。
    /// 返回 (Kind, Ok, Message)：Kind 为 "image" | "video" | "audio" | "file"。
    /// </summary>
    public (string Kind, bool Ok, string? Message) PrepareUploadedFile(
        string filePath, string contentType = "", bool preferImagePaste = false, bool markSyncOrigin = false)
    {
        // The kind is returned whichever write path runs below.
        var kind = ClassifyFile(filePath, contentType);
        // Any other case, a missing image file included, goes to WriteFileList, which returns
        // (false, "no existing files") when the path does not exist.
        if (kind == "image" && preferImagePaste && File.Exists(filePath))
        {
            var (ok, msg) = RunWithSyncGuard(markSyncOrigin, () =>
            {
                TrimCachedImage();   // 写入前丢弃缓存 PNG
                try
                {
                    // 安全：限制 UI 侧位图解码 + PNG 重编码的文件大小。
                    var fi = new FileInfo(filePath);
                    // A 0-byte file or one over 32 MiB throws straight into the catch, which
                    // writes a file list instead.
                    if (fi.Length <= 0 || fi.Length > MaxClipboardFileBytes)
                    {
                        throw new InvalidOperationException("image too large");
                    }
                    var imageBytes = File.ReadAllBytes(filePath);
                    var (bmp, pngMs) = DecodeClipboardImage(imageBytes);
                    using (bmp)
                    using (pngMs)
                    {
                        var data = new System.Windows.Forms.DataObject();
                        data.SetData(System.Windows.Forms.DataFormats.Bitmap, true, bmp);
                        data.SetData("PNG", false, pngMs);
                        System.Windows.Forms.Clipboard.SetDataObject(data, true);
                        RecordSyncOriginIfRequested(markSyncOrigin);
                    }
                    return (true, (string?)null);
                }
                catch
                {
                    // 过大或解码失败时退化为 HDROP 文件列表：图片始终可粘成文件
                    var data = new System.Windows.Forms.DataObject();
                    // The catch also receives a failure of the first SetDataObject; if this second
                    // write throws as well, WithClipboardRetry reruns the whole body.
                    data.SetFileDropList(new System.Collections.Specialized.StringCollection { filePath });
                    System.Windows.Forms.Clipboard.SetDataObject(data, true);
                    RecordSyncOriginIfRequested(markSyncOrigin);
                    return (true, (string?)null);
                }
            }, (false, "clipboard write failed"));
            return (kind, ok, msg);
        }
        // WriteFileList still attaches Bitmap and PNG data when this single file is an image.
        var fileResult = WriteFileList(new[] { filePath }, markSyncOrigin);
        return (kind, fileResult.Ok, fileResult.Message);
    }

    /// <summary>按扩展名 + MIME 判断文件语义类型。</summary>
    public static string ClassifyFile(string path, string contentType)
    {
        // A recognized content-type prefix wins, and null counts as empty. For example, ("a.bin",
        // "video/mp4") gives "video", and ("a.JPG", "") gives "image" by extension.
        var ct = (contentType ?? "").ToLowerInvariant();
        if (ct.StartsWith("image/")) return "image";
        if (ct.StartsWith("video/")) return "video";
        if (ct.StartsWith("audio/")) return "audio";
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" or "heic" or "tif" or "tiff" => "image",
            "mp4" or "mov" or "mkv" or "avi" or "webm" or "m4v" => "video",
            "mp3" or "wav" or "flac" or "aac" or "m4a" or "ogg" => "audio",
            _ => "file",
        };
    }

    /// <summary>
    /// Expects a lowercased extension without its dot, which is the form ReadFull passes in.
    /// </summary>
    private static string GuessMimeType(string ext) => ext switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "gif" => "image/gif",
        "webp" => "image/webp",
        "pdf" => "application/pdf",
        "txt" or "log" or "md" => "text/plain; charset=utf-8",
        "mp4" => "video/mp4",
        "mp3" => "audio/mpeg",
        "zip" => "application/zip",
        _ => "application/octet-stream",
    };

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        // 只释放本类自己的资源，不动 Forms.Clipboard，因此无需切回 STA 线程。
        _cachedImagePngBytes = null;
        try { _workEvent.Set(); } catch { }   // 唤醒 STA 循环，使其看到 _disposed 后退出
        // Set wakes the loop so it sees _disposed and exits; Join waits at most one second for
        // that, and the event is disposed afterwards.
        try { _staThread.Join(1000); } catch { }   // 最多等 1 秒让 STA 循环退出
        _workEvent.Dispose();
    }
}
