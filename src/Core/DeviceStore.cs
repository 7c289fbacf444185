/*
 * Keeps the paired-device list in memory and in devices.json, issues and consumes one-time pairing
 * tokens and PINs, checks signed HTTP requests and encrypted UDP frames, and hands out server
 * sequence numbers. _lock guards every dictionary and the active pairing record. Pairing creates a
 * secret, derives its UDP key, rebuilds the hash index and writes both files under that lock. UDP
 * frames are matched by the device-id hash in their header, pre-checked against the replay window,
 * decrypted outside the lock, then committed under it only if the same key is still live.
 * Last-seen and sequence-floor changes are saved by a coalesced background write.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Core;

public sealed class DeviceStore
{
    /// <summary>
    /// A wrong six-digit PIN counts toward this. With FailedPinAttempts at 0 the caller is told 4
    /// remain. The fifth consecutive failure (4 + 1 = 5) rotates the token and PIN instead of
    /// answering "invalid pin".
    /// </summary>
    public const int MaxPinAttempts = 5;
    /// <summary>
    /// ListDevices reports a device as online while less than 120 seconds have passed since its
    /// LastSeen.
    /// </summary>
    private const double OnlineWindowSeconds = 120.0;
    /// <summary>Bounded HTTP replay cache (simple eviction of expired entries when full).</summary>
    private const int MaxUsedHttpNonces = 4096;

    /// <summary>Set while a background devices save is pending; cleared under <see cref="_lock"/> before the snapshot is taken.</summary>
    private int _asyncSaveScheduled;

    /// <summary>
    /// UDP server_seq values issued in this process lifetime must not be reused.
    /// Persist this high-water mark separately from heartbeat lastSeen.
    /// </summary>
    private const ulong ServerSeqPersistStride = 1_000_000UL;

    /// <summary>
    /// Guards all the per-device dictionaries and _activePairing. The synchronous saves take
    /// _diskWriteLock while holding this lock, and the background save takes it only after
    /// releasing this one. No path takes _lock while holding _diskWriteLock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Passed to both CryptProtectData and CryptUnprotectData. Changing these bytes makes every
    /// stored secret fail to decrypt, and LoadFromDisk then skips those devices.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("HiddenPadWin-DeviceSecret-v1");
    /// <summary>
    /// Marks a stored secret as DPAPI ciphertext. Any stored value without this exact,
    /// case-sensitive prefix is read as legacy plaintext.
    /// </summary>
    private const string DpapiPrefix = "dpapi:";

    /// <summary>Serializes writers of devices.json and pair.json.</summary>
    private readonly object _diskWriteLock = new();
    /// <summary>
    /// Numbers each devices snapshot under _lock; the number last written is kept under
    /// _diskWriteLock, so an older snapshot reaching the disk lock late is not written.
    /// </summary>
    private long _devicesSnapshotGen;
    private long _devicesPersistedGen;

    private readonly string _dataDir;
    private readonly string _devicesFile;
    private readonly string _pairFile;

    /// <summary>
    /// Source of truth for paired devices, keyed by the trimmed id. Records are replaced with
    /// `with` copies rather than changed in place.
    /// </summary>
    private readonly Dictionary<string, StoredDeviceRecord> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each DeviceIdHash to every id that produces it. A list longer than one means a hash
    /// collision, and TryAuthenticateUdpFrame then tries each candidate's key. The index is rebuilt
    /// wholesale whenever _devices gains or loses an id.
    /// </summary>
    private readonly Dictionary<ulong, List<string>> _hashIndex = new();
    /// <summary>
    /// Cached hash per id. NextServerUdpContext reads it when stamping outgoing frames, and
    /// RebuildHashIndexLocked refills it.
    /// </summary>
    private readonly Dictionary<string, ulong> _deviceIdHashes = new(StringComparer.Ordinal);
    /// <summary>
    /// UDP session key per device. CommitAuthenticatedUdpFrame compares it by reference, so
    /// re-pairing or removal between decrypting and committing a frame makes the commit fail.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sessionKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-device receive replay state. It is recreated fresh on pairing and on load, so it does
    /// not survive a restart.
    /// </summary>
    private readonly Dictionary<string, ReplayWindow> _replayWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Last server seq issued in this process. It is absent until the first NextServerUdpContext
    /// call after pairing or load, and that call then starts from _serverSeqFloor.
    /// </summary>
    private readonly Dictionary<string, ulong> _serverSeq = new(StringComparer.Ordinal);
    /// <summary>
    /// Persisted high-water band for server seqs. Once an issued seq reaches it, the band moves to
    /// seq + ServerSeqPersistStride and is saved, so seqs issued after a restart start above
    /// anything issued before.
    /// </summary>
    private readonly Dictionary<string, ulong> _serverSeqFloor = new(StringComparer.Ordinal);
    private PairingTokenRecord? _activePairing;
    private readonly Dictionary<string, MRTransportKind> _lastTransport = new(StringComparer.Ordinal);
    /// <summary>
    /// Time at which LastSeen was last scheduled for saving. It limits background saves to one per
    /// device per 60 seconds.
    /// </summary>
    private readonly Dictionary<string, double> _lastSeenPersisted = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry expires 300 seconds after the signed request's own timestamp, not after the time
    /// it was received.
    /// </summary>
    private readonly Dictionary<string, double> _usedHttpNonces = new(StringComparer.Ordinal); // key: deviceId:nonce, value: expiry

    /// <summary>
    /// Raised outside _lock after a successful pairing, after a PIN lockout rotation, and after a
    /// removal. It is not raised for last-seen or transport updates.
    /// </summary>
    public event Action? DevicesChanged;
    /// <summary>
    /// Raised before DevicesChanged. Exceptions thrown by its handlers are swallowed so
    /// DevicesChanged still fires.
    /// </summary>
    public event Action<string>? DeviceRemoved;

    public string DataDirectory => _dataDir;

    public string DevicesFilePath => _devicesFile;

    // Lock guards the in-memory state, PairingTokenRecord transitions,
    // and disk-write snapshotting; _diskWriteLock serializes concurrent writers.
    public DeviceStore(string dataDirectory)
    {
        _dataDir = dataDirectory;
        // The folder must exist before LoadFromDisk and any atomic write, since WriteFileAtomic
        // creates its temporary file next to the target.
        Directory.CreateDirectory(_dataDir);
        _devicesFile = Path.Combine(_dataDir, "devices.json");
        _pairFile = Path.Combine(_dataDir, "pair.json");
        // Loads synchronously in the constructor. Corrupt or unreadable files leave the store
        // empty rather than throwing.
        LoadFromDisk();
    }

    /// <summary>Encrypt a session secret for disk (Windows DPAPI, current user).</summary>
    public static string ProtectSecretForDisk(string plainSecret)
    {
        // The result is "dpapi:" followed by base64 ciphertext that only the same Windows user can
        // decrypt. Each save re-encrypts every secret this way.
        byte[] plain = Encoding.UTF8.GetBytes(plainSecret);
        byte[] cipher = DpapiTransform(plain, DpapiEntropy, protect: true);
        return DpapiPrefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Decrypt secret from devices.json. Supports:
    /// - <c>dpapi:</c> + base64 ciphertext (current format)
    /// - Legacy plaintext base64 (migrated on next save)
    /// </summary>
    public static bool TryUnprotectSecretFromDisk(string? storedSecret, out string plainSecret, out bool wasLegacyPlaintext)
    {
        plainSecret = "";
        wasLegacyPlaintext = false;
        // Null or blank values fail without setting the legacy flag, so LoadFromDisk skips the
        // entry.
        if (string.IsNullOrWhiteSpace(storedSecret))
        {
            return false;
        }

        string raw = storedSecret;
        if (raw.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            try
            {
                string b64 = raw[DpapiPrefix.Length..];
                byte[] cipher = Convert.FromBase64String(b64);
                byte[] plain = DpapiTransform(cipher, DpapiEntropy, protect: false);
                plainSecret = Encoding.UTF8.GetString(plain);
                // A decryption that yields an empty string is treated as a failure.
                return !string.IsNullOrEmpty(plainSecret);
            }
            catch
            {
                return false;
            }
        }

        // Any non-empty value without the prefix is returned unchanged and flagged. Whether it is
        // a usable secret is left to the caller; LoadFromDisk checks it with TryDecodeSecret.
        wasLegacyPlaintext = true;
        plainSecret = raw;
        return true;
    }

    /// <summary>
    /// Copies the input and entropy into unmanaged buffers, wraps them in DATA_BLOBs (the entropy
    /// blob passed by pointer) and calls DPAPI with UI forbidden so no prompt can appear. The
    /// result is copied into a managed array before the finally block frees every buffer.
    /// </summary>
    private static byte[] DpapiTransform(byte[] input, byte[] entropy, bool protect)
    {
        IntPtr pIn = Marshal.AllocHGlobal(input.Length);
        IntPtr pEnt = Marshal.AllocHGlobal(entropy.Length);
        IntPtr pEntBlobPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Win32Native.DATA_BLOB>());
        var outBlob = default(Win32Native.DATA_BLOB);
        try
        {
            Marshal.Copy(input, 0, pIn, input.Length);
            Marshal.Copy(entropy, 0, pEnt, entropy.Length);
            var inBlob = new Win32Native.DATA_BLOB { cbData = input.Length, pbData = pIn };
            var entBlob = new Win32Native.DATA_BLOB { cbData = entropy.Length, pbData = pEnt };
            Marshal.StructureToPtr(entBlob, pEntBlobPtr, false);
            bool ok = protect
                ? Win32Native.CryptProtectData(
                    ref inBlob,
                    "HiddenPadWin",
                    pEntBlobPtr,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    Win32Native.CRYPTPROTECT_UI_FORBIDDEN,
                    out outBlob)
                : Win32Native.CryptUnprotectData(
                    ref inBlob,
                    IntPtr.Zero,
                    pEntBlobPtr,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    Win32Native.CRYPTPROTECT_UI_FORBIDDEN,
                    out outBlob);
            if (!ok)
            {
                // Read right after the failed call, before any other interop call can overwrite
                // the last-error value.
                int err = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"{(protect ? "CryptProtectData" : "CryptUnprotectData")} failed (err={err})");
            }

            // The output buffer belongs to DPAPI, so it is copied out here and released with
            // LocalFree in the finally block.
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            // When unprotecting, the DPAPI output holds the plaintext secret, so it is zeroed
            // before LocalFree. When protecting, the plaintext sits in pIn, which is zeroed below
            // instead.
            if (outBlob.pbData != IntPtr.Zero)
            {
                if (!protect && outBlob.cbData > 0)
                {
                    ZeroUnmanagedMemory(outBlob.pbData, outBlob.cbData);
                }

                Win32Native.LocalFree(outBlob.pbData);
            }

            if (protect && pIn != IntPtr.Zero && input.Length > 0)
            {
                ZeroUnmanagedMemory(pIn, input.Length);
            }

            // Freed in reverse order of allocation. These run even when DPAPI failed, because all
            // three buffers were allocated before the try.
            Marshal.FreeHGlobal(pEntBlobPtr);
            Marshal.FreeHGlobal(pEnt);
            Marshal.FreeHGlobal(pIn);
        }
    }

    /// <summary>
    /// Wraps the raw pointer in a span so CryptographicOperations.ZeroMemory can clear it. Null or
    /// non-positive lengths do nothing.
    /// </summary>
    private static void ZeroUnmanagedMemory(IntPtr ptr, int length)
    {
        if (ptr == IntPtr.Zero || length <= 0)
        {
            return;
        }
        unsafe
        {
            CryptographicOperations.ZeroMemory(new Span<byte>((void*)ptr, length));
        }
    }

    /// <summary>
    /// Token and PIN are generated outside the lock. The new record replaces any active one,
    /// discarding its failed-attempt count, and pair.json is rewritten. Example: a call at unix
    /// time 1000.0 with the default TTL expires at 1300.0.
    /// </summary>
    public PairingTokenRecord RefreshPairingCode(double ttlSeconds = MRConstants.PairingTtlSeconds)
    {
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var rec = new PairingTokenRecord(
            MRCrypto.GeneratePairingToken(),
            now + ttlSeconds,
            false,
            MRCrypto.GeneratePairingPin());
        lock (_lock)
        {
            _activePairing = rec;
            SavePairingLocked(rec);
        }
        return rec;
    }

    /// <summary>
    /// Keeps the current record only while it is unused, unexpired and has a PIN. Otherwise it
    /// issues a new one. The nested lock in RefreshPairingCode is fine because Monitor locks are
    /// re-entrant on the same thread.
    /// </summary>
    public PairingTokenRecord GetOrRefreshPairingCode()
    {
        lock (_lock)
        {
            if (_activePairing is not { Used: false, } rec || rec.IsExpired() || string.IsNullOrEmpty(rec.Pin))
            {
                return RefreshPairingCode(MRConstants.PairingTtlSeconds);
            }

            return rec;
        }
    }

    /// <summary>
    /// Returns the record as is, possibly used or expired. Callers must check those flags
    /// themselves.
    /// </summary>
    public PairingTokenRecord? CurrentPairingRecord()
    {
        lock (_lock)
        {
            return _activePairing;
        }
    }

    /// <summary>
    /// Outcome: Ok record | error message | isPinRejected (token still valid, bad PIN).
    /// </summary>
    public (bool Ok, StoredDeviceRecord? Record, string? Error, int HttpStatus, int? PinRemaining, bool RotatedAfterLocked)
        ConsumePairingCode(string code, string deviceId, string deviceName)
    {
        string trimmedId = (deviceId ?? "").Trim();
        if (trimmedId.Length == 0)
        {
            return (false, null, "missing device_id", 400, null, false);
        }

        // Hard cap so a hostile client cannot inflate devices.json with megabyte-sized ids.
        if (trimmedId.Length > 128)
        {
            // Ids longer than 128 characters are cut to their first 128 rather than rejected. The
            // cut id is what gets stored and keyed.
            trimmedId = trimmedId[..128];
        }

        string trimmed = (code ?? "").Trim();
        if (trimmed.Length == 0)
        {
            // An empty code fails like a wrong token and never counts as a PIN attempt.
            return (false, null, "invalid or expired code", 403, null, false);
        }

        // Only exactly six ASCII digits can match the PIN. For example "12345", "1234567" or
        // full-width digits can only ever match the token.
        bool looksLikePin = trimmed.Length == 6 && trimmed.All(char.IsAsciiDigit);

        StoredDeviceRecord? record = null;
        bool rotatedAfterLocked = false;
        lock (_lock)
        {
            // Used or expired codes are rejected before any comparison, so they add no PIN
            // failures.
            if (_activePairing is not { Used: false, } rec || rec.IsExpired())
            {
                return (false, null, "invalid or expired code", 403, null, false);
            }

            // Both comparisons are constant-time. A six-digit input that happens to equal the
            // token is accepted through the token path.
            bool tokenOk = MRCrypto.ConstantTimeEqual(trimmed, rec.Token);
            bool pinOk = looksLikePin && !string.IsNullOrEmpty(rec.Pin)
                                     && MRCrypto.ConstantTimeEqual(trimmed, rec.Pin);
            // Decides whether a failed comparison counts against the PIN limit.
            bool pinSyntax = looksLikePin && !string.IsNullOrEmpty(rec.Pin);

            if (!tokenOk && !pinOk)
            {
                // Wrong inputs that are not six-digit PINs are rejected without counting, so wrong
                // tokens never trigger a lockout.
                if (!pinSyntax)
                {
                    return (false, null, "invalid or expired code", 403, null, false);
                }

                int fails = rec.FailedPinAttempts + 1;
                if (fails >= MaxPinAttempts)
                {
                    // The lockout replaces the record outright, so both the old token and the old
                    // PIN stop working. It then falls through to the 429 "pin rotated" result
                    // below.
                    _activePairing = new PairingTokenRecord(
                        MRCrypto.GeneratePairingToken(),
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 + 300.0,
                        false,
                        MRCrypto.GeneratePairingPin());
                    SavePairingLocked(_activePairing);
                    rotatedAfterLocked = true;
                }
                else
                {
                    // The record is immutable, so the incremented count is stored as a `with`
                    // copy. Writing it to pair.json lets the count survive a restart, since
                    // LoadFromDisk restores an unused, unexpired record.
                    _activePairing = rec with { FailedPinAttempts = fails };
                    SavePairingLocked(_activePairing);
                    return (false, null, "invalid pin", 403, MaxPinAttempts - fails, false);
                }
            }
            else
            {
                // Every successful pairing mints a fresh secret. Re-pairing an existing id
                // replaces its secret, key and replay window, which invalidates frames and
                // requests still signed with the old ones.
                string secret = MRCrypto.GenerateSecretBase64();
                byte[] udpKey = MRCrypto.DeriveUdpSessionKey(secret);
                double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                string name = string.IsNullOrWhiteSpace(deviceName) ? "iPhone" : deviceName.Trim();
                if (name.Length > 64) name = name[..64];
                ulong floor = _serverSeqFloor.TryGetValue(trimmedId, out var ff) ? ff : 0UL;
                // Trace: with no floor, the start is the current microsecond time made even. With
                // floor F, it is max(now, F + 1,000,000). For example, F = 1,700,000,500,000,000
                // with an earlier clock gives 1,700,000,501,000,000, which is already even.
                ulong initialSeq = AlignEven(Math.Max(MicrosecondEpoch(), floor > 0UL ? SaturatingAdd(floor, ServerSeqPersistStride) : 0UL));
                record = new StoredDeviceRecord(trimmedId, secret, name, now, now, initialSeq);

                // Marks the code single-use. It stays active but rejected until
                // GetOrRefreshPairingCode or RefreshPairingCode replaces it.
                _activePairing = rec with { Used = true };
                _devices[trimmedId] = record;
                _sessionKeys[trimmedId] = udpKey;
                _replayWindows[trimmedId] = new ReplayWindow();
                // Clearing the last issued seq forces NextServerUdpContext to restart from the new
                // floor for this pairing.
                _serverSeq.Remove(trimmedId);
                _serverSeqFloor[trimmedId] = initialSeq;
                _lastSeenPersisted[trimmedId] = now;

                // Runs before saving so a UDP frame from the new device can be matched as soon as
                // the lock is released.
                RebuildHashIndexLocked();
                SaveDevicesLocked();
                SavePairingLocked(_activePairing);
            }
        }

        // Raised after leaving the lock. It is skipped by every early return above, so plain
        // failures and counted PIN misses do not fire it.
        DevicesChanged?.Invoke();
        if (!rotatedAfterLocked)
        {
            return (true, record, null, 200, null, false);
        }

        return (false, null, "pin rotated", 429, 0, true);
    }

    public List<PairedDeviceInfo> ListDevices()
    {
        double nowTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        lock (_lock)
        {
            // The projection runs inside the lock over the live records. Devices are sorted online
            // first, then by most recent LastSeen. A blank name is shown as "iPhone".
            return _devices.Values.Select(d => new PairedDeviceInfo(
                    d.DeviceId,
                    string.IsNullOrEmpty(d.Name) ? "iPhone" : d.Name,
                    d.BoundAt,
                    d.LastSeen,
                    _lastTransport.TryGetValue(d.DeviceId, out var tk) ? tk.ToWireString() : null,
                    (nowTs - d.LastSeen) < OnlineWindowSeconds))
                .OrderByDescending(d => d.IsOnline)
                .ThenByDescending(d => d.LastSeen)
                .ToList();
        }
    }

    /// <summary>Id, secret and name of every paired device; the WAN link opens envelopes with them.</summary>
    public List<(string Id, string Secret, string Name)> PairedSecrets()
    {
        lock (_lock) return _devices.Values.Select(d => (d.DeviceId, d.Secret, d.Name)).ToList();
    }

    public bool RemoveDevice(string deviceId)
    {
        bool removed;
        lock (_lock)
        {
            // Only an existing id clears state. Everything keyed by it goes, including every HTTP
            // nonce stored under "id:".
            removed = _devices.Remove(deviceId);
            if (removed)
            {
                _sessionKeys.Remove(deviceId);
                _replayWindows.Remove(deviceId);
                _serverSeq.Remove(deviceId);
                _serverSeqFloor.Remove(deviceId);
                _lastTransport.Remove(deviceId);
                _lastSeenPersisted.Remove(deviceId);
                string prefix = deviceId + ":";
                foreach (var k in _usedHttpNonces.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                    _usedHttpNonces.Remove(k);
                RebuildHashIndexLocked();
                // Rewrites devices.json synchronously so the removed secret is no longer on disk
                // once this returns.
                SaveDevicesLocked();
            }
        }
        if (removed)
        {
            try { DeviceRemoved?.Invoke(deviceId); } catch { }
            DevicesChanged?.Invoke();
        }
        return removed;
    }

    /// <summary>
    /// Reads the record under the lock and signs outside it. It returns null for an unknown device,
    /// and ClockSkewProof below follows the same pattern.
    /// </summary>
    public string? ServerProof(string deviceId, string nonce)
    {
        StoredDeviceRecord? rec;
        lock (_lock)
        {
            _devices.TryGetValue(deviceId, out rec);
        }
        return rec is null ? null : MRCrypto.SignServerProof(deviceId, nonce, rec.Secret);
    }

    public string? ClockSkewProof(string deviceId, string nonce, long serverTime)
    {
        StoredDeviceRecord? rec;
        lock (_lock)
        {
            _devices.TryGetValue(deviceId, out rec);
        }
        return rec is null ? null : MRCrypto.SignClockSkewProof(deviceId, nonce, serverTime, rec.Secret);
    }

    public (MRHmacStatus Status, StoredDeviceRecord? Record) VerifyHttpRequest(
        string deviceId,
        string timestamp,
        string method,
        string pathAndQuery,
        string signature,
        string? nonce = null,
        string? bodySha256 = null)
    {
        StoredDeviceRecord? rec;
        lock (_lock)
        {
            _devices.TryGetValue(deviceId, out rec);
        }

        if (rec is null)
        {
            // Unknown devices are reported as InvalidSecret rather than as a missing device.
            return (MRHmacStatus.InvalidSecret, null);
        }

        // A blank nonce or body hash counts as absent, which selects the no-nonce branch below.
        string? nonceIn = string.IsNullOrWhiteSpace(nonce) ? null : nonce.Trim();
        string? bodyHashIn = string.IsNullOrWhiteSpace(bodySha256) ? null : bodySha256.Trim();
        // The 300.0 passed here matches the lifetime given to stored nonces below.
        MRHmacStatus hmac = MRCrypto.VerifyControlRequest(
            deviceId, timestamp, method, pathAndQuery, signature, rec.Secret, null, 300.0, nonceIn, bodyHashIn);
        if (hmac != MRHmacStatus.Valid)
        {
            return (hmac, null);
        }

        double nowTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        if (nonceIn is not null)
        {
            string nk = $"{deviceId}:{nonceIn}";
            lock (_lock)
            {
                // Re-check under the same lock that gates _usedHttpNonces. Only a secret
                // snapshot taken before RemoveDevice is verified above; without this, an
                // in-flight request can repopulate the replay cache after delete and return 200.
                if (!_devices.TryGetValue(deviceId, out var cur) || cur.Secret != rec.Secret)
                {
                    return (MRHmacStatus.InvalidSecret, null);
                }

                // A nonce still inside its expiry is a replay. An expired entry does not block
                // reuse and is overwritten at the end of this block.
                if (_usedHttpNonces.TryGetValue(nk, out double expiry) && expiry >= nowTs)
                {
                    return (MRHmacStatus.InvalidSignature, null);
                }
                // Once the cache is full, expired entries are purged first. If all 4096 entries
                // are still live, even a correctly signed request is refused until some expire.
                if (_usedHttpNonces.Count >= MaxUsedHttpNonces)
                {
                    foreach (var k in _usedHttpNonces.Where(kv => kv.Value < nowTs).Select(kv => kv.Key).ToList())
                    {
                        _usedHttpNonces.Remove(k);
                    }

                    if (_usedHttpNonces.Count >= MaxUsedHttpNonces)
                    {
                        return (MRHmacStatus.InvalidSignature, null); // replay-guard storage exhausted
                    }
                }
                // Trace: timestamp "1700000000" stores an expiry of 1700000300.0. It is parsed
                // with the invariant culture, so the result does not depend on the machine's
                // locale.
                _usedHttpNonces[nk] = long.Parse(timestamp, CultureInfo.InvariantCulture) + 300.0;
            }
        }
        else
        {
            // No nonce on the wire = no replay protection from this client version.
            // Still require the current session secret — otherwise a revoked session
            // could keep replaying timestamp+signature.
            if (!IsCurrentSecret(deviceId, rec.Secret))
            {
                return (MRHmacStatus.InvalidSecret, null);
            }
        }

        // Updates LastSeen in memory on every valid request. The transport is left unchanged, and
        // a save is scheduled at most once per 60 seconds.
        TouchLastSeen(deviceId, null, nowTs);
        return (MRHmacStatus.Valid, rec);
    }

    /// <summary>
    /// For callers that do not need the frame's sequence number.
    /// </summary>
    public bool TryAuthenticateUdpFrame(
        ReadOnlySpan<byte> frame,
        MRTransportKind transport,
        out string deviceId,
        out MRPacket? packet)
        => TryAuthenticateUdpFrame(frame, transport, out deviceId, out packet, out _);

    public bool TryAuthenticateUdpFrame(
        ReadOnlySpan<byte> frame,
        MRTransportKind transport,
        out string deviceId,
        out MRPacket? packet,
        out ulong frameSeq)
    {
        deviceId = "";
        packet = null;
        frameSeq = 0;
        // Only the plaintext header is parsed here. It yields the device-id hash and seq used to
        // pick keys before any decryption.
        if (!MRFrameHeader.TryParse(frame, out var header))
        {
            return false;
        }

        string? matchedId = null;
        byte[]? key = null;
        bool replayAllowed = false;
        List<(string Id, byte[] Key, bool ReplayAllowed)>? candidates = null;

        lock (_lock)
        {
            // Frames whose hash matches no paired device are dropped without attempting
            // decryption.
            if (!_hashIndex.TryGetValue(header.DeviceIdHash, out var candidateIds) || candidateIds.Count == 0)
            {
                return false;
            }

            // Common paired-device path: one AEAD open.
            if (candidateIds.Count == 1)
            {
                string id = candidateIds[0];
                if (!_sessionKeys.TryGetValue(id, out var k))
                {
                    return false;
                }
                matchedId = id;
                key = k;
                // A missing window is treated as fresh but not stored. Storing happens only in
                // CommitAuthenticatedUdpFrame.
                var replay = _replayWindows.TryGetValue(id, out var rw) ? rw : new ReplayWindow();
                // A cheap pre-check only. The binding Accept happens at commit, so two threads
                // opening the same frame cannot both succeed.
                replayAllowed = replay.CanAccept(header.Seq);
            }
            else
            {
                // On a hash collision, each candidate's key and replay verdict are captured under
                // the lock, and the costly decryption attempts run after it is released.
                candidates = new List<(string Id, byte[] Key, bool ReplayAllowed)>(candidateIds.Count);
                foreach (string id in candidateIds)
                {
                    if (!_sessionKeys.TryGetValue(id, out var k))
                    {
                        continue;
                    }
                    var replay = _replayWindows.TryGetValue(id, out var rw) ? rw : new ReplayWindow();
                    candidates.Add((id, k, replay.CanAccept(header.Seq)));
                }
            }
        }

        if (matchedId is not null && key is not null)
        {
            if (!replayAllowed)
            {
                return false;
            }

            // Decryption runs outside the lock. The device may be removed or re-paired meanwhile,
            // which the commit step detects.
            if (!MRPacket.TryOpenFrame(
                    frame,
                    key,
                    MRPacketDirection.ClientToServer,
                    out _,
                    out var decoded))
            {
                return false;
            }

            if (decoded is null || !CommitAuthenticatedUdpFrame(
                    matchedId,
                    key,
                    header.Seq,
                    transport,
                    decoded,
                    out deviceId,
                    out packet))
            {
                return false;
            }

            frameSeq = header.Seq;
            return true;
        }

        if (candidates is null)
        {
            return false;
        }

        // The first candidate whose key opens the frame is taken. If its commit then fails, the
        // frame is rejected without trying the remaining keys.
        foreach (var (id, k, candidateReplayAllowed) in candidates)
        {
            if (!candidateReplayAllowed)
            {
                continue;
            }

            if (!MRPacket.TryOpenFrame(
                    frame,
                    k,
                    MRPacketDirection.ClientToServer,
                    out _,
                    out var decoded)
                || decoded is null)
            {
                continue;
            }

            if (!CommitAuthenticatedUdpFrame(id, k, header.Seq, transport, decoded, out deviceId, out packet))
            {
                return false;
            }

            frameSeq = header.Seq;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ordinal string comparison against the live record. It returns false once the device is
    /// removed or re-paired.
    /// </summary>
    internal bool IsCurrentSecret(string deviceId, string secret)
    {
        lock (_lock)
        {
            return _devices.TryGetValue(deviceId, out var cur) && cur.Secret == secret;
        }
    }

    private bool CommitAuthenticatedUdpFrame(
        string matchedId,
        byte[] key,
        ulong seq,
        MRTransportKind transport,
        MRPacket decoded,
        out string deviceId,
        out MRPacket? packet)
    {
        deviceId = "";
        packet = null;
        bool replayAccepted;
        bool lastSeenSaveScheduled = false;
        double nowTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        lock (_lock)
        {
            // Re-validates under the lock that the device still exists and that its key is the
            // very array used to decrypt. Removal or re-pairing after TryOpenFrame makes the frame
            // fail here.
            if (!_devices.TryGetValue(matchedId, out var liveRecord)
                || !_sessionKeys.TryGetValue(matchedId, out var liveKey)
                || !ReferenceEquals(liveKey, key))
            {
                return false;
            }

            var window = _replayWindows.TryGetValue(matchedId, out var rw) ? rw : new ReplayWindow();
            // Accept records the seq, so a duplicate frame decrypted concurrently by another
            // thread is accepted only once.
            replayAccepted = window.Accept(seq);
            if (replayAccepted)
            {
                // Writes the window back, which matters when it was created fresh above.
                _replayWindows[matchedId] = window;
                // LastSeen is replaced only after at least 2 seconds, which limits record copies
                // on busy streams.
                if (nowTs - liveRecord.LastSeen >= 2.0)
                {
                    _devices[matchedId] = liveRecord with { LastSeen = nowTs };
                }
                _lastTransport[matchedId] = transport;
                // A device with no cached save time counts from 0, so its first accepted frame
                // schedules a save.
                if (nowTs - (_lastSeenPersisted.TryGetValue(matchedId, out var cached) ? cached : 0) >= 60.0)
                {
                    _lastSeenPersisted[matchedId] = nowTs;
                    lastSeenSaveScheduled = true;
                }
            }
        }

        if (!replayAccepted)
        {
            return false;
        }

        if (lastSeenSaveScheduled)
        {
            // Scheduled after leaving the lock. The background task takes _lock itself to
            // snapshot.
            ScheduleAsyncDevicesSave();
        }

        deviceId = matchedId;
        packet = decoded;
        return true;
    }

    public ServerUdpContext? NextServerUdpContext(string deviceId)
    {
        // The clock is read before taking the lock and is used only when this process has issued
        // no seq to the device yet.
        ulong clockNow = MicrosecondEpoch();
        lock (_lock)
        {
            if (!_sessionKeys.TryGetValue(deviceId, out var key))
            {
                return null;
            }

            ulong seq;
            if (_serverSeq.TryGetValue(deviceId, out var last))
            {
                // Issued seqs step by 2 from an even start, so they stay even. Near the top of the
                // range it returns null rather than wrapping.
                if (last > ulong.MaxValue - 2UL)
                {
                    return null;
                }
                seq = last + 2UL;
            }
            else
            {
                ulong floor = _serverSeqFloor.TryGetValue(deviceId, out var f) ? f : 0UL;
                if (floor >= ulong.MaxValue - 1UL)
                {
                    return null;
                }

                // Trace: floor 1,700,000,001,000,000 with an earlier clock gives floor + 2 =
                // 1,700,000,001,000,002. The first seq after a restart is always strictly above
                // the saved floor.
                seq = AlignEven(Math.Max(clockNow, SaturatingAdd(floor, 2UL)));
            }

            _serverSeq[deviceId] = seq;
            bool floorDirty = false;
            // Once an issued seq reaches the floor, the floor moves to seq + 1,000,000. Stepping
            // by 2, that is one background save per 500,000 outgoing frames.
            if (seq >= (_serverSeqFloor.TryGetValue(deviceId, out var cf) ? cf : 0UL))
            {
                ulong newFloor = SaturatingAdd(seq, ServerSeqPersistStride);
                _serverSeqFloor[deviceId] = newFloor;
                // The in-memory floor advances even for an id with no record. Only an existing
                // record is updated and saved.
                if (_devices.TryGetValue(deviceId, out var rec))
                {
                    _devices[deviceId] = rec with { ServerSeqFloor = newFloor };
                    floorDirty = true;
                }
            }

            if (floorDirty)
            {
                ScheduleAsyncDevicesSave();
            }
            // Uses the cached hash, computing and caching it if RebuildHashIndexLocked has not yet
            // filled it.
            if (!_deviceIdHashes.TryGetValue(deviceId, out ulong hash))
            {
                hash = MRCrypto.DeviceIdHash(deviceId);
                _deviceIdHashes[deviceId] = hash;
            }
            return new ServerUdpContext(hash, key, seq);
        }
    }

    /// <summary>
    /// Unlike the UDP path, this always overwrites LastSeen. It returns silently for unknown ids
    /// and changes the transport only when one is given.
    /// </summary>
    private void TouchLastSeen(string deviceId, MRTransportKind? transport, double nowTs)
    {
        bool wantScheduleSave = false;
        lock (_lock)
        {
            if (!_devices.TryGetValue(deviceId, out var rec)) return;
            _devices[deviceId] = rec with { LastSeen = nowTs };
            if (transport is { } k) _lastTransport[deviceId] = k;
            if (nowTs - (_lastSeenPersisted.TryGetValue(deviceId, out var cached) ? cached : 0) >= 60.0)
            {
                _lastSeenPersisted[deviceId] = nowTs;
                wantScheduleSave = true;
            }
        }
        if (wantScheduleSave) ScheduleAsyncDevicesSave();
    }

    // Coalesces saves: at most one background save is pending at a time.
    // The flag is cleared and the snapshot taken under _lock; file I/O runs on the ThreadPool.
    private void ScheduleAsyncDevicesSave()
    {
        // Only the caller that flips the flag from 0 to 1 starts a task. Later calls return until
        // the task clears it.
        if (Interlocked.CompareExchange(ref _asyncSaveScheduled, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                List<(string Id, StoredDeviceRecord Rec, ulong Floor)> snapshot;
                long gen;
                lock (_lock)
                {
                    // The flag is cleared under the lock before the snapshot, so any change made
                    // after the snapshot schedules a fresh save instead of being lost.
                    Interlocked.Exchange(ref _asyncSaveScheduled, 0);
                    snapshot = _devices
                        .Select(kv => (kv.Key, kv.Value, _serverSeqFloor.TryGetValue(kv.Key, out var fl) ? fl : 0UL))
                        .ToList();
                    gen = ++_devicesSnapshotGen;
                }

                // File I/O runs outside _lock and is serialized with other writers by
                // _diskWriteLock; a newer synchronous save written meanwhile wins.
                PersistDevicesSnapshot(snapshot, gen);
            }
            catch
            {
                // Clears the flag if snapshotting throws, so later changes can still schedule a
                // save.
                Interlocked.Exchange(ref _asyncSaveScheduled, 0);
            }
        });
    }

    private void LoadFromDisk()
    {
        lock (_lock)
        {
            bool migratedSecretsInMemory = false;
            if (File.Exists(_devicesFile))
            {
                try
                {
                    string json = File.ReadAllText(_devicesFile);
                    // Property names come from the JsonPropertyName attributes on DiskDeviceEntry,
                    // so reading with MRJson.Options and writing with PrettyJsonOptions agree on
                    // keys.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, DiskDeviceEntry>>(json, MRJson.Options);
                    if (dict is not null)
                    {
                        foreach (var (id, entry) in dict)
                        {
                            // Entries that fail decryption or decoding are skipped, and the next
                            // save writes only the devices that loaded.
                            if (!TryUnprotectSecretFromDisk(entry.Secret, out string plainSecret, out bool wasLegacy))
                            {
                                continue;
                            }

                            if (!MRCrypto.TryDecodeSecret(plainSecret, out byte[] raw))
                            {
                                continue;
                            }

                            // Any legacy plaintext entry triggers an immediate save below, which
                            // rewrites every secret with DPAPI.
                            if (wasLegacy)
                            {
                                migratedSecretsInMemory = true;
                            }

                            string secret = plainSecret;
                            ulong floor = entry.ServerSeqFloor ?? 0UL;
                            _devices[id] = new StoredDeviceRecord(id, secret, entry.Name, entry.BoundAt, entry.LastSeen, floor);
                            // The key is derived from the decoded secret bytes here, and from the
                            // base64 string at pairing time.
                            _sessionKeys[id] = MRCrypto.DeriveUdpSessionKey(raw);
                            _replayWindows[id] = new ReplayWindow();
                            // A floor of 0 is left out of _serverSeqFloor, so the next
                            // NextServerUdpContext starts from the clock alone.
                            if (floor > 0UL)
                            {
                                _serverSeqFloor[id] = floor;
                            }
                            // Seeds the save throttle with the stored time, so the next save after
                            // a restart waits for 60 seconds of new activity.
                            _lastSeenPersisted[id] = entry.LastSeen;
                        }
                        RebuildHashIndexLocked();
                    }
                }
                catch
                {
                    // ignore corrupt file
                }
            }

            if (migratedSecretsInMemory)
            {
                SaveDevicesLocked();
            }

            if (File.Exists(_pairFile))
            {
                try
                {
                    string json = File.ReadAllText(_pairFile);
                    var rec = JsonSerializer.Deserialize<PairingTokenRecord>(json, MRJson.Options);
                    // Only an unused, unexpired record is restored, along with its failed PIN
                    // count.
                    if (rec is { Used: false } && !rec.IsExpired())
                    {
                        _activePairing = rec;
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>Caller must hold <see cref="_lock"/>; writes the current devices to disk synchronously.</summary>
    private void SaveDevicesLocked()
    {
        // Floors are taken from _serverSeqFloor rather than from each record, since that
        // dictionary is what NextServerUdpContext advances.
        var snapshot = _devices.Select(kv => (
                kv.Key,
                kv.Value,
                _serverSeqFloor.TryGetValue(kv.Key, out var fl) ? fl : 0UL))
            .ToList();
        PersistDevicesSnapshot(snapshot, ++_devicesSnapshotGen);
    }

    /// <summary>Writes <paramref name="snapshot"/> to devices.json unless a newer one was written; concurrent writers are serialized by <see cref="_diskWriteLock"/>.</summary>
    private void PersistDevicesSnapshot(List<(string Id, StoredDeviceRecord Rec, ulong Floor)> snapshot, long gen)
    {
        // Each call re-encrypts every secret, so the file never holds plaintext even when it was
        // loaded from a legacy one.
        lock (_diskWriteLock)
        {
            if (gen < _devicesPersistedGen) return;
            _devicesPersistedGen = gen;
            try
            {
                var dict = new Dictionary<string, DiskDeviceEntry>(snapshot.Count);
                foreach (var (id, rec, floor) in snapshot)
                {
                    dict[id] = new DiskDeviceEntry
                    {
                        Secret = ProtectSecretForDisk(rec.Secret),
                        Name = rec.Name,
                        BoundAt = rec.BoundAt,
                        LastSeen = rec.LastSeen,
                        ServerSeqFloor = floor > 0UL ? floor : null,
                    };
                }

                // Any failure here, including a DPAPI error, leaves the previous devices.json in
                // place.
                WriteFileAtomic(_devicesFile, JsonSerializer.Serialize(dict, PrettyJsonOptions));
            }
            catch
            {
                // Best-effort persistence. In-memory pairing stays valid.
            }
        }
    }

    /// <summary>
    /// JSON shape of each devices.json value, keyed by device id in the enclosing dictionary.
    /// </summary>
    private sealed class DiskDeviceEntry
    {
        [JsonPropertyName("secret")] public string Secret { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("bound_at")] public double BoundAt { get; set; }
        [JsonPropertyName("last_seen")] public double LastSeen { get; set; }

        /// <summary>Persisted server_seq high-water band (not wall-clock LastSeen).</summary>
        [JsonPropertyName("server_seq_floor")] public ulong? ServerSeqFloor { get; set; }
    }

    /// <summary>Caller must hold <see cref="_lock"/>; writes pair.json synchronously.</summary>
    private void SavePairingLocked(PairingTokenRecord rec)
    {
        // Serializes the whole pairing record under the disk lock, so it never interleaves with a
        // devices.json write.
        lock (_diskWriteLock)
        {
            try
            {
                WriteFileAtomic(_pairFile, JsonSerializer.Serialize(rec, PrettyJsonOptions));
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Same directory + unique tmp name, then <see cref="File.Move(string,string,bool)"/> with overwrite.
    /// Avoids a torn <c>devices.json</c> if the process dies mid-write.
    /// </summary>
    private static void WriteFileAtomic(string path, string contents)
    {
        // The temporary name is the target path plus ".tmp." and 8 hex characters, which keeps it
        // in the same folder and unique per write.
        string tmp = path + ".tmp." + Guid.NewGuid().ToString("N")[..8];
        try
        {
            File.WriteAllText(tmp, contents);
            // The move replaces the target in one step, so a reader sees either the old file or
            // the complete new one.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Removes the partial temporary file, then rethrows so the caller's own catch decides
            // what to do.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
                // best-effort cleanup
            }

            throw;
        }
    }

    /// <summary>
    /// Indented output for readability. Property names still follow the JsonPropertyName
    /// attributes.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Rebuilt from scratch over all ids after each pairing or removal. Colliding hashes share one
    /// list, in dictionary enumeration order.
    /// </summary>
    private void RebuildHashIndexLocked()
    {
        _hashIndex.Clear();
        _deviceIdHashes.Clear();
        foreach (string id in _devices.Keys)
        {
            ulong hash = MRCrypto.DeviceIdHash(id);
            _deviceIdHashes[id] = hash;
            if (!_hashIndex.TryGetValue(hash, out var ids))
            {
                _hashIndex[hash] = ids = new List<string>(1);
            }
            ids.Add(id);
        }
    }

    /// <summary>
    /// Millisecond time scaled to microseconds, so consecutive values differ by multiples of 1000.
    /// Example: 1,700,000,000,123 ms gives 1,700,000,000,123,000. A clock at or before 1970 yields
    /// 2.
    /// </summary>
    private static ulong MicrosecondEpoch()
    {
        long msSinceEpoch1970 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (msSinceEpoch1970 <= 0) return 2UL;
        return (ulong)(msSinceEpoch1970 * 1000L);
    }

    /// <summary>
    /// Clamps instead of wrapping. For example, ulong.MaxValue - 5 plus 10 returns ulong.MaxValue.
    /// </summary>
    private static ulong SaturatingAdd(ulong a, ulong b)
    {
        return a > ulong.MaxValue - b ? ulong.MaxValue : a + b;
    }

    /// <summary>
    /// Forces an even value of at least 2. Inputs 0 and 1 give 2, 7 gives 8, and ulong.MaxValue,
    /// which is odd, gives ulong.MaxValue - 1.
    /// </summary>
    private static ulong AlignEven(ulong val)
    {
        if (val < 2UL) return 2UL;
        if ((val & 1UL) == 0UL) return val;
        return val == ulong.MaxValue ? ulong.MaxValue - 1UL : val + 1UL;
    }
}
