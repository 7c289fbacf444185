/*
 * The realtime channel: one UDP socket (dual-mode IPv6, IPv4 fallback) receiving sealed MRPacket
 * frames from paired devices. DeviceStore authenticates each frame (device hash, session key,
 * replay window); the packet then goes to the input engine, gamepad, mixer dispatcher, extras and
 * speaker as its kind says, and a heartbeat is answered with an Ack. Frames relayed over the WAN
 * link enter through ProcessExternalUdpDatagram with a send callback for the replies. Server to
 * device packets (acks, clipboard changes, cursor terrain, speaker audio) are sealed with the next
 * server sequence from DeviceStore and go back to the endpoint the device last used; a heartbeat
 * also brings the session state (desktop or locked) whenever it changed. The pointer device also
 * gets terrain patches: the field of the window under the cursor in full after each field scan,
 * then the cursor anchor while it stays inside that field.
 */
using System.Net;
using System.Net.Sockets;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

public sealed class UdpRealtimeServer : IDisposable
{
    private const int ActiveClientSeconds = 30;
    private const int LiveClientSeconds = 15;

    private readonly DeviceStore _store;
    private readonly WinInputEngine _input;
    private readonly WinWindowManager _windows;
    private readonly WasapiAudioEngine _audio;
    private readonly WinExtrasService _extras;
    private readonly WinGamepadService _gamepad;
    private readonly WinMixerControlDispatcher _mixer;
    private readonly object _lock = new();
    private readonly Dictionary<string, (IPEndPoint remote, MRTransportKind transport, DateTimeOffset lastSeenUtc, Action<byte[]>? send)> _endpoints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastClick = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MRSessionMode> _sessionModeSent = new(StringComparer.Ordinal);
    private Socket? _socket;
    private CancellationTokenSource? _cts;
    private WinCursorTerrainProbe? _terrain;
    private string? _pointerDeviceId;
    private string? _speakerDeviceId;
    private long _packetsReceived;
    private bool _terrainEnabled = true;
    private WinLocalTerrainSnapshot? _terrainField;
    private Win32Native.POINT _terrainAnchor;
    private nint _terrainRoot;
    private uint _terrainEpoch, _terrainSeq, _terrainKey;

    public ushort BoundPort { get; private set; }
    public bool IsRunning => _socket is not null && !(_cts?.IsCancellationRequested ?? true);
    public bool HasActiveClients => AnySeenSince(DateTimeOffset.UtcNow.AddSeconds(-ActiveClientSeconds));

    public event Action<UdpActivitySnapshot>? Activity;
    public event Action<bool, bool>? SpeakerStateChanged;

    public UdpRealtimeServer(DeviceStore store, WinInputEngine input, WinWindowManager windows, WasapiAudioEngine audio,
        WinExtrasService extras, WinGamepadService gamepad, WinMixerControlDispatcher mixer)
    {
        _store = store;
        _input = input;
        _windows = windows;
        _audio = audio;
        _extras = extras;
        _gamepad = gamepad;
        _mixer = mixer;
    }

    public bool HasLiveClient(string deviceId)
    {
        lock (_lock) return _endpoints.TryGetValue(deviceId, out var e) && e.lastSeenUtc >= DateTimeOffset.UtcNow.AddSeconds(-LiveClientSeconds);
    }

    /// <summary>A click from this device within the last half minute.</summary>
    public bool HasRecentClick(string deviceId)
    {
        lock (_lock) return _lastClick.TryGetValue(deviceId, out var at) && at >= DateTimeOffset.UtcNow.AddSeconds(-ActiveClientSeconds);
    }

    private bool AnySeenSince(DateTimeOffset cutoff)
    {
        lock (_lock) return _endpoints.Values.Any(e => e.lastSeenUtc >= cutoff);
    }

