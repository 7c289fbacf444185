/*
 * Keeps screenshots of any connected display as PNG files, with a small in-memory cache of recent
 * PNG bytes, and serves them as raw bytes, resized JPEG previews, crops or re-saved edited images.
 * Capture, Crop, SaveEditedImage and the test hook all end in RegisterStoredShot, which records
 * the shot, trims the oldest files past the disk limit and arms a one-shot timer. When the timer
 * fires, EvictExpiredShots drops cache entries past their access TTL and disk shots past their
 * creation TTL, then re-arms itself while anything remains. After evictions or image work it runs
 * an external callback and a forced memory compaction. A single lock guards the shot records, both
 * LRU lists, the cached byte total and the flags, and recording calls are passed straight to the
 * recorder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HiddenPadWin.Protocol;
using System.Text;
using System.Threading.Tasks;
using Imaging = System.Drawing.Imaging;
using Drawing2D = System.Drawing.Drawing2D;

namespace HiddenPadWin.Native;

public sealed class WinScreenCaptureService : IDisposable
{
    /// <summary>
    /// RegisterStoredShot deletes the oldest shot's file and record as soon as a ninth one is
    /// added.
    /// </summary>
    public const int MaxDiskShots = 8;
    /// <summary>
    /// Counted from an entry's last access, which TryGetRamCachedBytes refreshes on every hit, not
    /// from when it was created.
    /// </summary>
    public static readonly TimeSpan InMemoryShotTtl = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Counted from CreatedAt for tracked shots; at startup CleanupStaleShots applies it to file
    /// write times instead.
    /// </summary>
    public static readonly TimeSpan DiskShotTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Timer delay used when no bytes are cached but a compaction is still pending, so memory is
    /// released sooner than the full RAM TTL.
    /// </summary>
    private static readonly TimeSpan IdleCompactDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Together with MaxCachedPngBytes: at most two entries, and two only if their sizes sum within
    /// the byte budget; a single entry of up to 12 MiB (12,582,912 bytes) may stay alone.
    /// </summary>
    public const int MaxCachedShots = 2;
    public const long MaxCachedPngBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Guards every collection, the byte total and both flags below; callbacks, file reads and GC
    /// run outside it.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, StoredShot> _shots = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids in creation order, oldest first; entries are only appended, so eviction here never
    /// depends on access.
    /// </summary>
    private readonly LinkedList<string> _diskLru = new();
    /// <summary>
    /// Recently captured/cropped/saved PNG bytes for fast preview and editor loads.
    /// Kept separate from disk shots so preview requests never inflate the disk slot limit.
    /// </summary>
    private readonly Dictionary<string, RamShotEntry> _ramCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Least recently used first; every cache hit moves its id to the end.
    /// </summary>
    private readonly LinkedList<string> _ramLru = new();
    /// <summary>
    /// Running sum of the byte lengths in _ramCache; every subtraction is clamped at zero.
    /// </summary>
    private long _cachedPngBytesTotal;
    private readonly string _shotsDir;
    private readonly WinScreenRecorder _recorder;
    /// <summary>
    /// One-shot timer created disarmed; each Change replaces the pending due time, so the most
    /// recent arm decides when it fires.
    /// </summary>
    private readonly System.Threading.Timer _idleTrimTimer;
    /// <summary>
    /// Set whenever new image bytes are stored or decoded, so the next timer pass compacts memory
    /// even if nothing was evicted.
    /// </summary>
    private bool _needsMemoryCompact;
    private bool _disposed;
    private Action? _onIdleTrim;

    public WinScreenCaptureService(string dataDir)
    {
        _shotsDir = Path.Combine(dataDir, "shots");
        Directory.CreateDirectory(_shotsDir);
        _recorder = new WinScreenRecorder(Path.Combine(_shotsDir, "Recordings"));
        _idleTrimTimer = new System.Threading.Timer(_ =>
        {
            EvictExpiredShots(compactIfFreed: true);
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // Files left from earlier runs are not in _shots, so only their age on disk decides
        // whether they are removed.
        CleanupStaleShots();
    }

    /// <summary>
    /// Runs before each memory compaction, outside the lock.
    /// </summary>
    public void SetExternalIdleTrimCallback(Action callback)
    {
        _onIdleTrim = callback;
    }

    public long CachedPngBytesTotal
    {
        get
        {
            lock (_lock) return _cachedPngBytesTotal;
        }
    }

    public int CachedShotCount
    {
        get
        {
            lock (_lock) return _ramCache.Count;
        }
    }

    public int TrackedShotCount
    {
        get
        {
            lock (_lock) return _shots.Count;
        }
    }

    public bool LastRecordingUsedWorker => _recorder.LastSessionUsedOutOfProcessWorker;

    public ScreenRecordingStatusSnapshot GetScreenRecordingStatus() => _recorder.GetStatus();

    public Task<HiddenPadWin.Protocol.ScreenRecordToggleResponse> HandleScreenRecordingActionAsync(
        string action,
        uint? displayId,
        WinClipboardService? clipboard,
        string? outputDirOverride = null) =>
        _recorder.HandleActionAsync(action, displayId, clipboard, outputDirOverride);

    public void StopActiveRecordingIfAny(WinClipboardService? clipboard = null) => _recorder.StopIfActive(clipboard);

    /// <summary>
    /// The disposed flag is set under the lock first, so later timer callbacks and arm requests
    /// return without work; shot records and files on disk are left as they are.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _ramCache.Clear();
            _ramLru.Clear();
            _cachedPngBytesTotal = 0;
        }
        try { _idleTrimTimer.Dispose(); } catch { }
        _recorder.Dispose();
    }

    /// <summary>
    /// Caller must hold _lock; an infinite period keeps the timer one-shot, and exceptions from
    /// Change are swallowed.
    /// </summary>
    private void ArmIdleTrimLocked(TimeSpan delay)
    {
        if (_disposed)
            return;
        try
        {
            _idleTrimTimer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
        }
        catch { }
    }

    /// <summary>Drops in-memory shot caches and expired disk screenshots after editor/preview work.</summary>
    public (int RamEvicted, int DiskEvicted, bool Compacted) EvictExpiredShots(
        TimeSpan? ramTtlOverride = null,
        TimeSpan? diskTtlOverride = null,
        bool compactIfFreed = true)
    {
        // Example: with the default 45 s RAM TTL, an entry last read 50 s ago has LastAccessedAt
        // before ramCutoff and is evicted.
        var now = DateTimeOffset.UtcNow;
        var ramCutoff = now - (ramTtlOverride ?? InMemoryShotTtl);
        var diskCutoff = now - (diskTtlOverride ?? DiskShotTtl);
        var ramEvicted = 0;
        var diskEvicted = 0;
        bool compactNow;

        lock (_lock)
        {
            if (_disposed)
                return (0, 0, false);

            // next is read before any removal so the walk survives unlinking the current node; ids
            // with no cache entry are unlinked too.
            for (var node = _ramLru.First; node is not null;)
            {
                var next = node.Next;
                var id = node.Value;
                if (!_ramCache.TryGetValue(id, out var entry) || entry.LastAccessedAt <= ramCutoff)
                {
                    _ramLru.Remove(node);
                    if (_ramCache.Remove(id, out var removed))
                    {
                        _cachedPngBytesTotal = Math.Max(0, _cachedPngBytesTotal - removed.Bytes.Length);
                        ramEvicted++;
                    }
                }

                node = next;
            }

            for (var node = _diskLru.First; node is not null;)
            {
                var next = node.Next;
                var id = node.Value;
                // Removing a disk shot also drops its cached bytes; a failed file delete is
                // ignored and the record is still removed.
                if (!_shots.TryGetValue(id, out var shot) || shot.CreatedAt <= diskCutoff)
                {
                    _diskLru.Remove(node);
                    if (_shots.Remove(id, out var removed))
                    {
                        diskEvicted++;
                        RemoveFromRamCacheLocked(id);
                        try
                        {
                            if (File.Exists(removed.FilePath))
                                File.Delete(removed.FilePath);
                        }
                        catch { }
                    }
                }

                node = next;
            }

            // Compaction runs if anything was freed or earlier image work set the flag; the flag
            // is cleared only when compaction will actually run.
            compactNow = compactIfFreed && (ramEvicted > 0 || diskEvicted > 0 || _needsMemoryCompact);
            if (compactNow)
                _needsMemoryCompact = false;

            // Because the timer is one-shot, it is re-armed here while cache entries or disk shots
            // remain; with neither it stays idle until the next store or cache access.
            if (_ramCache.Count > 0)
            {
                ArmIdleTrimLocked(ramTtlOverride ?? InMemoryShotTtl);
            }
            else if (_shots.Count > 0)
            {
                ArmIdleTrimLocked(diskTtlOverride ?? DiskShotTtl);
            }
        }

        // The callback and the blocking GC run after the lock is released, so capture and read
        // calls are not held up during compaction.
        if (compactNow)
        {
            try { _onIdleTrim?.Invoke(); } catch { }
            CompactManagedMemory();
        }

        return (ramEvicted, diskEvicted, compactNow);
    }

    /// <summary>
    /// A mutable class so a hit can update LastAccessedAt in place without rewriting the dictionary
    /// entry.
    /// </summary>
    private sealed class RamShotEntry
    {
        public byte[] Bytes;
        public DateTimeOffset LastAccessedAt;
        public RamShotEntry(byte[] bytes, DateTimeOffset now)
        {
            Bytes = bytes;
            LastAccessedAt = now;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetProcessHeap();

    [DllImport("kernel32.dll")]
    private static extern nuint HeapCompact(nint hHeap, uint dwFlags);

    /// <summary>Large-object compaction + GC + process heap compact to shrink idle working set after screenshot work.</summary>
    public static void CompactManagedMemory()
    {
        try
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            var heap = GetProcessHeap();
            if (heap != IntPtr.Zero)
            {
                try { HeapCompact(heap, 0); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Looked up once; if no JPEG encoder is found, EncodeResizedJpeg saves with the default JPEG
    /// settings and the quality setting is not applied.
    /// </summary>
    private static readonly System.Drawing.Imaging.ImageCodecInfo? JpegEncoder =
        System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);

    /// <summary>
    /// Matches the shot_*.png names made by StoreBitmapToDisk; failures for the folder or any
    /// single file are ignored.
    /// </summary>
    private void CleanupStaleShots()
    {
        try
        {
            var cutoff = DateTime.UtcNow - DiskShotTtl;
            foreach (var path in Directory.EnumerateFiles(_shotsDir, "shot_*.png"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                        File.Delete(path);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// DisplayId is the 1-based position in the monitor enumeration order, so ids can change when
    /// the set of monitors changes between calls.
    /// </summary>
    public static List<ScreenInfo> ListDisplays()
    {
        var list = new List<ScreenInfo>();
        var idx = 0;
        Win32Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint hMon, nint _, ref Win32Native.RECT _, nint _) =>
        {
            var miex = new Win32Native.MONITORINFOEXW { cbSize = Marshal.SizeOf<Win32Native.MONITORINFOEXW>() };
            if (Win32Native.GetMonitorInfoW(hMon, ref miex))
            {
                var rc = miex.rcMonitor;
                var dpr = 1.0;
                try
                {
                    // Scale is effective DPI over 96, e.g. 144 gives 1.5; a failed query or a DPI
                    // below 96 leaves 1.0.
                    if (Win32Native.GetDpiForMonitor(hMon, 0, out var dpiX, out _) == 0 && dpiX >= 96)
                        dpr = Math.Round(dpiX / 96.0, 2);
                }
                catch { }

                var primary = (miex.dwFlags & Win32Native.MONITORINFOF_PRIMARY) != 0;
                // Strips the \\.\ prefix, so a device such as \\.\DISPLAY1 shows as DISPLAY1.
                var name = string.IsNullOrWhiteSpace(miex.szDevice)
                    ? $"Display {idx + 1}"
                    : miex.szDevice.Replace("\\\\.\\", "");
                list.Add(new ScreenInfo(
                    DisplayId: (uint)(idx + 1),
                    Index: idx,
                    Name: primary ? $"{name} (Primary)" : name,
                    Width: rc.Width,
                    Height: rc.Height,
                    OriginX: rc.Left,
                    OriginY: rc.Top,
                    DevicePixelRatio: dpr,
                    IsMain: primary));
                idx++;
            }
            // Returning true continues enumerating the remaining monitors.
            return true;
        }, IntPtr.Zero);

        // Guarantees at least one entry, so callers can index screens[0]; sizes are kept at least
        // 1.
        if (list.Count == 0)
        {
            list.Add(new ScreenInfo(1, 0, "Primary Display",
                Math.Max(1, Win32Native.GetSystemMetrics(78)),
                Math.Max(1, Win32Native.GetSystemMetrics(79)),
                Win32Native.GetSystemMetrics(76),
                Win32Native.GetSystemMetrics(77),
                1.0,
                true));
        }

        return list;
    }

    /// <summary>
    /// Same as the full overload with no inline preview.
    /// </summary>
    public (StoredShot? Shot, List<ScreenInfo> Screens, string? Error) Capture(int? displayIndex = null, uint? displayId = null)
    {
        var (Shot, _, Screens, Error) = Capture(displayIndex, displayId, inlinePreviewMaxWidth: null);
        return (Shot, Screens, Error);
    }

    /// <summary>Captures one display; optionally renders an inline JPEG preview while the bitmap is still in hand.</summary>
    public (StoredShot? Shot, byte[]? InlinePreviewJpeg, List<ScreenInfo> Screens, string? Error) Capture(
        int? displayIndex,
        uint? displayId,
        int? inlinePreviewMaxWidth,
        double inlinePreviewQuality = 0.8)
    {
        var screens = ListDisplays();
        var target = screens.FirstOrDefault(s => s.IsMain) ?? screens[0];
        ScreenInfo selected;
        // A displayId that matches no monitor falls back to the main display, not to displayIndex;
        // an out-of-range index also falls back to main.
        if (displayId is > 0)
        {
            selected = screens.FirstOrDefault(s => s.DisplayId == displayId.Value)
                       ?? target;
        }
        else if (displayIndex is >= 0 && displayIndex.Value < screens.Count)
            selected = screens[displayIndex.Value];
        else
            selected = target;

        try
        {
            // Origins are desktop coordinates and can be negative for monitors left of or above
            // the primary one.
            using var bmp = new Bitmap(Math.Max(1, selected.Width), Math.Max(1, selected.Height),
                Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(selected.OriginX, selected.OriginY, 0, 0,
                    new Size(selected.Width, selected.Height),
                    CopyPixelOperation.SourceCopy);
            }

            // The preview is encoded from the bitmap already in memory, which avoids decoding the
            // saved PNG again; neither the PNG nor the preview enters the RAM cache here.
            var shot = StoreBitmapToDisk(bmp, selected.Index, selected.DisplayId);
            // Clamped inputs: a width of 100 becomes 160, and a NaN quality becomes 0.8.
            byte[]? preview = inlinePreviewMaxWidth is { } maxW
                ? EncodeResizedJpeg(bmp,
                    Math.Clamp(maxW, 160, 4096),
                    double.IsFinite(inlinePreviewQuality)
                        ? Math.Clamp(inlinePreviewQuality, 0.3, 1.0)
                        : 0.8)
                : null;
            return (shot, preview, screens, null);
        }
        catch (Exception ex)
        {
            // The display list is still returned on failure so the caller can show the available
            // screens.
            return (null, null, screens, ex.Message);
        }
    }

    public StoredShot? GetShot(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        lock (_lock)
            return _shots.GetValueOrDefault(id);
    }

    /// <summary>
    /// Checks the RAM cache first, which refreshes the entry's access time; on a miss, the path is
    /// read under the lock and the file is read outside it, then cached if within budget.
    /// </summary>
    public byte[]? GetShotPngBytes(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        var now = DateTimeOffset.UtcNow;

        var cached = TryGetRamCachedBytes(id);
        if (cached is not null)
            return cached;

        string path;
        lock (_lock)
        {
            if (!_shots.TryGetValue(id, out var shot))
                return null;
            path = shot.FilePath;
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            var bytes = File.ReadAllBytes(path);
            CacheRamBytesIfWithinBudget(id, bytes, now);
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>
    /// Needs a tracked record even if bytes are cached; decoding from disk sets the compaction
    /// flag, and any failure returns null.
    /// </summary>
    public byte[]? GetPreviewJpeg(string id, int maxWidth = 1440, double quality = 0.8)
    {
        var shot = GetShot(id);
        if (shot is null)
            return null;

        try
        {
            var q = double.IsFinite(quality) ? Math.Clamp(quality, 0.3, 1.0) : 0.8;
            var mw = Math.Clamp(maxWidth, 160, 4096);
            var cached = TryGetRamCachedBytes(id);
            if (cached is not null)
            {
                using var ms = new MemoryStream(cached, writable: false);
                using var bmp = new Bitmap(ms);
                return EncodeResizedJpeg(bmp, mw, q);
            }

            if (!File.Exists(shot.FilePath))
                return null;
            using var fs = File.OpenRead(shot.FilePath);
            using var src = new Bitmap(fs);
            MarkNeedsCompact();
            return EncodeResizedJpeg(src, mw, q);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only shrinks: e.g. 2560×1440 at maxWidth 1440 gives a height of round(1440 × 0.5625) = 810,
    /// while narrower images keep their size; the resized copy is 24-bit with no alpha and is
    /// disposed here, but src is not.
    /// </summary>
    private static byte[] EncodeResizedJpeg(Bitmap src, int maxWidth, double quality)
    {
        Bitmap working = src;
        var ownWorking = false;
        if (src.Width > maxWidth)
        {
            var h = Math.Max(1, (int)Math.Round(src.Height * (maxWidth / (double)src.Width)));
            working = new Bitmap(maxWidth, h, Imaging.PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(working);
            g.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(src, 0, 0, maxWidth, h);
            ownWorking = true;
        }

        try
        {
            using var ms = new MemoryStream();
            if (JpegEncoder is not null)
            {
                using var encParams = new Imaging.EncoderParameters(1);
                // Quality 0.8 maps to encoder quality 80.
                using var qParam = new Imaging.EncoderParameter(Imaging.Encoder.Quality, (long)Math.Round(quality * 100));
                encParams.Param[0] = qParam;
                working.Save(ms, JpegEncoder, encParams);
            }
            else
            {
                working.Save(ms, Imaging.ImageFormat.Jpeg);
            }
            return ms.ToArray();
        }
        finally
        {
            if (ownWorking)
                working.Dispose();
        }
    }

    /// <summary>
    /// Coordinates are fractions of the image; e.g. nx 0.9 with nw 0.5 clamps width to 0.1, so on a
    /// 1920-pixel image x = 1728 and w = 192.
    /// </summary>
    public StoredShot Crop(string shotId, double nx, double ny, double nw, double nh)
    {
        if (!double.IsFinite(nx) || !double.IsFinite(ny) || !double.IsFinite(nw) || !double.IsFinite(nh))
            throw new ArgumentException("Crop coordinates must be finite numbers.");
        var shot = GetShot(shotId) ?? throw new FileNotFoundException("Screenshot expired or not found.");
        // Cached bytes are used when present; otherwise a missing file throws the same exception
        // as an unknown id.
        var fromRam = TryGetRamCachedBytes(shotId);
        using Stream stream = fromRam is not null
            ? new MemoryStream(fromRam, writable: false)
            : (!File.Exists(shot.FilePath)
                ? throw new FileNotFoundException("Screenshot expired or not found.")
                : File.OpenRead(shot.FilePath));
        using var source = new Bitmap(stream);
        var left = Math.Clamp(nx, 0, 0.995);
        var top = Math.Clamp(ny, 0, 0.995);
        var width = Math.Clamp(nw, 0.005, Math.Max(0.005, 1 - left));
        var height = Math.Clamp(nh, 0.005, Math.Max(0.005, 1 - top));
        var x = Math.Clamp((int)Math.Round(left * source.Width), 0, Math.Max(0, source.Width - 1));
        var y = Math.Clamp((int)Math.Round(top * source.Height), 0, Math.Max(0, source.Height - 1));
        // x is at most Width − 1, so the upper bound is at least 1 and the clamp range stays
        // valid.
        var w = Math.Clamp((int)Math.Round(width * source.Width), 1, source.Width - x);
        var h = Math.Clamp((int)Math.Round(height * source.Height), 1, source.Height - y);
        using var cropped = new Bitmap(w, h, Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(cropped))
        {
            graphics.DrawImage(source, new Rectangle(0, 0, w, h), new Rectangle(x, y, w, h), GraphicsUnit.Pixel);
        }
        // The crop becomes a new shot with its own id and the source's screen index and display
        // id; the source shot is left unchanged.
        return StoreBitmapToDisk(cropped, shot.ScreenIndex, shot.DisplayId);
    }

    /// <summary>
    /// Accepts any format the Bitmap decoder reads and stores it as PNG, recorded with screen index
    /// 0 and display id 1.
    /// </summary>
    public StoredShot SaveEditedImage(byte[] imageBytes)
    {
        using var ms = new MemoryStream(imageBytes, writable: false);
        using var bmp = new Bitmap(ms);
        return StoreBitmapToDisk(bmp, 0, 1);
    }

    /// <summary>Test hook: stores PNG bytes on disk and registers a shot record (increments cache).</summary>
    internal StoredShot StoreRawPngForTest(byte[] pngBytes, int width, int height, bool populateRamCache = true)
    {
        var id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var path = Path.Combine(_shotsDir, $"shot_{id}.png");
        File.WriteAllBytes(path, pngBytes);
        var createdAt = DateTimeOffset.UtcNow;
        var stored = RegisterStoredShot(id, width, height, 0, path, pngBytes.Length, 1u, createdAt);
        if (populateRamCache)
            CacheRamBytesIfWithinBudget(id, pngBytes, createdAt);
        return stored;
    }

    /// <summary>
    /// Shots over 4,500,000 bytes point to a 1440-pixel-wide preview, smaller ones to the raw PNG.
    /// </summary>
    public static string OptimalPreviewUrl(StoredShot shot)
    {
        if (shot.ByteCount > 4_500_000)
            return $"/api/v2/shot/img?id={shot.Id}&w=1440";
        return $"/api/v2/shot/img?id={shot.Id}&raw=1";
    }

    private StoredShot StoreBitmapToDisk(Bitmap bmp, int screenIndex, uint displayId)
    {
        // The id is the first 12 hex characters of a new GUID, and the file name matches the
        // shot_*.png pattern that startup cleanup scans.
        var id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var path = Path.Combine(_shotsDir, $"shot_{id}.png");
        int byteCount;
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
        {
            bmp.Save(fs, Imaging.ImageFormat.Png);
            fs.Flush();
            // Length is read after Flush, so it is the final PNG size, capped at int.MaxValue.
            byteCount = (int)Math.Min(int.MaxValue, fs.Length);
        }
        return RegisterStoredShot(id, bmp.Width, bmp.Height, screenIndex, path, byteCount, displayId, DateTimeOffset.UtcNow);
    }

    private StoredShot RegisterStoredShot(string id, int width, int height, int screenIndex, string path, int byteCount,
        uint displayId, DateTimeOffset now)
    {
        var stored = new StoredShot(
            Id: id,
            Width: width,
            Height: height,
            ScreenIndex: screenIndex,
            FilePath: path,
            ByteCount: byteCount,
            CreatedAt: now,
            DisplayId: displayId);

        lock (_lock)
        {
            // An existing id would overwrite its record but add a second node to _diskLru; new
            // GUID-based ids avoid that.
            _shots[id] = stored;
            _diskLru.AddLast(id);
            _needsMemoryCompact = true;
            // Example: registering the ninth shot removes the first-created id, its cached bytes
            // and its file.
            while (_diskLru.Count > MaxDiskShots)
            {
                var oldest = _diskLru.First!.Value;
                _diskLru.RemoveFirst();
                if (_shots.Remove(oldest, out var removed))
                {
                    RemoveFromRamCacheLocked(oldest);
                    try
                    {
                        if (File.Exists(removed.FilePath))
                            File.Delete(removed.FilePath);
                    }
                    catch { }
                }
            }

            // Waits the RAM TTL while bytes are cached, otherwise the shorter idle delay so the
            // pending compaction runs soon.
            ArmIdleTrimLocked(_ramCache.Count > 0 ? InMemoryShotTtl : IdleCompactDelay);
        }

        return stored;
    }

    /// <summary>
    /// Returns the cached array itself, not a copy; callers wrap it in read-only streams.
    /// </summary>
    private byte[]? TryGetRamCachedBytes(string id)
    {
        lock (_lock)
        {
            if (_ramCache.TryGetValue(id, out var entry))
            {
                entry.LastAccessedAt = DateTimeOffset.UtcNow;
                _ramLru.Remove(id);
                _ramLru.AddLast(id);
                ArmIdleTrimLocked(InMemoryShotTtl);
                return entry.Bytes;
            }
        }
        return null;
    }

    /// <summary>
    /// Always sets the compaction flag; bytes over the budget are never cached, and only the short
    /// idle timer is armed for them.
    /// </summary>
    private void CacheRamBytesIfWithinBudget(string id, byte[] pngBytes, DateTimeOffset now)
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _needsMemoryCompact = true;
            if (pngBytes.Length > MaxCachedPngBytes)
            {
                ArmIdleTrimLocked(IdleCompactDelay);
                return;
            }

            // Subtracting the old entry's size first keeps the total from counting a replaced id
            // twice.
            if (_ramCache.TryGetValue(id, out var previous))
            {
                _cachedPngBytesTotal = Math.Max(0, _cachedPngBytesTotal - previous.Bytes.Length);
                _ramLru.Remove(id);
            }

            _ramCache[id] = new RamShotEntry(pngBytes, now);
            _ramLru.AddLast(id);
            _cachedPngBytesTotal += pngBytes.Length;

            // Example: 7,000,000 cached plus a new 6,000,000 gives 13,000,000 > 12,582,912, so the
            // older entry is evicted and the new one stays, since at least one entry is always
            // kept.
            while (_ramLru.Count > MaxCachedShots || (_ramLru.Count > 1 && _cachedPngBytesTotal > MaxCachedPngBytes))
            {
                var oldest = _ramLru.First!.Value;
                _ramLru.RemoveFirst();
                if (_ramCache.Remove(oldest, out var removed))
                    _cachedPngBytesTotal = Math.Max(0, _cachedPngBytesTotal - removed.Bytes.Length);
            }

            ArmIdleTrimLocked(InMemoryShotTtl);
        }
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private void RemoveFromRamCacheLocked(string id)
    {
        if (_ramCache.Remove(id, out var removed))
        {
            _ramLru.Remove(id);
            _cachedPngBytesTotal = Math.Max(0, _cachedPngBytesTotal - removed.Bytes.Length);
        }
    }

    /// <summary>
    /// Used after decoding a PNG from disk so the next timer pass compacts memory.
    /// </summary>
    private void MarkNeedsCompact()
    {
        lock (_lock)
        {
            _needsMemoryCompact = true;
            ArmIdleTrimLocked(_ramCache.Count > 0 ? InMemoryShotTtl : IdleCompactDelay);
        }
    }
}
