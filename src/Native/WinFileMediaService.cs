/*
 * Builds a capped, newest-first index of files under a set of user folder roots, and serves list
 * pages, a folder picker, thumbnails, raw bytes and clipboard delivery from that index.
 * ResolveRootFolders gathers candidate directories, then canonicalises and deduplicates them.
 * ScanEntries walks those roots breadth-first within a shared visit budget, stores each accepted
 * file under a hash token in _tokenToPath, and sorts the result by modification time. ListMedia
 * and ListFiles return pages of that result, and ListFolders registers subfolder tokens in
 * _folderTokenToInfo so later scans can target them. Every token-based read only resolves tokens
 * that an earlier scan stored, and it checks again that the path still lies inside a current root
 * without crossing a link; IsFileAccessEnabled gates every public instance method.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

/// <summary>
/// 对标 Mac HiddenPadFileMediaService：桌面、下载、图片、文档根目录索引，列表默认按修改时间降序。
/// </summary>
public sealed class WinFileMediaService
{
    /// <summary>
    /// Subdirectories are only queued while depth is below 3, with the root at depth 0, so
    /// ScanEntries reads files at depths 0 through 3 under each root.
    /// </summary>
    private const int MaxTraversalDepth = 3;
    /// <summary>
    /// Caps the files counted in one scan across all roots. Files that are later filtered out still
    /// count, and the cap is split into per-root budgets in ScanEntries.
    /// </summary>
    private const int MaxVisitedEntries = 8_000;
    /// <summary>
    /// Upper bound on the subfolder entries that ListFolders discovers, over all roots together.
    /// </summary>
    private const int MaxSelectableSubfolders = 60;
    /// <summary>
    /// Files above 500 MiB are left out of the index, and PrepareRawFileStream and ReadMediaOrThumb
    /// refuse them as raw reads with TooLarge.
    /// </summary>
    private const long MaxRawFileBytes = 500L * 1024L * 1024L;
    /// <summary>
    /// When thumbnail decoding throws, the original bytes are returned instead only if the file is
    /// at most 36 MiB.
    /// </summary>
    private const long MaxThumbFallbackBytes = 36L * 1024L * 1024L;
    /// <summary>
    /// Image files larger than 64 MiB are never decoded for thumbnails; ReadMediaOrThumb answers
    /// NotFound for them.
    /// </summary>
    private const long MaxThumbDecodeBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Image files up to 32 MiB are put on the clipboard as image data; larger ones go on it as a
    /// file-list entry.
    /// </summary>
    private const long MaxDirectImageClipboardBytes = 32L * 1024L * 1024L;
    /// <summary>
    /// Opening with ReadWrite and Delete sharing lets reads go ahead while other processes hold the
    /// file open for writing or deletion.
    /// </summary>
    private const FileShare SharedReadMode = FileShare.ReadWrite | FileShare.Delete;
    /// <summary>
    /// When the token map holds more than this many entries at the start of a scan, it is cleared
    /// entirely. Tokens handed out earlier then stop resolving until a scan reaches their files
    /// again.
    /// </summary>
    private const int FilePathCacheMax = 24_000;
    /// <summary>
    /// Attribute bits tested together by IsCloudOnlyPlaceholder; if either is set, the entry is
    /// marked as a placeholder.
    /// </summary>
    private const FileAttributes FileAttrRecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes FileAttrRecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// When false, every public instance method returns an empty, NotFound or "permission_required"
    /// result without touching the disk.
    /// </summary>
    public bool IsFileAccessEnabled { get; set; } = true;

    /// <summary>
    /// Looked up once for the whole process. When it is null, thumbnails are saved with the default
    /// JPEG settings and the quality argument has no effect.
    /// </summary>
    private static readonly Lazy<ImageCodecInfo?> JpegEncoder = new(() => ImageCodecInfo.GetImageEncoders()
        .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid));

    /// <summary>
    /// Maps a file token to its absolute path. ScanEntries is the only writer, and every
    /// token-based method reads it, so a token resolves only after a scan has reached its file.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _tokenToPath = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a folder token to its subfolder. ListFolders is the only writer, and ScanEntries reads
    /// it when a custom folder token is not a built-in key.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedFolder> _folderTokenToInfo = new(StringComparer.Ordinal);
    private readonly WinClipboardService _clipboard;
    private readonly WinInputEngine _input;
    /// <summary>
    /// When non-null, this list replaces automatic root discovery completely; each key is
    /// normalised with "desktop" as the fallback.
    /// </summary>
    private readonly IReadOnlyList<(string Key, string Path)>? _customRootsOverride;

    public WinFileMediaService(
        WinClipboardService clipboard,
        WinInputEngine input,
        IReadOnlyList<(string Key, string Path)>? customRootsOverride = null)
    {
        _clipboard = clipboard;
        _input = input;
        _customRootsOverride = customRootsOverride;
    }

    /// <summary>
    /// Lowercases the key and maps it to its Chinese display label. Unknown values, such as a
    /// folder token, come back unchanged, so "Desktop" becomes 桌面 and "abc123" stays "abc123".
    /// </summary>
    public static string FolderLabelZh(string folderKey) => folderKey.ToLowerInvariant() switch
    {
        "all" => "最近添加",
        "desktop" => "桌面",
        "downloads" => "下载",
        "pictures" => "图片",
        "documents" => "文档",
        "icloud" => "iCloud 云盘",
        _ => folderKey,
    };


    /// <summary>
    /// Identifiers passed to Win32Native.TryGetKnownFolderPath in ResolveRootFolders. Each lookup
    /// only adds a candidate, which must still exist on disk to become a root.
    /// </summary>
    private static readonly Guid FolderIdDesktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid FolderIdPictures = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid FolderIdScreenshots = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");
    private static readonly Guid FolderIdCameraRoll = new("AB5FB87B-7CE2-4F83-915D-550846C9537B");
    private static readonly Guid FolderIdSavedPictures = new("3B193882-D3AD-4EAB-965A-69829D1FB59F");
    private static readonly Guid FolderIdDocuments = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid FolderIdSkyDrivePictures = new("339719B5-8C47-4894-94C2-D8F77ADD44A6");
    private static readonly Guid FolderIdSkyDriveCameraRoll = new("767E6811-49CB-4273-87C2-20F355E1085B");
    private static readonly Guid FolderIdSkyDriveDocuments = new("24D89E24-2F19-4534-9DDE-6A6671FBB8FE");

    /// <summary>
    /// Built-in folder keys. Besides checking request keys, ScanEntries uses this set to tell a
    /// built-in key from a folder token.
    /// </summary>
    private static readonly HashSet<string> ValidMediaFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "desktop", "downloads", "pictures", "documents", "icloud",
    };

    /// <summary>
    /// Fixes the order in which ListFolders emits built-in entries, whatever order the roots were
    /// discovered in.
    /// </summary>
    private static readonly string[] RootDisplayOrder = ["desktop", "downloads", "documents", "icloud", "pictures"];

    /// <summary>
    /// The narrow image set governs media listing, thumbnailing and direct image clipboard
    /// delivery. The extended set below only affects Categorize, so a "psd" file counts as an image
    /// (and is hidden from the "files" category) yet is never thumbnailed.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "webp", "gif", "bmp", "tif", "tiff", "heic", "heif", "avif",
    };

    private static readonly HashSet<string> ExtendedImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "webp", "gif", "bmp", "tif", "tiff", "heic", "heif", "avif", "svg",
        "ico", "icns", "psd", "ai", "eps", "raw", "dng", "cr2", "cr3", "nef", "arw", "orf", "raf",
    };

    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "m4v", "mkv", "avi", "webm", "wmv", "flv", "mpg", "mpeg", "3gp", "3g2", "mts", "m2ts", "vob", "ogv",
    };

    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "m4a", "wav", "flac", "aac", "ogg", "oga", "opus", "aiff", "aif", "wma", "alac", "caf", "mid", "midi", "m4r",
    };

    private static readonly HashSet<string> DocumentExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf", "doc", "docx", "ppt", "pptx", "xls", "xlsx", "pages", "numbers", "key", "keynote",
        "txt", "md", "markdown", "rtf", "rtfd", "csv", "tsv", "epub", "odt", "ods", "odp", "wps", "et", "dps",
        "xmind", "mindnode",
        "html", "htm", "xml", "json", "yaml", "yml", "toml", "ini", "cfg", "conf", "log", "tex", "bib", "plist",
        "strings", "xcstrings", "ipynb",
        "swift", "py", "js", "ts", "tsx", "jsx", "c", "cc", "cpp", "h", "hpp", "m", "mm", "cs", "java", "kt", "go", "rs",
        "rb", "php", "sh", "zsh", "bash", "ps1", "sql", "css", "scss", "vue", "svelte",
    };

    private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz", "zst", "lz4", "dmg", "iso", "ipa", "apk", "jar", "war", "cab",
    };

    /// <summary>
    /// Whole file names that ScanEntries skips, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> SkippedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "thumbs.db", ".ds_store",
    };

    /// <summary>
    /// Only applied when a scan is not images-only; image scans use the positive ImageExts list
    /// instead.
    /// </summary>
    private static readonly HashSet<string> SkippedTempExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "tmp", "part", "crdownload", "download", "ds_store", "localized", "lnk",
    };

    /// <summary>
    /// Directory names that are skipped at any depth, both in ScanEntries traversal and in
    /// ListFolders discovery.
    /// </summary>
    private static readonly HashSet<string> SkippedDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "bin", "obj", "build", ".build", ".vs", "venv", "venv-core",
        "__pycache__", "Pods", "$RECYCLE.BIN", "System Volume Information",
    };

    /// <summary>
    /// Under roots keyed "pictures", subdirectories with these names are queued ahead of their
    /// siblings, so they use up the per-root visit budget first.
    /// </summary>
    private static readonly HashSet<string> PriorityPictureSubdirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Screenshots", "Camera Roll", "Saved Pictures", "屏幕截图", "本机照片", "保存的图片",
    };

    /// <summary>
    /// FolderKey is a built-in key other than "all", and FullPath is a normalised directory path
    /// without a trailing separator.
    /// </summary>
    private sealed record ConfiguredRoot(string FolderKey, string FullPath, string Label);

    /// <summary>
    /// ParentFolderKey is the key of the root it was found under, so scans of this folder report
    /// entries under that root's key.
    /// </summary>
    private sealed record TrackedFolder(string FullPath, string ParentFolderKey, string Name, string PathLabel);

    /// <summary>
    /// Mtime is in Unix seconds with a millisecond fraction; IsCloudPlaceholder records the recall
    /// attributes that were seen at scan time.
    /// </summary>
    private sealed record IndexedEntry(
        string Token,
        string FullPath,
        string Name,
        string Ext,
        string FolderKey,
        string FolderLabel,
        string Category,
        long Bytes,
        double Mtime,
        string MimeType,
        bool IsCloudPlaceholder);

    /// <summary>
    /// Trims and lowercases the key. Anything outside ValidMediaFolders, including folder tokens,
    /// becomes the fallback: " Pictures " gives "pictures", while "x9" gives "all".
    /// </summary>
    private static string NormalizeFolderKey(string? raw, string fallback = "all")
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var key = raw.Trim().ToLowerInvariant();
        return ValidMediaFolders.Contains(key) ? key : fallback;
    }

    /// <summary>
    /// Same scheme for categories: " IMAGE " gives "image", and an unknown value such as "music"
    /// gives "files".
    /// </summary>
    private static string NormalizeCategoryKey(string? raw, string fallback = "files")
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        return raw.Trim().ToLowerInvariant() switch
        {
            "all" or "files" or "image" or "video" or "audio" or "other" or "document" or "archive" =>
                raw.Trim().ToLowerInvariant(),
            _ => fallback,
        };
    }

    /// <summary>
    /// Collects candidate directories in a fixed order, then keeps each existing canonical path
    /// once, dropping any candidate nested under an earlier root with the same key. The result is
    /// recomputed on every call with nothing cached, so callers that need it many times pass it
    /// along.
    /// </summary>
    private List<ConfiguredRoot> ResolveRootFolders()
    {
        var candidates = new List<(string Key, string RawPath)>();
        // An override skips every environment and known-folder lookup below.
        if (_customRootsOverride is not null)
        {
            foreach (var pair in _customRootsOverride)
                candidates.Add((NormalizeFolderKey(pair.Key, "desktop"), pair.Path));
        }
        else
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var oneDriveRoots = new List<string>();

            // Cloud-sync roots from these environment variables are kept only if they exist, with
            // duplicates removed case-insensitively after full-path expansion.
            foreach (var envVar in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                var raw = Environment.GetEnvironmentVariable(envVar);
                if (string.IsNullOrWhiteSpace(raw) || !Directory.Exists(raw)) continue;
                var full = Path.GetFullPath(raw);
                if (!oneDriveRoots.Contains(full, StringComparer.OrdinalIgnoreCase))
                    oneDriveRoots.Add(full);
            }

            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                var fallbackOneDrive = Path.Combine(userProfile, "OneDrive");
                if (Directory.Exists(fallbackOneDrive) &&
                    !oneDriveRoots.Contains(Path.GetFullPath(fallbackOneDrive), StringComparer.OrdinalIgnoreCase))
                    oneDriveRoots.Add(Path.GetFullPath(fallbackOneDrive));
            }

            // A null lookup result is added as-is; the filter loop below discards null and blank
            // paths before anything else.
            candidates.Add(("desktop", Win32Native.TryGetKnownFolderPath(FolderIdDesktop)!));
            candidates.Add(("desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
            if (!string.IsNullOrWhiteSpace(userProfile))
                candidates.Add(("desktop", Path.Combine(userProfile, "Desktop")));

            candidates.Add(("downloads", Win32Native.TryGetKnownFolderPath(FolderIdDownloads)!));
            if (!string.IsNullOrWhiteSpace(userProfile))
                candidates.Add(("downloads", Path.Combine(userProfile, "Downloads")));

            candidates.Add(("pictures", Win32Native.TryGetKnownFolderPath(FolderIdPictures)!));
            candidates.Add(("pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                // These profile subfolders survive the nesting check below only when no earlier
                // pictures root contains them, for example when the known Pictures folder lives
                // elsewhere.
                foreach (var relative in new[] { "Pictures", Path.Combine("Pictures", "Screenshots"), Path.Combine("Pictures", "Camera Roll"), Path.Combine("Pictures", "Saved Pictures") })
                    candidates.Add(("pictures", Path.Combine(userProfile, relative)));
            }

            foreach (var known in new[] { FolderIdScreenshots, FolderIdCameraRoll, FolderIdSavedPictures, FolderIdSkyDrivePictures, FolderIdSkyDriveCameraRoll })
                candidates.Add(("pictures", Win32Native.TryGetKnownFolderPath(known)!));

            candidates.Add(("documents", Win32Native.TryGetKnownFolderPath(FolderIdDocuments)!));
            candidates.Add(("documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
            if (!string.IsNullOrWhiteSpace(userProfile))
                candidates.Add(("documents", Path.Combine(userProfile, "Documents")));
            candidates.Add(("documents", Win32Native.TryGetKnownFolderPath(FolderIdSkyDriveDocuments)!));

            // Each sync root adds English- and Chinese-named subfolders. Only those that exist
            // become roots.
            foreach (var driveRoot in oneDriveRoots)
            {
                candidates.Add(("desktop", Path.Combine(driveRoot, "Desktop")));
                candidates.Add(("desktop", Path.Combine(driveRoot, "桌面")));
                candidates.Add(("downloads", Path.Combine(driveRoot, "Downloads")));
                candidates.Add(("downloads", Path.Combine(driveRoot, "下载")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "Pictures")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "图片")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "Pictures", "Screenshots")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "Pictures", "Camera Roll")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "图片", "屏幕截图")));
                candidates.Add(("pictures", Path.Combine(driveRoot, "图片", "本机照片")));
                candidates.Add(("documents", Path.Combine(driveRoot, "Documents")));
                candidates.Add(("documents", Path.Combine(driveRoot, "文档")));
            }

            if (!string.IsNullOrWhiteSpace(userProfile))
                candidates.Add(("icloud", Path.Combine(userProfile, "iCloudDrive")));
        }

        var result = new List<ConfiguredRoot>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Order matters here: the first candidate to claim a path wins, and a later child of an
        // earlier same-key root is dropped.
        foreach (var (folderKey, rawPath) in candidates)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) continue;
            var key = NormalizeFolderKey(folderKey, "desktop");
            // NormalizeFolderKey accepts "all" as valid, so it is remapped here because "all" is
            // not a real root.
            if (key == "all") key = "desktop";
            try
            {
                if (!Directory.Exists(rawPath)) continue;
                // Link resolution falls back to plain normalisation when it returns null.
                var canonical = TryResolveCanonicalRootDirectory(rawPath);
                var full = canonical ?? NormalizeDirPath(rawPath);
                // Deduplication spans all keys, so a directory already claimed under one key is
                // not added again under another.
                if (!seenPaths.Add(full)) continue;
                // The nesting check only compares roots with the same key. A parent that comes
                // after its child does not remove the child: with Pictures\Screenshots listed
                // before Pictures, both stay.
                if (result.Any(r => r.FolderKey.Equals(key, StringComparison.OrdinalIgnoreCase) && IsSafeChild(r.FullPath, full)))
                    continue;
                result.Add(new ConfiguredRoot(key, full, FolderLabelZh(key)));
            }
            catch
            {
                // ignore invalid path
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves OneDrive/Google Drive junction or reparse-point roots to their canonical target path.
    /// Enables containment checks that compare canonical roots with resolved child paths.
    /// </summary>
    internal static string? TryResolveCanonicalRootDirectory(string rawPath, int depth = 0)
    {
        // The depth limit stops recursion through link chains or cycles. A null result makes the
        // caller fall back to NormalizeDirPath.
        if (depth > 4) return null;
        try
        {
            var full = NormalizeDirPath(rawPath);
            if (!Directory.Exists(full)) return null;

            var current = full;
            while (!string.IsNullOrEmpty(current))
            {
                var dir = NormalizeDirPath(current);
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                {
                    var target = Directory.ResolveLinkTarget(dir, returnFinalTarget: true);
                    if (target is not null)
                    {
                        // The device prefix is removed so that later prefix comparisons in
                        // IsSafeChild match ordinary drive paths.
                        var targetPath = StripDevicePathPrefix(target.FullName);
                        var mapped = string.Equals(dir, full, StringComparison.OrdinalIgnoreCase)
                            ? targetPath
                            : Path.Combine(targetPath, Path.GetRelativePath(dir, full));
                        // A mapped path that does not exist is ignored, and the climb continues
                        // with the next ancestor.
                        if (Directory.Exists(mapped))
                            return TryResolveCanonicalRootDirectory(mapped, depth + 1) ?? NormalizeDirPath(mapped);
                    }
                }

                var pathRoot = Path.GetPathRoot(dir);
                // Stops once the drive root is reached, since GetDirectoryName would return null
                // after it.
                if (!string.IsNullOrEmpty(pathRoot) &&
                    string.Equals(dir, pathRoot, StringComparison.OrdinalIgnoreCase))
                    break;
                current = Path.GetDirectoryName(dir);
            }

            // No linked ancestor was found, so the normalised input is returned.
            return full;
        }
        catch
        {
            // Any file system error returns null rather than throwing.
            return null;
        }
    }

    /// <summary>
    /// Rewrites device-namespace paths into ordinary form: \\?\UNC\srv\share becomes \\srv\share,
    /// and \\?\C:\x or \??\C:\x becomes C:\x. Other paths are returned unchanged.
    /// </summary>
    private static string StripDevicePathPrefix(string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + path[8..];
        if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
            return path[4..];
        return path;
    }

    /// <summary>
    /// Expands to a full path and trims trailing separators, except on a bare root: "C:\Data\"
    /// becomes "C:\Data", while "C:\" stays. Comparisons and prefix tests elsewhere depend on this
    /// single form.
    /// </summary>
    private static string NormalizeDirPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) ||
            !string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return full;
    }

    /// <summary>
    /// SHA-256 of the lowercased UTF-8 path, cut to its first 16 hex digits (64 bits) and
    /// lowercased. The same path in any letter case always yields the same token, so a rescan gives
    /// a file the same token again. Files and folders share the scheme but are kept in separate
    /// maps.
    /// </summary>
    private static string TokenForPath(string canonicalPath)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(canonicalPath.ToLowerInvariant());
        var hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// A purely textual test with no disk access. The path equal to the root counts as contained.
    /// Appending a separator stops C:\Pics from matching C:\Pics2\a.png, while C:\Pics\a.png
    /// matches.
    /// </summary>
    private static bool IsSafeChild(string rootFull, string candidateFull)
    {
        var root = NormalizeDirPath(rootFull);
        var candidate = NormalizeDirPath(candidateFull);
        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            return true;

        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when some root contains the path textually and no linked segment lies between that root
    /// and the path. Without rootsCache, each call runs ResolveRootFolders again.
    /// </summary>
    private bool IsPathSafelyContained(string candidateFull, bool isDirectory, List<ConfiguredRoot>? rootsCache = null)
    {
        foreach (var root in rootsCache ?? ResolveRootFolders())
        {
            if (!IsSafeChild(root.FullPath, candidateFull)) continue;
            if (HasSymlinkOrJunctionInRelativePath(root.FullPath, candidateFull, isDirectory)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects paths that traverse symlinks or junctions outside the approved root even when
    /// the resolved path string still appears to be inside the root.
    /// </summary>
    internal static bool HasSymlinkOrJunctionInRelativePath(string rootFull, string candidateFull, bool candidateIsDirectory = false)
    {
        var root = NormalizeDirPath(rootFull);
        var candidate = NormalizeDirPath(candidateFull);

        // A path outside the root is reported as crossing a link, so callers treat it as rejected.
        if (!IsSafeChild(root, candidate)) return true;
        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)) return false;

        // The candidate itself is checked first, then each ancestor up to, but not including, the
        // root.
        if (IsSymlinkOrJunction(candidate, candidateIsDirectory)) return true;

        var parent = Path.GetDirectoryName(candidate);
        while (!string.IsNullOrEmpty(parent))
        {
            var dir = NormalizeDirPath(parent);
            // Reaching the root ends the walk with no link found; the root was already
            // canonicalised when it was resolved.
            if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) return false;
            if (!IsSafeChild(root, dir)) return true;
            if (IsSymlinkOrJunction(dir, isDirectory: true)) return true;
            parent = Path.GetDirectoryName(dir);
        }

        return false;
    }

    /// <summary>
    /// Reads the whole file into one array, looping because Read may return fewer bytes than asked
    /// for. A zero-length file, or one longer than int.MaxValue, yields an empty array. If the file
    /// shrinks while being read, the array is cut to the bytes actually read.
    /// </summary>
    private static byte[] ReadAllBytesShared(string fullPath)
    {
        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, SharedReadMode);
        var len = stream.Length;
        if (len <= 0 || len > int.MaxValue) return [];
        var buffer = new byte[(int)len];
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0) break;
            offset += read;
        }
        return offset == buffer.Length ? buffer : buffer[..offset];
    }

    /// <summary>
    /// A reparse point that reports no link target is not treated as a link, so other reparse-point
    /// kinds pass. Any error reading attributes or targets counts as a link, which makes
    /// containment checks reject the path.
    /// </summary>
    private static bool IsSymlinkOrJunction(string path, bool isDirectory)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                return false;
            FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.LinkTarget is not null)
                return true;
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Either recall bit set marks the file. Such files are still listed, but they are never opened
    /// for dimensions or thumbnails.
    /// </summary>
    private static bool IsCloudOnlyPlaceholder(FileAttributes attrs) =>
        (attrs & (FileAttrRecallOnOpen | FileAttrRecallOnDataAccess)) != 0;

    /// <summary>
    /// The first matching set wins, in the order document, image, video, audio, archive. An empty
    /// extension, or one found in no set, gives "other".
    /// </summary>
    private static string Categorize(string ext)
    {
        if (string.IsNullOrEmpty(ext)) return "other";
        if (DocumentExts.Contains(ext)) return "document";
        if (ExtendedImageExts.Contains(ext)) return "image";
        if (VideoExts.Contains(ext)) return "video";
        if (AudioExts.Contains(ext)) return "audio";
        if (ArchiveExts.Contains(ext)) return "archive";
        return "other";
    }

    /// <summary>
    /// Lowercases the extension before matching. Extensions without an entry, such as "7z" or
    /// "psd", get application/octet-stream.
    /// </summary>
    private static string MimeForExt(string ext) => ext.ToLowerInvariant() switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "webp" => "image/webp",
        "gif" => "image/gif",
        "bmp" => "image/bmp",
        "tif" or "tiff" => "image/tiff",
        "heic" => "image/heic",
        "heif" => "image/heif",
        "avif" => "image/avif",
        "svg" => "image/svg+xml",
        "pdf" => "application/pdf",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "ppt" => "application/vnd.ms-powerpoint",
        "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        "mp4" or "m4v" => "video/mp4",
        "mov" => "video/quicktime",
        "webm" => "video/webm",
        "mkv" => "video/x-matroska",
        "mp3" => "audio/mpeg",
        "m4a" => "audio/mp4",
        "wav" => "audio/wav",
        "flac" => "audio/flac",
        "zip" => "application/zip",
        "txt" or "md" or "markdown" or "log" => "text/plain",
        "csv" => "text/csv",
        "html" or "htm" => "text/html",
        "xml" => "application/xml",
        "json" => "application/json",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// A blank filter or "all" matches everything, and "files" matches every category except
    /// "image". Any other filter must equal the category, so "video" matches only "video".
    /// </summary>
    private static bool MatchesCategory(string filter, string itemCat)
    {
        if (string.IsNullOrWhiteSpace(filter) || filter.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;
        if (filter.Equals("files", StringComparison.OrdinalIgnoreCase))
            return !itemCat.Equals("image", StringComparison.OrdinalIgnoreCase);
        return filter.Equals(itemCat, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks roots from the folder key or custom token, then walks them breadth-first under the
    /// visit budget, filters each file and registers its token. Results come back newest first.
    /// Warnings hold the folder keys whose top-level directory was denied access.
    /// </summary>
    private (List<IndexedEntry> Sorted, List<string> Warnings) ScanEntries(
        string folderFilter,
        string? customFolderToken,
        bool imagesOnly,
        string categoryFilter,
        string? query)
    {
        var allRoots = ResolveRootFolders();
        var roots = new List<ConfiguredRoot>();

        // A custom token that happens to be a built-in key selects roots by that key; any other
        // value is looked up as a folder token.
        string? normCustom = string.IsNullOrWhiteSpace(customFolderToken) ? null : customFolderToken.Trim();
        if (normCustom is not null)
        {
            if (ValidMediaFolders.Contains(normCustom))
            {
                roots.AddRange(FilterRoots(allRoots, normCustom.ToLowerInvariant(), imagesOnly, categoryFilter));
            }
            else
            {
                if (!_folderTokenToInfo.TryGetValue(normCustom, out var tracked))
                {
                    // An unknown token triggers ListFolders to refresh the folder registry, and
                    // its response is thrown away. The lookup is then tried once more.
                    ListFolders();
                    _folderTokenToInfo.TryGetValue(normCustom, out tracked);
                }
                // The tracked folder is used only if it still exists and sits inside a current
                // root with no link in between. Otherwise no roots remain, and the scan returns an
                // empty list.
                if (tracked is not null && Directory.Exists(tracked.FullPath) && IsPathSafelyContained(tracked.FullPath, isDirectory: true, allRoots))
                    roots.Add(new ConfiguredRoot(tracked.ParentFolderKey, tracked.FullPath, tracked.Name));
            }
        }
        else
        {
            roots.AddRange(FilterRoots(allRoots, folderFilter, imagesOnly, categoryFilter));
        }

        var entries = new List<IndexedEntry>(256);
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        var visitedEntries = 0;
        if (_tokenToPath.Count > FilePathCacheMax)
            _tokenToPath.Clear();

        var rootIndex = 0;
        foreach (var root in roots)
        {
            if (visitedEntries >= MaxVisitedEntries) break;
            // Splits what remains of the budget evenly across the remaining roots. With 8000 and 4
            // roots, the first gets 2000; if it only visits 500, the second gets (8000 − 500) / 3
            // = 2500.
            var rootBudget = Math.Max(1, (MaxVisitedEntries - visitedEntries) / Math.Max(1, roots.Count - rootIndex));
            var rootVisited = 0;
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root.FullPath, 0));

            // Breadth-first order means shallower files are seen before the budget runs out.
            while (queue.Count > 0 && visitedEntries < MaxVisitedEntries && rootVisited < rootBudget)
            {
                var (dirPath, depth) = queue.Dequeue();
                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(dirPath);
                }
                catch (UnauthorizedAccessException)
                {
                    // Only an access failure at depth 0 raises a warning, and only once per folder
                    // key. Deeper failures and other errors just skip that directory.
                    if (depth == 0 && failedRoots.Add(root.FolderKey)) warnings.Add(root.FolderKey);
                    continue;
                }
                catch
                {
                    continue;
                }

                foreach (var filePath in files)
                {
                    if (visitedEntries >= MaxVisitedEntries) break;
                    if (rootVisited >= rootBudget) break;
                    // Counters go up before any filtering, so skipped and non-matching files still
                    // use up the budget.
                    visitedEntries++;
                    rootVisited++;
                    var name = Path.GetFileName(filePath);
                    // Names starting with "." or "~$" are skipped.
                    if (string.IsNullOrEmpty(name) || name.StartsWith('.') || name.StartsWith("~$", StringComparison.Ordinal)) continue;
                    if (SkippedFileNames.Contains(name)) continue;

                    var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                    // Images-only scans accept only ImageExts; other scans drop temporary
                    // extensions and then apply the category filter.
                    if (imagesOnly ? !ImageExts.Contains(ext) : SkippedTempExts.Contains(ext)) continue;
                    var cat = Categorize(ext);
                    if (!imagesOnly && !MatchesCategory(categoryFilter, cat)) continue;
                    // The query matches as a case-insensitive substring of the file name only, not
                    // of its folder path.
                    if (!string.IsNullOrWhiteSpace(query) && !name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

                    FileInfo fi;
                    FileAttributes attrs;
                    try
                    {
                        fi = new FileInfo(filePath);
                        // Zero-length files and files over MaxRawFileBytes never enter the index.
                        if (!fi.Exists || fi.Length <= 0 || fi.Length > MaxRawFileBytes) continue;
                        attrs = fi.Attributes;
                    }
                    catch
                    {
                        continue;
                    }
                    // Hidden or system files are skipped, and so are reparse-point files that
                    // resolve to a link target.
                    if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    if ((attrs & FileAttributes.ReparsePoint) != 0 && fi.LinkTarget is not null)
                        continue;

                    var fullPath = Path.GetFullPath(filePath);
                    // Overlapping roots can reach the same file. The first root to reach it wins,
                    // and its key and label are the ones reported.
                    if (!IsSafeChild(root.FullPath, fullPath) || !seenPaths.Add(fullPath)) continue;

                    var token = TokenForPath(fullPath);
                    _tokenToPath[token] = fullPath;
                    // Milliseconds divided by 1000.0 keep the fraction, so 1234567 ms becomes
                    // 1234.567 seconds.
                    var mtime = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0;
                    var placeholder = IsCloudOnlyPlaceholder(attrs);
                    entries.Add(new IndexedEntry(
                        token,
                        fullPath,
                        name,
                        ext,
                        root.FolderKey,
                        root.Label,
                        cat,
                        fi.Length,
                        mtime,
                        MimeForExt(ext),
                        placeholder));
                }

                // At the maximum depth, files are read but subdirectories are not queued.
                if (depth >= MaxTraversalDepth) continue;
                IEnumerable<string> subDirs;
                try
                {
                    subDirs = Directory.EnumerateDirectories(dirPath);
                }
                catch
                {
                    continue;
                }

                var prioritized = new List<string>();
                var others = new List<string>();
                foreach (var subDir in subDirs)
                {
                    var subName = Path.GetFileName(subDir);
                    // Dot-named, skipped-name, hidden, system and linked subdirectories are never
                    // queued. A subdirectory whose attributes cannot be read is skipped too.
                    if (string.IsNullOrEmpty(subName) || subName.StartsWith('.') || SkippedDirNames.Contains(subName))
                        continue;
                    try
                    {
                        var dirInfo = new DirectoryInfo(subDir);
                        if ((dirInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                            continue;
                        if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0 && dirInfo.LinkTarget is not null)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }
                    if (root.FolderKey.Equals("pictures", StringComparison.OrdinalIgnoreCase) &&
                        PriorityPictureSubdirs.Contains(subName))
                        prioritized.Add(subDir);
                    else
                        others.Add(subDir);
                }

                // Priority subfolders go into the queue ahead of their siblings, but behind
                // anything already queued from shallower levels.
                foreach (var subDir in prioritized) queue.Enqueue((subDir, depth + 1));
                foreach (var subDir in others) queue.Enqueue((subDir, depth + 1));
            }

            rootIndex++;
        }

        // 与 Mac recentSort 对齐：仅修改时间降序（不按文件夹优先级重排正文）
        entries.Sort((a, b) =>
        {
            // Newer entries come first; equal times fall back to name order ignoring case.
            var cmp = b.Mtime.CompareTo(a.Mtime);
            if (cmp != 0) return cmp;
            return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        });
        return (entries, warnings);
    }

    /// <summary>
    /// For "all", an images-only scan uses every root, the "files" category drops roots keyed
    /// "pictures", and any other category uses every root. For a specific key, only roots with that
    /// key are used, so "downloads" selects only download roots.
    /// </summary>
    private static IEnumerable<ConfiguredRoot> FilterRoots(
        List<ConfiguredRoot> allRoots,
        string folderFilter,
        bool imagesOnly,
        string categoryFilter)
    {
        var norm = NormalizeFolderKey(folderFilter, "all");
        if (norm == "all")
        {
            if (imagesOnly) return allRoots;
            if (categoryFilter.Equals("files", StringComparison.OrdinalIgnoreCase))
                return allRoots.Where(r => !r.FolderKey.Equals("pictures", StringComparison.OrdinalIgnoreCase));
            return allRoots;
        }

        return allRoots.Where(r => r.FolderKey.Equals(norm, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lists images only, across the roots selected by the folder key. Offset is floored at 0 and
    /// limit is clamped to 1..150, so a limit of 500 becomes 150. Dimensions are read by opening
    /// each file, but only for items on the returned page; placeholders report 0×0.
    /// </summary>
    public MacMediaListResponse ListMedia(string? folder, int offset, int limit)
    {
        var normFolder = NormalizeFolderKey(folder, "all");

        if (!IsFileAccessEnabled)
        {
            // When access is off, the response names four folder keys as the ones needing
            // permission.
            return new MacMediaListResponse(false, [], normFolder, 0, ["desktop", "downloads", "pictures", "documents"], "permission_required");
        }

        offset = Math.Max(0, offset);
        limit = Math.Clamp(limit, 1, 150);

        var (entries, warningKeys) = ScanEntries(normFolder, null, true, "all", null);
        var total = entries.Count;
        var page = entries.Skip(offset).Take(limit).Select(e =>
        {
            var (width, height) = e.IsCloudPlaceholder
                ? (0, 0)
                : ReadImageDimensions(e.FullPath);
            return new MacMediaItem(e.Token, e.Name, e.FolderKey, e.FolderLabel, width, height, e.Bytes, e.Mtime, e.MimeType);
        }).ToList();

        return new MacMediaListResponse(true, page, normFolder, total,
            warningKeys.Count > 0 ? warningKeys : null, null);
    }

    /// <summary>
    /// A non-blank folderToken overrides the folder key for root selection and is echoed back as
    /// the response's folder. An unknown category becomes "files", which excludes images.
    /// </summary>
    public MacFilesListResponse ListFiles(string? folder, string? folderToken, string? category, string? query, int offset, int limit)
    {
        var normFolder = NormalizeFolderKey(folder, "all");
        var normCategory = NormalizeCategoryKey(category, "files");
        var queryFolder = string.IsNullOrWhiteSpace(folderToken) ? normFolder : folderToken.Trim();

        if (!IsFileAccessEnabled)
        {
            return new MacFilesListResponse(false, [], queryFolder, normCategory, 0,
                ["desktop", "downloads", "pictures", "documents"], "permission_required");
        }

        offset = Math.Max(0, offset);
        limit = Math.Clamp(limit, 1, 150);

        var (entries, warningKeys) = ScanEntries(normFolder, folderToken, false, normCategory, query);
        var total = entries.Count;
        var page = entries.Skip(offset).Take(limit)
            .Select(e => new MacFileItem(e.Token, e.Name, e.Ext, e.Category, e.FolderKey, e.FolderLabel,
                e.Bytes, e.Mtime, e.MimeType))
            .ToList();

        return new MacFilesListResponse(true, page, queryFolder, normCategory, total,
            warningKeys.Count > 0 ? warningKeys : null, null);
    }

    /// <summary>
    /// Emits "all" and the built-in keys present, in RootDisplayOrder, followed by up to 60
    /// discovered subfolders of roots other than "pictures". As a side effect, every discovered
    /// subfolder's token is registered for later custom-folder scans.
    /// </summary>
    public MacFoldersListResponse ListFolders()
    {
        if (!IsFileAccessEnabled)
            return new MacFoldersListResponse(false, new List<MacFolderEntry>(), "permission_required");

        var allRoots = ResolveRootFolders();
        var items = new List<MacFolderEntry>
        {
            new("all", FolderLabelZh("all"), "all", FolderLabelZh("all"), true),
        };

        var rootsByKey = allRoots.Select(r => r.FolderKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in RootDisplayOrder)
        {
            if (!rootsByKey.Contains(key)) continue;
            var label = FolderLabelZh(key);
            items.Add(new MacFolderEntry(key, label, key, label, true));
        }

        var discovered = new List<MacFolderEntry>();
        var seenCanonical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Called with depth 1 for a root's children, it recurses once more for grandchildren,
        // since it recurses only while depth is below 2. Each directory's children are taken in
        // case-insensitive name order, depth-first, so a folder is directly followed by its own
        // subfolders.
        void WalkSubfolders(string dirPath, ConfiguredRoot root, string relPath, int depth)
        {
            if (depth > 2 || discovered.Count >= MaxSelectableSubfolders) return;
            IEnumerable<string> subDirs;
            try
            {
                subDirs = Directory.EnumerateDirectories(dirPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return;
            }

            foreach (var subDir in subDirs)
            {
                if (discovered.Count >= MaxSelectableSubfolders) return;
                var subName = Path.GetFileName(subDir);
                if (string.IsNullOrEmpty(subName) || subName.StartsWith('.') || subName.StartsWith("~$", StringComparison.Ordinal))
                    continue;
                if (SkippedDirNames.Contains(subName)) continue;
                try
                {
                    var dirInfo = new DirectoryInfo(subDir);
                    if ((dirInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        continue;
                    if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0 && dirInfo.LinkTarget is not null)
                        continue;
                }
                catch
                {
                    continue;
                }

                // Normalised only, with no link resolution; linked directories were already
                // excluded just above.
                var canonical = NormalizeDirPath(subDir);
                if (!IsSafeChild(root.FullPath, canonical)) continue;
                // Overlapping roots could list the same folder twice; the first root to reach it
                // keeps it.
                if (!seenCanonical.Add(canonical)) continue;

                // Builds labels such as "文档 / Work / Notes" from the root label and each name
                // along the path.
                var childRel = string.IsNullOrEmpty(relPath) ? subName : relPath + " / " + subName;
                var pathLabel = root.Label + " / " + childRel;
                var folderToken = TokenForPath(canonical);
                // Registrations are overwritten by later walks and never removed, so old folder
                // tokens keep resolving while their directory still passes the checks in
                // ScanEntries.
                _folderTokenToInfo[folderToken] = new TrackedFolder(canonical, root.FolderKey, subName, pathLabel);
                discovered.Add(new MacFolderEntry(folderToken, subName, root.FolderKey, pathLabel, false));

                if (depth < 2)
                    WalkSubfolders(canonical, root, childRel, depth + 1);
            }
        }

        foreach (var root in allRoots)
        {
            if (discovered.Count >= MaxSelectableSubfolders) break;
            // Roots keyed "pictures" contribute no subfolder entries.
            if (root.FolderKey.Equals("pictures", StringComparison.OrdinalIgnoreCase)) continue;
            WalkSubfolders(root.FullPath, root, "", 1);
        }

        items.AddRange(discovered);
        return new MacFoldersListResponse(true, items, null);
    }

    /// <summary>
    /// Returns the checked path, length, MIME type and name, so the caller can stream the file
    /// itself. Unknown tokens, missing files, paths outside the roots and zero-length files give
    /// NotFound; files over MaxRawFileBytes give TooLarge with their length.
    /// </summary>
    public MediaStreamInfo PrepareRawFileStream(string token)
    {
        if (!IsFileAccessEnabled) return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", "");
        if (!_tokenToPath.TryGetValue(token, out var path) || string.IsNullOrWhiteSpace(path))
            return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", "");
        try
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", "");
            if (!IsPathSafelyContained(full, isDirectory: false)) return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", "");
            var fileName = Path.GetFileName(full);
            var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            var fi = new FileInfo(full);
            if (!fi.Exists || fi.Length <= 0) return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", fileName);
            if (fi.Length > MaxRawFileBytes) return new MediaStreamInfo(MediaReadStatus.TooLarge, null, fi.Length, "", fileName);
            return new MediaStreamInfo(MediaReadStatus.Ok, full, fi.Length, MimeForExt(ext), fileName);
        }
        catch
        {
            return new MediaStreamInfo(MediaReadStatus.NotFound, null, 0, "", "");
        }
    }

    /// <summary>
    /// Keeps the order of the tokens but drops repeats, blank or unknown tokens, missing files and
    /// paths that fail containment, all without reporting them. Roots are resolved once and reused
    /// for every token.
    /// </summary>
    public List<string> ResolvePaths(IEnumerable<string>? tokens)
    {
        var paths = new List<string>();
        if (!IsFileAccessEnabled) return paths;
        var cachedRoots = ResolveRootFolders();
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokens ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(token)) continue;
            if (!_tokenToPath.TryGetValue(token, out var path) || string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                var full = Path.GetFullPath(path);
                if (!File.Exists(full)) continue;
                if (!IsPathSafelyContained(full, isDirectory: false, cachedRoots)) continue;
                if (!unique.Add(full)) continue;
                paths.Add(full);
            }
            catch
            {
                // ignore invalid token path
            }
        }
        return paths;
    }

    /// <summary>
    /// With fullRaw, returns the whole file, up to MaxRawFileBytes. Otherwise it returns a JPEG
    /// thumbnail for ImageExts files that are at most MaxThumbDecodeBytes and not cloud
    /// placeholders. If decoding fails, it falls back to the original bytes for files up to
    /// MaxThumbFallbackBytes.
    /// </summary>
    public MediaReadResult ReadMediaOrThumb(string token, int maxDim, bool fullRaw, double quality = 0.82)
    {
        if (!IsFileAccessEnabled) return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
        if (!_tokenToPath.TryGetValue(token, out var path) || string.IsNullOrWhiteSpace(path))
            return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");

        string full;
        try
        {
            full = Path.GetFullPath(path);
            if (!File.Exists(full)) return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
            if (!IsPathSafelyContained(full, isDirectory: false))
                return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
        }
        catch
        {
            return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
        }

        var fileName = Path.GetFileName(full);
        var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();

        FileInfo fi;
        try
        {
            fi = new FileInfo(full);
            if (!fi.Exists || fi.Length <= 0) return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
        }
        catch
        {
            return new MediaReadResult(MediaReadStatus.NotFound, null, "", "");
        }

        if (fullRaw)
        {
            if (fi.Length > MaxRawFileBytes) return new MediaReadResult(MediaReadStatus.TooLarge, null, "", fileName);
            try { return new MediaReadResult(MediaReadStatus.Ok, ReadAllBytesShared(full), MimeForExt(ext), fileName); }
            catch { return new MediaReadResult(MediaReadStatus.NotFound, null, "", fileName); }
        }

        if (!ImageExts.Contains(ext)) return new MediaReadResult(MediaReadStatus.NotFound, null, "", fileName);
        if (fi.Length > MaxThumbDecodeBytes) return new MediaReadResult(MediaReadStatus.NotFound, null, "", fileName);
        if (IsCloudOnlyPlaceholder(fi.Attributes)) return new MediaReadResult(MediaReadStatus.NotFound, null, "", fileName);

        try
        {
            // A maxDim of 0 or less means 1200; other values clamp to 120..2800, so 5000 gives
            // 2800 and 50 gives 120.
            var maxSide = maxDim <= 0 ? 1200 : Math.Clamp(maxDim, 120, 2800);
            // Quality becomes a percentage clamped to 30..96: 0.82 gives 82, 0.1 gives 30 and 1.5
            // gives 96, while NaN, infinity or values at or below zero fall back to 82.
            var q = Math.Clamp((long)Math.Round((double.IsFinite(quality) && quality > 0 ? quality : 0.82) * 100), 30, 96);
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, SharedReadMode);
            using var src = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            // Orientation is applied before sizing, so the thumbnail's width and height follow the
            // displayed orientation.
            ApplyExifOrientation(src);
            // The ratio is capped at 1, so images are only ever shrunk. A 4000×3000 image with
            // maxSide 1200 gets ratio 0.3 and becomes 1200×900, while an 800×600 image stays
            // 800×600.
            var ratio = Math.Min(1.0, maxSide / (double)Math.Max(1, Math.Max(src.Width, src.Height)));
            var w = Math.Max(1, (int)Math.Round(src.Width * ratio));
            var h = Math.Max(1, (int)Math.Round(src.Height * ratio));
            using var dst = new Bitmap(w, h);
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, w, h);
            }
            using var thumbStream = new MemoryStream();
            if (JpegEncoder.Value is not null)
            {
                using var encoderParameters = new EncoderParameters(1);
                using var qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                encoderParameters.Param[0] = qualityParam;
                dst.Save(thumbStream, JpegEncoder.Value, encoderParameters);
            }
            else
            {
                dst.Save(thumbStream, ImageFormat.Jpeg);
            }
            return new MediaReadResult(MediaReadStatus.Ok, thumbStream.ToArray(), "image/jpeg", fileName);
        }
        catch
        {
            // Decode or encode failure, for example with a format the decoder cannot read, returns
            // the original bytes with their own MIME type when they are small enough.
            if (fi.Length <= MaxThumbFallbackBytes)
            {
                try { return new MediaReadResult(MediaReadStatus.Ok, ReadAllBytesShared(full), MimeForExt(ext), fileName); }
                catch { /* fall through */ }
            }
        }
        // Reached when decoding failed and the fallback was too large or itself failed.
        return new MediaReadResult(MediaReadStatus.NotFound, null, "", fileName);
    }

    /// <summary>
    /// Resolves tokens through ResolvePaths, writes the files to the clipboard and can issue a
    /// paste command. PasteQueued always equals Success. Name is the single file's name, or text
    /// such as "3 files".
    /// </summary>
    public (bool Success, bool PasteQueued, bool PasteExecuted, int Count, string? Name, string? Error) DeliverToClipboard(IEnumerable<string>? tokens, bool paste)
    {
        if (!IsFileAccessEnabled) return (false, false, false, 0, null, "permission_required");
        var paths = ResolvePaths(tokens);
        if (paths.Count == 0) return (false, false, false, 0, null, "file_not_found");

        bool result, pasted = false;
        string? error;
        // A single file goes through WriteSingleDeliverPath, so a small image is placed as image
        // data instead of a file reference.
        if (paths.Count == 1)
        {
            (result, error) = WriteSingleDeliverPath(paths[0]);
            if (result && paste)
            {
                // A short pause separates the clipboard write from the paste command.
                Thread.Sleep(35);
                _input.PasteCommand();
                pasted = true;
            }
        }
        else if (paste && !IsForegroundExplorer())
        {
            var pastedCount = 0;
            error = null;
            foreach (var path in paths)
            {
                var (ok, single) = WriteSingleDeliverPath(path);
                if (ok)
                {
                    Thread.Sleep(45);
                    _input.PasteCommand();
                    pastedCount++;
                    Thread.Sleep(110);
                }
                else
                {
                    error ??= single;
                }
            }

            // After the loop, the clipboard is left holding the full file list. The overall result
            // counts as success if at least one file was pasted, even when this final write fails.
            result = _clipboard.WriteFileList(paths).Ok;
            pasted = pastedCount > 0;
            if (pasted)
                result = true;
        }
        else
        {
            (result, error) = _clipboard.WriteFileList(paths);
            // Explorer in the foreground, or no paste requested, gets the whole list in one
            // file-list write.
            if (result && paste)
            {
                Thread.Sleep(35);
                _input.PasteCommand();
                pasted = true;
            }
        }

        var name = paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} files";
        return (result, result, pasted, paths.Count, name, error);
    }

    /// <summary>
    /// Image files up to MaxDirectImageClipboardBytes have their own bytes and path passed to
    /// WritePngImage. If that fails, if an error is thrown, or if the file is larger or not an
    /// image, the path is written as a one-item file list.
    /// </summary>
    private (bool Success, string? Error) WriteSingleDeliverPath(string path)
    {
        var ext = Path.GetExtension(path).TrimStart('.');
        if (ImageExts.Contains(ext))
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > 0 && info.Length <= MaxDirectImageClipboardBytes)
                {
                    var pngBytes = ReadAllBytesShared(path);
                    if (_clipboard.WritePngImage(pngBytes, path).Ok)
                        return (true, null);
                }
            }
            catch { }
        }

        return _clipboard.WriteFileList(new[] { path });
    }

    /// <summary>
    /// True only when the foreground window's process image file name is explorer.exe. A missing
    /// window, a failed query or any error gives false.
    /// </summary>
    private static bool IsForegroundExplorer()
    {
        try
        {
            var hwnd = Win32Native.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            Win32Native.GetWindowThreadProcessId(hwnd, out var pid);
            var proc = Win32Native.TryQueryProcessImagePath(pid);
            return !string.IsNullOrEmpty(proc) && Path.GetFileName(proc).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Loads the image without validating its data and reports its displayed size. Orientations 5–8
    /// swap the sides, so 4000×3000 with orientation 6 becomes (3000, 4000); any failure gives (0,
    /// 0), which is the same as for placeholders.
    /// </summary>
    private static (int Width, int Height) ReadImageDimensions(string fullPath)
    {
        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, SharedReadMode);
            using var img = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            var width = img.Width;
            var height = img.Height;
            // 若含 EXIF 方向旋转 90/270，swap 用于显示
            var orientProp = GetExifOrientation(img);
            var needsSwap = orientProp >= 5 && orientProp <= 8;
            return needsSwap ? (height, width) : (width, height);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Reads the first two bytes of the orientation property as a UInt16. A missing, short or
    /// unreadable property gives 1, which callers treat as no rotation and no swap.
    /// </summary>
    private static int GetExifOrientation(Image img)
    {
        try
        {
            if (!img.PropertyIdList.Contains(0x0112)) return 1;
            var prop = img.GetPropertyItem(0x0112);
            return prop?.Value is { Length: >= 2 } ? BitConverter.ToUInt16(prop.Value, 0) : 1;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Maps orientation values 2–8 to in-place rotate or flip operations on the image; every other
    /// value leaves it untouched.
    /// </summary>
    private static void ApplyExifOrientation(Image img)
    {
        var orient = GetExifOrientation(img);
        var flip = orient switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != RotateFlipType.RotateNoneFlipNone)
        {
            // A failed rotation is ignored, and the image stays as decoded.
            try { img.RotateFlip(flip); } catch { }
        }
    }
}
