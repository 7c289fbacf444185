/*
 * Screen recording to H.264 MP4 through an out-of-process worker: ffmpeg (found on PATH) grabs
 * the chosen display with gdigrab and encodes it. Start, stop and toggle answer with the
 * recording state; stopping sends "q" so ffmpeg writes the moov box, then the file can go to the
 * clipboard. One recording runs at a time.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinScreenRecorder : IDisposable
{
    /// <summary>
    /// Caps the longer side of the encoded video. For example, a 3840x2160 display scales by
    /// 2560/3840 to 2560x1440, while anything already within the cap keeps its size.
    /// </summary>
    private const int MaxLongEdge = 2560;
    private readonly string _outputDir;
    private readonly object _lock = new();
    /// <summary>
    /// A non-null worker is what makes a recording count as active; it is read and replaced only
    /// under _lock.
    /// </summary>
    private Process? _worker;
    private string _filePath = "";
    private DateTime _startedUtc;

    public WinScreenRecorder(string outputDir)
    {
        _outputDir = outputDir;
    }

    /// <summary>
    /// Set only when a start succeeds, and it stays true afterwards.
    /// </summary>
    public bool LastSessionUsedOutOfProcessWorker { get; private set; }

    public ScreenRecordingStatusSnapshot GetStatus()
    {
        lock (_lock)
        {
            return _worker == null
                ? new ScreenRecordingStatusSnapshot(false, 0, "", "")
                : new ScreenRecordingStatusSnapshot(true, Elapsed(), _filePath, Path.GetFileName(_filePath));
        }
    }

    public async Task<ScreenRecordToggleResponse> HandleActionAsync(string action, uint? displayId, WinClipboardService? clipboard, string? outputDirOverride)
    {
        // Active is sampled once, and that snapshot decides every branch, so start and toggle
        // never launch a second worker over a live one.
        bool active = GetStatus().Active;
        switch ((action ?? "").Trim().ToLowerInvariant())
        {
            case "" or "status":
                return Status(true);
            case "start":
                return active ? Status(true) : Start(displayId, outputDirOverride);
            case "stop":
                return active ? await StopAsync(clipboard) : Status(true);
            case "toggle":
                return active ? await StopAsync(clipboard) : Start(displayId, outputDirOverride);
            default:
                return new ScreenRecordToggleResponse(false, active, 0, Error: "unknown action");
        }
    }

    public void StopIfActive(WinClipboardService? clipboard)
    {
        // Blocks the caller until the stop finishes, which can take up to the ten-second exit
        // wait.
        if (GetStatus().Active) StopAsync(clipboard).GetAwaiter().GetResult();
    }

    public void Dispose() => StopIfActive(null);

    /// <summary>Scales down so the long edge fits maxLongEdge, then rounds each side down to even.</summary>
    public static (int Width, int Height) ComputeEvenTargetSize(int width, int height, int maxLongEdge)
    {
        // The inner Max(1, ...) keeps a zero-sized display from dividing by zero, and Min(1.0)
        // means the frame is only ever shrunk, never enlarged.
        double scale = Math.Min(1.0, maxLongEdge / (double)Math.Max(1, Math.Max(width, height)));
        int w = (int)Math.Round(width * scale), h = (int)Math.Round(height * scale);
        // Clearing the low bit rounds each side down to even, as yuv420p needs: 1365x767 becomes
        // 1364x766. The floor of 2 keeps tiny inputs valid.
        return (Math.Max(2, w & ~1), Math.Max(2, h & ~1));
    }

    /// <summary>Walks the top-level MP4 boxes; a valid file has an ftyp and a moov box.</summary>
    public static bool ValidateMp4Container(string path, out long bytes, out bool hasFtyp, out bool hasMoov)
    {
        bytes = 0;
        hasFtyp = hasMoov = false;
        if (!File.Exists(path)) return false;
        using var fs = File.OpenRead(path);
        bytes = fs.Length;
        var header = new byte[16];
        long pos = 0;
        while (pos + 8 <= bytes)
        {
            fs.Position = pos;
            fs.ReadExactly(header, 0, 8);
            // The first four bytes are a big-endian 32-bit box size. Casting through uint keeps
            // sizes above 2^31 positive.
            long size = (uint)(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]);
            string type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            // A size of 1 means a 64-bit size follows the type. If fewer than 16 bytes remain, the
            // size stays 1 and the check below rejects the file.
            if (size == 1 && pos + 16 <= bytes)
            {
                fs.ReadExactly(header, 8, 8);
                size = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
            }
            else if (size == 0) size = bytes - pos;
            // A size under 8 cannot cover its own header and would stop pos from advancing, so the
            // walk fails instead.
            if (size < 8) return false;
            hasFtyp |= type == "ftyp";
            hasMoov |= type == "moov";
            // The loop ends once fewer than 8 bytes remain. A last box that claims to run past the
            // end of the file simply ends the walk.
            pos += size;
        }
        return hasFtyp && hasMoov;
    }

    private ScreenRecordToggleResponse Start(uint? displayId, string? outputDirOverride)
    {
        var displays = WinScreenCaptureService.ListDisplays();
        // Falls back from the requested display to the main display, then to the first one listed.
        var display = displays.Find(d => d.DisplayId == displayId) ?? displays.Find(d => d.IsMain) ?? (displays.Count > 0 ? displays[0] : null);
        if (display == null) return new ScreenRecordToggleResponse(false, false, 0, Error: "no display");
        var dir = outputDirOverride ?? _outputDir;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        var (w, h) = ComputeEvenTargetSize(display.Width, display.Height, MaxLongEdge);
        // The offset and video_size options cut the chosen display out of the whole desktop. The
        // scale filter applies the even target size, and +faststart moves the moov box to the
        // front when ffmpeg finishes.
        var psi = new ProcessStartInfo("ffmpeg")
        {
            Arguments = $"-y -f gdigrab -framerate 30 -offset_x {display.OriginX} -offset_y {display.OriginY} " +
                        $"-video_size {display.Width}x{display.Height} -i desktop -vf scale={w}:{h} " +
                        $"-c:v libx264 -pix_fmt yuv420p -movflags +faststart \"{file}\"",
            UseShellExecute = false,
            RedirectStandardInput = true,
            CreateNoWindow = true,
        };
        try
        {
            var worker = Process.Start(psi)!;
            lock (_lock)
            {
                _worker = worker;
                _filePath = file;
                _startedUtc = DateTime.UtcNow;
                LastSessionUsedOutOfProcessWorker = true;
            }
            return Status(true);
        }
        catch (Exception ex)
        {
            return new ScreenRecordToggleResponse(false, false, 0, Error: "ffmpeg: " + ex.Message);
        }
    }

    private async Task<ScreenRecordToggleResponse> StopAsync(WinClipboardService? clipboard)
    {
        Process? worker;
        int elapsed;
        string file;
        // The worker is cleared under the lock, so a second stop running at the same time sees no
        // worker and only reports status. Elapsed is taken before the clear because it reads
        // _worker.
        lock (_lock)
        {
            worker = _worker;
            elapsed = Elapsed();
            file = _filePath;
            _worker = null;
        }
        if (worker == null) return Status(true);
        try
        {
            await worker.StandardInput.WriteAsync("q");
            await worker.StandardInput.FlushAsync();
            // If ffmpeg does not exit within ten seconds it is killed, and the file may then lack
            // its moov box.
            if (!worker.WaitForExit(10_000)) worker.Kill();
        }
        catch (Exception ex)
        {
            // The recording state is already cleared here, so a failed stop still ends the
            // session.
            return new ScreenRecordToggleResponse(false, false, elapsed, file, Path.GetFileName(file), Error: ex.Message);
        }
        finally
        {
            worker.Dispose();
        }
        bool copied = clipboard != null && File.Exists(file) && clipboard.WriteFileList([file]).Ok;
        return new ScreenRecordToggleResponse(true, false, elapsed, file, Path.GetFileName(file), copied);
    }

    private ScreenRecordToggleResponse Status(bool ok)
    {
        var s = GetStatus();
        return new ScreenRecordToggleResponse(ok, s.Active, s.ElapsedSec, s.Active ? s.FilePath : null, s.Active ? s.FileName : null);
    }

    /// <summary>
    /// Truncates to whole seconds. Callers invoke it while holding _lock.
    /// </summary>
    private int Elapsed() => _worker == null ? 0 : (int)(DateTime.UtcNow - _startedUtc).TotalSeconds;
}
