/*
 * Builds the companion's native services, hands them to a realtime UDP server, an HTTP control
 * server and a remote WAN service, and funnels their events into one StateChanged event for the
 * windows to repaint. The constructor only wires objects together. Start binds UDP then HTTP,
 * optionally brings up mDNS, then starts the WAN link and the clipboard monitor. UI preferences
 * are loaded once at construction and written back atomically by each preference setter. Stop
 * halts the running pieces, and Dispose unhooks several handlers, stops, then disposes every owned
 * service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using Protocol = HiddenPadWin.Protocol;

namespace HiddenPadWin.UI;

// Central runtime holder.
// Owns the native services and the two protocol servers, owns UiPrefs JSON IO,
// and exposes the state the windows bind to (running state, ports, remote
// access status, pair URI). Window-free so the Dashboard and CompanionWindow
// share one authoritative answer.
public sealed class CompanionRuntime : IDisposable
{
    public AppProfile Profile { get; }
    public string DataDirectory { get; }
    public DeviceStore DeviceStore { get; }
    public WinWindowManager WindowManager { get; }
    public WinInputEngine InputEngine { get; }
    public WinHeadlessCursorGuard HeadlessCursorGuard { get; }
    public WinScreenCaptureService ScreenCapture { get; }
    public WinClipboardService ClipboardService { get; }
    public WasapiAudioEngine AudioEngine { get; }
    public WinFileMediaService FileMediaService { get; }
    public WinExtrasService ExtrasService { get; }
    public WinGamepadService GamepadService { get; }
    public UdpRealtimeServer UdpServer { get; }
    public HttpControlServer HttpServer { get; }
    public RemoteWanService RemoteWan { get; }

    // Channel-mixer backend shared by the UDP and HTTP servers. Stays private.
    private readonly WinMixerControlDispatcher _mixerDispatcher;
    private readonly WinClipboardMonitor _clipboardMonitor;
    /// <summary>
    /// Null until mDNS is first started; each StartMdnsInternal call replaces it and
    /// SetMdnsEnabled(false) clears it.
    /// </summary>
    public MdnsResponder? MdnsResponder { get; private set; }

    public CompanionUiPrefs Prefs { get; }
    private readonly string _prefsFile;

    // Fires after state changes worth re-rendering UI.
    public event Action? StateChanged;
    public event Action? PrefsChanged;


    /// <summary>
    /// Reads the port the server actually bound; TryBuildPairingUri treats 0 as not bound.
    /// </summary>
    public ushort TcpPort => HttpServer.BoundPort;
    public ushort UdpPort => UdpServer.BoundPort;
    /// <summary>
    /// True only while both servers are running; mDNS and WAN state do not count.
    /// </summary>
    public bool IsRunning => HttpServer.IsRunning && UdpServer.IsRunning;
    /// <summary>
    /// Any Language value other than "zh" in any case, including one read from an edited prefs
    /// file, counts as not Chinese.
    /// </summary>
    public bool IsChinese => string.Equals(Prefs.Language, "zh", StringComparison.OrdinalIgnoreCase);
    public bool RemoteAccessEnabled => RemoteWan.RemoteAccessEnabled;
    public bool KeepAwakeEnabled => RemoteWan.KeepAwakeEnabled;
    public string WanHostId => RemoteWan.WanHostId;
    public string WanLinkState => RemoteWan.WanLinkState;
    public string PublicIPv6 => RemoteWan.PublicIPv6;
    public string PhysicalMacAddress => RemoteWan.MacAddress;
    public string ActiveRemoteClientName => RemoteWan.ActiveRemoteClientName;
    public string ActiveRemoteTransportLabel => RemoteWan.ActiveRemoteTransportLabel;
    public string WanSignalUrl => RemoteWan.SignalBaseUrl;
    public string WanRelayEndpoint => RemoteWan.RelayBaseUrl;
    public WakeOnLanCapability WakeOnLan => RemoteWan.WakeOnLanCapability;

    public CompanionRuntime(AppProfile profile, string? dataDirOverride = null)
    {
        Profile = profile;
        DataDirectory = profile.ResolveDataDirectory(dataDirOverride);
        // Creates the directory only if it is absent, and must run before the vault, the prefs
        // file and the DeviceStore use it.
        Directory.CreateDirectory(DataDirectory);
        WinMediaVaultStore.Shared.Configure(DataDirectory);
        _prefsFile = Path.Combine(DataDirectory, "ui_prefs.json");
        // LoadPrefs never throws, so a missing, unreadable or null-decoding file yields default
        // prefs.
        Prefs = LoadPrefs(_prefsFile);

        DeviceStore     = new DeviceStore(DataDirectory);
        WindowManager   = new WinWindowManager();
        // The input engine takes the window manager, so that must be built first.
        InputEngine     = new WinInputEngine(WindowManager);
        HeadlessCursorGuard = new WinHeadlessCursorGuard(enabled: true);
        // Attached through a property after construction rather than passed to the constructor.
        InputEngine.HeadlessCursorGuard = HeadlessCursorGuard;
        ScreenCapture   = new WinScreenCaptureService(DataDirectory);
        ClipboardService = new WinClipboardService();
        AudioEngine     = new WasapiAudioEngine();
        FileMediaService = new WinFileMediaService(ClipboardService, InputEngine);
        ExtrasService   = new WinExtrasService();
        GamepadService  = new WinGamepadService();
        _mixerDispatcher = new WinMixerControlDispatcher(AudioEngine, ExtrasService);

        // Built before the clipboard monitor and the HTTP server, both of which refer to it.
        UdpServer       = new UdpRealtimeServer(
            DeviceStore, InputEngine, WindowManager, AudioEngine, ExtrasService, GamepadService,
            mixer: _mixerDispatcher);

        _clipboardMonitor = new WinClipboardMonitor(ClipboardService, UdpServer);

        // Port and speaker arguments are lambdas, so UdpServer.BoundPort is read when called,
        // after Start has bound it, not now while it is still unbound.
        HttpServer      = new HttpControlServer(
            profile, DeviceStore, InputEngine, WindowManager, ScreenCapture,
            ClipboardService, AudioEngine,
            FileMediaService,
            ExtrasService,
            udpPortProvider: () => UdpServer.BoundPort,
            speakerControl: (cmd, enabled, rt) => UdpServer.ApplySpeakerControl(cmd, enabled, rt),
            gamepadService: GamepadService,
            mixerDispatcher: _mixerDispatcher);

        // Gets ports through lambdas for the same reason as the HTTP server: they are only known
        // after Start.
        RemoteWan = new RemoteWanService(
            profile,
            DataDirectory,
            DeviceStore,
            () => HttpServer.BoundPort,
            () => UdpServer.BoundPort);
        // Links both ways: WAN requests are dispatched into the HTTP server, and the HTTP server
        // can reach RemoteWan.
        RemoteWan.AttachDispatcher(HttpServer.DispatchWanRequestAsync);
        RemoteWan.AttachHttpServer(HttpServer);
        HttpServer.RemoteWan = RemoteWan;

        // Wire events.
        DeviceStore.DevicesChanged += () => StateChanged?.Invoke();
        // Drop per-device UDP state the moment a paired device is removed —
        // otherwise it accumulates as devices come and go.
        DeviceStore.DeviceRemoved += UdpServer.OnDeviceRevoked;
        HttpServer.SensoryConfigChanged += UdpServer.ApplySensoryConfig;
        InputEngine.UipiBlockedChanged += () => StateChanged?.Invoke();
        // Goes through the throttle below instead of raising StateChanged per packet.
        UdpServer.Activity += HandleUdpActivityThrottled;
        // Speaker and streaming toggles repaint the dashboard.
        UdpServer.SpeakerStateChanged += (_, _) => StateChanged?.Invoke();
        HttpServer.SpeakerStateChanged += (_, _) => StateChanged?.Invoke();
        AudioEngine.StreamingStateChanged += (_, _) => StateChanged?.Invoke();
        GamepadService.StateChanged += () => StateChanged?.Invoke();
        // Subscribed with a named method so Dispose can remove it; the lambda subscriptions above
        // are never removed.
        RemoteWan.StatusChanged += HandleRemoteWanStatusChanged;
    }

    private void HandleRemoteWanStatusChanged()
    {
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Compared ordinally against each snapshot's DeviceId; starts empty.
    /// </summary>
    private string _lastActivityDeviceId = "";

    private void HandleUdpActivityThrottled(UdpActivitySnapshot snap)
    {
        // Notify on every deviceId change + every 2.5s for the same device.
        // UDP packets arrive at high rates, so firing StateChanged
        // on each one would spam dispatch + repaint.
        long now = Environment.TickCount64;
        // Interlocked keeps the 64-bit read whole; the device id is read and written without a
        // lock.
        long last = Interlocked.Read(ref _lastActivityNotifyTicks);
        // Example: device A at 0 ms fires, A at 1000 ms is skipped, B at 1200 ms fires because the
        // id changed, B at 3700 ms fires because 2500 ms passed.
        if (!string.Equals(_lastActivityDeviceId, snap.DeviceId, StringComparison.Ordinal)
            || (now - last) >= 2500)
        {
            _lastActivityDeviceId = snap.DeviceId;
            Interlocked.Exchange(ref _lastActivityNotifyTicks, now);
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Holds the Environment.TickCount64 value of the last notification that fired.
    /// </summary>
    private long _lastActivityNotifyTicks;

    /// <summary>
    /// Null overrides fall back to the profile's default ports, and a null enableMdns falls back to
    /// the saved preference; returns what each server's Start returned.
    /// </summary>
    public (ushort tcp, ushort udp) Start(ushort? tcpPortOverride = null, ushort? udpPortOverride = null, bool? enableMdns = null)
    {
        var udp = UdpServer.Start(udpPortOverride ?? Profile.DefaultUdpPort);
        var tcp = HttpServer.Start(tcpPortOverride ?? Profile.DefaultTcpPort);
        if (enableMdns ?? Prefs.MdnsEnabled)
        {
            // Passes the ports just returned by the servers, not the requested overrides.
            StartMdnsInternal(tcp, udp);
        }
        // Set before RemoteWan.Start so datagrams arriving over the WAN link are fed into the UDP
        // server's processing.
        RemoteWan.SetRealtimeUdpHandler(UdpServer.ProcessExternalUdpDatagram);
        RemoteWan.Start();
        _clipboardMonitor.Start();
        // Ensures a pairing code exists; the returned record is discarded here.
        DeviceStore.GetOrRefreshPairingCode();
        StateChanged?.Invoke();
        return (tcp, udp);
    }

    public void SetRemoteAccessEnabled(bool enabled)
    {
        // This and the three setters below delegate to RemoteWan and then raise StateChanged for a
        // repaint.
        RemoteWan.SetRemoteAccessEnabled(enabled);
        StateChanged?.Invoke();
    }

    public void SetKeepAwakeEnabled(bool enabled)
    {
        RemoteWan.SetKeepAwakeEnabled(enabled);
        StateChanged?.Invoke();
    }

    public void SetWanSignalUrl(string? url)
    {
        RemoteWan.SetSignalUrl(url);
        StateChanged?.Invoke();
    }

    public void SetWanRelayEndpoint(string? endpoint)
    {
        RemoteWan.SetRelayEndpoint(endpoint);
        StateChanged?.Invoke();
    }
    /// <summary>
    /// Passes a null broadcastIp through to RemoteWan and returns its result.
    /// </summary>
    public bool WakeRemoteHost(string macAddress, string? broadcastIp = null) =>
        RemoteWan.SendWakeOnLan(macAddress, broadcastIp);

    public void SetMdnsEnabled(bool enabled)
    {
        // Toggle persisted + applied immediately, without requiring a
        // restart of the TCP/UDP servers.
        Prefs.MdnsEnabled = enabled;
        SavePrefs();
        // When the servers are not running only the preference changes; a later Start reads it.
        if (enabled && IsRunning)
        {
            StartMdnsInternal(TcpPort, UdpPort);
        }
        else
        {
            // Failures are swallowed and the reference is cleared even if Stop or Dispose threw.
            try { MdnsResponder?.Stop(); MdnsResponder?.Dispose(); } catch { }
            MdnsResponder = null;
        }
        PrefsChanged?.Invoke();
        StateChanged?.Invoke();
    }

    public void SetLanguage(string lang)
    {
        // Only "en" in any case is kept; every other value, such as "fr", is stored as "zh".
        Prefs.Language = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh";
        SavePrefs();
        PrefsChanged?.Invoke();
        StateChanged?.Invoke();
    }

    public void SetHideToTrayOnClose(bool hide)
    {
        Prefs.HideToTrayOnClose = hide;
        SavePrefs();
        // No StateChanged here, unlike the other preference setters.
        PrefsChanged?.Invoke();
    }

    private void HandleMdnsNetworkChanged() => StateChanged?.Invoke();

    // Shared mDNS start path used by Start() and SetMdnsEnabled(). Has to
    // tear the old responder down first so repeated calls don't stack
    // sockets on 5353.
    private void StartMdnsInternal(ushort tcp, ushort udp)
    {
        try
        {
            // Unhooks the old responder before disposing it so it cannot still raise
            // NetworkChanged into this runtime.
            if (MdnsResponder is not null)
            {
                MdnsResponder.NetworkChanged -= HandleMdnsNetworkChanged;
                MdnsResponder.Dispose();
            }
            // Reads the computer name at each start and passes DetectSessionMode as a delegate,
            // not its result.
            MdnsResponder = new MdnsResponder(
                Profile, PowerAndSystemService.ComputerName(),
                tcp, udp,
                PowerAndSystemService.DetectSessionMode);
            MdnsResponder.NetworkChanged += HandleMdnsNetworkChanged;
            MdnsResponder.Start();
        }
        catch { /* mDNS is best-effort */ }
    }

    /// <summary>
    /// Each step has its own try so one failure cannot skip the later ones; Stop can be called
    /// again and Dispose calls it.
    /// </summary>
    public void Stop()
    {
        try { _clipboardMonitor.Stop(); } catch { }
        try { RemoteWan.Stop(); } catch { }
        try { MdnsResponder?.Stop(); } catch { }
        try { HttpServer.Stop(); } catch { }
        try { UdpServer.Stop(); } catch { }

        // A client may leave gamepad buttons/sticks held when the link
        // tears down; release them.
        try { GamepadService.ReleaseAll(); } catch { }

        try { AudioEngine.StopSpeaker(); } catch { }
        // Passes the clipboard service to the capture service's recording stop.
        try { ScreenCapture.StopActiveRecordingIfAny(ClipboardService); } catch { }
        // Raised even when some steps above failed.
        StateChanged?.Invoke();
    }

    // Used by the Pair URI builder.
    public (string uri, PairingTokenRecord token, string lanIp) BuildPairingUri(bool forceRefresh = false)
    {
        // forceRefresh rotates the pairing code; otherwise the current code is reused or renewed
        // by the store.
        var token = forceRefresh ? DeviceStore.RefreshPairingCode() : DeviceStore.GetOrRefreshPairingCode();
        // Unlike TryBuildPairingUri, nothing checks that the servers run or the address is
        // reachable.
        var lanIp = NetworkInterfaces.BestLanIPv4String();
        string hostArg = PowerAndSystemService.ComputerName();
        // The same escaped token goes into both the t and c parameters.
        var encodedToken = Uri.EscapeDataString(token.Token);
        // Ports come from BoundPort, so with stopped servers the link carries p=0&u=0.
        var uri = $"{Profile.UriScheme}://pair?h={lanIp}&p={TcpPort}&u={UdpPort}&t={encodedToken}&c={encodedToken}&n={Uri.EscapeDataString(hostArg)}&os=win";
        return (uri, token, lanIp);
    }

    // Like BuildPairingUri, but only succeeds when both servers are running
    // and a reachable IPv4 address exists.
    public bool TryBuildPairingUri(bool forceRefresh, out string uri, out PairingTokenRecord? token, out string lanIp)
    {
        uri = "";
        token = null;
        lanIp = "";
        // Any failed check returns false with empty outputs and a null token.
        if (!HttpServer.IsRunning || !UdpServer.IsRunning || TcpPort == 0 || UdpPort == 0) return false;
        var (hasIPv4, hasIPv6, hasLoopback) = NetworkInterfaces.GetChannelReadiness();
        // Fails only if no IPv4, IPv6 or loopback channel is ready; an IPv4 address is still
        // required below.
        if (!hasIPv4 && !hasIPv6 && !hasLoopback) return false;
        if (!NetworkInterfaces.TryBestReachableIPv4(out var v4)) return false;
        // Fetched only after every check passes, so a failed attempt never rotates the pairing
        // code.
        var t = forceRefresh ? DeviceStore.RefreshPairingCode() : DeviceStore.GetOrRefreshPairingCode();
        string hostArg = PowerAndSystemService.ComputerName();
        var encodedToken = Uri.EscapeDataString(t.Token);
        uri = $"{Profile.UriScheme}://pair?h={v4}&p={TcpPort}&u={UdpPort}" +
              $"&t={encodedToken}&c={encodedToken}&n={Uri.EscapeDataString(hostArg)}&os=win";
        token = t;
        lanIp = v4;
        return true;
    }

    /// <summary>
    /// Any read or parse exception is swallowed and defaults are used.
    /// </summary>
    private static CompanionUiPrefs LoadPrefs(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var data = File.ReadAllText(path);
                var decoded = JsonSerializer.Deserialize<CompanionUiPrefs>(data);
                if (decoded is not null) return decoded;
            }
        }
        catch { /* fall through to default */ }
        return new CompanionUiPrefs();
    }

    /// <summary>
    /// One shared options instance reused by every save.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Failures are swallowed, so in-memory Prefs can differ from the file until a later save
    /// succeeds.
    /// </summary>
    private void SavePrefs()
    {
        // Write to a temp file and move it over the prefs file, so a
        // half-written prefs file is never observable.
        var tmp = _prefsFile + ".tmp." + Guid.NewGuid().ToString("N")[..8];
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(Prefs, PrettyJsonOptions));
            // overwrite: true replaces the existing prefs file in one move.
            File.Move(tmp, _prefsFile, overwrite: true);
        }
        catch
        {
            // Removes a leftover temp file after a failed write or move.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private bool _disposed;
    public void Dispose()
    {
        // Makes repeated Dispose calls no-ops.
        if (_disposed) return;
        _disposed = true;
        // Unhooked before Stop so late device and activity events do not reach a stopping server.
        DeviceStore.DeviceRemoved -= UdpServer.OnDeviceRevoked;
        UdpServer.Activity -= HandleUdpActivityThrottled;
        RemoteWan.StatusChanged -= HandleRemoteWanStatusChanged;
        Stop();
        RemoteWan.Dispose();
        // Unhooked before disposal, mirroring StartMdnsInternal.
        if (MdnsResponder is not null) MdnsResponder.NetworkChanged -= HandleMdnsNetworkChanged;
        MdnsResponder?.Dispose();
        HttpServer.Dispose();
        UdpServer.Dispose();
        // Mixer disposes before extras.
        _mixerDispatcher.Dispose();
        // Disposed after the mixer dispatcher and the servers that took these services as
        // constructor arguments.
        GamepadService.Dispose();
        ExtrasService.Dispose();
        AudioEngine.Dispose();
        HeadlessCursorGuard.Dispose();
        InputEngine.Dispose();
        WindowManager.Dispose();
        ScreenCapture.Dispose();
        // Disposed before the clipboard service it was built with.
        _clipboardMonitor.Dispose();
        ClipboardService.Dispose();
    }
}
