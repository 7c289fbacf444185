/*
 * Classifies the host's network adapters and their addresses so the app can pick an address to
 * advertise, list pairing endpoints, judge reachability and build Wake-on-LAN data. Every query
 * lists the adapters again through SafeGetAllInterfaces and skips adapters that are not Up. Each
 * adapter sits in its own try/catch, so one failing adapter is dropped instead of ending the scan.
 * Adapters are sorted into physical or virtual by type and by keyword matching on name and
 * description, and addresses into loopback, APIPA, CGNAT and private ranges by their leading
 * bytes. BestLanIPv4Address is the central scorer, and the string, reachability, adapter-name and
 * MAC helpers all build on its answer. Nothing is cached, so every result reflects the adapter
 * list at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

/// <summary>Host network adapter helpers (LAN / USB / WAN detection).</summary>
public static class NetworkInterfaces
{
    /// <summary>
    /// Each entry is matched as a lowercase substring of description plus name, so a short entry
    /// also hits any longer name that contains it. Entries must stay lowercase because the text is
    /// lowered before matching.
    /// </summary>
    private static readonly string[] VirtualKeywords =
    [
        // 虚拟化 / VPN
        "virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "wsl",
        "tailscale", "zerotier", "wireguard", "bluetooth",
        "tap-", "wintun", "nordlynx", "docker", "npcap",
        "km-test", "teredo", "isatap", "6to4", "openvpn", "clash", "mihomo", "sing-box",
        "cloudflare", "warp", "hamachi", "radmin", "utun",
    ];

    /// <summary>
    /// Loopback and tunnel types return true whatever their name. Otherwise the result is true when
    /// any keyword appears anywhere in the combined text, so a physical adapter whose name happens
    /// to contain a keyword also counts as virtual.
    /// </summary>
    public static bool IsVirtualOrTunnelAdapter(NetworkInterface nic)
    {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            return true;
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            return true;

        var text = (nic.Description + " " + nic.Name).ToLowerInvariant();
        foreach (var kw in VirtualKeywords)
        {
            if (text.Contains(kw))
                return true;
        }

        return false;
    }

    /// <summary>
    /// GetAllNetworkInterfaces can throw NetworkInformationException; returning an empty array
    /// makes every caller find no candidates and fall through to its default result.
    /// </summary>
    private static NetworkInterface[] SafeGetAllInterfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Matches either the Apple mobile device driver phrase or "apple" together with "ethernet" or
    /// "usb". Callers use this to keep 169.254.x addresses on such adapters as USB endpoints
    /// instead of dropping them.
    /// </summary>
    public static bool IsAppleUsbTetherAdapter(NetworkInterface nic)
    {
        var text = (nic.Description + " " + nic.Name).ToLowerInvariant();
        return text.Contains("apple mobile device")
            || (text.Contains("apple") && (text.Contains("ethernet") || text.Contains("usb")));
    }

    /// <summary>Pick the adapter socket.io will usually use (default route / best private LAN, not Tailscale).</summary>
    public static IPAddress? BestLanIPv4Address()
    {
        var candidates = new List<(int Score, IPAddress Address)>();
        var nics = SafeGetAllInterfaces();

        foreach (var nic in nics)
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                // Loopback and tunnel adapters are skipped outright, while keyword-matched virtual
                // adapters stay eligible but miss the 100-point bonus.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                var isVirtual = IsVirtualOrTunnelAdapter(nic);
                var props = nic.GetIPProperties();
                var hasGateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.Any.Equals(g.Address));

                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var bytes = ua.Address.GetAddressBytes();
                    // 127.x, 169.254.x and 100.64–100.127 addresses never become candidates in
                    // this pass.
                    if (bytes[0] == 127 || IsApipa(bytes) || IsCgnat(bytes))
                        continue;

                    var score = 0;
                    if (!isVirtual)
                        score += 100;
                    if (hasGateway)
                        score += 60;
                    if (IsPrivateLan(bytes))
                        score += 30;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        score += 25;
                    else if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        score += 20;

                    candidates.Add((score, ua.Address));
                }
            }
            catch
            {
                // ignore adapter
            }
        }

        // OrderByDescending is a stable sort, so on equal scores the address met first in
        // enumeration order wins.
        if (candidates.Count > 0)
            return candidates.OrderByDescending(c => c.Score).First().Address;

        // Fallback: any non-loopback IPv4
        foreach (var nic in nics)
        {
            // This second pass runs only when scoring found nothing. It drops the type, virtual,
            // APIPA and CGNAT filters and returns the first non-loopback IPv4 of any Up adapter.
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (!IPAddress.IsLoopback(ua.Address))
                        return ua.Address;
                }
            }
            catch { }
        }

        return IPAddress.Loopback;
    }

    /// <summary>Best host IPv4 for LAN binds, QR codes, and socket URLs (falls back to loopback).</summary>
    public static string BestLanIPv4String()
    {
        var best = BestLanIPv4Address();
        return (best ?? IPAddress.Loopback).ToString();
    }

    /// <summary>
    /// Best host IPv4 for <b>cross-device</b> LAN reachability (QR / signal / health link).
    /// Excludes loopback — if this is null, no phone on the LAN can reach the host HTTP/socket.io server.
    /// </summary>
    public static IPAddress? BestReachableLanIPv4Address()
    {
        var addr = BestLanIPv4Address();
        // Turns the loopback fallback into null so callers can tell "no LAN address at all" apart
        // from a real address.
        if (addr == null || IPAddress.IsLoopback(addr))
            return null;
        return addr;
    }

    /// <summary>Returns false when only 127.0.0.1 is available — Android cannot pair over LAN.</summary>
    public static bool TryBestReachableIPv4(out string ip)
    {
        var reachable = BestReachableLanIPv4Address();
        if (reachable == null)
        {
            // The out parameter must be assigned on every path, so failure leaves it as an empty
            // string.
            ip = "";
            return false;
        }

        ip = reachable.ToString();
        return true;
    }

    /// <summary>
    /// Gives the Name of the Up adapter that owns the address from BestLanIPv4Address. It gives
    /// "Loopback" for the fallback, and "LAN" if no adapter owns the address, for example when the
    /// adapter list changed between the two enumerations.
    /// </summary>
    public static string ActiveLanAdapterName()
    {
        var best = BestLanIPv4Address();
        if (best == null || IPAddress.IsLoopback(best))
            return "Loopback";

        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                var props = nic.GetIPProperties();
                if (props.UnicastAddresses.Any(u => u.Address.Equals(best)))
                    return nic.Name;
            }
            catch { }
        }

        return "LAN";
    }

    public static List<IPAddress> AllActiveLanIPv4Addresses()
    {
        // Reuses the filtering of AllTransportEndpoints and drops entries whose transport string
        // is "usb"; Host is parsed back into an IPAddress.
        return AllTransportEndpoints()
            .Where(e => e.Transport != "usb")
            .Select(e => IPAddress.Parse(e.Host))
            .ToList();
    }

    /// <summary>All usable transport endpoints (WiFi/Ethernet LAN, USB tether, WAN CGNAT skipped).</summary>
    public static List<TransportEndpointInfo> AllTransportEndpoints()
    {
        // Unlike BestLanIPv4Address, this excludes keyword-matched virtual adapters entirely. Each
        // remaining IPv4 yields one entry holding the transport string, the address text and the
        // adapter name.
        var result = new List<TransportEndpointInfo>();
        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (IsVirtualOrTunnelAdapter(nic))
                    continue;

                var isAppleUsbTether = IsAppleUsbTetherAdapter(nic);
                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (ua.Address.GetAddressBytes()[0] == 127)
                        continue;
                    // CGNAT addresses are dropped on every adapter, so DetectTransport is never
                    // asked to classify one here and Relay never appears in this list.
                    if (IsCgnat(ua.Address.GetAddressBytes()))
                        continue;

                    var bytes = ua.Address.GetAddressBytes();
                    var isApipa = IsApipa(bytes);
                    // 非 Apple USB 网卡上的 169.254.x.x（常为虚拟机 NAT / 假网）也不能当作可配对 LAN 地址。
                    if (isApipa && !isAppleUsbTether)
                        continue;

                    // Every address on an Apple tether adapter is tagged USB. On other adapters
                    // only non-APIPA addresses reach this point, so DetectTransport returns Lan
                    // for them.
                    var transport = isAppleUsbTether
                        ? MRTransportKind.Usb
                        : DetectTransport(ua.Address);
                    result.Add(new TransportEndpointInfo(
                        transport.ToWireString(),
                        ua.Address.ToString(),
                        nic.Name));
                }
            }
            catch
            {
                // ignore adapter
            }
        }

        return result;
    }

    public static MRTransportKind DetectTransport(IPAddress? remote)
    {
        if (remote == null)
            return MRTransportKind.Lan;

        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();

        if (remote.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = remote.GetAddressBytes();
            if (IsCgnat(b))
                return MRTransportKind.Relay;
            if (IsApipa(b))
                return MRTransportKind.Usb;
        }

        return MRTransportKind.Lan;
    }

    /// <summary>
    /// Scans physical Up adapters for three flags. hasUsb is set by any Apple tether adapter, even
    /// one without addresses. hasLan is set by a non-APIPA IPv4 on any other adapter. hasUsbApipa
    /// is set by a 172.20.10.x address on a non-Apple adapter. Loopback and CGNAT addresses count
    /// toward none of them.
    /// </summary>
    public static (bool hasLan, bool hasUsb, bool hasUsbApipa) GetChannelReadiness()
    {
        var hasLan = false;
        var hasUsb = false;
        var hasUsbApipa = false;

        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (IsVirtualOrTunnelAdapter(nic))
                    continue;

                var isAppleTether = IsAppleUsbTetherAdapter(nic);
                if (isAppleTether)
                    hasUsb = true;

                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 127 || IsCgnat(b))
                        continue;

                    // 172.20.10.x goes only to hasUsbApipa and never sets hasLan, although it lies
                    // in the private 172.16–31 range.
                    if (b[0] == 172 && b[1] == 20 && b[2] == 10)
                    {
                        if (!isAppleTether)
                            hasUsbApipa = true;
                    }
                    else if (!IsApipa(b) && !isAppleTether)
                    {
                        hasLan = true;
                    }
                }
            }
            catch
            {
                // ignore adapter
            }
        }

        return (hasLan, hasUsb, hasUsbApipa);
    }

    public static bool IsLoopback(IPAddress? addr)
    {
        if (addr == null)
            return false;
        if (addr.IsIPv4MappedToIPv6)
            addr = addr.MapToIPv4();
        return IPAddress.IsLoopback(addr);
    }

    public static bool IsPrivateOrLoopback(IPAddress? addr)
    {
        if (addr == null)
            return false;
        if (addr.IsIPv4MappedToIPv6)
            addr = addr.MapToIPv4();
        if (IPAddress.IsLoopback(addr))
            return true;
        var bytes = addr.GetAddressBytes();
        if (addr.AddressFamily == AddressFamily.InterNetwork)
            return bytes.Length == 4 && (IsPrivateLan(bytes) || IsApipa(bytes));

        // Masking the first byte with 0xFE accepts both 0xFC and 0xFD, which together form the
        // fc00::/7 unique local block.
        return addr.AddressFamily == AddressFamily.InterNetworkV6
               && (addr.IsIPv6LinkLocal || (bytes.Length == 16 && (bytes[0] & 0xFE) == 0xFC));
    }

    /// <summary>Best public IPv6 for testing / direct P2P hints (global unicast, non-ULA).</summary>
    public static string? GetPrimaryPublicIPv6()
    {
        // Scores each address that passes IsPublicIPv6Candidate. A stable router-advertised
        // address on physical Ethernet with IPv6 and IPv4 gateways scores 100+25+40+20+30+10 =
        // 225. A random-suffix temporary address on the same adapter scores 195, so the stable one
        // wins.
        var candidates = new List<(int Score, string Address)>();
        var nics = SafeGetAllInterfaces();

        foreach (var nic in nics)
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                var isVirtual = IsVirtualOrTunnelAdapter(nic);
                var props = nic.GetIPProperties();
                var hasIpv6Gateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !g.Address.Equals(IPAddress.IPv6Any));
                var hasIpv4Gateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.Any.Equals(g.Address));

                foreach (var ua in props.UnicastAddresses)
                {
                    if (!IsPublicIPv6Candidate(ua))
                        continue;

                    var score = 0;
                    if (!isVirtual)
                        score += 100;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        score += 25;
                    else if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        score += 15;
                    if (hasIpv6Gateway)
                        score += 40;
                    if (hasIpv4Gateway)
                        score += 20;
                    if (ua.SuffixOrigin != SuffixOrigin.Random)
                        score += 30;
                    if (ua.PrefixOrigin == PrefixOrigin.RouterAdvertisement)
                        score += 10;

                    candidates.Add((score, NormalizeIPv6(ua.Address)));
                }
            }
            catch
            {
                // ignore adapter
            }
        }

        if (candidates.Count == 0)
            return null;

        // Equal scores fall to ordinal comparison of the normalized text, so the choice does not
        // depend on enumeration order.
        return candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Address, StringComparer.Ordinal)
            .First().Address;
    }

    /// <summary>Primary physical MAC for Wake-on-LAN sender id.</summary>
    public static string? GetPrimaryPhysicalMacAddress()
    {
        // Owning the BestLanIPv4Address result adds 100, an IPv4 gateway 50, Ethernet 20 and Wi-Fi
        // 10. For example, Ethernet holding the best address with a gateway scores 170 and beats a
        // Wi-Fi adapter with only a gateway at 60.
        var bestLan = BestLanIPv4Address();
        string? bestMac = null;
        var bestScore = int.MinValue;

        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                if (IsVirtualOrTunnelAdapter(nic))
                    continue;

                var bytes = SafePhysicalAddressBytes(nic);
                // Skips hardware addresses that are not 6 bytes or are all zeros; the length check
                // also keeps FormatMacAddress from throwing.
                if (bytes.Length != 6 || bytes.All(b => b == 0))
                    continue;

                var props = nic.GetIPProperties();
                var hasBestLan = bestLan != null
                    && !IPAddress.IsLoopback(bestLan)
                    && props.UnicastAddresses.Any(u =>
                        u.Address.AddressFamily == AddressFamily.InterNetwork
                        && u.Address.Equals(bestLan));
                var hasGateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.Any.Equals(g.Address));

                var score = (hasBestLan ? 100 : 0)
                    + (hasGateway ? 50 : 0)
                    + (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 20 : 0)
                    + (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 10 : 0);

                // Strict greater-than keeps the earlier adapter on ties. Because bestScore starts
                // at int.MinValue, the first qualifying adapter always takes the lead.
                if (score <= bestScore)
                    continue;

                bestScore = score;
                bestMac = FormatMacAddress(bytes);
            }
            catch
            {
                // ignore adapter
            }
        }

        return bestMac;
    }

    /// <summary>
    /// Combines the chosen MAC with whether any physical Up adapter with a 6-byte hardware address
    /// is Ethernet or Wi-Fi. The result is one of three cases: no MAC, no Ethernet, or Ethernet
    /// present.
    /// </summary>
    public static WakeOnLanCapability DetectWakeOnLanSupport()
    {
        var mac = GetPrimaryPhysicalMacAddress();
        var hasEthernet = false;
        var hasWifi = false;

        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                if (IsVirtualOrTunnelAdapter(nic))
                    continue;
                if (SafePhysicalAddressBytes(nic).Length != 6)
                    continue;

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    hasEthernet = true;
                else if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    hasWifi = true;
            }
            catch
            {
                // ignore adapter
            }
        }

        // With no MAC, the second argument is true only when Wi-Fi exists and Ethernet does not.
        if (mac == null)
            return new WakeOnLanCapability(false, hasWifi && !hasEthernet, null, "未检测到可唤醒物理网卡");

        // A MAC without any Ethernet adapter gives false for the first argument and true for the
        // second, whatever kind of adapter the MAC came from.
        if (!hasEthernet)
            return new WakeOnLanCapability(false, true, mac, $"仅无线网卡，唤醒能力受限 ({mac})");

        return new WakeOnLanCapability(true, false, mac, $"以太网物理网卡可唤醒 ({mac})");
    }

    /// <summary>Directed broadcast addresses for active physical IPv4 subnets.</summary>
    public static List<IPAddress> ActiveSubnetBroadcastAddresses()
    {
        var result = new List<IPAddress>();
        foreach (var nic in SafeGetAllInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (IsVirtualOrTunnelAdapter(nic))
                    continue;

                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var addrBytes = ua.Address.GetAddressBytes();
                    if (addrBytes[0] == 127 || IsApipa(addrBytes) || IsCgnat(addrBytes))
                        continue;

                    // A missing IPv4Mask becomes an empty array, which fails the length check and
                    // skips the address.
                    var maskBytes = ua.IPv4Mask?.GetAddressBytes() ?? [];
                    if (maskBytes.Length != 4)
                        continue;

                    var bcast = new byte[4];
                    for (var i = 0; i < 4; i++)
                        bcast[i] = (byte)(addrBytes[i] | ~maskBytes[i]);

                    var broadcast = new IPAddress(bcast);
                    // IPAddress compares by value, so several addresses on one subnet add their
                    // shared broadcast once.
                    if (!result.Contains(broadcast))
                        result.Add(broadcast);
                }
            }
            catch
            {
                // ignore adapter
            }
        }

        return result;
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so bytes 00 1A 2B 3C 4D 5E become
    /// 00:1A:2B:3C:4D:5E. Any length other than 6 throws ArgumentException.
    /// </summary>
    public static string FormatMacAddress(ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6)
            throw new ArgumentException("MAC address must be 6 bytes.", nameof(mac));
        var hex = Convert.ToHexString(mac);
        return $"{hex[..2]}:{hex.Substring(2, 2)}:{hex.Substring(4, 2)}:{hex.Substring(6, 2)}:{hex.Substring(8, 2)}:{hex.Substring(10, 2)}";
    }

    /// <summary>
    /// Cuts the zone index, strips brackets and lowercases, so fe80::1%12 becomes fe80::1. This
    /// keeps the ordinal tie-break comparable across adapters.
    /// </summary>
    public static string NormalizeIPv6(IPAddress addr)
    {
        var text = addr.ToString();
        var zone = text.IndexOf('%');
        if (zone >= 0)
            text = text[..zone];
        return text.Trim().Trim('[', ']').ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only non-mapped IPv6 in 2000::/3 that is not loopback, multicast, link-local,
    /// site-local, expired, unique local, Teredo, 6to4 or starting with 0000.
    /// </summary>
    private static bool IsPublicIPv6Candidate(UnicastIPAddressInformation ua)
    {
        var addr = ua.Address;
        if (addr.AddressFamily != AddressFamily.InterNetworkV6)
            return false;
        if (addr.IsIPv4MappedToIPv6)
            return false;
        if (IPAddress.IsLoopback(addr))
            return false;
        if (addr.IsIPv6Multicast || addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal)
            return false;
        // A valid lifetime of zero means the address may no longer be used.
        if (ua.AddressValidLifetime == 0)
            return false;

        var bytes = addr.GetAddressBytes();
        if (bytes.Length != 16)
            return false;

        // ULA fc00::/7
        if ((bytes[0] & 0xFE) == 0xFC)
            return false;
        // Transition prefixes (not directly reachable from peers).
        if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x00 && bytes[3] == 0x00) // 2001::/32 Teredo
            return false;
        if (bytes[0] == 0x20 && bytes[1] == 0x02) // 2002::/16 6to4
            return false;
        if (bytes[0] == 0x00 && bytes[1] == 0x00) // 0000::/16
            return false;

        // For example, leading bytes 0x24 0x09 give 0x2409, and 0x2409 & 0xE000 = 0x2000, so the
        // address is global; 0xFE80 gives 0xE000 and fails.
        var firstHextet = ((int)bytes[0] << 8) | bytes[1];
        return (firstHextet & 0xE000) == 0x2000; // 2000::/3 global unicast
    }

    /// <summary>
    /// A throwing hardware-address read becomes an empty array, which callers reject by the 6-byte
    /// length check.
    /// </summary>
    private static byte[] SafePhysicalAddressBytes(NetworkInterface nic)
    {
        try
        {
            return nic.GetPhysicalAddress().GetAddressBytes();
        }
        catch
        {
            return [];
        }
    }

    private static bool IsApipa(byte[] b) => b[0] == 169 && b[1] == 254;

    private static bool IsCgnat(byte[] b) =>
        b[0] == 100 && (b[1] >= 64 && b[1] <= 127);

    /// <summary>
    /// RFC 1918 ranges: 10/8, 172.16/12 and 192.168/16.
    /// </summary>
    private static bool IsPrivateLan(byte[] b) =>
        (b[0] == 192 && b[1] == 168)
        || b[0] == 10
        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
}
