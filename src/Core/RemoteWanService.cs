/*
 * Remote (WAN) access: the remote-access and keep-awake switches, the host id and the signal and
 * relay URLs, saved as WanSettings in wan_settings.json in the data directory; Wake-on-LAN; and the
 * relay link. While remote access is on, the link keeps one WebSocket per paired device open to
 * {signal}/ws?topic=<MRCrypto.DeriveWanTopic>. Each text message is a WANSignalPayload whose data is
 * a base64 envelope sealed with that device's secret: a wan_probe is answered with a sealed
 * {"ts","reqId"}, a wan_rpc is opened, checked for a fresh timestamp and handed to the attached
 * dispatcher, and the sealed reply goes back as wan_rpc_result. Binary messages are realtime frames
 * for the UDP server, answered on the same socket. A wan_punch names the phone's public UDP
 * endpoint: sealed punch packets go there until the phone's own comes back, the outcome goes back
 * as wan_punch_result, and a reached peer then carries realtime frames directly (p2p). A
 * wan_pipe_open opens a second WebSocket, {relay}/pipe?topic=…&reqId=…, that carries sealed pipe
 * frames: a planned file stream to the phone, or an upload from it. Links and pipes go through the
 * saved relay endpoint, else the signal URL. When no signal URL is saved, HIDDENPADWIN_SIGNAL_URL
 * stands in for the setting.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using Timer = System.Threading.Timer;

namespace HiddenPadWin.Core;

public sealed class RemoteWanService : IDisposable
{
    private const string SignalUrlEnvironmentVariable = "HIDDENPADWIN_SIGNAL_URL";
    private const int MaxPipeFrameBytes = 4 * 1024 * 1024;
    private const int PipeChunkBytes = 256 * 1024;
    private const int PunchPackets = 10;
    private const int PunchIntervalMs = 200;
    private const int PunchedPeerIdleMs = 15_000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    private readonly AppProfile _profile;
    private readonly string _settingsFile;
    private readonly DeviceStore _deviceStore;
    private readonly Func<ushort> _httpPort;
    private readonly Func<ushort> _udpPort;
    private readonly object _lock = new();
    private readonly WanSettings _settings;
    private Func<WANInnerRequest, string?, Task<WANInnerResponse>>? _dispatcher;
    private HttpControlServer? _httpServer;
    private Action<byte[], Action<byte[]>>? _realtimeHandler;
    private CancellationTokenSource? _cts;
    private Timer? _keepAwakeTimer;
    private int _liveLinks;
    private string _activeClient = "", _activeTransport = "";
    private long _activeAtTicks;
    private readonly ConcurrentDictionary<string, UdpClient> _punchedPeers = new(StringComparer.Ordinal);

    public event Action? StatusChanged;

    public bool RemoteAccessEnabled { get { lock (_lock) return _settings.RemoteAccessEnabled; } }
    public bool KeepAwakeEnabled { get { lock (_lock) return _settings.KeepAwakeEnabled; } }
    public string WanHostId { get { lock (_lock) return _settings.WanHostId; } }
    public string PublicIPv6 { get; private set; } = "";
    public string MacAddress { get; private set; } = "";
    public WakeOnLanCapability WakeOnLanCapability { get; private set; } = new(false, false, null, "");
    public string SignalBaseUrl
    {
        get
        {
            lock (_lock)
            {
                var custom = string.IsNullOrEmpty(_settings.CustomSignalUrl) ? Environment.GetEnvironmentVariable(SignalUrlEnvironmentVariable) : _settings.CustomSignalUrl;
                return MRConstants.ResolvedSignalUrls(null, custom)[0];
            }
        }
    }
    public string RelayBaseUrl { get { lock (_lock) return _settings.CustomRelayEndpoint; } }

    /// <summary>off with remote access disabled, p2p while a punched peer is live, relay while a link is up, ipv6 with a public address, else standby.</summary>
    public string WanLinkState => !RemoteAccessEnabled ? "off" : !_punchedPeers.IsEmpty ? "p2p" : Volatile.Read(ref _liveLinks) > 0 ? "relay" : PublicIPv6.Length > 0 ? "ipv6" : "standby";

    /// <summary>The last remote client stays active for two minutes after its last request.</summary>
    public string ActiveRemoteClientName => IsRemoteClientActive ? _activeClient : "";
    public string ActiveRemoteTransportLabel => IsRemoteClientActive ? _activeTransport : "";
    private bool IsRemoteClientActive => _activeAtTicks > 0 && Environment.TickCount64 - Interlocked.Read(ref _activeAtTicks) < 120_000;

    public RemoteWanService(AppProfile profile, string dataDirectory, DeviceStore deviceStore, Func<ushort> httpPort, Func<ushort> udpPort)
    {
        _profile = profile;
        _deviceStore = deviceStore;
        _httpPort = httpPort;
        _udpPort = udpPort;
        _settingsFile = Path.Combine(dataDirectory, "wan_settings.json");
        try { _settings = JsonSerializer.Deserialize<WanSettings>(File.ReadAllText(_settingsFile)) ?? new WanSettings(); }
        catch { _settings = new WanSettings(); }
        if (string.IsNullOrWhiteSpace(_settings.WanHostId))
        {
            _settings.WanHostId = _profile.Id + "-" + MRCrypto.GenerateHexToken(8);
            SaveSettings();
        }
        _deviceStore.DevicesChanged += RestartLinkIfRunning;
    }

    public void AttachDispatcher(Func<WANInnerRequest, string?, Task<WANInnerResponse>> dispatcher) => _dispatcher = dispatcher;
    public void AttachHttpServer(HttpControlServer server) => _httpServer = server;
    public void SetRealtimeUdpHandler(Action<byte[], Action<byte[]>> handler) => _realtimeHandler = handler;

    public void Start()
    {
        Stop();
        PublicIPv6 = NetworkInterfaces.GetPrimaryPublicIPv6() ?? "";
        MacAddress = NetworkInterfaces.GetPrimaryPhysicalMacAddress() ?? "";
        WakeOnLanCapability = NetworkInterfaces.DetectWakeOnLanSupport();
        var cts = new CancellationTokenSource();
        lock (_lock) _cts = cts;
        _keepAwakeTimer = new Timer(_ => KeepAwakeTick(), null, 0, 30_000);
        if (RemoteAccessEnabled && _dispatcher is not null)
            foreach (var (id, secret, name) in PairedCredentials())
                _ = Task.Run(() => RunLinkAsync(id, secret, name, cts.Token));
        StatusChanged?.Invoke();
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_lock) { cts = _cts; _cts = null; }
        try { cts?.Cancel(); } catch { }
        cts?.Dispose();
        _keepAwakeTimer?.Dispose();
        _keepAwakeTimer = null;
    }

    public void Dispose()
    {
        _deviceStore.DevicesChanged -= RestartLinkIfRunning;
        Stop();
    }

    private void RestartLinkIfRunning()
    {
        bool running;
        lock (_lock) running = _cts is not null;
        if (running) Start();
    }

    private void KeepAwakeTick()
    {
        if (OperatingSystem.IsWindows() && KeepAwakeEnabled && RemoteAccessEnabled)
            Win32Native.SetThreadExecutionState(Win32Native.ES_SYSTEM_REQUIRED);
    }

    public void SetRemoteAccessEnabled(bool enabled) => UpdateSettings(s => s.RemoteAccessEnabled = enabled);
    public void SetKeepAwakeEnabled(bool enabled) => UpdateSettings(s => s.KeepAwakeEnabled = enabled);
    public void SetSignalUrl(string? url) => UpdateSettings(s => s.CustomSignalUrl = MRConstants.NormalizeSignalUrl(url) ?? "");
    public void SetRelayEndpoint(string? endpoint) => UpdateSettings(s => s.CustomRelayEndpoint = (endpoint ?? "").Trim());

    private void UpdateSettings(Action<WanSettings> change)
    {
        lock (_lock)
        {
            change(_settings);
            SaveSettings();
        }
        RestartLinkIfRunning();
        StatusChanged?.Invoke();
    }

    private void SaveSettings()
    {
        var tmp = _settingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_settings));
        File.Move(tmp, _settingsFile, overwrite: true);
    }

    public List<(string Id, string Secret, string Name)> PairedCredentials() => _deviceStore.PairedSecrets();

    public void NoteRemoteRequest(string deviceId, string? deviceName, string transportLabel)
    {
        var client = string.IsNullOrWhiteSpace(deviceName) ? deviceId : deviceName;
        bool changed = !IsRemoteClientActive || _activeClient != client || _activeTransport != transportLabel;
        _activeClient = client;
        _activeTransport = transportLabel;
        Interlocked.Exchange(ref _activeAtTicks, Environment.TickCount64);
        if (changed) StatusChanged?.Invoke();
    }

    /// <summary>Reaches the signal URL and, when given, the relay endpoint; any HTTP answer counts as reachable.</summary>
    public async Task<WanRelayTestResult> TestRelayConnectionAsync(string? signalUrl, string? relayUrl)
    {
        var signal = MRConstants.NormalizeSignalUrl(signalUrl);
        if (signal is null) return new WanRelayTestResult(false, 0, "invalid signal url");
        var started = Environment.TickCount64;
        foreach (var url in string.IsNullOrWhiteSpace(relayUrl) ? new[] { signal } : new[] { signal, relayUrl.Trim() })
        {
            try
            {
                var target = url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
                using var resp = await Http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (Exception ex)
            {
                return new WanRelayTestResult(false, (int)(Environment.TickCount64 - started), $"{url}: {ex.Message}");
            }
        }
        return new WanRelayTestResult(true, (int)(Environment.TickCount64 - started), "ok");
    }

    public bool SendWakeOnLan(string macAddress, string? broadcastIp)
    {
        if (!TryBuildMagicPacket(macAddress, out var packet)) return false;
        var targets = IPAddress.TryParse(broadcastIp ?? "", out var given)
            ? new List<IPAddress> { given }
            : NetworkInterfaces.ActiveSubnetBroadcastAddresses().Append(IPAddress.Broadcast).Distinct().ToList();
        bool sent = false;
        foreach (var target in targets)
        {
            try
            {
                using var udp = new UdpClient(target.AddressFamily) { EnableBroadcast = true };
                sent |= udp.Send(packet, packet.Length, new IPEndPoint(target, 9)) == packet.Length;
            }
            catch (SocketException) { }
        }
        return sent;
    }

    // ---------- relay link ----------

    private async Task RunLinkAsync(string deviceId, string secret, string name, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(RelayWebSocketUrl("/ws", secret)), ct);
                Interlocked.Increment(ref _liveLinks);
                StatusChanged?.Invoke();
                try { await PumpLinkAsync(ws, deviceId, secret, name, ct); }
                finally
                {
                    Interlocked.Decrement(ref _liveLinks);
                    StatusChanged?.Invoke();
                }
            }
            catch when (!ct.IsCancellationRequested) { }
            catch { return; }
            try { await Task.Delay(5_000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task PumpLinkAsync(ClientWebSocket ws, string deviceId, string secret, string name, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        // Realtime replies come from the UDP server's thread while RPC replies come from here; one send at a time.
        using var sendGate = new SemaphoreSlim(1, 1);
        async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await sendGate.WaitAsync(ct);
            try { await ws.SendAsync(data, type, true, ct); }
            finally { sendGate.Release(); }
        }
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (message.Length + result.Count > MaxPipeFrameBytes) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Binary)
            {
                _realtimeHandler?.Invoke(message.ToArray(), frame => _ = SendAsync(frame, WebSocketMessageType.Binary));
                continue;
            }
            WANSignalPayload? payload;
            try { payload = JsonSerializer.Deserialize<WANSignalPayload>(message.ToArray(), MRJson.Options); }
            catch (JsonException) { continue; }
            if (payload is null) continue;
            var handling = HandleSignalAsync(payload, deviceId, secret, name, ct);
            // Punches and pipes take their time: they answer when done while the link reads on, and a failure ends only them.
            if (payload.Kind is WANSignalPayload.KindPunch or WANSignalPayload.KindPipeOpen)
                _ = Task.Run(async () => { try { await ReplyAsync(handling); } catch { } });
            else
                await ReplyAsync(handling);
        }

        async Task ReplyAsync(Task<WANSignalPayload?> handling)
        {
            if (await handling is { } reply)
                await SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply, MRJson.Options), WebSocketMessageType.Text);
        }
    }

    /// <summary>Links and pipes go through the saved relay endpoint, or the signal URL when none is saved.</summary>
    private string RelayWebSocketUrl(string path, string secret)
    {
        var baseUrl = MRConstants.NormalizeSignalUrl(RelayBaseUrl) ?? SignalBaseUrl;
        return (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + baseUrl[8..] : "ws://" + baseUrl[(baseUrl.IndexOf("://", StringComparison.Ordinal) + 3)..])
               + path + "?topic=" + MRCrypto.DeriveWanTopic(secret, WanHostId);
    }

    private async Task<WANSignalPayload?> HandleSignalAsync(WANSignalPayload payload, string deviceId, string secret, string name, CancellationToken ct)
    {
        if (payload.Kind is not (WANSignalPayload.KindProbe or WANSignalPayload.KindRpc or WANSignalPayload.KindPunch or WANSignalPayload.KindPipeOpen)
            || string.IsNullOrEmpty(payload.Data)) return null;
        byte[] plain;
        try
        {
            if (!MRCrypto.TryOpenWanEnvelope(Convert.FromBase64String(payload.Data), secret, ReadOnlySpan<byte>.Empty, out plain)) return null;
        }
        catch (FormatException) { return null; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        byte[] SealBytes(object value) => MRCrypto.SealWanEnvelope(JsonSerializer.SerializeToUtf8Bytes(value, MRJson.Options), secret);
        string Seal(object value) => Convert.ToBase64String(SealBytes(value));

        if (payload.Kind == WANSignalPayload.KindProbe)
        {
            if (payload.ReqId is null || !IsValidProbe(plain, payload.ReqId, now)) return null;
            var probe = new Dictionary<string, object> { ["ts"] = now, ["reqId"] = payload.ReqId, ["tcp_port"] = _httpPort(), ["udp_port"] = _udpPort() };
            return new WANSignalPayload(WANSignalPayload.KindProbeResult, WanHostId, deviceId, payload.ReqId, now, Seal(probe));
        }

        if (payload.Kind == WANSignalPayload.KindPunch)
        {
            // A punch is a probe that also names the phone's public UDP endpoint: {"ts","reqId","peer"}.
            if (payload.ReqId is null || !RemoteAccessEnabled || !IsValidProbe(plain, payload.ReqId, now) || ReadPunchPeer(plain) is not { } peer) return null;
            var outcome = await PunchAsync(deviceId, peer, SealBytes(new Dictionary<string, object> { ["ts"] = now, ["reqId"] = payload.ReqId }), secret, ct);
            var result = new Dictionary<string, object> { ["ts"] = now, ["reqId"] = payload.ReqId, ["reached"] = outcome.Reached, ["peer"] = outcome.Peer, ["sent_packets"] = outcome.SentPackets };
            return new WANSignalPayload(WANSignalPayload.KindPunchResult, WanHostId, deviceId, payload.ReqId, now, Seal(result));
        }

        WANInnerRequest? inner;
        try { inner = JsonSerializer.Deserialize<WANInnerRequest>(plain, MRJson.Options); }
        catch (JsonException) { return null; }
        if (inner is null || _dispatcher is null || !RemoteAccessEnabled) return null;
        if (payload.Kind == WANSignalPayload.KindPipeOpen)
        {
            if (_httpServer is null || !MRConstants.IsFreshWanTimestamp(inner.Ts, now)) return null;
            NoteRemoteRequest(deviceId, name, "relay");
            var upload = await RunPipeAsync(inner, secret, ct);
            return upload is null ? null : new WANSignalPayload(WANSignalPayload.KindRpcResult, WanHostId, deviceId, inner.ReqId, now, Seal(upload));
        }
        WANInnerResponse response;
        if (!MRConstants.IsFreshWanTimestamp(inner.Ts, now))
            response = new WANInnerResponse(inner.ReqId, 403, "application/json", null, "stale_ts", now);
        else
        {
            response = await _dispatcher(inner, deviceId);
            if (!(response.Status == 409 && response.Error == "replay")) NoteRemoteRequest(deviceId, name, "relay");
        }
        return new WANSignalPayload(WANSignalPayload.KindRpcResult, WanHostId, deviceId, inner.ReqId, now, Seal(response));
    }

    // ---------- pipes and punches ----------

    /// <summary>
    /// An upload (POST /api/v2/upload) is read frame by frame until the phone closes the pipe and
    /// answered as an RPC result. Anything else is planned as a stream: a head frame (the plan's
    /// status, type, error and lengths), then the planned bytes in frames, then the pipe closes.
    /// </summary>
    private async Task<WANInnerResponse?> RunPipeAsync(WANInnerRequest inner, string secret, CancellationToken ct)
    {
        var key = MRCrypto.DeriveWanKey(secret);
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(RelayWebSocketUrl("/pipe", secret) + "&reqId=" + Uri.EscapeDataString(inner.ReqId)), ct);
        await using var pipe = WebSocketStream.Create(ws, WebSocketMessageType.Binary, TimeSpan.FromSeconds(5));
        if (string.Equals(inner.Method, "POST", StringComparison.OrdinalIgnoreCase) && inner.Path == "/api/v2/upload")
            return await _httpServer!.ReceiveWanUploadAsync(inner, () => ReadPipeFrameAsync(pipe, key), ct);

        var plan = _httpServer!.TryPlanWanStream(inner.Path, inner.Query);
        var head = new WANInnerResponse(inner.ReqId, plan.Status, plan.ContentType ?? "application/octet-stream", null, plan.Error);
        if (plan.FilePath is not null) head.Headers["Content-Length"] = plan.Length.ToString();
        if (plan.Status == 206) head.Headers["Content-Range"] = $"bytes {plan.Offset}-{plan.Offset + plan.Length - 1}/*";
        await pipe.WriteAsync(SealPipeFrame(JsonSerializer.SerializeToUtf8Bytes(head, MRJson.Options), key), ct);
        if (plan.FilePath is null) return null;
        using var file = new FileStream(plan.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, PipeChunkBytes, useAsync: true);
        file.Seek(plan.Offset, SeekOrigin.Begin);
        var chunk = new byte[PipeChunkBytes];
        for (long left = plan.Length; left > 0;)
        {
            int read = await file.ReadAsync(chunk.AsMemory(0, (int)Math.Min(left, chunk.Length)), ct);
            if (read <= 0) break;
            await pipe.WriteAsync(SealPipeFrame(chunk.AsSpan(0, read), key), ct);
            left -= read;
        }
        return null;
    }

    /// <summary>
    /// Punch packets go toward the peer from a fresh UDP socket until the phone's own punch (a
    /// datagram from the peer that opens with the device's key) comes back.
    /// </summary>
    private async Task<WanPunchOutcome> PunchAsync(string deviceId, IPEndPoint peer, byte[] punch, string secret, CancellationToken ct)
    {
        var udp = new UdpClient(peer.AddressFamily);
        int sent = 0;
        try
        {
            while (sent < PunchPackets)
            {
                await udp.SendAsync(punch, peer, ct);
                sent++;
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(PunchIntervalMs);
                if (await ReceivePunchAsync(udp, peer, secret, wait.Token))
                {
                    _ = ServePunchedPeerAsync(deviceId, udp, peer, ct);
                    return new WanPunchOutcome(true, peer.ToString(), sent);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { }
        udp.Dispose();
        return new WanPunchOutcome(false, peer.ToString(), sent);
    }

    private static async Task<bool> ReceivePunchAsync(UdpClient udp, IPEndPoint peer, string secret, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var got = await udp.ReceiveAsync(ct);
                if (got.RemoteEndPoint.Equals(peer) && MRCrypto.TryOpenWanEnvelope(got.Buffer, secret, ReadOnlySpan<byte>.Empty, out _)) return true;
            }
            catch (SocketException) { } // an ICMP answer to an earlier punch; keep waiting
            catch (OperationCanceledException) { }
        }
        return false;
    }

    /// <summary>
    /// While the punched peer keeps sending, its datagrams go to the UDP server as realtime frames
    /// with the replies sent straight back, and the link reads p2p. Silence, a newer punch from the
    /// device or Stop ends it.
    /// </summary>
    private async Task ServePunchedPeerAsync(string deviceId, UdpClient udp, IPEndPoint peer, CancellationToken ct)
    {
        var older = _punchedPeers.GetValueOrDefault(deviceId);
        _punchedPeers[deviceId] = udp;
        older?.Dispose();
        StatusChanged?.Invoke();
        try
        {
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(PunchedPeerIdleMs);
                var got = await udp.ReceiveAsync(idle.Token);
                if (got.RemoteEndPoint.Equals(peer))
                    _realtimeHandler?.Invoke(got.Buffer, frame => { try { udp.Send(frame, frame.Length, peer); } catch { } });
            }
        }
        catch { }
        finally
        {
            _punchedPeers.TryRemove(KeyValuePair.Create(deviceId, udp));
            udp.Dispose();
            StatusChanged?.Invoke();
        }
    }

    /// <summary>The phone's public UDP endpoint in a punch request, "peer": "address:port".</summary>
    private static IPEndPoint? ReadPunchPeer(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("peer", out var p) && p.ValueKind == JsonValueKind.String
                && IPEndPoint.TryParse(p.GetString()!, out var peer) && peer.Port > 0 ? peer : null;
        }
        catch (JsonException) { return null; }
    }

    // ---------- helpers ----------

    /// <summary>First 8 bytes of SHA-256 over the WAN key, as four space-separated groups of hex.</summary>
    public static string ComputeKeyFingerprint(string secretBase64)
    {
        var key = MRCrypto.DeriveWanKey(secretBase64);
        var hex = Convert.ToHexString(SHA256.HashData(key).AsSpan(0, 8));
        CryptographicOperations.ZeroMemory(key);
        return string.Join(' ', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>Accepts 12 hex digits with ':', '-' or '.' separators; all-zero and broadcast MACs are refused.</summary>
    public static bool TryParseMacAddress(string? text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        var hex = new string((text ?? "").Trim().Where(c => c is not (':' or '-' or '.')).ToArray());
        if (hex.Length != 12 || !hex.All(char.IsAsciiHexDigit)) return false;
        var bytes = Convert.FromHexString(hex);
        if (bytes.All(b => b == 0x00) || bytes.All(b => b == 0xFF)) return false;
        mac = bytes;
        return true;
    }

    /// <summary>Six 0xFF bytes followed by the MAC sixteen times: 102 bytes.</summary>
    public static bool TryBuildMagicPacket(string? macAddress, out byte[] packet)
    {
        packet = Array.Empty<byte>();
        if (!TryParseMacAddress(macAddress, out var mac)) return false;
        packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (int i = 0; i < 16; i++) mac.CopyTo(packet, 6 + i * 6);
        return true;
    }

    /// <summary>A probe is valid when its reqId matches the signal's and its ts is within the WAN skew.</summary>
    public static bool IsValidProbe(byte[] json, string reqId, long now)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("reqId", out var r) && r.GetString() == reqId
                && doc.RootElement.TryGetProperty("ts", out var t) && t.TryGetInt64(out var ts)
                && MRConstants.IsFreshWanTimestamp(ts, now);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Seals one pipe frame as ReadPipeFrameAsync reads it, with a fresh random nonce.</summary>
    public static byte[] SealPipeFrame(ReadOnlySpan<byte> plain, byte[] key)
    {
        var frame = new byte[4 + 12 + plain.Length + 16];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        RandomNumberGenerator.Fill(frame.AsSpan(4, 12));
        ChaCha20Poly1305Aead.Encrypt(key, frame.AsSpan(4, 12), plain, frame.AsSpan(16, plain.Length), frame.AsSpan(16 + plain.Length), ReadOnlySpan<byte>.Empty);
        return frame;
    }

    /// <summary>
    /// Reads one pipe frame: a 4-byte big-endian length, then nonce(12) | ciphertext | tag(16).
    /// A clean end before the length gives null; a frame cut short throws EndOfStreamException.
    /// </summary>
    public static async Task<byte[]?> ReadPipeFrameAsync(Stream stream, byte[] key)
    {
        var lengthBytes = new byte[4];
        int got = await stream.ReadAtLeastAsync(lengthBytes, lengthBytes.Length, throwOnEndOfStream: false);
        if (got == 0) return null;
        if (got < 4) throw new EndOfStreamException();
        int length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
        if (length < 28 || length > MaxPipeFrameBytes) throw new InvalidDataException("bad pipe frame length");
        var frame = new byte[length];
        if (await stream.ReadAtLeastAsync(frame, length, throwOnEndOfStream: false) < length) throw new EndOfStreamException();
        var plain = new byte[length - 28];
        if (!ChaCha20Poly1305Aead.TryDecrypt(key, frame.AsSpan(0, 12), frame.AsSpan(12, plain.Length), frame.AsSpan(length - 16), plain, ReadOnlySpan<byte>.Empty))
            throw new CryptographicException("pipe frame authentication failed");
        return plain;
    }
}
