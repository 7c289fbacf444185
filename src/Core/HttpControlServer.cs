/*
 * Accepts TCP connections and serves sequential HTTP/1.1 requests on each, reading the head,
 * authenticating it, then either streaming a non-multipart upload, streaming clipboard content, or
 * buffering the body and handing it to RouteRequestAsync. Start builds a listener and runs the
 * accept loop. Each accepted connection takes a slot in the shared semaphore and gives it back
 * when its serving task ends. Stop cancels the shared token source and stops the listener, which
 * ends the accept loop. Start calls Stop first, so calling it again replaces the running listener.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using HiddenPadWin.Profiles;

namespace HiddenPadWin.Core;

/// <summary>
/// Lightweight HTTP/1.1 API server on a TcpListener; requests are authenticated via MR-* headers.
/// </summary>
public sealed partial class HttpControlServer : IDisposable
{
    /// <summary>
    /// The size check runs before each read, so the buffered head can pass this cap by up to one 64
    /// KiB read before the 400 response is sent.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// Sets both the semaphore's slot count and the listen backlog passed to TcpListener.Start.
    /// </summary>
    private const int MaxConcurrentConnections = 64;
    private const long MaxStreamingUploadBytes = 4L * 1024 * 1024 * 1024; // 4 GiB per upload cap
    private const long MinUploadDiskHeadroomBytes = 200L * 1024 * 1024;   // disk-free headroom to keep after writing
    /// <summary>
    /// Counted from the first byte of a request head; KeepAliveIdleTimeoutMs applies instead while
    /// no byte of the next request has arrived.
    /// </summary>
    private const int HeaderReadTimeoutMs = 10_000;
    private const int ReadTimeoutMs = 30_000;
    private const int WriteTimeoutMs = 30_000;
    private const int KeepAliveIdleTimeoutMs = 25_000;

    private readonly AppProfile _profile;
    private readonly DeviceStore _deviceStore;
    private readonly WinInputEngine _inputEngine;
    private readonly WinWindowManager _windowManager;
    private readonly WinScreenCaptureService _screenCapture;
    private readonly WinClipboardService _clipboard;
    private readonly WasapiAudioEngine _audioEngine;
    private readonly WinFileMediaService _fileMediaService;
    private readonly WinExtrasService _extrasService;
    private readonly WinGamepadService? _gamepadService;
    private readonly WinMixerControlDispatcher _mixerDispatcher;
    private readonly bool _ownsMixerDispatcher;
    private readonly WinNowPlayingService _nowPlaying = new();
    /// <summary>
    /// Acquired with a non-blocking Wait(0) in AcceptLoopAsync and released in
    /// ServeConnectionAsync's outer finally.
    /// </summary>
    private readonly SemaphoreSlim _connLimiter = new(MaxConcurrentConnections, MaxConcurrentConnections);
    private readonly Func<ushort>? _udpPortProvider;
    private readonly Func<string, bool, bool, (bool, string)>? _speakerControl;
    private readonly string _uploadDir;
    private readonly string _localLoopbackToken;
    private readonly Dictionary<string, long> _wanReqIds = new(StringComparer.Ordinal);

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public ushort BoundPort { get; private set; }
    /// <summary>
    /// After Stop both fields are null, and the null token source counts as cancelled, so this
    /// reports false.
    /// </summary>
    public bool IsRunning => _listener is not null && !(_cts?.IsCancellationRequested ?? true);
    /// <summary>Random token that authorizes local device-management requests on loopback.</summary>
    public string LocalLoopbackToken => _localLoopbackToken;
    public string UploadDirectory => _uploadDir;

    public RemoteWanService? RemoteWan { get; set; }

    public event Action<bool, bool>? SpeakerStateChanged;

    public HttpControlServer(
        AppProfile profile,
        DeviceStore deviceStore,
        WinInputEngine inputEngine,
        WinWindowManager windowManager,
        WinScreenCaptureService screenCapture,
        WinClipboardService clipboard,
        WasapiAudioEngine audioEngine,
        WinFileMediaService fileMediaService,
        WinExtrasService extrasService,
        Func<ushort> udpPortProvider,
        string? uploadDirectory = null,
        Func<string, bool, bool, (bool, string)>? speakerControl = null,
        WinGamepadService? gamepadService = null,
        WinMixerControlDispatcher? mixerDispatcher = null)
    {
        _profile = profile;
        _deviceStore = deviceStore;
        _inputEngine = inputEngine;
        _windowManager = windowManager;
        _screenCapture = screenCapture;
        _clipboard = clipboard;
        _audioEngine = audioEngine;
        _fileMediaService = fileMediaService;
        _extrasService = extrasService;
        _gamepadService = gamepadService;
        // Records whether this instance created the dispatcher itself rather than receiving one
        // from the caller.
        _ownsMixerDispatcher = mixerDispatcher is null;
        _mixerDispatcher = mixerDispatcher ?? new WinMixerControlDispatcher(audioEngine, extrasService);
        _udpPortProvider = udpPortProvider;
        _speakerControl = speakerControl;
        _uploadDir = uploadDirectory ?? profile.ResolveUploadDirectory();
        // A fresh random token is made for every server instance, so it changes whenever the
        // server object is rebuilt.
        _localLoopbackToken = MRCrypto.GenerateHexToken(32);
        // When screen capture trims its idle state, the callback also trims the clipboard's cached
        // image.
        _screenCapture.SetExternalIdleTrimCallback(() => _clipboard.TrimCachedImage());
    }

    /// <summary>
    /// Tries a dual-mode IPv6 listener on the preferred port, then on port 0 so the OS picks a free
    /// port. Only if every IPv6 attempt fails does it repeat both steps on IPv4. For example, with
    /// 8080 taken the IPv6 retry binds an ephemeral port and Start reads back the real number. With
    /// preferredPort 0 the exception filters skip the retry, so an IPv6 failure goes straight to
    /// IPv4.
    /// </summary>
    private static TcpListener CreateListener(ushort preferredPort)
    {
        static TcpListener StartOne(IPAddress addr, ushort port, bool dualMode)
        {
            var l = new TcpListener(addr, port);
            try
            {
                // DualMode is set before Start so the IPv6 socket also accepts IPv4 clients.
                if (dualMode) l.Server.DualMode = true;
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start(MaxConcurrentConnections);
                return l;
            }
            catch
            {
                // A failed start stops and disposes the socket before rethrowing, so the next
                // fallback attempt starts with no half-opened listener left behind.
                try { l.Stop(); } catch { }
                try { l.Server.Dispose(); } catch { }
                throw;
            }
        }

        try
        {
            try { return StartOne(IPAddress.IPv6Any, preferredPort, dualMode: true); }
            catch (SocketException) when (preferredPort != 0)
            {
                return StartOne(IPAddress.IPv6Any, 0, dualMode: true);
            }
        }
        catch
        {
            try { return StartOne(IPAddress.Any, preferredPort, dualMode: false); }
            catch (SocketException) when (preferredPort != 0)
            {
                return StartOne(IPAddress.Any, 0, dualMode: false);
            }
        }
    }

    public ushort Start(ushort preferredPort)
    {
        Stop();
        var listener = CreateListener(preferredPort);
        // Reads the bound port from the endpoint because CreateListener may have fallen back to
        // port 0.
        BoundPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        _listener = listener;
        _cts = new CancellationTokenSource();
        // The token is copied into a local so the loop keeps watching this run's source after Stop
        // disposes it and clears the field.
        var cts = _cts.Token;
        _ = Task.Run(() => AcceptLoopAsync(cts), cts);
        return BoundPort;
    }

    public void Stop()
    {
        // Cancelling before stopping the listener makes the pending accept end with
        // OperationCanceledException or ObjectDisposedException, and both break the accept loop.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
        BoundPort = 0;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                // When all slots are taken the new client is closed at once instead of waiting in
                // a queue.
                if (!_connLimiter.Wait(0))
                {
                    try { client.Close(); } catch { }
                    continue;
                }

                client.NoDelay = true;
                // Each connection runs on its own task, so a slow client never holds up the accept
                // loop.
                _ = Task.Run(() => ServeConnectionAsync(client, ct), CancellationToken.None);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch
            {
                // Any other accept error pauses the loop for 25 ms before it retries, so a
                // repeating failure does not spin the CPU.
                await Task.Delay(25, ct);
            }
        }
    }

    /// <summary>HTTP/1.1 keep-alive loop per connection: parse N requests in sequence, releasing the limiter slot on close.</summary>
    private async Task ServeConnectionAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                await using var stream = client.GetStream();
                var peerIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                var isLoopback = HiddenPadWin.Core.NetworkInterfaces.IsLoopback(peerIp);
                var isPrivatePeer = HiddenPadWin.Core.NetworkInterfaces.IsPrivateOrLoopback(peerIp);
                var transport = HiddenPadWin.Core.NetworkInterfaces.DetectTransport(peerIp);
                // Counts only global IPv6 peers, excluding loopback, IPv4-mapped, link-local and
                // site-local addresses; any other peer gets the "relay" label passed to the router.
                var isIpv6 = peerIp is not null
                    && peerIp.AddressFamily == AddressFamily.InterNetworkV6
                    && !isLoopback
                    && !peerIp.IsIPv4MappedToIPv6
                    && !peerIp.IsIPv6LinkLocal
                    && !peerIp.IsIPv6SiteLocal;
                var wanTransportLabel = isIpv6 ? "ipv6" : "relay";
                // Holds bytes read but not yet consumed. Data past a request head, such as the
                // body or a pipelined next request, stays here across loop passes and is passed to
                // the body readers.
                var buffer = new List<byte>(4096);
                var temp = ArrayPool<byte>.Shared.Rent(64 * 1024);
                try
                {
                    while (!ct.IsCancellationRequested && client.Connected)
                    {
                        // === Read header up to \r\n\r\n ===
                        var headerEnd = FindSequence(buffer, "\r\n\r\n"u8);
                        // A zero start time means no byte of this request has arrived yet.
                        // Leftover bytes already in the buffer start the header clock at once.
                        var headerStart = buffer.Count > 0 ? Environment.TickCount64 : 0;
                        while (headerEnd < 0)
                        {
                            if (buffer.Count > MaxHeaderBytes) { await SendResponseAsync(stream, Err("headers too large", 400, forceClose: true), false, ct); return; }
                            var deadline = headerStart > 0 ? headerStart + HeaderReadTimeoutMs : 0;
                            // Example: if the head began 4,000 ms ago, the deadline minus now
                            // leaves 6,000 ms to read. If nothing has arrived, the wait is the
                            // 25,000 ms idle timeout.
                            var timeout = deadline > 0 ? (int)Math.Min(Math.Max(0, deadline - Environment.TickCount64), HeaderReadTimeoutMs) : KeepAliveIdleTimeoutMs;
                            // An expired header deadline closes the connection with no response.
                            if (deadline > 0 && timeout <= 0) return;
                            var n = await ReadWithTimeoutAsync(stream, temp, timeout, ct);
                            if (n <= 0) return;
                            if (headerStart == 0) headerStart = Environment.TickCount64;
                            AppendBytes(buffer, temp, 0, n);
                            headerEnd = FindSequence(buffer, "\r\n\r\n"u8);
                        }
                        // The head is copied without its terminator, and the head plus the 4-byte
                        // CRLFCRLF is removed, so the buffer then begins at the body.
                        var headerRaw = buffer.GetRange(0, headerEnd).ToArray();
                        buffer.RemoveRange(0, headerEnd + 4);

                        var parsed = ParseHttpHead(headerRaw);
                        if (parsed is null || !parsed.TryGetContentLength(out var contentLength))
                        { await SendResponseAsync(stream, Err("malformed http request", 400, forceClose: true), false, ct); return; }
                        // This check runs before authentication, so a request with an Origin
                        // header is refused even on the anonymous endpoints.
                        if (parsed.Headers.ContainsKey("origin"))
                        { await SendResponseAsync(stream, Err("forbidden_origin", 403, forceClose: true), false, ct); return; }

                        // OPTIONS gets an empty 204 without authentication.
                        if (parsed.Method == "OPTIONS")
                        {
                            await SendResponseAsync(stream, new HttpResp(204, "text/plain", Array.Empty<byte>()), parsed.WantsKeepAlive, ct);
                            if (parsed.WantsKeepAlive) continue; else return;
                        }

                        var auth = Authenticate(parsed, isLoopback);
                        if (!auth.Allowed)
                        {
                            // The skew response is sent only when Authenticate supplied both the
                            // server time and a proof; otherwise a plain 403 follows. Either way
                            // the connection closes.
                            if (auth.SkewServerTime is { } skew && !string.IsNullOrEmpty(auth.SkewServerProof))
                            {
                                var body = JsonResp(new ClockSkewErrorResponse(false, auth.ErrorCode ?? "stale ts", skew, auth.SkewServerProof!), 403, null, true);
                                await SendResponseAsync(stream, body, false, ct);
                                return;
                            }
                            await SendResponseAsync(stream, Err(auth.ErrorCode ?? "unauthorized", 403, forceClose: true), false, ct);
                            return;
                        }

                        // === Streaming upload (POST /api/v2/upload, non-multipart) ===
                        if (parsed.Method == "POST" && parsed.Path == "/api/v2/upload" && !parsed.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                        {
                            var response = await HandleStreamingUploadAsync(parsed, contentLength, auth.ExpectedBodySha256, auth.HasNonce, buffer, stream, ct);
                            var keep = parsed.WantsKeepAlive && !response.ForceClose;
                            await SendResponseAsync(stream, response, keep, ct);
                            if (keep) continue; else return;
                        }

                        var hasJsonBody = parsed.IsChunked || contentLength > 0;
                        // Nonce-signed requests and GETs carrying a body must declare its hash.
                        if ((auth.HasNonce || parsed.Method == "GET") && hasJsonBody && string.IsNullOrEmpty(auth.ExpectedBodySha256))
                        {
                            await SendResponseAsync(stream, Err("unauthorized", 403, forceClose: true), false, ct);
                            return;
                        }
                        // Buffered body caps are 40 MiB for shot/edit, 64 MiB for multipart upload
                        // and 4 MiB for every other path.
                        var maxBody = parsed.Path == "/api/v2/shot/edit" ? 40 * 1024 * 1024 : parsed.Path == "/api/v2/upload" ? 64 * 1024 * 1024 : 4 * 1024 * 1024;
                        var (bodyOk, bodyRaw, errResp) = await ReadBufferedBodyAsync(parsed, contentLength, maxBody, buffer, stream, ct);
                        if (!bodyOk)
                        {
                            await SendResponseAsync(stream, errResp, false, ct);
                            return;
                        }

                        // Body hash verification.
                        if (!string.IsNullOrEmpty(auth.ExpectedBodySha256))
                        {
                            var actualHex = MRCrypto.Sha256Hex(bodyRaw);
                            // The declared hash is lowercased before the constant-time comparison
                            // with the computed hex digest.
                            if (!MRCrypto.ConstantTimeEqual(actualHex, auth.ExpectedBodySha256!.ToLowerInvariant()))
                            {
                                await SendResponseAsync(stream, Err("unauthorized", 403, forceClose: true), false, ct);
                                return;
                            }
                        }
                        else if (auth.HasNonce || parsed.Method == "GET")
                        {
                            // A second guard after reading: any body bytes without a declared hash
                            // still fail for nonce-signed requests and GETs.
                            if (bodyRaw.Length > 0)
                            {
                                await SendResponseAsync(stream, Err("unauthorized", 403, forceClose: true), false, ct);
                                return;
                            }
                        }

                        // Clipboard reads bypass the router and are written straight to the
                        // stream. The connection stays open only if that write succeeded and the
                        // client asked for keep-alive.
                        if (parsed.Method == "GET" && parsed.Path == "/api/v2/clip/get")
                        {
                            var ok = await HandleStreamingClipGetAsync(parsed.WantsKeepAlive, stream, ct);
                            if (ok && parsed.WantsKeepAlive) continue; else return;
                        }

                        // Requests on this direct HTTP path are never marked as end-to-end
                        // encrypted WAN traffic.
                        var routedResponse = await RouteRequestAsync(parsed, bodyRaw, auth.DeviceId, auth.Nonce, isLoopback, transport, wanTransportLabel, wanIsE2ee: false, isPrivatePeer);
                        var keepAlive = parsed.WantsKeepAlive && !routedResponse.ForceClose;
                        var sent = await SendResponseAsync(stream, routedResponse, keepAlive, ct);
                        // A failed send closes the connection even when keep-alive was requested.
                        if (!sent || !keepAlive) return;
                    }
                }
                catch
                {
                }
                finally
                {
                    // The inner catch swallows every error, so any exception ends the connection
                    // quietly, and the rented buffer still goes back to the pool here.
                    ArrayPool<byte>.Shared.Return(temp);
                }
            }
        }
        catch { }
        finally
        {
            // The slot is freed in the outermost finally, so each connection that reached this
            // method gives its slot back exactly once.
            try { _connLimiter.Release(); } catch { }
        }
    }

    /// <summary>
    /// Verifies inbound authentication: signed device requests, anonymous endpoints, or the local loopback token.
    /// </summary>
    private AuthResult Authenticate(ParsedHead head, bool isLoopback)
    {
        // Checks run in order: device header, anonymous endpoints, then loopback token. When a
        // device header is present, the signature check alone decides the result. For example, a
        // /api/v2/ping request with a device header and a bad signature is rejected instead of
        // falling through to the anonymous rule.
        if (head.Headers.TryGetValue("X-MR-Device".ToLowerInvariant(), out var deviceId) && !string.IsNullOrEmpty(deviceId))
        {
            var ts = head.Headers.GetValueOrDefault("X-MR-TS".ToLowerInvariant(), "");
            var sig = head.Headers.GetValueOrDefault("X-MR-Sig".ToLowerInvariant(), "");
            // A whitespace-only nonce counts as absent. Nonce presence later decides whether a
            // body must carry a declared hash.
            var nonce = head.Headers.TryGetValue("X-MR-Nonce".ToLowerInvariant(), out var nonceRaw) && !string.IsNullOrWhiteSpace(nonceRaw) ? nonceRaw.Trim() : null;
            var bodySha = head.Headers.TryGetValue("X-MR-Body-SHA256".ToLowerInvariant(), out var bodyShaRaw) && !string.IsNullOrWhiteSpace(bodyShaRaw) ? bodyShaRaw.Trim() : null;

            var (status, _) = _deviceStore.VerifyHttpRequest(deviceId, ts, head.Method, head.RawTarget, sig, nonce, bodySha);
            // Only a stale timestamp sent with a nonce gets the server time and proof; without a
            // nonce it falls to the generic error below.
            if (status == MRHmacStatus.StaleTimestamp && nonce is not null)
            {
                // Return the server time with a proof so the peer can correct its clock skew.
                var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var proof = _deviceStore.ClockSkewProof(deviceId, nonce, nowUnix);
                return new AuthResult(false, null, null, false, null, status.ToErrorCode() ?? "stale ts", nowUnix, proof);
            }
            if (status != MRHmacStatus.Valid)
                return new AuthResult(false, null, null, false, null, status.ToErrorCode() ?? "unauthorized");
            // The declared body hash and the nonce flag flow back to the caller, which enforces
            // them after reading the body.
            return new AuthResult(true, deviceId, bodySha, nonce is not null, nonce);
        }

        // Anonymous: pairing handshake, wan_e2ee envelope post, cheap GET polls.
        if ((head.Method == "POST" && head.Path is "/api/v2/pair" or "/api/v2/wan_e2ee") ||
            (head.Method == "GET" && head.Path is "/api/v2/ping" or "/api/v2/status"))
        {
            // Anonymous results carry no device id, so routed handlers receive null for these
            // requests.
            return new AuthResult(true, null, null, false);
        }

        // The local token is accepted only from loopback peers and only on the two
        // device-management paths.
        if (isLoopback && head.Path is "/api/v2/devices" or "/api/v2/devices/remove" &&
            head.Headers.TryGetValue("X-MR-Local-Token".ToLowerInvariant(), out var localToken) &&
            !string.IsNullOrEmpty(localToken) && MRCrypto.ConstantTimeEqual(localToken, _localLoopbackToken))
        {
            return new AuthResult(true, null, null, false);
        }

        // Any request that matches none of the rules above is denied.
        return new AuthResult(false, null, null, false, null, "unauthorized");
    }
}
