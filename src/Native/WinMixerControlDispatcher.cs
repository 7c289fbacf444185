/*
 * Serializes volume and brightness changes that arrive from HTTP (/api/v2/mixer, /api/v2/vol) and
 * from realtime mixer packets, so two writers never interleave on the endpoint or the display.
 * Each rail has its own worker, so a slow brightness write never holds up volume. Realtime values
 * coalesce into one pending slot per rail (a new absolute value replaces the pending one, steps of
 * 1/16 add up), and a value whose frame sequence is not newer than the device's last one is
 * dropped. An authoritative (HTTP) write fences the rail: it bumps the rail's epoch, so realtime
 * values submitted before it, queued or already dequeued, are dropped instead of written after it.
 */
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinMixerControlDispatcher : IDisposable
{
    private const double StepScalar = 1.0 / 16;

    private sealed class Rail
    {
        public readonly object WriteLock = new();
        public readonly object SlotLock = new();
        public readonly SemaphoreSlim Signal = new(0);
        public long Epoch;
        public bool HasPending;
        public bool Busy;
        public double? PendingAbsolute;
        public int PendingSteps;
        public long PendingEpoch;
    }

    private readonly Action<double, bool> _writeVolume;
    private readonly Action<double> _adjustVolume;
    private readonly Action<double> _writeBrightness;
    private readonly Action<double> _adjustBrightness;
    private readonly Action? _onFenceRegistered;
    private readonly Action? _afterDequeue;
    private readonly Rail _volume = new();
    private readonly Rail _brightness = new();
    private readonly Dictionary<string, ulong> _lastSeq = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();

    public WinMixerControlDispatcher(WasapiAudioEngine audio, WinExtrasService extras)
        : this((v, mute) => audio.SetVolume(v, mute), d => audio.AdjustVolume(d),
            b => extras.SetBrightness(b), d => extras.AdjustBrightness(d), null, null)
    {
    }

    /// <summary>Writers for absolute and relative volume and brightness, a hook run once a brightness fence is registered, and one run after each dequeue.</summary>
    public WinMixerControlDispatcher(Action<double, bool> writeVolume, Action<double> adjustVolume, Action<double> writeBrightness,
        Action<double> adjustBrightness, Action? onFenceRegistered, Action? afterDequeue)
    {
        _writeVolume = writeVolume;
        _adjustVolume = adjustVolume;
        _writeBrightness = writeBrightness;
        _adjustBrightness = adjustBrightness;
        _onFenceRegistered = onFenceRegistered;
        _afterDequeue = afterDequeue;
        // Each rail's writes can block (display DDC/CI, audio endpoint), so each gets its own thread.
        new Thread(() => Worker(_volume, (abs, steps) =>
        {
            if (abs is { } v) _writeVolume(v, v <= 0.005);
            else _adjustVolume(steps * StepScalar);
        })) { IsBackground = true, Name = "Mixer-Volume" }.Start();
        new Thread(() => Worker(_brightness, (abs, steps) =>
        {
            if (abs is { } b) _writeBrightness(b);
            else _adjustBrightness(steps * StepScalar);
        })) { IsBackground = true, Name = "Mixer-Brightness" }.Start();
    }

    public T ExecuteAuthoritativeVolume<T>(Func<T> op) => ExecuteAuthoritative(_volume, op);
    public T ExecuteAuthoritativeBrightness<T>(Func<T> op) => ExecuteAuthoritative(_brightness, op);

    public T ReadBrightnessSerialized<T>(Func<T> read)
    {
        lock (_brightness.WriteLock) return read();
    }

    /// <summary>The fence hook reports brightness fences, the ones that wait behind slow display writes.</summary>
    private T ExecuteAuthoritative<T>(Rail rail, Func<T> op)
    {
        Interlocked.Increment(ref rail.Epoch);
        if (rail == _brightness) _onFenceRegistered?.Invoke();
        lock (rail.WriteLock) return op();
    }

    public void SubmitUdpVolume(double? absolute, int deltaSteps, string deviceId, ulong seq) => Submit(_volume, absolute, deltaSteps, deviceId, seq);
    public void SubmitUdpBrightness(double? absolute, int deltaSteps, string deviceId, ulong seq) => Submit(_brightness, absolute, deltaSteps, deviceId, seq);

    /// <summary>A realtime mixer packet: a scalar in 0..1 is absolute, otherwise steps clamped to ±32.</summary>
    public void Apply(MRPacket.MixerControl packet, string deviceId, ulong seq)
    {
        double? absolute = float.IsFinite(packet.Scalar) && packet.Scalar >= 0 && packet.Scalar <= 1 ? packet.Scalar : null;
        int steps = Math.Clamp((int)packet.DeltaSteps, -32, 32);
        if (packet.Rail == MRMixerRail.Output) SubmitUdpVolume(absolute, steps, deviceId, seq);
        else SubmitUdpBrightness(absolute, steps, deviceId, seq);
    }

    /// <summary>A new session starts its sequence again.</summary>
    public void ResetSequenceForDevice(string deviceId)
    {
        lock (_lastSeq) _lastSeq.Remove(deviceId);
    }

    private void Submit(Rail rail, double? absolute, int deltaSteps, string deviceId, ulong seq)
    {
        if (absolute is null && deltaSteps == 0) return;
        lock (_lastSeq)
        {
            if (_lastSeq.TryGetValue(deviceId, out var last) && seq <= last) return;
            _lastSeq[deviceId] = seq;
        }
        lock (rail.SlotLock)
        {
            long epoch = Interlocked.Read(ref rail.Epoch);
            if (!rail.HasPending || rail.PendingEpoch != epoch)
            {
                rail.PendingAbsolute = null;
                rail.PendingSteps = 0;
            }
            if (absolute.HasValue) { rail.PendingAbsolute = absolute; rail.PendingSteps = 0; }
            else rail.PendingSteps += deltaSteps;
            rail.PendingEpoch = epoch;
            rail.HasPending = true;
        }
        rail.Signal.Release();
    }

    private void Worker(Rail rail, Action<double?, int> write)
    {
        while (!_cts.IsCancellationRequested)
        {
            try { rail.Signal.Wait(_cts.Token); }
            catch (OperationCanceledException) { return; }
            double? absolute; int steps; long epoch;
            lock (rail.SlotLock)
            {
                if (!rail.HasPending) continue;
                (absolute, steps, epoch) = (rail.PendingAbsolute, rail.PendingSteps, rail.PendingEpoch);
                rail.HasPending = false;
                rail.Busy = true;
            }
            try
            {
                _afterDequeue?.Invoke();
                lock (rail.WriteLock)
                    if (epoch == Interlocked.Read(ref rail.Epoch)) write(absolute, steps);
            }
            catch { }
            finally
            {
                lock (rail.SlotLock) rail.Busy = false;
            }
        }
    }

    /// <summary>True once both rails have nothing pending or being written, within the timeout.</summary>
    public bool WaitForIdle(int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            bool idle;
            lock (_volume.SlotLock) lock (_brightness.SlotLock)
                idle = !_volume.HasPending && !_volume.Busy && !_brightness.HasPending && !_brightness.Busy;
            if (idle) return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(5);
        }
    }

    public void Dispose() => _cts.Cancel();
}
