/*
 * Carries wake-on-LAN support, wireless-only flag, MAC address and summary.
 */
namespace HiddenPadWin.Core;

public sealed record WakeOnLanCapability(
    bool Supported,
    bool IsWirelessOnly,
    string? MacAddress,
    string Summary);
