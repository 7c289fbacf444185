/*
 * Serializes volume and brightness changes that arrive from HTTP (/api/v2/mixer, /api/v2/vol) and
 * from realtime mixer packets, so two writers never interleave on the endpoint or the display.
 * A mixer packet names a rail and carries either an absolute scalar (0..1) or signed steps of 1/16.
 */
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinMixerControlDispatcher : IDisposable
{
    private readonly WasapiAudioEngine _audio;
    private readonly WinExtrasService _extras;
    private readonly object _gate = new();
    private bool _disposed;

    public WinMixerControlDispatcher(WasapiAudioEngine audio, WinExtrasService extras)
    {
        _audio = audio;
        _extras = extras;
    }

    public SystemVolumeState ExecuteAuthoritativeVolume(Func<SystemVolumeState> op)
    {
        lock (_gate) return op();
    }

    public (double Value, bool SupportedAndWrote) ExecuteAuthoritativeBrightness(Func<(double Value, bool Applied)> op)
    {
        lock (_gate) return op();
    }

    public (double Value, bool Supported) ReadBrightnessSerialized(Func<(double Value, bool Applied)> read)
    {
        lock (_gate) return read();
    }

    /// <summary>A realtime mixer packet: a scalar in 0..1 wins, otherwise steps clamped to ±32.</summary>
    public void Apply(MRPacket.MixerControl packet)
    {
        if (_disposed) return;
        bool hasScalar = float.IsFinite(packet.Scalar) && packet.Scalar >= 0 && packet.Scalar <= 1;
        double delta = Math.Clamp((int)packet.DeltaSteps, -32, 32) / 16.0;
        if (packet.Rail == MRMixerRail.Output)
            ExecuteAuthoritativeVolume(() => hasScalar ? _audio.SetVolume(packet.Scalar, packet.Scalar <= 0.005) : _audio.AdjustVolume(delta));
        else
            ExecuteAuthoritativeBrightness(() => hasScalar ? _extras.SetBrightness(packet.Scalar) : _extras.AdjustBrightness(delta));
    }

    public void Dispose() => _disposed = true;
}
