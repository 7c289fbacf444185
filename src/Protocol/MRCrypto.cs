/*
 * Provides the protocol's static crypto, rooted in a random 32-byte device secret carried as
 * base64. Pairing first checks the phone's P-256 public key. It then agrees a secret with a fresh
 * server key and seals the device secret under an HKDF key bound to the device id and code. From
 * the device secret, HKDF with separate salts yields a UDP session key and a WAN key. UDP packets
 * use a nonce built from direction and sequence number, while the WAN key seals nonce-prefixed
 * envelopes and names the host topic. Control requests and the pong and clock-skew proofs are
 * HMAC-SHA256 under the raw secret, checked with fixed-time comparison after CR/LF screening.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace HiddenPadWin.Protocol;

/// <summary>
/// Shared wire crypto: UDP AEAD (ChaCha20-Poly1305 + direction-separated nonce)
/// and HMAC-signed control requests.
/// </summary>
public static class MRCrypto
{
    /// <summary>The number of HMAC bytes kept for a WAN topic.</summary>
    private const int WanTopicDigestBytes = 12;

    /// <summary>HKDF salt for the UDP session key.</summary>
    private static readonly byte[] HkdfSalt = Encoding.UTF8.GetBytes("MacRemote-UDP-Salt-v2");

    /// <summary>Default HKDF info for the UDP session key.</summary>
    private static readonly byte[] HkdfDefaultInfo = Encoding.UTF8.GetBytes("MacRemote-UDP-SessionKey-v2");

    /// <summary>HKDF salt for the pair seal.</summary>
    private static readonly byte[] PairSealSalt = Encoding.UTF8.GetBytes("HiddenPad-PairSeal-v2");

    /// <summary>HKDF salt and info for the WAN key.</summary>
    private static readonly byte[] WanKeySalt = Encoding.UTF8.GetBytes("HiddenPad-WAN-Salt-v1");
    /// <summary>
    /// Distinct salt and info strings per purpose keep the UDP and WAN keys unrelated although both
    /// come from the same device secret, so any edit to these strings changes every derived key.
    /// </summary>
    private static readonly byte[] WanKeyInfo = Encoding.UTF8.GetBytes("HiddenPad-WAN-Key-v1");

    // MARK: Secret & device identity

    /// <summary>NIST P-256 prime and curve constant `b` for on-curve public-key validation.</summary>
    private static readonly BigInteger P256Prime = new(
        Convert.FromHexString("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF"),
        isUnsigned: true,
        isBigEndian: true);
    /// <summary>
    /// Used only by IsValidClientPublicKey to test y² = x³ − 3x + b (mod p) before a client point
    /// is imported.
    /// </summary>
    private static readonly BigInteger P256B = new(
        Convert.FromHexString("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B"),
        isUnsigned: true,
        isBigEndian: true);

    /// <summary>
    /// 32 bytes from the cryptographic RNG encode to a 44-character base64 string, exactly the
    /// shape TryDecodeSecret and DecodeSecret accept.
    /// </summary>
    public static string GenerateSecretBase64()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Six-digit pairing PIN.</summary>
    public static string GeneratePairingPin()
        => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>X9.63 uncompressed P-256 point (65 bytes, on-curve).</summary>
    public static bool IsValidClientPublicKey(string? clientPubBase64)
    {
        // Null, empty or whitespace input is rejected before decoding; otherwise the string is
        // trimmed, so surrounding whitespace is tolerated.
        if (string.IsNullOrWhiteSpace(clientPubBase64))
        {
            return false;
        }

        try
        {
            var pub = Convert.FromBase64String(clientPubBase64.Trim());
            // Only the 65-byte uncompressed form is accepted: a 0x04 prefix, then 32-byte X and
            // 32-byte Y, both big-endian; a compressed 33-byte point fails here.
            if (pub.Length != 65 || pub[0] != 0x04)
            {
                return false;
            }

            // Validate on-curve, then import.
            var x = new BigInteger(pub.AsSpan(1, 32), isUnsigned: true, isBigEndian: true);
            var y = new BigInteger(pub.AsSpan(33, 32), isUnsigned: true, isBigEndian: true);
            // Coordinates must be field elements below p, and (0,0) is refused outright.
            if (x >= P256Prime || y >= P256Prime || (x.IsZero && y.IsZero))
            {
                return false;
            }

            var yy = (y * y) % P256Prime;
            // BigInteger remainder keeps the sign of the dividend, so subtracting 3x can leave a
            // negative value; the correction below folds it back into [0, p) before comparing.
            var xxx = (x * x % P256Prime * x - 3 * x + P256B) % P256Prime;
            if (xxx.Sign < 0)
            {
                xxx += P256Prime;
            }

            // A point whose y² differs from x³ − 3x + b modulo p is not on P-256 and is refused
            // without reaching the platform import.
            if (yy != xxx)
            {
                return false;
            }

            // The import is a second check: if the platform rejects the parameters it throws, and
            // the catch below turns that into false; the key object itself is discarded.
            using var ecdh = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = pub[1..33],
                    Y = pub[33..65],
                },
            });
            return true;
        }
        catch
        {
            // Any failure, including malformed base64, maps to false rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// Seals the device secret for a pairing client (ECDH P-256 + ChaCha20-Poly1305).
    /// </summary>
    public static (string ServerPubBase64, string BoxBase64)? SealPairingSecret(
        string secret,
        string deviceId,
        string code,
        string? clientPubBase64)
    {
        // Declared outside the try so the finally block can wipe whichever of the three buffers
        // were allocated before a failure.
        byte[]? shared = null;
        byte[]? wrapKey = null;
        byte[]? plain = null;
        // A missing key or empty secret yields null, the same result as every later failure.
        if (string.IsNullOrWhiteSpace(clientPubBase64) || string.IsNullOrEmpty(secret))
        {
            return null;
        }

        try
        {
            var clientRaw = Convert.FromBase64String(clientPubBase64);
            // Only length and prefix are checked here; an off-curve point is left to the import
            // below, whose exception becomes null.
            if (clientRaw.Length != 65 || clientRaw[0] != 0x04)
            {
                return null;
            }

            using var clientKey = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = clientRaw[1..33],
                    Y = clientRaw[33..65],
                },
            });

            // A fresh server key pair per call makes the agreement ephemeral; only its public half
            // leaves this method.
            using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            shared = server.DeriveRawSecretAgreement(clientKey.PublicKey);
            // Binding device id and pairing code into the HKDF info means the client derives the
            // same wrap key only with the same id and code; id "pad1" and code "123456" give the
            // info "pad1:123456".
            var unwrapInfo = Encoding.UTF8.GetBytes(deviceId + ":" + code);
            wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, PairSealSalt, unwrapInfo);

            // nonce(12) + ciphertext + Poly1305 tag(16).
            var nonce = RandomNumberGenerator.GetBytes(ChaCha20Poly1305Aead.NonceSize);
            plain = Encoding.UTF8.GetBytes(secret);
            // The sealed layout is nonce ‖ ciphertext ‖ tag; a 44-character base64 secret gives 12
            // + 44 + 16 = 72 bytes.
            var sealedBytes = new byte[nonce.Length + plain.Length + ChaCha20Poly1305Aead.TagSize];
            // The random 12 bytes act as the nonce and are stored in front so the receiver can
            // read them back.
            Buffer.BlockCopy(nonce, 0, sealedBytes, 0, nonce.Length);
            ChaCha20Poly1305Aead.Encrypt(
                wrapKey,
                nonce,
                plain,
                sealedBytes.AsSpan(nonce.Length, plain.Length),
                sealedBytes.AsSpan(nonce.Length + plain.Length, ChaCha20Poly1305Aead.TagSize),
                aad: default);

            var serverParams = server.ExportParameters(includePrivateParameters: false);
            // Each exported coordinate must be exactly 32 bytes to fill the fixed 65-byte X9.63
            // form; any other shape returns null rather than a malformed key.
            if (serverParams.Q.X is null || serverParams.Q.Y is null
                || serverParams.Q.X.Length != 32 || serverParams.Q.Y.Length != 32)
            {
                return null;
            }
            var serverRaw = new byte[65];
            serverRaw[0] = 0x04;
            Buffer.BlockCopy(serverParams.Q.X, 0, serverRaw, 1, 32);
            Buffer.BlockCopy(serverParams.Q.Y, 0, serverRaw, 33, 32);

            return (Convert.ToBase64String(serverRaw), Convert.ToBase64String(sealedBytes));
        }
        catch
        {
            return null;
        }
        finally
        {
            // Wiping in finally covers the success path and every early return or exception after
            // allocation.
            if (shared is not null)
            {
                CryptographicOperations.ZeroMemory(shared);
            }

            if (wrapKey is not null)
            {
                CryptographicOperations.ZeroMemory(wrapKey);
            }

            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public static string GeneratePairingToken(int byteCount = 24)
    {
        // Counts under 16 are raised to 16; the base64 is made URL-safe by swapping + and / for -
        // and _ and dropping = padding, so 24 bytes give 32 characters and 16 bytes give 22.
        var bytes = RandomNumberGenerator.GetBytes(Math.Max(16, byteCount));
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>Lowercase hex token (e.g. host id / ws_token).</summary>
    public static string GenerateHexToken(int byteCount = 32)
    {
        // byteCount is not clamped; each byte becomes two lowercase hex digits, so the default 32
        // yields 64 characters.
        var bytes = RandomNumberGenerator.GetBytes(byteCount);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool TryDecodeSecret(string? base64, out byte[] secret)
    {
        // Set to an empty array up front so callers get a non-null value on every false return.
        secret = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(base64))
        {
            return false;
        }

        try
        {
            var raw = Convert.FromBase64String(base64);
            // Exactly 32 decoded bytes are required; valid base64 of any other length is refused.
            if (raw.Length != 32)
            {
                return false;
            }

            secret = raw;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static byte[] DecodeSecret(string base64)
    {
        if (!TryDecodeSecret(base64, out var secret))
        {
            // Throws the same exception type as the key derivations, which TryOpenWanEnvelope
            // relies on when it catches CryptographicException around DeriveWanKey.
            throw new CryptographicException("Invalid device secret (expected 32-byte base64).");
        }

        return secret;
    }

    public static ulong DeviceIdHash(string deviceId)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(deviceId), hash);
        // The first 8 bytes of the SHA-256 digest are read big-endian, so the value is the same on
        // every machine regardless of CPU byte order.
        return BinaryPrimitives.ReadUInt64BigEndian(hash[..8]);
    }

    // MARK: UDP AEAD

    /// <summary>
    /// Derives the 32-byte ChaCha20-Poly1305 session key from the device secret via HKDF-SHA256.
    /// Pass a non-empty <paramref name="info"/> (e.g. the device id) for per-device domain
    /// separation; empty info uses the default fixed info.
    /// </summary>
    public static byte[] DeriveUdpSessionKey(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> info = default)
    {
        // Keys are derived only from a 32-byte secret; any other length throws instead of
        // producing a key.
        if (secret.Length != 32)
        {
            throw new CryptographicException("Invalid secret length.");
        }

        var key = new byte[32];
        // Empty info selects the fixed default, so passing an empty device id gives the same key
        // as passing nothing.
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            secret,
            key,
            HkdfSalt,
            info.IsEmpty ? HkdfDefaultInfo : info);
        return key;
    }

    /// <summary>Convenience overload taking the base64 secret string as it lives in the pairings store.</summary>
    public static byte[] DeriveUdpSessionKey(string secretBase64)
        => DeriveUdpSessionKey(DecodeSecret(secretBase64));

    /// <summary>
    /// WAN AEAD key derived from the device secret via HKDF-SHA256.
    /// </summary>
    public static byte[] DeriveWanKey(ReadOnlySpan<byte> secret)
    {
        if (secret.Length != 32)
        {
            throw new CryptographicException("Invalid secret length.");
        }

        var key = new byte[32];
        // Own salt and info make this key differ from the UDP session key derived from the same
        // secret.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, key, WanKeySalt, WanKeyInfo);
        return key;
    }

    /// <summary>
    /// Base64 overload; an invalid secret throws CryptographicException from DecodeSecret.
    /// </summary>
    public static byte[] DeriveWanKey(string secretBase64)
        => DeriveWanKey(DecodeSecret(secretBase64));

    /// <summary>
    /// WAN host-channel topic: `HMAC-SHA256(wanKey, "topic:" + hostId)` → `hp1-` + 12 bytes as hex.
    /// </summary>
    public static string DeriveWanTopic(ReadOnlySpan<byte> secret, string hostId)
    {
        // The topic is keyed by the WAN key rather than the raw secret, and that key is wiped in
        // finally whether or not hashing succeeds.
        var prk = DeriveWanKey(secret);
        try
        {
            Span<byte> topicDigest = stackalloc byte[32];
            // A null hostId is treated as empty, giving the message "topic:".
            HMACSHA256.HashData(prk, Encoding.UTF8.GetBytes("topic:" + (hostId ?? string.Empty)), topicDigest);
            // Only the first 12 of 32 HMAC bytes are kept, so a topic is "hp1-" followed by 24
            // lowercase hex digits, 28 characters in all.
            return "hp1-" + Convert.ToHexString(topicDigest[..WanTopicDigestBytes]).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(prk);
        }
    }

    public static string DeriveWanTopic(string secretBase64, string hostId)
        => DeriveWanTopic(DecodeSecret(secretBase64), hostId);

    /// <summary>Seal a WAN payload: `nonce(12) ‖ ciphertext ‖ tag`.</summary>
    public static byte[] SealWanEnvelope(
        ReadOnlySpan<byte> plaintext,
        string secretBase64,
        ReadOnlySpan<byte> aad = default,
        ReadOnlySpan<byte> nonce = default)
    {
        var key = DeriveWanKey(secretBase64);
        try
        {
            Span<byte> nonceBuf = stackalloc byte[ChaCha20Poly1305Aead.NonceSize];
            // With no nonce supplied a random one is drawn; a supplied nonce must be exactly 12
            // bytes and is copied in as is.
            if (nonce.IsEmpty)
            {
                RandomNumberGenerator.Fill(nonceBuf);
            }
            else
            {
                if (nonce.Length != ChaCha20Poly1305Aead.NonceSize)
                {
                    throw new ArgumentException("Nonce must be 12 bytes.", nameof(nonce));
                }

                nonce.CopyTo(nonceBuf);
            }

            // A 100-byte plaintext produces 12 + 100 + 16 = 128 bytes, the layout
            // TryOpenWanEnvelope splits back apart.
            var sealedBytes = new byte[ChaCha20Poly1305Aead.NonceSize + plaintext.Length + ChaCha20Poly1305Aead.TagSize];
            nonceBuf.CopyTo(sealedBytes);
            ChaCha20Poly1305Aead.Encrypt(
                key,
                nonceBuf,
                plaintext,
                sealedBytes.AsSpan(ChaCha20Poly1305Aead.NonceSize, plaintext.Length),
                sealedBytes.AsSpan(ChaCha20Poly1305Aead.NonceSize + plaintext.Length, ChaCha20Poly1305Aead.TagSize),
                aad);
            return sealedBytes;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static bool TryOpenWanEnvelope(
        ReadOnlySpan<byte> sealedEnvelope,
        string secretBase64,
        ReadOnlySpan<byte> aad,
        out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        const int overhead = ChaCha20Poly1305Aead.NonceSize + ChaCha20Poly1305Aead.TagSize;
        // Anything shorter than nonce plus tag (28 bytes) cannot be an envelope; exactly 28 bytes
        // opens to an empty plaintext.
        if (sealedEnvelope.Length < overhead)
        {
            return false;
        }

        byte[] key;
        try
        {
            // A bad secret surfaces as CryptographicException from DecodeSecret or DeriveWanKey
            // and is reported as plain false.
            key = DeriveWanKey(secretBase64);
        }
        catch (CryptographicException)
        {
            return false;
        }

        try
        {
            var ctLength = sealedEnvelope.Length - overhead;
            var pt = new byte[ctLength];
            // The aad must equal what the sealer passed, or the tag check fails.
            var ok = ChaCha20Poly1305Aead.TryDecrypt(
                key,
                sealedEnvelope[..ChaCha20Poly1305Aead.NonceSize],
                sealedEnvelope.Slice(ChaCha20Poly1305Aead.NonceSize, ctLength),
                sealedEnvelope[^ChaCha20Poly1305Aead.TagSize..],
                pt,
                aad);
            // On failure plaintext stays empty; the decrypt buffer is handed out only after
            // authentication succeeds.
            if (!ok)
            {
                return false;
            }

            plaintext = pt;
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static byte[] OpenWanEnvelope(
        ReadOnlySpan<byte> sealedEnvelope,
        string secretBase64,
        ReadOnlySpan<byte> aad = default)
    {
        // Throwing wrapper for callers that treat a bad envelope as exceptional.
        if (!TryOpenWanEnvelope(sealedEnvelope, secretBase64, aad, out var plaintext))
        {
            throw new CryptographicException("WAN envelope authentication or decryption failed.");
        }

        return plaintext;
    }

    // MARK: Control HMAC

    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(data, digest);
        // Lowercase 64-character hex of the SHA-256 digest.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Bytes fed into the HMAC, in the exact canonical format the server expects:
    ///   legacy: "{deviceId}:{timestamp}:{METHOD}:{pathAndQuery}"
    /// Pass <paramref name="nonce"/> or <paramref name="bodySha256"/> for the v2.1 format.
    /// </summary>
    public static string ControlSigningMessage(
        string deviceId,
        long timestamp,
        string method,
        string pathAndQuery,
        string? nonce = null,
        string? bodySha256 = null)
    {
        // The method is upper-cased so "post" and "POST" sign identically.
        var upper = method.ToUpperInvariant();
        // Either a nonce or a body hash switches to the newline-separated v2.1 form, writing the
        // missing one as an empty line: device "d", time 10, "get", "/x" and nonce "n" give
        // "v2.1\nd\n10\nGET\n/x\nn\n".
        if (!string.IsNullOrEmpty(nonce) || !string.IsNullOrEmpty(bodySha256))
        {
            return $"v2.1\n{deviceId}\n{timestamp}\n{upper}\n{pathAndQuery}\n{nonce ?? ""}\n{bodySha256 ?? ""}";
        }

        // Legacy form: the same inputs without nonce or body hash give "d:10:GET:/x".
        return $"{deviceId}:{timestamp}:{upper}:{pathAndQuery}";
    }

    /// <summary>
    /// Produce the base64 HMAC-SHA256 for a signed control request.
    /// </summary>
    public static string SignControlRequest(
        string deviceId,
        long timestamp,
        string method,
        string pathAndQuery,
        string secretBase64,
        string? nonce = null,
        string? bodySha256 = null)
    {
        // A malformed secret throws CryptographicException from DecodeSecret; the result is base64
        // of the 32-byte MAC, which VerifyControlRequest decodes and compares.
        var key = DecodeSecret(secretBase64);
        var message = ControlSigningMessage(deviceId, timestamp, method, pathAndQuery, nonce, bodySha256);
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message), mac);
        return Convert.ToBase64String(mac);
    }

    /// <summary>Server liveness proof: HMAC over "pong\n{deviceId}\n{nonce}".</summary>
    public static string? SignServerProof(string deviceId, string nonce, string secretBase64)
    {
        // Empty fields or CR/LF in them return null, since newlines separate fields in the signed
        // text and an embedded one could make two different inputs produce the same bytes.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(nonce)
            || ContainsCrLf(deviceId) || ContainsCrLf(nonce)
            || !TryDecodeSecret(secretBase64, out var secretBytes))
        {
            return null;
        }

        var message = Encoding.UTF8.GetBytes("pong\n" + deviceId + "\n" + nonce);
        Span<byte> proof = stackalloc byte[32];
        HMACSHA256.HashData(secretBytes, message, proof);
        return Convert.ToBase64String(proof);
    }

    /// <summary>Verify <see cref="SignServerProof"/> (fixed-time compare).</summary>
    public static bool VerifyServerProof(string deviceId, string nonce, string proofBase64, string secretBase64)
    {
        // Every malformed input returns false instead of throwing, so callers see one outcome for
        // all rejections.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(proofBase64)
            || ContainsCrLf(deviceId) || ContainsCrLf(nonce)
            || !TryDecodeSecret(secretBase64, out var secretBytes))
        {
            return false;
        }

        // The try begins after the secret is decoded, so the finally always has a buffer to wipe,
        // including on the early returns below.
        try
        {
            byte[] proof;
            try
            {
                proof = Convert.FromBase64String(proofBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            // An HMAC-SHA256 proof is 32 bytes; other lengths are rejected before the compare.
            if (proof.Length != 32)
            {
                return false;
            }

            var message = Encoding.UTF8.GetBytes("pong\n" + deviceId + "\n" + nonce);
            Span<byte> expected = stackalloc byte[32];
            HMACSHA256.HashData(secretBytes, message, expected);
            // FixedTimeEquals takes time independent of where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(proof, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>Clock-skew proof: HMAC over "skew\n{deviceId}\n{nonce}\n{serverTime}".</summary>
    public static string? SignClockSkewProof(string deviceId, string nonce, long serverTime, string secretBase64)
    {
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(nonce)
            || ContainsCrLf(deviceId) || ContainsCrLf(nonce)
            || !TryDecodeSecret(secretBase64, out var secretBytes))
        {
            return null;
        }

        try
        {
            // serverTime is inside the signed text, so the proof binds the reported time to this
            // device and nonce.
            var message = Encoding.UTF8.GetBytes($"skew\n{deviceId}\n{nonce}\n{serverTime}");
            Span<byte> proof = stackalloc byte[32];
            HMACSHA256.HashData(secretBytes, message, proof);
            return Convert.ToBase64String(proof);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>Verify <see cref="SignClockSkewProof"/> (fixed-time compare).</summary>
    public static bool VerifyClockSkewProof(
        string deviceId,
        string nonce,
        long serverTime,
        string proofBase64,
        string secretBase64)
    {
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(proofBase64)
            || ContainsCrLf(deviceId) || ContainsCrLf(nonce)
            || !TryDecodeSecret(secretBase64, out var secretBytes))
        {
            return false;
        }

        try
        {
            byte[] proof;
            try
            {
                proof = Convert.FromBase64String(proofBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            if (proof.Length != 32)
            {
                return false;
            }

            // Must build exactly the bytes SignClockSkewProof signs, or valid proofs fail.
            var message = Encoding.UTF8.GetBytes($"skew\n{deviceId}\n{nonce}\n{serverTime}");
            Span<byte> expected = stackalloc byte[32];
            HMACSHA256.HashData(secretBytes, message, expected);
            return CryptographicOperations.FixedTimeEquals(proof, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// Verify a signed control request: signature first (fixed-time compare), then timestamp skew.
    /// A non-finite or negative <paramref name="maxSkewSeconds"/> falls back to 300 seconds.
    /// </summary>
    public static MRHmacStatus VerifyControlRequest(
        string deviceId,
        string timestampString,
        string method,
        string pathAndQuery,
        string signatureBase64,
        string secretBase64,
        DateTimeOffset? now = null,
        double maxSkewSeconds = MRConstants.HmacMaxSkewSeconds,
        string? nonce = null,
        string? bodySha256 = null)
    {
        // Only an optional leading sign is allowed: "1700" and "-5" parse, while whitespace,
        // decimals or thousands separators give BadTimestamp.
        if (string.IsNullOrEmpty(timestampString)
            || !long.TryParse(timestampString, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var timestamp))
        {
            return MRHmacStatus.BadTimestamp;
        }

        // Secret problems are reported as InvalidSecret, apart from signature problems.
        if (!TryDecodeSecret(secretBase64, out var secretBytes))
        {
            return MRHmacStatus.InvalidSecret;
        }

        try
        {
            // Null fields become InvalidSignature rather than a NullReferenceException in the
            // checks below.
            if (string.IsNullOrEmpty(signatureBase64) || deviceId is null || method is null || pathAndQuery is null)
            {
                return MRHmacStatus.InvalidSignature;
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return MRHmacStatus.InvalidSignature;
            }

            // Nonce and body hash are screened only when present; deviceId, method and path are
            // always screened, in both message formats.
            if (signature.Length != 32
                || ContainsCrLf(deviceId) || ContainsCrLf(method) || ContainsCrLf(pathAndQuery)
                || (nonce is not null && ContainsCrLf(nonce))
                || (bodySha256 is not null && ContainsCrLf(bodySha256)))
            {
                return MRHmacStatus.InvalidSignature;
            }

            var message = ControlSigningMessage(deviceId, timestamp, method, pathAndQuery, nonce, bodySha256);
            Span<byte> expected = stackalloc byte[32];
            HMACSHA256.HashData(secretBytes, Encoding.UTF8.GetBytes(message), expected);
            // The signature is checked before the time, so a forged stale request reports
            // InvalidSignature and StaleTimestamp is returned only for an authentic request.
            if (!CryptographicOperations.FixedTimeEquals(signature, expected))
            {
                return MRHmacStatus.InvalidSignature;
            }

            // NaN, infinity or a negative limit fall back to 300 seconds; zero is kept as is.
            var skew = double.IsFinite(maxSkewSeconds) && maxSkewSeconds >= 0 ? maxSkewSeconds : MRConstants.HmacMaxSkewSeconds;
            var current = now ?? DateTimeOffset.UtcNow;
            // Milliseconds keep the fraction: with timestamp 1000, a current time of 1300.5 s
            // differs by 300.5 and gives StaleTimestamp, while 1300.0 s is still Valid; the absolute
            // value limits future timestamps the same way.
            return Math.Abs(current.ToUnixTimeMilliseconds() / 1000.0 - timestamp) > skew
                ? MRHmacStatus.StaleTimestamp
                : MRHmacStatus.Valid;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// Fixed 12-byte nonce: sender salt (4 BE) + monotonic sequence (8 BE).
    /// </summary>
    public static void BuildNonce(uint senderSalt, ulong seq, Span<byte> nonce12)
    {
        // nonce12 must hold at least 12 bytes: bytes 0–3 carry the salt and 4–11 the sequence,
        // both big-endian.
        BinaryPrimitives.WriteUInt32BigEndian(nonce12[..4], senderSalt);
        BinaryPrimitives.WriteUInt64BigEndian(nonce12[4..], seq);
    }

    /// <summary>Seal a plaintext with ChaCha20-Poly1305 → ciphertext ‖ tag (16-byte tag appended).</summary>
    public static byte[] Seal(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, MRPacketDirection direction, ulong seq, ReadOnlySpan<byte> aad = default)
    {
        Span<byte> nonce = stackalloc byte[12];
        // The direction value is the salt, so directions with different values never share a nonce
        // for a given seq under one key; a seq must not repeat within one direction.
        BuildNonce((uint)direction, seq, nonce);

        // Output is ciphertext ‖ 16-byte tag with no nonce, so the receiver must know seq and
        // direction to rebuild it; 40 plaintext bytes give 56.
        var ct = new byte[plaintext.Length + 16];
        ChaCha20Poly1305Aead.Encrypt(key, nonce, plaintext, ct.AsSpan(0, plaintext.Length), ct.AsSpan(plaintext.Length, 16), aad);
        return ct;
    }

    public static bool TryOpen(ReadOnlySpan<byte> ciphertextAndTag, ReadOnlySpan<byte> key, MRPacketDirection direction, ulong seq, ReadOnlySpan<byte> aad, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        // Input shorter than the tag is rejected; exactly 16 bytes opens to an empty plaintext.
        if (ciphertextAndTag.Length < 16)
        {
            return false;
        }

        var tagLength = 16;
        var ctLength = ciphertextAndTag.Length - tagLength;

        Span<byte> nonce = stackalloc byte[12];
        BuildNonce((uint)direction, seq, nonce);

        var pt = new byte[ctLength];
        // Direction and seq must match the sealer's, otherwise the rebuilt nonce differs and
        // authentication fails.
        var ok = ChaCha20Poly1305Aead.TryDecrypt(key, nonce, ciphertextAndTag[..ctLength], ciphertextAndTag[ctLength..], pt, aad);
        if (!ok)
        {
            return false;
        }

        plaintext = pt;
        return true;
    }

    /// <summary>
    /// Constant-time string comparison. Uses <see cref="CryptographicOperations.FixedTimeEquals"/>
    /// so the compare cost doesn't reveal how many leading bytes matched — important for HMAC and
    /// pairing-code checks.
    /// </summary>
    public static bool ConstantTimeEqual(string? a, string? b)
    {
        // Null on either side, including both, returns false.
        if (a is null || b is null)
        {
            return false;
        }

        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // Strings are compared as UTF-8 bytes; unequal lengths return false at once, and only
        // equal-length arrays reach the fixed-time compare.
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    /// <summary>
    /// Shared guard for fields joined into newline-separated signed messages.
    /// </summary>
    private static bool ContainsCrLf(string s)
        => s.IndexOfAny(['\r', '\n']) >= 0;
}
