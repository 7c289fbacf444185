/*
 * Pairing token serialized under short JSON keys; both expiry helpers compare fractional Unix
 * seconds, taken from the given or current time, against Exp.
 */
using System;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Core;

public sealed record PairingTokenRecord(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("exp")] double Exp,
    [property: JsonPropertyName("used")] bool Used,
    [property: JsonPropertyName("pin")] string? Pin = null,
    [property: JsonPropertyName("failed_pin_attempts")] int FailedPinAttempts = 0
)
{
    public bool IsExpired(DateTimeOffset? now = null)
    {
        var timestamp = now ?? DateTimeOffset.UtcNow;
        var epochSeconds = timestamp.ToUnixTimeMilliseconds() / 1000.0;
        return epochSeconds > Exp;
    }

    public int RemainingSeconds(DateTimeOffset? now = null)
    {
        var timestamp = now ?? DateTimeOffset.UtcNow;
        var epochSeconds = timestamp.ToUnixTimeMilliseconds() / 1000.0;
        // Exp 100.0 at 97.4 gives floor(2.6) = 2; past Exp the result clamps to 0, and exactly at
        // Exp it reports 0 while IsExpired stays false.
        return Math.Max(0, (int)Math.Floor(Exp - epochSeconds));
    }
}
