/*
 * One paired device as DeviceStore keeps it: id, shared secret (base64), display name, the pair
 * and last-seen times in Unix seconds, and the persisted floor for server-to-device sequences.
 * Changes are made with `with` copies.
 */
namespace HiddenPadWin.Core;

public sealed record StoredDeviceRecord(
    string DeviceId,
    string Secret,
    string Name,
    double BoundAt,
    double LastSeen,
    ulong ServerSeqFloor);
