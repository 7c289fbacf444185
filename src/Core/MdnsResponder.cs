/*
 * Publishes two DNS-SD service instances, one TCP and one UDP, plus a host A record over multicast
 * DNS, and answers queries that match them. Start binds one UDP socket to port 5353, joins the
 * multicast group on each active LAN IPv4 address, and then runs a listen loop and a timed
 * announce loop on background tasks that share one cancellation source. Multicast announcements
 * are sent once per LAN address, so the A record and the TXT ip entry carry the address of the
 * network each packet leaves on. Network change events refresh the memberships and trigger a short
 * burst of announcements. Stop sends zero-TTL records before it closes the socket.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

public sealed class MdnsResponder : IDisposable
{
    /// <summary>
    /// Port mDNS fixe (RFC 6762).
    /// </summary>
    public const int MulticastPort = 5353;
    /// <summary>
    /// IPv4 mDNS group address: memberships are joined on it and every multicast send targets it.
    /// </summary>
    public static readonly IPAddress MulticastAddress = IPAddress.Parse("224.0.0.251");
    /// <summary>
    /// DNS-SD service-type enumeration name; it is answered with PTRs to both service types, so
    /// browsers that list all types find them.
    /// </summary>
    private const string MetaServiceType = "_services._dns-sd._udp.local";
    private const ushort TypeA = 1;
    private const ushort TypePtr = 12;
    private const ushort TypeTxt = 16;
    private const ushort TypeSrv = 33;
    private const ushort TypeAny = 255;
    private const ushort ClassIn = 1;
    /// <summary>
    /// Class IN with the top bit set, which is the mDNS cache-flush bit. It is used on the SRV, TXT
    /// and A records that belong to this host alone, while the shared PTR records use plain
    /// ClassIn.
    /// </summary>
    private const ushort ClassInFlush = 0x8001;
    /// <summary>Durée de validité du cache des IP LAN (10 min) ; un changement réseau force un rafraîchissement.</summary>
    private const long LanIpCacheTtlMs = 600_000;
    private readonly string _instanceName;
    private readonly string _hostLabel;
    private readonly string _tcpServiceFqdn;
    private readonly string _udpServiceFqdn;
    private readonly string _tcpInstanceFqdn;
    private readonly string _udpInstanceFqdn;
    private readonly string _hostFqdn;
    private readonly ushort _tcpPort;
    private readonly ushort _udpPort;
    private readonly Func<MRSessionMode> _sessionModeProvider;
    /// <summary>
    /// Interface addresses that currently have an AddMembership on the socket. Guarded by _txLock
    /// and emptied on Start and Stop, so each new socket begins with nothing recorded.
    /// </summary>
    private readonly HashSet<IPAddress> _joinedIps = new();
    /// <summary>
    /// Serializes membership changes, the LAN IP cache and the per-interface sends. Each send first
    /// sets the socket's outgoing multicast interface, so two concurrent sends could otherwise
    /// leave on the wrong interface.
    /// </summary>
    private readonly object _txLock = new();
    /// <summary>
    /// Written with Volatile and Interlocked because the background loops and the NetworkChange
    /// callbacks read it from other threads; null means stopped.
    /// </summary>
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    // Cache des IP LAN actives, protégé par _txLock.
    private List<IPAddress>? _cachedLanIps;
    private long _cachedLanIpsTickMs;
    // Génération du dernier changement réseau : seule la notification la plus récente poursuit ses annonces.
    private int _networkChangeGen = 0;
    /// <summary>
    /// Keeps the NetworkChange handlers attached only once across repeated Start calls; Stop
    /// detaches them.
    /// </summary>
    private bool _networkSubscribed;
    private bool _disposed;
    /// <summary>
    /// Vrai si le socket est ouvert et que la session n'a pas été annulée.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            // The source is read once, so the null check and the cancellation check look at the
            // same session even if Stop swaps the field meanwhile.
            var c = Volatile.Read(ref _cts);
            if (Volatile.Read(ref _udp) == null || c == null)
                return false;
            try
            {
                return !c.IsCancellationRequested;
            }
            catch (ObjectDisposedException) { return false; }
        }
    }

    /// <summary>Déclenché après un changement réseau, une fois les adhésions multicast mises à jour.</summary>
    public event Action? NetworkChanged;

    public MdnsResponder(
        AppProfile profile,
        string displayName,
        ushort tcpPort,
        ushort udpPort,
        Func<MRSessionMode> sessionModeProvider)
    {
        // The display name becomes the instance label, and the machine name becomes the host
        // label, each with its own fallback.
        _instanceName = SanitizeLabel(displayName, "WindowsPC");
        _hostLabel = SanitizeHostLabel(Environment.MachineName, "windows-pc");
        _tcpPort = tcpPort;
        _udpPort = udpPort;
        _sessionModeProvider = sessionModeProvider;
        _tcpServiceFqdn = $"{profile.BonjourTcpService}.local";
        _udpServiceFqdn = $"{profile.BonjourUdpService}.local";
        // Instance FQDNs are the sanitized display name placed in front of each service FQDN. Both
        // instances point their SRV records at the one host FQDN.
        _tcpInstanceFqdn = $"{_instanceName}.{_tcpServiceFqdn}";
        _udpInstanceFqdn = $"{_instanceName}.{_udpServiceFqdn}";
        _hostFqdn = $"{_hostLabel}.local";
    }
    public void Start()
    {
        // Stopping first makes a restart send goodbyes on the old socket and release port 5353
        // before the new bind.
        Stop();

        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // ReuseAddress lets the bind to 5353 coexist with other mDNS responders already running on
        // the machine.
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        // Loopback lets processes on this machine receive the announcements as well.
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        sock.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));

        lock (_txLock)
        {
            _joinedIps.Clear();
            // Memberships are joined before the socket is published through _udp, so the loops
            // start with the group already joined.
            JoinActiveInterfacesLocked(sock);
        }

        // The parameterless client opens a socket of its own, closed here before it is replaced.
        var udp = new UdpClient();
        udp.Client.Dispose();
        udp.Client = sock;
        Volatile.Write(ref _udp, udp);
        var cts = new CancellationTokenSource();
        // The source is also kept in a local variable, so both tasks hold this session's token
        // even after a later Stop or Start replaces the field.
        Volatile.Write(ref _cts, cts);
        if (!_networkSubscribed)
        {
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            _networkSubscribed = true;
        }
        // Neither task is awaited; each ends when the token is cancelled or the socket is closed.
        _ = Task.Run(() => ListenLoopAsync(cts.Token), cts.Token);
        _ = Task.Run(() => AnnounceLoopAsync(cts.Token), cts.Token);
    }
    public void Stop()
    {
        // Ordre important : d'abord se désabonner de NetworkChange (empêche une nouvelle annonce en cours d'arrêt), puis annoncer la purge sur le socket encore ouvert, puis couper les boucles et fermer le socket.
        if (_networkSubscribed)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            _networkSubscribed = false;
        }

        // Purge visible (ttl=0) pendant que le socket est encore vivant.
        if (Volatile.Read(ref _udp) != null)
        {
            // Records with TTL 0 tell listening caches to drop this service. Errors are ignored so
            // that shutdown continues.
            try { SendPerInterfaceAnnouncements(0); } catch { /* ignore */ }
        }

        // Interlocked.Exchange hands each object to only one concurrent Stop, which then cancels
        // and disposes it.
        var c = Interlocked.Exchange(ref _cts, null);
        var u = Interlocked.Exchange(ref _udp, null);

        // Cancelling first ends the announce loop's delay and the pending receive. Closing the
        // socket afterwards stops the listen loop if it sits between calls.
        try { c?.Cancel(); } catch { /* ignore */ }
        try
        {
            u?.Close();
            u?.Dispose();
        }
        catch { /* ignore */ }
        try { c?.Dispose(); } catch { /* ignore */ }

        lock (_txLock)
        {
            _joinedIps.Clear();
            // Clearing the cache makes the next session query the interfaces again.
            _cachedLanIps = null;
            _cachedLanIpsTickMs = 0;
        }
    }

    /// <summary>
    /// Caller must hold _txLock. The cached list is reused while it is younger than
    /// LanIpCacheTtlMs; for example, a list fetched at tick 1,000,000 serves until tick 1,600,000,
    /// unless forceRefresh asks for a new one sooner.
    /// </summary>
    private List<IPAddress> GetCachedLanIpsLocked(bool forceRefresh = false)
    {
        var now = Environment.TickCount64;
        if (!forceRefresh
            && _cachedLanIps != null
            && (now - _cachedLanIpsTickMs) < LanIpCacheTtlMs)
        {
            return _cachedLanIps;
        }
        _cachedLanIps = NetworkInterfaces.AllActiveLanIPv4Addresses();
        _cachedLanIpsTickMs = now;
        return _cachedLanIps;
    }

    // Appelé soit depuis Start (reset, purge des adhésions stale) soit depuis OnNetworkChanged (incrémental).
    private void JoinActiveInterfacesLocked(Socket socket)
    {
        // This starts true when memberships remain from an earlier pass, so an incremental call
        // that finds no new address does not add the ANY fallback. On Start the set was cleared,
        // so it starts false there.
        var joinedThisPass = _joinedIps.Count > 0;
        foreach (var ip in GetCachedLanIpsLocked(forceRefresh: true))
        {
            // Skipping known addresses avoids asking the socket for a membership it already has.
            if (_joinedIps.Contains(ip))
                continue;
            try
            {
                socket.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.AddMembership,
                    new MulticastOption(MulticastAddress, ip));
                _joinedIps.Add(ip);
                joinedThisPass = true;
            }
            catch { /* interface down / non multicast / duplicate membership */ }
        }
        // Dernier filet de sécurité : ANY seulement si aucune interface n'a été rejointe.
        if (!joinedThisPass)
        {
            try
            {
                // The fallback lets the OS choose the interface when no specific address could be
                // joined.
                socket.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.AddMembership,
                    new MulticastOption(MulticastAddress, IPAddress.Any));
            }
            catch { /* ignore */ }
        }
    }

    // Handler câblé en co-handler des deux événements NetworkChange.
    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Capture synchrone du CTS courant ; s'il est annulé ou pas encore posé, on ne fait rien (l'annonce suivante sera émise par AnnounceLoopAsync).
        CancellationToken ct;
        int gen;
        try
        {
            var cts = Volatile.Read(ref _cts);
            if (cts == null || Volatile.Read(ref _udp) == null || cts.IsCancellationRequested)
                return;
            // Each notification takes a new generation number, and its delayed task exits once a
            // newer one exists. For example, events at 0 ms and 100 ms take 1 and 2; at 350 ms the
            // first task reads 2 and returns, leaving the second task to rejoin and announce.
            gen = Interlocked.Increment(ref _networkChangeGen);
            ct = cts.Token;

            // The work runs on the thread pool, so the delays never block the NetworkChange
            // callback.
            _ = Task.Run(async () =>
            {
                try
                {
                    // On laisse l'état réseau se stabiliser, puis on vérifie que la session existe encore (pas de Stop() entre temps) et que cette notification n'a pas été remplacée par une plus récente.
                    await Task.Delay(350, ct);
                    if (gen != Volatile.Read(ref _networkChangeGen) || !IsRunning)
                        return;

                    var sock = Volatile.Read(ref _udp);
                    if (sock != null)
                    {
                        lock (_txLock)
                        {
                            // Unjoin les interfaces disparues.
                            var active = new HashSet<IPAddress>(GetCachedLanIpsLocked(forceRefresh: true));
                            // ToList copies the departed addresses, so _joinedIps can be changed
                            // inside the loop. An address is removed even when its drop fails.
                            foreach (var ip in _joinedIps.Where(ip => !active.Contains(ip)).ToList())
                            {
                                try
                                {
                                    sock.Client.SetSocketOption(
                                        SocketOptionLevel.IP,
                                        SocketOptionName.DropMembership,
                                        new MulticastOption(MulticastAddress, ip));
                                }
                                catch { /* interface déjà disparue */ }
                                _joinedIps.Remove(ip);
                            }
                            // After the departed addresses are dropped, memberships are joined for
                            // any address that appeared since the last pass.
                            JoinActiveInterfacesLocked(sock.Client);
                        }
                    }

                    // Notifier les abonnés AVANT la phase des annonces.
                    try { NetworkChanged?.Invoke(); } catch { /* handler externe défensif */ }

                    // Rafale d'annonces : immédiate, puis +800 ms, puis +2 s.
                    var waitsMs = new[] { 0, 800, 2000 };
                    foreach (var w in waitsMs)
                    {
                        if (w > 0) await Task.Delay(w, ct);
                        // Each step checks the generation and running state again, so a newer
                        // change or a Stop ends the burst. Sends go out at about 0, 0.8 and 2.8 s
                        // after the 350 ms settle delay.
                        if (gen != Volatile.Read(ref _networkChangeGen) || !IsRunning)
                            return;
                        SendPerInterfaceAnnouncements(120);
                    }
                }
                catch { /* annulation ou socket fermé : AnnounceLoopAsync continue */ }
            }, ct);
        }
        catch { /* cts.Token peut lancer ObjectDisposedException si Stop() vient d'être appelé */ }
    }

    /// <summary>
    /// Legacy unicast reply (RFC 6762 section 6.7): the query's ID and question section, then the
    /// announcement records with TTL 10 and no cache-flush bit.
    /// </summary>
    private byte[] BuildLegacyUnicastResponse(byte[] query)
    {
        var qd = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(4, 2));
        ushort questions = 0;
        var end = 12;
        for (var pos = 12; questions < qd; questions++)
        {
            if (!TryReadDomainName(query, ref pos, out _) || pos + 4 > query.Length) break;
            end = pos += 4;
        }
        var answers = BuildAnnouncementPacket(10, cacheFlush: false);
        var reply = new byte[answers.Length + end - 12];
        answers.AsSpan(0, 12).CopyTo(reply);
        query.AsSpan(0, 2).CopyTo(reply);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4, 2), questions);
        query.AsSpan(12, end - 12).CopyTo(reply.AsSpan(12));
        answers.AsSpan(12).CopyTo(reply.AsSpan(end));
        return reply;
    }

    public byte[] BuildAnnouncementPacket(uint ttl = 120, IPAddress? overrideIp = null, bool cacheFlush = true)
    {
        var flush = cacheFlush ? ClassInFlush : ClassIn;
        // Without an override, the A record and the TXT ip entry use the best LAN address and fall
        // back to loopback when there is none.
        var ip = overrideIp ?? NetworkInterfaces.BestLanIPv4Address() ?? IPAddress.Loopback;
        // The session mode is read on every build, so each packet carries the current mode tag.
        var mode = _sessionModeProvider().ToBonjourTag();
        // Order of the records: two meta PTRs, the TCP PTR, SRV and TXT, then the same three for
        // UDP, then the A record. The TCP TXT adds tcp, udp and ip entries that the UDP TXT lacks;
        // both share os, v, tp, up, n and m.
        var records = new List<(string Name, ushort Type, ushort Class, uint Ttl, byte[] Rdata)>
        {
            (MetaServiceType, TypePtr, ClassIn, ttl, EncodeDomainName(_tcpServiceFqdn)),
            (MetaServiceType, TypePtr, ClassIn, ttl, EncodeDomainName(_udpServiceFqdn)),
            (_tcpServiceFqdn, TypePtr, ClassIn, ttl, EncodeDomainName(_tcpInstanceFqdn)),
            (_tcpInstanceFqdn, TypeSrv, flush, ttl, EncodeSrv(0, 0, _tcpPort, _hostFqdn)),
            (_tcpInstanceFqdn, TypeTxt, flush, ttl, EncodeTxt(
                "os=win", "v=2.1",
                $"tp={_tcpPort}", $"up={_udpPort}",
                $"tcp={_tcpPort}", $"udp={_udpPort}",
                $"ip={ip}", "n=" + _instanceName, "m=" + mode)),
            (_udpServiceFqdn, TypePtr, ClassIn, ttl, EncodeDomainName(_udpInstanceFqdn)),
            (_udpInstanceFqdn, TypeSrv, flush, ttl, EncodeSrv(0, 0, _udpPort, _hostFqdn)),
            (_udpInstanceFqdn, TypeTxt, flush, ttl, EncodeTxt(
                "os=win", "v=2.1",
                $"tp={_tcpPort}", $"up={_udpPort}",
                "n=" + _instanceName,
                "m=" + mode)),
            (_hostFqdn, TypeA, flush, ttl, ip.GetAddressBytes()),
        };
        return BuildDnsResponsePacket(records);
    }

    private async Task AnnounceLoopAsync(CancellationToken ct)
    {
        // Announces at 0, 1, 3 and 33 s after start, and then every 45 s until cancelled.
        var delaysMs = new[] { 0, 1000, 2000, 30000 };
        var step = 0;
        while (!ct.IsCancellationRequested)
        {
            var nextDelay = step < delaysMs.Length ? delaysMs[step++] : 45000;
            if (nextDelay > 0)
            {
                try { await Task.Delay(nextDelay, ct); }
                catch (OperationCanceledException) { break; }
            }
            // A failed send is ignored, so the schedule keeps running.
            try { SendPerInterfaceAnnouncements(120); }
            catch { /* ignore */ }
        }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // The loop also ends when Stop clears _udp.
        while (!ct.IsCancellationRequested && _udp is not null)
        {
            try
            {
                var res = await _udp.ReceiveAsync(ct);
                var packet = res.Buffer;
                // A DNS header is 12 bytes, so shorter datagrams are dropped.
                if (packet.Length < 12) continue;
                // Bit QR : on ignore les réponses.
                var flags = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2, 2));
                // Bit 15 of the flags word is QR; responses from other hosts are not treated as
                // queries.
                if ((flags & 0x8000) != 0) continue;
                if (MatchesAnyQuestion(packet))
                {
                    // A matching query is answered by multicast on every LAN interface.
                    SendPerInterfaceAnnouncements(120);
                    // A source port other than 5353 marks a one-shot resolver that may not listen
                    // on the group, so it also gets a direct unicast reply.
                    if (res.RemoteEndPoint.Port != MulticastPort)
                    {
                        try
                        {
                            var unicastResponse = BuildLegacyUnicastResponse(packet);
                            await _udp!.SendAsync(unicastResponse, res.RemoteEndPoint, ct);
                        }
                        catch { /* endpoint inaccessible ; la réponse suivante peut passer */ }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch
            {
                // Any other error pauses 50 ms, so a failing socket does not spin the loop.
                await Task.Delay(50, ct);
            }
        }
    }

    private bool MatchesAnyQuestion(byte[] packet)
    {
        // QDCOUNT sits at offset 4. A count of zero or above 32 is rejected before any parsing.
        var qd = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(4, 2));
        if (qd == 0 || qd > 32) return false;
        var pos = 12;
        for (var i = 0; i < qd; i++)
        {
            if (!TryReadDomainName(packet, ref pos, out var name)) return false;
            // Each question's name is followed by four bytes, QTYPE then QCLASS. Only the type is
            // read and the class is skipped.
            if (pos + 4 > packet.Length) return false;
            var qtype = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(pos, 2));
            pos += 4;
            var nameMatches = name.Equals(MetaServiceType, StringComparison.OrdinalIgnoreCase)
                || name.Equals(_tcpServiceFqdn, StringComparison.OrdinalIgnoreCase)
                || name.Equals(_udpServiceFqdn, StringComparison.OrdinalIgnoreCase)
                || name.Equals(_tcpInstanceFqdn, StringComparison.OrdinalIgnoreCase)
                || name.Equals(_udpInstanceFqdn, StringComparison.OrdinalIgnoreCase)
                || name.Equals(_hostFqdn, StringComparison.OrdinalIgnoreCase);
            // Returns on the first question whose name and type both match. If a later name fails
            // to parse, the whole packet counts as not matching.
            if (nameMatches && qtype is TypeA or TypePtr or TypeTxt or TypeSrv or TypeAny)
                return true;
        }
        return false;
    }

    private void SendPerInterfaceAnnouncements(uint ttl)
    {
        // The field is read once, so a Stop that runs at the same time does not change which
        // socket this call uses.
        var sock = _udp;
        if (sock == null) return;
        var endpoint = new IPEndPoint(MulticastAddress, MulticastPort);

        lock (_txLock)
        {
            var sources = GetCachedLanIpsLocked(forceRefresh: false);
            // With no LAN address, one packet with a loopback A record goes out on the default
            // interface.
            if (sources.Count == 0)
            {
                try
                {
                    var packet = BuildAnnouncementPacket(ttl, overrideIp: IPAddress.Loopback);
                    sock.Client.SendTo(packet, endpoint);
                }
                catch { /* abandonner discrètement */ }
                return;
            }
            foreach (var source in sources)
            {
                try
                {
                    // Selects the outgoing interface by its address, so each copy leaves through
                    // the network whose address it advertises.
                    sock.Client.SetSocketOption(
                        SocketOptionLevel.IP,
                        SocketOptionName.MulticastInterface,
                        source.GetAddressBytes());

                    var packet = BuildAnnouncementPacket(ttl, overrideIp: source);
                    sock.Client.SendTo(packet, endpoint);
                }
                catch
                {
                    /* Interface down ; pas de boucle de relance, il y a d'autres cartes. */
                }
            }
        }
    }

    /// <summary>
    /// Header: ID 0, flags 0x8400 (response plus authoritative answer), no questions, ANCOUNT set
    /// to the record count, and no authority or additional records.
    /// </summary>
    private static byte[] BuildDnsResponsePacket(
        List<(string Name, ushort Type, ushort Class, uint Ttl, byte[] Rdata)> answers)
    {
        using var stream = new MemoryStream(capacity: 512);
        WriteUInt16BE(stream, 0);
        WriteUInt16BE(stream, 0x8400);
        WriteUInt16BE(stream, 0);
        WriteUInt16BE(stream, (ushort)answers.Count);
        WriteUInt16BE(stream, 0);
        WriteUInt16BE(stream, 0);
        foreach (var a in answers)
        {
            var name = a.Name;
            var type = a.Type;
            var cls = a.Class;
            var ttl = a.Ttl;
            var rdata = a.Rdata;
            // Owner names are written in full with no compression pointers, so the packet grows
            // with each record's whole name.
            var nameBytes = EncodeDomainName(name);
            stream.Write(nameBytes);
            WriteUInt16BE(stream, type);
            WriteUInt16BE(stream, cls);
            WriteUInt32BE(stream, ttl);
            WriteUInt16BE(stream, (ushort)rdata.Length);
            stream.Write(rdata, 0, rdata.Length);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Each dot-separated label is written as a length byte followed by its UTF-8 bytes, capped at
    /// 63, and a zero byte ends the name. For example, "host.local" becomes 4 h o s t 5 l o c a l
    /// 0, which is 12 bytes.
    /// </summary>
    public static byte[] EncodeDomainName(string fqdn)
    {
        using var ms = new MemoryStream(capacity: 64);
        var parts = fqdn.Trim('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(part);
            var len = Math.Min(63, utf8.Length);
            ms.WriteByte((byte)len);
            ms.Write(utf8, 0, len);
        }
        ms.WriteByte(0);
        return ms.ToArray();
    }

    /// <summary>
    /// SRV RDATA layout: priority, weight and port as big-endian 16-bit values, followed by the
    /// target name.
    /// </summary>
    private static byte[] EncodeSrv(ushort prio, ushort weight, ushort port, string targetFqdn)
    {
        using var ms = new MemoryStream(capacity: 64);
        WriteUInt16BE(ms, prio);
        WriteUInt16BE(ms, weight);
        WriteUInt16BE(ms, port);
        var nameBytes = EncodeDomainName(targetFqdn);
        ms.Write(nameBytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Each entry becomes a length byte followed by up to 255 UTF-8 bytes; for example, "os=win"
    /// becomes 6 and six bytes.
    /// </summary>
    private static byte[] EncodeTxt(params string[] entries)
    {
        using var ms = new MemoryStream(capacity: 128);
        foreach (var raw in entries)
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(raw);
            var len = Math.Min(255, utf8.Length);
            ms.WriteByte((byte)len);
            ms.Write(utf8, 0, len);
        }
        // With no entries, a single zero byte is written, since TXT RDATA cannot be empty.
        if (ms.Length == 0) ms.WriteByte(0);
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a wire-format name at pos and follows compression pointers. On success it moves pos
    /// just past the name as it appears at pos, not past any target a pointer jumped to.
    /// </summary>
    public static bool TryReadDomainName(byte[] buf, ref int pos, out string name)
    {
        name = "";
        if (pos < 0 || pos >= buf.Length) return false;
        var labels = new List<string>();
        // Holds the pointer targets already followed; a target seen twice means a loop, and the
        // read fails.
        var visited = new HashSet<int>();
        var cursor = pos;
        var endCursor = -1;
        var hops = 0;
        var terminated = false;
        // Caps the walk at 64 labels and pointers, so a crafted chain cannot run without end.
        while (cursor < buf.Length && hops++ < 64)
        {
            var b = buf[cursor];
            if (b == 0)
            {
                cursor += 1;
                terminated = true;
                break;
            }
            if ((b & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= buf.Length) return false;
                // A pointer's low 14 bits give the offset from the start of the message; for
                // example, C0 0C points to offset 12.
                var target = ((b & 0x3F) << 8) | buf[cursor + 1];
                if (target < 0 || target >= buf.Length || !visited.Add(target)) return false;
                // Only the first pointer sets the resume position. Example: a pointer at offset 40
                // sets pos to 42, whatever the labels at the target contain.
                if (endCursor < 0) endCursor = cursor + 2;
                cursor = target;
                continue;
            }
            // The length-byte prefixes 01 and 10 are neither a label length nor a pointer, so they
            // are rejected.
            if ((b & 0xC0) != 0) return false;
            cursor += 1;
            if (cursor + b > buf.Length) return false;
            labels.Add(System.Text.Encoding.UTF8.GetString(buf, cursor, b));
            cursor += b;
        }
        // A name with no zero terminator, or the bare root name with no labels, counts as a
        // failure.
        if (!terminated || labels.Count == 0) return false;
        pos = endCursor >= 0 ? endCursor : cursor;
        name = string.Join(".", labels);
        return true;
    }

    private static void WriteUInt16BE(Stream s, ushort v)
    {
        Span<byte> buf = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(buf, v);
        s.Write(buf);
    }

    private static void WriteUInt32BE(Stream s, uint value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buf, value);
        s.Write(buf);
    }

    private static string SanitizeLabel(string raw, string fallback)
    {
        // Dots become hyphens so the display name stays a single DNS label; for example, "Living
        // Room.PC" becomes "Living Room-PC". The result is cut to 48 characters, and fallback is
        // used when it ends up empty.
        var cleaned = (raw ?? "").Replace('.', '-').Trim();
        if (string.IsNullOrEmpty(cleaned)) return fallback;
        return cleaned.Length > 48 ? cleaned[..48] : cleaned;
    }

    private static string SanitizeHostLabel(string raw, string fallback)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var c in raw ?? "")
        {
            // Only ASCII letters, digits and hyphens are kept, in lower case; for example,
            // "DESKTOP_01" becomes "desktop01".
            if (char.IsAsciiLetterOrDigit(c) || c == '-')
                builder.Append(char.ToLowerInvariant(c));
        }
        var cleaned = builder.ToString().Trim('-');
        if (string.IsNullOrEmpty(cleaned)) return fallback;
        return cleaned.Length > 48 ? cleaned[..48] : cleaned;
    }

    public void Dispose()
    {
        // A second Dispose does nothing; the first one calls Stop, which sends the goodbye
        // records.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
