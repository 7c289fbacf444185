/*
 * Keeps a capped, newest-first history of received images. Each image is copied into an items
 * folder under a data directory, and the list is persisted as a JSON index beside it. The list and
 * the directory paths are guarded by _lock. Index writes happen while that lock is held, and
 * events are raised after it is released. Configure runs from the private constructor and can be
 * called again to switch directories, which reloads the index. The thumbnail and reveal helpers
 * are static and do not touch store state.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace HiddenPadWin.Native;

/// <summary>
/// iPhone 发来的“图”方向媒体库（收件历史）：落盘到 <c>%LOCALAPPDATA%\HiddenPad\MediaVault\items\</c>，
/// <c>vault.json</c> 持久化索引。
/// 实现上是单例 <see cref="Shared"/>；新条目登记后依次触发 <see cref="ImageArrived"/> 与 <see cref="Changed"/>。
/// </summary>
public sealed class WinMediaVaultStore
{
    /// <summary>
    /// When an insert pushes the count past this limit, the oldest entries beyond it are dropped
    /// and their stored files deleted.
    /// </summary>
    private const int MaxItems = 200;

    /// <summary>
    /// Key names come from the JsonPropertyName attributes on WinVaultItem, and reads ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static WinMediaVaultStore Shared { get; } = new();

    /// <summary>
    /// Raised outside the lock on the recording thread; exceptions thrown by handlers are swallowed
    /// there.
    /// </summary>
    public event Action<WinVaultItem>? ImageArrived;
    /// <summary>
    /// Exceptions from handlers are swallowed only in RecordReceivedImage; from Configure, Delete,
    /// DeleteMany and ClearAll they propagate to the caller.
    /// </summary>
    public event Action? Changed;

    private readonly object _lock = new();
    /// <summary>
    /// Index 0 is always the newest entry.
    /// </summary>
    private readonly List<WinVaultItem> _items = new();

    private string _vaultRootDir = "";
    private string _vaultItemsDir = "";
    private string _indexFilePath = "";

    private WinMediaVaultStore()
    {
        // If LocalApplicationData resolves to an empty path, the application base directory is
        // used instead.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Configure(Path.Combine(
            string.IsNullOrWhiteSpace(local) ? AppContext.BaseDirectory : local,
            "HiddenPad"));
    }

    /// <summary>
    /// Drops the in-memory list and reloads it from the new directory's index, skipping rows whose
    /// files no longer exist.
    /// </summary>
    public void Configure(string dataDirectory)
    {
        lock (_lock)
        {
            _vaultRootDir = Path.Combine(dataDirectory, "MediaVault");
            _vaultItemsDir = Path.Combine(_vaultRootDir, "items");
            _indexFilePath = Path.Combine(_vaultRootDir, "vault.json");
            Directory.CreateDirectory(_vaultItemsDir);
            _items.Clear();
            LoadLocked();
        }
        Changed?.Invoke();
    }

    public string VaultItemsDirectory { get { lock (_lock) { return _vaultItemsDir; } } }

    public int Count { get { lock (_lock) { return _items.Count; } } }

    public List<WinVaultItem> ListItems()
    {
        // Returns a copy, so callers can enumerate it while the store changes.
        lock (_lock) { return new List<WinVaultItem>(_items); }
    }

    /// <summary>把 <paramref name="sourceFilePath"/> 复制进媒体库并登记；不存在或复制失败则返回 null。</summary>
    public WinVaultItem? RecordReceivedImage(
        string sourceFilePath,
        string sourceName,
        long byteCount,
        string smartAction = "vaulted",
        string? targetApp = null)
    {
        // Missing sources return null before the lock is taken, and no event fires.
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            return null;
        }

        WinVaultItem item;
        lock (_lock)
        {
            // Recreated on each call in case the folder was removed since Configure.
            Directory.CreateDirectory(_vaultItemsDir);
            var id = Guid.NewGuid().ToString("N");
            var ext = Path.GetExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            var baseName = SanitizeBaseName(Path.GetFileNameWithoutExtension(sourceFilePath));
            if (baseName.Length > 48) baseName = baseName.Substring(0, 48);
            // The first six hex characters of the id keep same-named sources apart, so "photo.jpg"
            // is stored as "photo_" plus six id characters plus ".jpg".
            var stored = Path.Combine(_vaultItemsDir, baseName + "_" + id.Substring(0, 6) + ext);
            try
            {
                File.Copy(sourceFilePath, stored, overwrite: true);
            }
            catch
            {
                // A failed copy registers nothing and raises no events.
                return null;
            }
            var name = (sourceName ?? "").Trim();
            // FileName keeps the original source name, while FilePath points to the renamed copy.
            item = new WinVaultItem(
                Id: id,
                FileName: Path.GetFileName(sourceFilePath),
                FilePath: stored,
                SourceName: string.IsNullOrEmpty(name) ? "iPhone" : name,
                ReceivedAtUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ByteCount: byteCount,
                SmartAction: smartAction,
                TargetApp: string.IsNullOrWhiteSpace(targetApp) ? null : targetApp.Trim()
            );
            _items.Insert(0, item);
            if (_items.Count > MaxItems)
            {
                // With 201 entries, only index 200 is deleted, and failures to delete it are
                // ignored.
                for (var i = MaxItems; i < _items.Count; i++)
                {
                    try { File.Delete(_items[i].FilePath); } catch { }
                }

                _items.RemoveRange(MaxItems, _items.Count - MaxItems);
            }

            SaveLocked();
        }
        // 先通知最新条目，再触发设置页 Changed。
        try { ImageArrived?.Invoke(item); } catch { }
        // Because handler exceptions are swallowed, the item is still returned after it has been
        // saved.
        try { Changed?.Invoke(); } catch { }
        return item;
    }

    public void Delete(string id)
    {
        var changed = false;
        lock (_lock)
        {
            // Matching is ordinal; an unknown id leaves the index unsaved and raises no event.
            var idx = _items.FindIndex(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (idx >= 0)
            {
                var path = _items[idx].FilePath;
                _items.RemoveAt(idx);
                // The entry leaves the list even when deleting its file fails.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                SaveLocked();
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    public void DeleteMany(IEnumerable<string> ids)
    {
        // Duplicate ids collapse into one, and an empty input returns before the lock is taken.
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        if (set.Count == 0) return;
        var changed = false;
        lock (_lock)
        {
            // Iterating backwards keeps the remaining indices valid after each RemoveAt.
            for (var i = _items.Count - 1; i >= 0; i--)
            {
                if (set.Contains(_items[i].Id))
                {
                    var path = _items[i].FilePath;
                    _items.RemoveAt(i);
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                    changed = true;
                }
            }

            // The index is written once, and only if something was removed.
            if (changed) SaveLocked();
        }

        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Saves and raises Changed even when the list is already empty.
    /// </summary>
    public void ClearAll()
    {
        lock (_lock)
        {
            foreach (var item in _items)
            {
                try { if (File.Exists(item.FilePath)) File.Delete(item.FilePath); } catch { }
            }

            _items.Clear();
            SaveLocked();
        }

        Changed?.Invoke();
    }

    public void OpenVaultFolder()
    {
        try
        {
            var dir = VaultItemsDirectory;
            Directory.CreateDirectory(dir);
            // Shell-executing a directory opens it in the default folder view. Failures are
            // swallowed, and the using only releases the process handle.
            using var process = Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch
        {
        }
    }

    public static void RevealFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        try
        {
            // The /select switch opens the containing folder with the file selected; the quotes
            // keep paths with spaces intact.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a square, center-cropped bitmap that the caller must dispose, or null on any
    /// failure.
    /// </summary>
    public static System.Drawing.Bitmap? LoadGdiThumbnail(string filePath, int targetPx = 104)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        // A request of 1000 becomes 512 and a request of 10 becomes 24.
        var edge = Math.Clamp(targetPx, 24, 512);
        try
        {
            // Decoding from an in-memory copy avoids holding the file open for as long as the
            // image lives.
            using var ms = new MemoryStream(File.ReadAllBytes(filePath), writable: false);
            using var original = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
            try
            {
                // Failures here are ignored, and the sizes below are read after this call.
                WinClipboardService.ApplyExifOrientation(original);
            }
            catch
            {
            }

            var w = Math.Max(1, original.Width);
            var h = Math.Max(1, original.Height);
            // A 4000x3000 image gives side 3000 and a source rectangle starting at (500, 0), so
            // the middle square is drawn.
            var side = Math.Min(w, h);
            var out32 = new System.Drawing.Bitmap(edge, edge, PixelFormat.Format32bppPArgb);
            try
            {
                using var graph = System.Drawing.Graphics.FromImage(out32);
                // SourceCopy overwrites the destination pixels, alpha included, instead of
                // blending them.
                graph.CompositingMode = CompositingMode.SourceCopy;
                graph.CompositingQuality = CompositingQuality.HighQuality;
                graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graph.SmoothingMode = SmoothingMode.HighQuality;
                graph.PixelOffsetMode = PixelOffsetMode.HighQuality;

                var dest = new System.Drawing.Rectangle(0, 0, edge, edge);
                var src = new System.Drawing.Rectangle((w - side) / 2, (h - side) / 2, side, side);
                graph.DrawImage(original, dest, src, System.Drawing.GraphicsUnit.Pixel);
                return out32;
            }
            catch
            {
                // The partly drawn bitmap is disposed before the rethrow, and the outer catch
                // turns the failure into null.
                out32.Dispose();
                throw;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a frozen WPF bitmap that can be used from any thread, or null when both decode paths
    /// fail.
    /// </summary>
    public static BitmapSource? LoadThumbnail(string filePath, int decodePixelWidth = 180)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(File.ReadAllBytes(filePath), writable: false);
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes everything during EndInit, so the stream can be disposed when this
            // block exits.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.DecodePixelWidth = Math.Max(48, decodePixelWidth);
            decoded.StreamSource = ms;
            decoded.EndInit();
            decoded.Freeze();
            return decoded;
        }
        catch
        {
            // This fallback decoder path runs only when the direct decode throws, and it uses the
            // first frame.
            try
            {
                using var ms = new MemoryStream(File.ReadAllBytes(filePath), writable: false);
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                {
                    return null;
                }

                var frame = decoder.Frames[0];
                // With a 4000-pixel frame and width 180, the scale is 0.045; a 150-pixel frame
                // gives min(1, 180/150) = 1 and is returned unscaled.
                var scale = Math.Min(1d, (double)Math.Max(48, decodePixelWidth) / Math.Max(1, frame.PixelWidth));
                // Scales within one percent of full size skip the transform.
                if (scale < 0.99)
                {
                    var scaled = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
                    scaled.Freeze();
                    return scaled;
                }

                frame.Freeze();
                return frame;
            }
            catch
            {
                return null;
            }
        }
    }

    private static string SanitizeBaseName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "image";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Each invalid file-name character, along with both slash kinds, becomes '_'.
            sb.Append(Array.IndexOf(invalid, ch) >= 0 || ch == '/' || ch == '\\' ? '_' : ch);
        }

        var trimmed = sb.ToString().Trim();
        // A name that is empty after trimming falls back to "image".
        return string.IsNullOrEmpty(trimmed) ? "image" : trimmed;
    }

    /// <summary>
    /// Callers must hold _lock. A missing or unreadable index leaves the list empty, and rows whose
    /// files are gone are skipped.
    /// </summary>
    private void LoadLocked()
    {
        try
        {
            if (!File.Exists(_indexFilePath)) return;
            var raw = File.ReadAllText(_indexFilePath);
            var list = JsonSerializer.Deserialize<List<WinVaultItem>>(raw, JsonOptions);
            if (list is null) return;
            foreach (var row in list)
            {
                if (string.IsNullOrWhiteSpace(row.FilePath) || !File.Exists(row.FilePath)) continue;
                _items.Add(row);
            }
        }
        catch
        {
        }
    }

    private void SaveLocked()
    {
        // 先写临时文件再替换，避免半截 JSON
        var tmp = _indexFilePath + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            var json = JsonSerializer.Serialize(_items, JsonOptions);
            File.WriteAllText(tmp, json);
            File.Move(tmp, _indexFilePath, overwrite: true);
        }
        catch
        {
            // On failure the previous index file is left as it was, and only the temp file is
            // removed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
