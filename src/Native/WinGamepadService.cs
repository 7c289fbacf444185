/*
 * The phone's gamepad on the PC. When the ViGEm bus driver is installed and the profile is a pad
 * profile, frames from HPGamepadMailbox feed a virtual Xbox 360 or DualShock 4 pad through
 * ViGEmBusSession ("vigem" backend). Otherwise the "kbm" backend turns them into keyboard and mouse
 * input: the left stick holds W/A/S/D, the right stick moves the mouse, the right and left triggers
 * hold the left and right mouse buttons, and button A holds Space. A release frame lets everything
 * go. The driver itself is never installed from here; install_driver only reports whether it is.
 */
using System.Diagnostics;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

public sealed class WinGamepadService : IDisposable
{
    private const short StickThreshold = (short)(short.MaxValue * 0.30);
    private const byte TriggerThreshold = 80;
    private const double MouseGain = 18.0;
    private const int SubmitSampleCount = 256;

    private readonly HPGamepadMailbox _mailbox = new();
    private readonly object _lock = new();
    private readonly HashSet<ushort> _heldKeys = new();
    private readonly bool[] _heldMouse = new bool[2];
    private string _profile = MRGamepadProfile.Auto.ToWireString();
    private ViGEmBusSession? _bus;
    private string _preset = "default";
    private long _received, _submitted, _plugs, _unplugs, _inline, _ioctls, _over100Us;
    // Apply durations: running total and maximum, plus the last SubmitSampleCount for the percentiles.
    private readonly double[] _recentUs = new double[SubmitSampleCount];
    private double _totalUs, _maxUs;

    public bool IsActive { get; private set; }
    public event Action? StateChanged;

    public GamepadStatusResponse HandleControlRequest(GamepadControlRequest request, string deviceId)
    {
        string action = (request.Action ?? "").Trim().ToLowerInvariant();
        string previous = _profile;
        if (request.Profile is { } p && MRGamepadProfileExtensions.Parse(p) is { } parsed) _profile = parsed.ToWireString();
        if (!string.IsNullOrWhiteSpace(request.Preset)) _preset = request.Preset.Trim();
        if (IsActive && _profile != previous)
            lock (_lock) { Apply(null); Plug(true); }
        switch (action)
        {
            case "install_driver":
                return Status(ViGEmBusSession.IsBusPresent() ? null : "driver_unavailable");
            case "start" or "activate":
                SetActive(true);
                break;
            case "stop" or "deactivate":
                SetActive(false);
                break;
            case "" or "status":
                if (request.Active is bool active) SetActive(active);
                break;
            default:
                return Status("unknown action");
        }
        return Status(null);
    }

    public GamepadMetricsResponse GetMetrics()
    {
        lock (_lock)
        {
            var recent = _recentUs.Take((int)Math.Min(_submitted, SubmitSampleCount)).Order().ToArray();
            double Percentile(double q) => recent.Length == 0 ? 0 : recent[(int)Math.Ceiling(q * recent.Length) - 1];
            return new GamepadMetricsResponse(true, IsActive, Backend, _received, _submitted, _inline,
                _submitted == 0 ? 0 : (double)_inline / _submitted, _ioctls, _submitted == 0 ? 0 : _totalUs / _submitted,
                Percentile(0.50), Percentile(0.95), _maxUs, _over100Us, _plugs, _unplugs, 0);
        }
    }

    /// <summary>A gamepad frame from a device; applied in arrival order, stale or coalesced frames dropped.</summary>
    public void Submit(string deviceId, MRPacket.GamepadState packet, ulong? frameSeq = null)
    {
        Interlocked.Increment(ref _received);
        if (!IsActive || !_mailbox.Enqueue(deviceId, packet, frameSeq)) return;
        lock (_lock)
        {
            while (_mailbox.TryDequeue(out var entry))
            {
                long started = Stopwatch.GetTimestamp();
                Apply(entry.IsRelease ? null : entry.Packet);
                double us = Stopwatch.GetElapsedTime(started).TotalMicroseconds;
                // Inline: the frame went out on the call that brought it, not drained for a later one.
                if (ReferenceEquals(entry.Packet, packet)) _inline++;
                if (us > 100) _over100Us++;
                _recentUs[_submitted % SubmitSampleCount] = us;
                _totalUs += us;
                _maxUs = Math.Max(_maxUs, us);
                Interlocked.Increment(ref _submitted);
            }
        }
    }

