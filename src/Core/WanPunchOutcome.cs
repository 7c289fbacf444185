/*
 * Declares one immutable positional value type holding the attempt's result.
 */
namespace HiddenPadWin.Core;

/// <summary>
/// A default instance has Reached false, a null Peer and zero SentPackets.
/// </summary>
public readonly record struct WanPunchOutcome(bool Reached, string Peer, int SentPackets);
