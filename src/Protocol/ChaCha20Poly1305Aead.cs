/*
 * Implements ChaCha20-Poly1305 authenticated encryption with all state held in stack spans and
 * structs. Encrypt and TryDecrypt each derive a one-time Poly1305 key from ChaCha20 block 0. They
 * XOR the data with keystream blocks starting at counter 1. The tag is computed over the AAD and
 * the ciphertext, so decryption can check it before any plaintext is produced. Poly1305State holds
 * a 130-bit accumulator as five 26-bit limbs, updated one 16-byte block at a time, and Finish
 * reduces it and adds the pad. Scratch buffers that held key material are zeroed in finally
 * blocks.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Security.Cryptography;

namespace HiddenPadWin.Protocol;

/// <summary>
/// RFC 8439 ChaCha20-Poly1305 AEAD.
/// </summary>
public static class ChaCha20Poly1305Aead
{
    /// <summary>
    /// Byte lengths fixed by the AEAD: 256-bit key, 96-bit nonce, 128-bit tag.
    /// </summary>
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;

    /// <summary>
    /// Throws ArgumentException on any wrong buffer length. The ciphertext span must be exactly as
    /// long as the plaintext, because no tag is appended to it; the tag goes to its own span.
    /// </summary>
    public static void Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce,
                               ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
                               ReadOnlySpan<byte> aad = default)
    {
        if (key.Length != KeySize) throw new ArgumentException("Key must be 32 bytes.", nameof(key));
        if (nonce.Length != NonceSize) throw new ArgumentException("Nonce must be 12 bytes.", nameof(nonce));
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("Ciphertext length mismatch.", nameof(ciphertext));
        if (tag.Length != TagSize) throw new ArgumentException("Tag must be 16 bytes.", nameof(tag));

        Span<byte> firstBlock = stackalloc byte[64];
        try
        {
            // Only the first 32 bytes of this 64-byte block are used, as the one-time Poly1305 key
            // (r then s).
            ChaCha20Block(key, 0, nonce, firstBlock);
            // OpenSSH 与 RFC 8439 AEAD 都把计数器 0 保留给 Poly1305 密钥块；加密从 1 开始。
            ChaCha20Xor(key, 1, nonce, plaintext, ciphertext);
            // The tag covers the ciphertext, not the plaintext, which is what lets TryDecrypt
            // check it without decrypting first.
            ComputeAeadTag(firstBlock[..KeySize], aad, ciphertext, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstBlock);
        }
    }

    /// <summary>
    /// Reports wrong lengths as false instead of throwing, so a caller sees a bad length and a bad
    /// tag the same way.
    /// </summary>
    public static bool TryDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce,
                                  ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
                                  Span<byte> plaintext, ReadOnlySpan<byte> aad = default)
    {
        if (key.Length != KeySize || nonce.Length != NonceSize || tag.Length != TagSize ||
            plaintext.Length != ciphertext.Length)
            return false;

        Span<byte> firstBlock = stackalloc byte[64];
        Span<byte> expected = stackalloc byte[TagSize];
        try
        {
            ChaCha20Block(key, 0, nonce, firstBlock);
            // 必须先验证再解密，避免把未认证数据暴露给调用方。
            ComputeAeadTag(firstBlock[..KeySize], aad, ciphertext, expected);
            // A constant-time compare keeps the time taken from revealing how many leading tag
            // bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(expected, tag))
            {
                // On failure the output buffer is wiped, so a caller that ignores the return value
                // still gets no partial data.
                plaintext.Clear();
                return false;
            }

            ChaCha20Xor(key, 1, nonce, ciphertext, plaintext);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstBlock);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// The standard add-rotate-xor quarter round; the rotations of 16, 12, 8 and 7 and their order
    /// are fixed by the cipher.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        a += b; d = BitOperations.RotateLeft(d ^ a, 16);
        c += d; b = BitOperations.RotateLeft(b ^ c, 12);
        a += b; d = BitOperations.RotateLeft(d ^ a, 8);
        c += d; b = BitOperations.RotateLeft(b ^ c, 7);
    }

    /// <summary>
    /// ChaCha20 核心：生成一个 64 字节密钥流块。
    /// 前 4 个常量为 "expand 32-byte k"；密钥、计数器和 96 bit nonce 按 RFC 8439 位置写入。
    /// </summary>
    private static void ChaCha20Block(ReadOnlySpan<byte> key, uint counter,
                                      ReadOnlySpan<byte> nonce, Span<byte> output)
    {
        // ChaCha20 4×4 状态矩阵：
        //   [  Constant (4)       ]
        //   [  Key (8)            ]
        //   [  Counter + Nonce (4)]
        // RFC 8439 规定 Nonce 占据矩阵 Word 13, 14, 15 (12 字节)。
        uint key0 = BinaryPrimitives.ReadUInt32LittleEndian(key[..4]);
        // Key words are read little-endian, so key bytes 4..7 become word 1 with byte 4 as its
        // lowest byte.
        uint key1 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(4, 4));
        uint key2 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(8, 4));
        uint key3 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(12, 4));
        uint key4 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(16, 4));
        uint key5 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(20, 4));
        uint key6 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(24, 4));
        uint key7 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(28, 4));
        uint nonce0 = BinaryPrimitives.ReadUInt32LittleEndian(nonce[..4]);
        uint nonce1 = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(4, 4));
        uint nonce2 = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(8, 4));
        uint constant0 = 0x61707865;
        uint constant1 = 0x3320646E;
        uint constant2 = 0x79622D32;
        uint constant3 = 0x6B206574;

        uint x0 = constant0, x1 = constant1, x2 = constant2, x3 = constant3;
        uint x4 = key0, x5 = key1, x6 = key2, x7 = key3;
        uint x8 = key4, x9 = key5, x10 = key6, x11 = key7;
        // Word 12 is a 32-bit block counter, so one key/nonce pair can produce at most 2^32 blocks
        // of keystream.
        uint x12 = counter, x13 = nonce0, x14 = nonce1, x15 = nonce2;

        // 10 次双轮 (20 rounds), 每次双轮包含一个列轮和一个对角线轮
        for (int i = 0; i < 10; i++)
        {
            QuarterRound(ref x0, ref x4, ref x8, ref x12);
            QuarterRound(ref x1, ref x5, ref x9, ref x13);
            QuarterRound(ref x2, ref x6, ref x10, ref x14);
            QuarterRound(ref x3, ref x7, ref x11, ref x15);
            // The second half of each double round mixes the diagonals (0,5,10,15 and so on) so
            // every word affects every other.
            QuarterRound(ref x0, ref x5, ref x10, ref x15);
            QuarterRound(ref x1, ref x6, ref x11, ref x12);
            QuarterRound(ref x2, ref x7, ref x8, ref x13);
            QuarterRound(ref x3, ref x4, ref x9, ref x14);
        }

        // Adding the initial state back in after the rounds is required; without it the block
        // could be inverted to recover the key.
        ReadOnlySpan<uint> outputWords =
        [
            x0 + constant0, x1 + constant1, x2 + constant2, x3 + constant3,
            x4 + key0, x5 + key1, x6 + key2, x7 + key3,
            x8 + key4, x9 + key5, x10 + key6, x11 + key7,
            x12 + counter, x13 + nonce0, x14 + nonce1, x15 + nonce2
        ];
        for (int i = 0; i < 16; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(output.Slice(i * 4, 4), outputWords[i]);
    }

    /// <summary>
    /// Processes the input in 64-byte slices with one new block per slice. For example, 100 bytes
    /// use counter 1 for bytes 0..63 and counter 2 for the remaining 36, of which only 36 keystream
    /// bytes are used.
    /// </summary>
    private static void ChaCha20Xor(ReadOnlySpan<byte> key, uint initialCounter,
                                    ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> input, Span<byte> output)
    {
        Span<byte> keystreamBlock = stackalloc byte[64];
        uint counter = initialCounter;
        int offset = 0;
        while (offset < input.Length)
        {
            // The counter increments after each block, so each keystream block gets a distinct
            // counter value.
            ChaCha20Block(key, counter++, nonce, keystreamBlock);
            int chunk = Math.Min(keystreamBlock.Length, input.Length - offset);
            for (int i = 0; i < chunk; i++)
                output[offset + i] = (byte)(input[offset + i] ^ keystreamBlock[i]);
            offset += chunk;
        }
        // The last keystream block is wiped before returning because it is secret material still
        // on the stack.
        CryptographicOperations.ZeroMemory(keystreamBlock);
    }

    // RFC 8439 AEAD 将密文长度追加在末尾；AEAD 封装层不解析 AAD，调用方自行传入缓冲。
    private static unsafe void ComputeAeadTag(ReadOnlySpan<byte> otk, ReadOnlySpan<byte> aad,
                                              ReadOnlySpan<byte> ciphertext, Span<byte> tag)
    {
        // The state is a mutable struct held in a local, so every Update and Finish acts on this
        // one copy; passing it by value would fork the accumulator.
        var mac = new Poly1305State(otk);
        Span<byte> padding = stackalloc byte[TagSize];
        padding.Clear();

        // RFC 8439 §2.8：各字段都补到 16 字节边界，最后追加 AAD/密文两个 64 位长度。
        if (!aad.IsEmpty)
        {
            mac.Update(aad);
            // Pads to the next multiple of 16. A 5-byte AAD gives (16 - 5) & 15 = 11 zero bytes; a
            // 32-byte AAD gives (16 - 0) & 15 = 0.
            int padding0 = (TagSize - (aad.Length & 15)) & 15;
            if (padding0 > 0) mac.Update(padding[..padding0]);
        }

        // Skipping empty fields is equivalent to updating with nothing, because a zero-length
        // field needs no padding.
        if (!ciphertext.IsEmpty)
        {
            mac.Update(ciphertext);
            int padding1 = (TagSize - (ciphertext.Length & 15)) & 15;
            if (padding1 > 0) mac.Update(padding[..padding1]);
        }

        Span<byte> lengths = stackalloc byte[TagSize];
        BinaryPrimitives.WriteUInt64LittleEndian(lengths[..8], (ulong)aad.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(lengths[8..], (ulong)ciphertext.Length);
        // The 16-byte length block is always included, so even empty AAD and empty ciphertext
        // produce a tag over one block.
        mac.Update(lengths);
        mac.Finish(tag);
    }

    /// <summary>
    /// Poly1305 标准 26-bit limb 累加器：r 预 clamp，key32[16..32] 用于最终 mod 2^128 加法。
    /// 消息以 16 字节为单位累加到 h；Finish 完成最后一个不足 16 字节的块并执行条件减 p。
    /// `h` 状态在 `_h0..._h4` 成员中维护，保持增量 API（调用方可以分段 `Update`）。
    /// </summary>
    private struct Poly1305State
    {
        /// <summary>
        /// The clamped r split into five 26-bit limbs; the masks also clear the bits the Poly1305
        /// clamp requires to be zero.
        /// </summary>
        private readonly uint _r0;
        private readonly uint _r1;
        private readonly uint _r2;
        private readonly uint _r3;
        private readonly uint _r4;
        // 2^130 ≡ 5 (mod p)，s1..s4 预计算 r*5。
        private readonly uint _s1;
        private readonly uint _s2;
        private readonly uint _s3;
        private readonly uint _s4;
        /// <summary>
        /// s, the second half of the one-time key, is kept as four 32-bit words and added only at
        /// Finish.
        /// </summary>
        private readonly uint _pad0;
        private readonly uint _pad1;
        private readonly uint _pad2;
        private readonly uint _pad3;
        // 累加器状态：每个 limb 26 bit。
        private uint _h0;
        private uint _h1;
        private uint _h2;
        private uint _h3;
        private uint _h4;
        // 不足 16 字节的尾部缓存，_leftover 为已缓存字节数。
        private Block16 _buffer;
        private int _leftover;

        public Poly1305State(ReadOnlySpan<byte> key32)
        {
            _r0 = BinaryPrimitives.ReadUInt32LittleEndian(key32[..4]) & 0x3ffffff;
            // Limb i starts at bit 26*i. Reading from byte offset 3 and shifting right by 2 gives
            // bit 26 for limb 1, and the same pattern continues for the other limbs.
            _r1 = (BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(3, 4)) >> 2) & 0x3ffff03;
            _r2 = (BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(6, 4)) >> 4) & 0x3ffc0ff;
            _r3 = (BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(9, 4)) >> 6) & 0x3f03fff;
            _r4 = (BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(12, 4)) >> 8) & 0x00fffff;
            _s1 = _r1 * 5;
            _s2 = _r2 * 5;
            _s3 = _r3 * 5;
            _s4 = _r4 * 5;
            _pad0 = BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(16, 4));
            _pad1 = BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(20, 4));
            _pad2 = BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(24, 4));
            _pad3 = BinaryPrimitives.ReadUInt32LittleEndian(key32.Slice(28, 4));
            _h0 = _h1 = _h2 = _h3 = _h4 = 0;
            _buffer = default;
            _leftover = 0;
        }

        /// <summary>
        /// Calls can be split at any byte boundary with the same result. For example, updating with
        /// 20 bytes and then 12 bytes processes one block, buffers 4 bytes, then completes and
        /// processes a second block.
        /// </summary>
        public void Update(scoped ReadOnlySpan<byte> data)
        {
            int offset = 0;
            // Takes a span over the inline buffer field of this struct instance, so the writes
            // land in the stored state.
            Span<byte> buffer = _buffer;
            if (_leftover > 0)
            {
                int want = Math.Min(TagSize - _leftover, data.Length);
                data[..want].CopyTo(buffer[_leftover..]);
                _leftover += want;
                offset += want;
                // If the new data still does not complete the buffered block, the method returns
                // early and the bytes stay buffered.
                if (_leftover < TagSize)
                    return;
                ProcessBlock(buffer, isFinalPartial: false);
                _leftover = 0;
            }

            while (data.Length - offset >= TagSize)
            {
                ProcessBlock(data.Slice(offset, TagSize), isFinalPartial: false);
                offset += TagSize;
            }

            if (offset < data.Length)
            {
                // The tail is always shorter than 16 bytes here, so it fits in the buffer, which
                // was emptied just above.
                data[offset..].CopyTo(buffer);
                _leftover = data.Length - offset;
            }
        }

        /// <summary>
        /// Poly1305 增量累加：h = (h + block) * r mod (2^130 - 5)。
        /// 展开为 26-bit limb 乘法（中间值走 64-bit 累加，再做进位传播整理）。
        /// `isFinalPartial` 仅在 Finish 最后非整块时为 true —— 此时不加 2^128 高位。
        /// </summary>
        private void ProcessBlock(scoped ReadOnlySpan<byte> block, bool isFinalPartial)
        {
            // Limb 4 starts at bit 104, so setting bit 24 of it sets bit 128, which is the 2^128
            // marker added to every full block.
            uint hibit = isFinalPartial ? 0u : 1u << 24;

            // 将 16 字节块按 26-bit 切片加到累加器上。
            uint t0 = _h0 + (BinaryPrimitives.ReadUInt32LittleEndian(block[..4]) & 0x3ffffff);
            uint t1 = _h1 + ((BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(3, 4)) >> 2) & 0x3ffffff);
            uint t2 = _h2 + ((BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(6, 4)) >> 4) & 0x3ffffff);
            uint t3 = _h3 + ((BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(9, 4)) >> 6) & 0x3ffffff);
            // The top limb takes the remaining 24 bits of the block by shift alone; no mask is
            // needed because only 32 bits were read.
            uint t4 = _h4 + ((BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(12, 4)) >> 8) | hibit);

            // 乘法：t = t * r。
            // m0 = t0*r0 + t1*s4 + t2*s3 + t3*s2 + t4*s1
            // m1 = t0*r1 + t1*r0 + t2*s4 + t3*s3 + t4*s2
            // m2 = t0*r2 + t1*r1 + t2*r0 + t3*s4 + t4*s3
            // m3 = t0*r3 + t1*r2 + t2*r1 + t3*r0 + t4*s4
            // m4 = t0*r4 + t1*r3 + t2*r2 + t3*r1 + t4*r0
            ulong m0 = (ulong)t0 * _r0 + (ulong)t1 * _s4 + (ulong)t2 * _s3 + (ulong)t3 * _s2 + (ulong)t4 * _s1;
            ulong m1 = (ulong)t0 * _r1 + (ulong)t1 * _r0 + (ulong)t2 * _s4 + (ulong)t3 * _s3 + (ulong)t4 * _s2;
            ulong m2 = (ulong)t0 * _r2 + (ulong)t1 * _r1 + (ulong)t2 * _r0 + (ulong)t3 * _s4 + (ulong)t4 * _s3;
            ulong m3 = (ulong)t0 * _r3 + (ulong)t1 * _r2 + (ulong)t2 * _r1 + (ulong)t3 * _r0 + (ulong)t4 * _s4;
            ulong m4 = (ulong)t0 * _r4 + (ulong)t1 * _r3 + (ulong)t2 * _r2 + (ulong)t3 * _r1 + (ulong)t4 * _r0;

            // 两阶段进位：先向上传播 26-bit 进位，再乘 5 折 2^130 ≡ 5 回头部。
            uint carry = (uint)(m0 >> 26);
            _h0 = (uint)m0 & 0x3ffffff;
            m1 += carry;
            carry = (uint)(m1 >> 26);
            _h1 = (uint)m1 & 0x3ffffff;
            m2 += carry;
            carry = (uint)(m2 >> 26);
            _h2 = (uint)m2 & 0x3ffffff;
            m3 += carry;
            carry = (uint)(m3 >> 26);
            _h3 = (uint)m3 & 0x3ffffff;
            m4 += carry;
            carry = (uint)(m4 >> 26);
            _h4 = (uint)m4 & 0x3ffffff;
            // (carry << 2) + carry is carry * 5, which folds the overflow above 2^130 back into
            // limb 0.
            _h0 += (carry << 2) + carry;
            carry = _h0 >> 26;
            _h0 &= 0x3ffffff;
            // Limb 1 may still exceed 26 bits after this; Finish does the full carry pass before
            // it compares with p.
            _h1 += carry;
        }

        public void Finish(scoped Span<byte> mac)
        {
            if (_leftover > 0)
            {
                // Poly1305 padding 绝不能额外 +2^128：尾块用 0x01 marker。
                Span<byte> buffer = _buffer;
                // A short final block gets a single 0x01 byte right after its data, which stands
                // in for the 2^128 bit a full block would get.
                buffer[_leftover] = 0x01;
                for (int i = _leftover + 1; i < TagSize; i++)
                    buffer[i] = 0;
                ProcessBlock(buffer, isFinalPartial: true);
                _leftover = 0;
            }

            uint h0_ = _h0;
            uint h1_ = _h1;
            uint h2_ = _h2;
            uint h3_ = _h3;
            uint h4_ = _h4;

            // The carry pass starts at limb 1 because ProcessBlock already normalized limb 0 and
            // may have left a small carry in limb 1.
            uint c = h1_ >> 26;
            h1_ = h1_ & 0x3ffffff;
            h2_ = h2_ + c;
            c = h2_ >> 26;
            h2_ &= 0x3ffffff;
            h3_ = h3_ + c;
            c = h3_ >> 26;
            h3_ &= 0x3ffffff;
            h4_ = h4_ + c;
            c = h4_ >> 26;
            h4_ &= 0x3ffffff;
            h0_ = h0_ + (c << 2) + c;
            c = h0_ >> 26;
            h0_ &= 0x3ffffff;
            h1_ = h1_ + c;

            // Computes g = h + 5 - 2^130, which equals h - p. Subtracting 1 << 26 from the top
            // limb removes the 2^130 term.
            uint g0 = h0_ + 5;
            c = g0 >> 26;
            g0 &= 0x3ffffff;
            uint g1 = h1_ + c;
            c = g1 >> 26;
            g1 &= 0x3ffffff;
            uint g2 = h2_ + c;
            c = g2 >> 26;
            g2 &= 0x3ffffff;
            uint g3 = h3_ + c;
            c = g3 >> 26;
            g3 &= 0x3ffffff;
            uint g4 = h4_ + c - (1u << 26);

            // 若 h >= 2^130-5，g4 不下溢；掩码只在需要 mod 时选择 g。
            uint mask = (g4 >> 31) - 1;
            g0 &= mask;
            g1 &= mask;
            g2 &= mask;
            g3 &= mask;
            g4 &= mask;
            mask = ~mask;
            h0_ = (h0_ & mask) | g0;
            h1_ = (h1_ & mask) | g1;
            h2_ = (h2_ & mask) | g2;
            h3_ = (h3_ & mask) | g3;
            h4_ = (h4_ & mask) | g4;

            // Packs the five 26-bit limbs into four 32-bit words. Bits at and above 2^128 are
            // dropped because the tag is taken mod 2^128.
            h0_ = h0_ | (h1_ << 26);
            h1_ = (h1_ >> 6) | (h2_ << 20);
            h2_ = (h2_ >> 12) | (h3_ << 14);
            h3_ = (h3_ >> 18) | (h4_ << 8);

            // Poly1305 尾巴 Tag = h + s (mod 2^128)；s 直接拼 _pad0.._pad3 小端 32-bit。
            ulong full = (ulong)h0_ + _pad0;
            h0_ = (uint)full;
            // The carry out of each 32-bit addition is passed up to the next word; the carry out
            // of the top word is dropped, which is the mod 2^128.
            full = (ulong)h1_ + _pad1 + (full >> 32);
            h1_ = (uint)full;
            full = (ulong)h2_ + _pad2 + (full >> 32);
            h2_ = (uint)full;
            full = (ulong)h3_ + _pad3 + (full >> 32);
            h3_ = (uint)full;

            BinaryPrimitives.WriteUInt32LittleEndian(mac[..4], h0_);
            BinaryPrimitives.WriteUInt32LittleEndian(mac.Slice(4, 4), h1_);
            BinaryPrimitives.WriteUInt32LittleEndian(mac.Slice(8, 4), h2_);
            BinaryPrimitives.WriteUInt32LittleEndian(mac.Slice(12, 4), h3_);
        }
    }

    // Poly1305 尾部缓冲，内联在结构体中避免堆分配。
    [InlineArray(16)]
    private struct Block16
    {
        private byte _element0;
    }
}