    public void ReleaseAll()
    {
        _mailbox.ClearForDevice(null);
        lock (_lock) Apply(null);
    }

    public void Dispose()
    {
        ReleaseAll();
        IsActive = false;
    }

    private void SetActive(bool active)
    {
        if (IsActive == active) return;
        IsActive = active;
        if (!active) ReleaseAll();
        lock (_lock) Plug(active);
        StateChanged?.Invoke();
    }

    /// <summary>Unplugs the current virtual pad, then (open) plugs one for the current profile unless it is keyboard-and-mouse only.</summary>
    private void Plug(bool open)
    {
        if (_bus != null)
        {
            _bus.Dispose();
            _bus = null;
            Interlocked.Increment(ref _unplugs);
        }
        if (open && MRGamepadProfileExtensions.Parse(_profile) is var profile && profile?.IsKbmOnly() != true)
        {
            _bus = ViGEmBusSession.TryOpen(profile == MRGamepadProfile.DS4);
            if (_bus != null) Interlocked.Increment(ref _plugs);
        }
    }

    private string Backend => _bus != null ? "vigem" : "kbm";

    private GamepadStatusResponse Status(string? error)
    {
        bool native = ViGEmBusSession.IsBusPresent();
        return new(error == null, IsActive, Backend, native, native, false, _profile, _preset, false,
            native ? null : "virtual gamepad driver not installed", error);
    }

    private void Apply(MRPacket.GamepadState? p)
    {
        if (_bus != null)
        {
            _bus.Submit(p ?? new MRPacket.GamepadState(MRGamepadProfile.Auto, 0, 0, 0, 0, 0, 0, 0, 0));
            _ioctls++;
            return;
        }
        var wanted = new HashSet<ushort>();
        if (p != null)
        {
            if (p.LeftY >= StickThreshold) wanted.Add('W');
            if (p.LeftY <= -StickThreshold) wanted.Add('S');
            if (p.LeftX <= -StickThreshold) wanted.Add('A');
            if (p.LeftX >= StickThreshold) wanted.Add('D');
            if ((p.Buttons & 1) != 0) wanted.Add(0x20);
        }
        var inputs = new List<Win32Native.INPUT>();
        foreach (var k in _heldKeys.Where(k => !wanted.Contains(k)).ToList()) { inputs.Add(WinInputEngine.Key(k, true)); _heldKeys.Remove(k); }
        foreach (var k in wanted.Where(k => _heldKeys.Add(k))) inputs.Add(WinInputEngine.Key(k, false));
        SetMouse(MRMouseButton.Left, p != null && p.RightTrigger >= TriggerThreshold, inputs);
        SetMouse(MRMouseButton.Right, p != null && p.LeftTrigger >= TriggerThreshold, inputs);
        if (p != null && (Math.Abs((int)p.RightX) >= StickThreshold || Math.Abs((int)p.RightY) >= StickThreshold))
            inputs.Add(WinInputEngine.Mouse(Win32Native.MOUSEEVENTF_MOVE,
                (int)(p.RightX / (double)short.MaxValue * MouseGain), (int)(-p.RightY / (double)short.MaxValue * MouseGain), 0));
        if (inputs.Count > 0) Win32Native.SendInput((uint)inputs.Count, inputs.ToArray(), WinInputEngine.NativeInputStructSize);
    }

    /// <summary>Presses or releases the button once when its held state changes.</summary>
    private void SetMouse(MRMouseButton button, bool down, List<Win32Native.INPUT> inputs)
    {
        if (_heldMouse[(int)button] == down) return;
        _heldMouse[(int)button] = down;
        var (downFlag, upFlag) = WinInputEngine.ButtonFlags(button);
        inputs.Add(WinInputEngine.Mouse(down ? downFlag : upFlag, 0, 0, 0));
    }
}
