/*
 * Per-device UDP session state: hashed device id, session key and sequence number.
 */
namespace HiddenPadWin.Core;

public readonly record struct ServerUdpContext(
    ulong DeviceIdHash,
    byte[] SessionKey,
    ulong Seq
);