    public ushort Start(ushort preferredPort)
    {
        Stop();
        Socket socket;
        try { socket = Bind(AddressFamily.InterNetworkV6, preferredPort); }
        catch (SocketException) { socket = Bind(AddressFamily.InterNetwork, preferredPort); }
        _socket = socket;
        BoundPort = (ushort)((IPEndPoint)socket.LocalEndPoint!).Port;
        var cts = _cts = new CancellationTokenSource();
        if (OperatingSystem.IsWindows())
        {
            _terrain = new WinCursorTerrainProbe((kind, edgeMask, _, _, _, _) =>
            {
                if (_pointerDeviceId is { } id) Send(id, new MRPacket.CursorTerrain(kind, edgeMask));
            });
            _terrain.SetFieldSnapshotCallback(OnTerrainSnapshot);
            _terrain.SetEnabled(_terrainEnabled);
        }
        _ = Task.Run(() => ReceiveLoopAsync(socket, cts.Token));
        return BoundPort;
    }

    /// <summary>The preferred port first, then any free port; IPv6 sockets also take IPv4 peers.</summary>
    private static Socket Bind(AddressFamily family, ushort preferredPort)
    {
        var socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (family == AddressFamily.InterNetworkV6) socket.DualMode = true;
            var any = family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
            try { socket.Bind(new IPEndPoint(any, preferredPort)); }
            catch (SocketException) when (preferredPort != 0) { socket.Bind(new IPEndPoint(any, 0)); }
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _socket?.Dispose();
        _socket = null;
        _cts?.Dispose();
        _cts = null;
        _terrain?.Dispose();
        _terrain = null;
        if (_speakerDeviceId is not null) ApplySpeakerControl(_speakerDeviceId, false, false);
        BoundPort = 0;
    }

