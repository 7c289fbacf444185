/*
 * Two immutable record structs with value equality, passed between components as plain data.
 */
using System;

namespace HiddenPadWin.Native;

/// <summary>
/// Error and OperationOk are optional; omitted, they default to null and true.
/// </summary>
public readonly record struct SystemVolumeState(
    double VolumeScalar,
    bool IsMuted,
    bool Available,
    string? Error = null,
    bool OperationOk = true);

/// <summary>
/// Equality compares Payload by array reference, so two frames with identical bytes in separate
/// arrays are unequal.
/// </summary>
public readonly record struct SpeakerAudioFrame(
    uint Seq,
    uint SampleRate,
    byte Channels,
    byte Codec,
    byte Flags,
    byte[] Payload);
