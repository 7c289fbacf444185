/*
 * Declares one readonly record struct, so snapshots with equal fields compare equal.
 */
using System.Collections.Concurrent;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

public readonly record struct UdpActivitySnapshot(
    string DeviceId,
    MRTransportKind Transport,
    int? LatencyMs,
    long PacketsReceived);