    public void Dispose() => Stop();

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            var remote = (IPEndPoint)result.RemoteEndPoint;
            var address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            ProcessFrame(buffer.AsSpan(0, result.ReceivedBytes).ToArray(), remote, NetworkInterfaces.DetectTransport(address), null);
        }
    }

    /// <summary>A frame that arrived over the WAN relay; replies go back through send.</summary>
    public void ProcessExternalUdpDatagram(byte[] datagram, Action<byte[]> send) =>
        ProcessFrame(datagram, new IPEndPoint(IPAddress.None, 0), MRTransportKind.Relay, send);

    private void ProcessFrame(byte[] frame, IPEndPoint remote, MRTransportKind transport, Action<byte[]>? send)
    {
        if (!_store.TryAuthenticateUdpFrame(frame, transport, out var deviceId, out var packet, out var frameSeq) || packet is null) return;
        lock (_lock) _endpoints[deviceId] = (remote, transport, DateTimeOffset.UtcNow, send);
        Activity?.Invoke(new UdpActivitySnapshot(deviceId, transport, null, Interlocked.Increment(ref _packetsReceived)));
        try { Dispatch(deviceId, packet, transport, frameSeq); }
        catch (Exception) { } // A failing handler drops only this frame; the frame still counts and the loop goes on.
    }

    private void Dispatch(string deviceId, MRPacket packet, MRTransportKind transport, ulong frameSeq)
    {
        switch (packet)
        {
            case MRPacket.Heartbeat hb:
                var fg = OperatingSystem.IsWindows() ? _windows.GetForegroundInfo() : default;
                Send(deviceId, new MRPacket.Ack(hb.Seq, hb.ClientTimeMs, fg.AppName ?? "", fg.BundleId ?? "", true, transport, fg.WindowTitle ?? ""));
                // The session state follows the ack whenever the desktop locks or unlocks.
                if (OperatingSystem.IsWindows() && PowerAndSystemService.DetectSessionMode() is var mode
                    && (!_sessionModeSent.TryGetValue(deviceId, out var sent) || sent != mode))
                {
                    _sessionModeSent[deviceId] = mode;
                    Send(deviceId, new MRPacket.SessionState(mode, false));
                }
                break;
            case MRPacket.Move m:
                _pointerDeviceId = deviceId;
                _input.Move(m.Dx, m.Dy, m.DtMs);
                if (_terrain is not null && Win32Native.GetCursorPos(out var pt))
                {
                    _terrain.ScheduleProbe(pt, 0, MRCursorTerrainKind.None, Environment.TickCount64, _input.DisplayScale);
                    UpdateTerrainField(deviceId, pt, _input.DisplayScale);
                }
                break;
            case MRPacket.Button b:
                if (b.Action == MRButtonAction.Down) lock (_lock) _lastClick[deviceId] = DateTimeOffset.UtcNow;
                _input.Button(b.MouseButton, b.Action, b.ClickState);
                break;
            case MRPacket.Scroll s: _input.Scroll(s.Dx, s.Dy, s.Phase, s.Momentum); break;
            case MRPacket.Magnify mg: _input.Magnify(mg.Delta, mg.Phase); break;
            case MRPacket.WinDrag d: _input.DragWindow(d.Dx, d.Dy, d.Scale); break;
            case MRPacket.TypeDelta t: _input.TypeDelta(t.Backspaces, t.Text, t.PressReturn); break;
            case MRPacket.KeyCombo k: _input.KeyCombo(k.Spec, Math.Max(1, (int)k.RepeatCount)); break;
            case MRPacket.MixerControl mc: _mixer.Apply(mc, deviceId, frameSeq); break;
            case MRPacket.ShieldState sh: _extras.SetPrivacyShield(sh.Active, sh.MuteAudio, _audio); break;
            case MRPacket.PresenterPointer pp: _extras.UpdatePresenterPointer(pp.Mode, pp.X, pp.Y); break;
            case MRPacket.SpeakerControl sc: ApplySpeakerControl(deviceId, sc.Active, sc.MuteHost); break;
            case MRPacket.GamepadState gs: _gamepad.Submit(deviceId, gs, frameSeq); break;
        }
    }

    /// <summary>Seals the packet with the device's next server sequence and sends it where the device last spoke from.</summary>
    private void Send(string deviceId, MRPacket packet)
    {
        (IPEndPoint remote, MRTransportKind transport, DateTimeOffset lastSeenUtc, Action<byte[]>? send) endpoint;
        lock (_lock) if (!_endpoints.TryGetValue(deviceId, out endpoint)) return;
        if (_store.NextServerUdpContext(deviceId) is not { } ctx) return;
        var frame = packet.SealFrame(ctx.DeviceIdHash, ctx.Seq, ctx.SessionKey, MRPacketDirection.ServerToClient);
        try
        {
            if (endpoint.send is not null) endpoint.send(frame);
            else _socket?.SendTo(frame, endpoint.remote);
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Inside the last field only the anchor (cursor and the element it ends on) goes out; outside
    /// it the window under the cursor is scanned again, under a new epoch only when that window
    /// changed, so a scan still running for it is not made stale by the moves that follow.
    /// </summary>
    private void UpdateTerrainField(string deviceId, Win32Native.POINT pt, double scale)
    {
        if (!_terrainEnabled) return;
        if (_terrainField is { } field && field.ContainsPoint(pt.X, pt.Y))
        {
            _terrainKey = WinTerrainSegmentSolver.Solve(_terrainAnchor.X, _terrainAnchor.Y, pt.X, pt.Y, field.Items, _terrainKey).EndElementKey;
            _terrainAnchor = pt;
            Send(deviceId, new MRPacket.CursorTerrainPatch(WinTerrainPatchCodec.EncodeAnchor(field.Epoch,
                Interlocked.Increment(ref _terrainSeq), (uint)Environment.TickCount64, pt.X, pt.Y, (float)field.EffectiveScale, _terrainKey)));
        }
        else if (WinTerrainFieldScanner.TryInspectRootWindow(pt, Environment.ProcessId, out var root, out var pid, out var frame, out var occluders))
        {
            _terrainField = null;
            _terrainAnchor = pt;
            if (root != _terrainRoot) { _terrainRoot = root; _terrainEpoch++; }
            _terrain?.ScheduleUiaFieldScan(root, pid, pt, frame, occluders, scale, _terrainEpoch);
        }
    }

    /// <summary>The probe's field scan for the latest epoch, sent whole and sealed to the pointer device.</summary>
    internal void OnTerrainSnapshot(WinLocalTerrainSnapshot snapshot)
    {
        if (!_terrainEnabled || snapshot.Epoch != _terrainEpoch || _pointerDeviceId is not { } id) return;
        _terrainKey = snapshot.SmallestContainingCell(_terrainAnchor.X, _terrainAnchor.Y)?.KeyHash ?? 0;
        if (WinTerrainPatchCodec.EncodeFull(snapshot.Epoch, Interlocked.Increment(ref _terrainSeq), (uint)snapshot.CapturedMs,
                _terrainAnchor.X, _terrainAnchor.Y, (float)snapshot.EffectiveScale, _terrainKey, snapshot.Region, snapshot.Items) is not { } patch) return;
        _terrainField = snapshot;
        Send(id, new MRPacket.CursorTerrainPatch(patch));
    }

    /// <summary>The phone turns cursor terrain feedback on or off (either spelling of the flag).</summary>
    public void ApplySensoryConfig(SensoryConfigRequest config)
    {
        if ((config.TerrainEnabled ?? config.TerrainEnabledSnake) is not { } enabled) return;
        _terrainEnabled = enabled;
        _terrainField = null;
        _terrain?.SetEnabled(enabled);
    }

    public void BroadcastClipboardChanged(uint seq, byte kind, byte isSensitive, ulong fileSizeBytes)
    {
        var cutoff = DateTimeOffset.UtcNow.AddSeconds(-ActiveClientSeconds);
        List<string> ids;
        lock (_lock) ids = _endpoints.Where(e => e.Value.lastSeenUtc >= cutoff).Select(e => e.Key).ToList();
        foreach (var id in ids) Send(id, new MRPacket.ClipboardChanged(seq, kind, isSensitive, fileSizeBytes));
    }

    public void OnDeviceRevoked(string deviceId)
    {
        lock (_lock)
        {
            _endpoints.Remove(deviceId);
            _lastClick.Remove(deviceId);
            _sessionModeSent.TryRemove(deviceId, out _);
        }
        if (_pointerDeviceId == deviceId) _pointerDeviceId = null;
        if (_speakerDeviceId == deviceId) ApplySpeakerControl(deviceId, false, false);
        _mixer.ResetSequenceForDevice(deviceId);
        _gamepad.ReleaseAll();
    }

    /// <summary>
    /// Starts or stops system audio streaming to one device. Audio only goes to a fresh local
    /// endpoint (LAN or USB, private address, not relayed); otherwise the start is refused.
    /// </summary>
    public (bool, string) ApplySpeakerControl(string deviceId, bool active, bool muteHost)
    {
        if (!active)
        {
            _audio.StopSpeaker();
            _speakerDeviceId = null;
            SpeakerStateChanged?.Invoke(false, false);
            return (true, "");
        }
        Dictionary<string, (IPEndPoint remote, MRTransportKind transport, DateTimeOffset lastSeenUtc, Action<byte[]>? send)> snapshot;
        lock (_lock) snapshot = new(_endpoints);
        if (!TrySelectLocalSpeakerTarget(deviceId, snapshot, DateTimeOffset.UtcNow.AddSeconds(-ActiveClientSeconds), out var target, out _))
            return (false, "no_local_endpoint");
        var (ok, error) = _audio.StartSpeaker(muteHost, frame =>
            Send(target!, new MRPacket.SpeakerAudio(frame.Seq, frame.SampleRate, frame.Channels, frame.Codec, frame.Flags, frame.Payload)));
        _speakerDeviceId = ok ? target : null;
        SpeakerStateChanged?.Invoke(ok, ok && muteHost);
        return (ok, error ?? "");
    }

    /// <summary>LAN or USB transport, a private, link-local or loopback address, and not delivered through a relay callback.</summary>
    public static bool IsEligibleLocalSpeakerEndpoint(MRTransportKind transport, IPAddress address, bool relayed) =>
        !relayed && transport is MRTransportKind.Lan or MRTransportKind.Usb && NetworkInterfaces.IsPrivateOrLoopback(address);

    public static bool TrySelectLocalSpeakerTarget(
        string? deviceId,
        IReadOnlyDictionary<string, (IPEndPoint remote, MRTransportKind transport, DateTimeOffset lastSeenUtc, Action<byte[]>? send)> endpoints,
        DateTimeOffset freshSince,
        out string? selectedDeviceId,
        out IPEndPoint? endpoint)
    {
        selectedDeviceId = null;
        endpoint = null;
        if (string.IsNullOrEmpty(deviceId) || !endpoints.TryGetValue(deviceId, out var e)) return false;
        if (e.lastSeenUtc < freshSince || !IsEligibleLocalSpeakerEndpoint(e.transport, e.remote.Address, e.send is not null)) return false;
        selectedDeviceId = deviceId;
        endpoint = e.remote;
        return true;
    }
}
