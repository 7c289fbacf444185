/*
 * Runs the host's built-in self-test: one async entry point calls a fixed series of checks, and
 * each check appends a (name, passed, detail) row through a shared record delegate. Inline checks
 * here cover connection profiles, crypto known-answer vectors, wake-on-LAN packet building, HTTP
 * Range parsing, address classification, WAN JSON shape and audio endpoint access. Rows accumulate
 * in one list that lives only for the duration of the call. After the checks, the runner prints
 * each row and a summary of passed and failed rows and returns 1 if any row failed, otherwise 0.
 */
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Profiles;
using HiddenPadWin.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace HiddenPadWin.SelfTest
{
    // v1.0 self-test domain runners (part of SelfTestRunner).
    public static partial class SelfTestRunner
    {
        public static async Task<int> RunAllAsync()
        {
            // Holds every row in call order; the summary is counted from this list, so a check
            // that never calls record adds nothing to either total.
            var results = new List<(string Name, bool Passed, string Detail)>();
            // The same delegate is passed to every Verify method, which lets each helper report
            // any number of rows without returning a value.
            Action<string, bool, string> record = (name, passed, detail) => results.Add((name, passed, detail));
            // Each Verify check runs through Checked, so an exception inside one (a Windows-only
            // call on another system, say) becomes a failing row under that check's name and the
            // later checks still run; the catch below covers the inline checks.
            try
            {
                var release = AppProfile.Resolve("hiddenpad");
                var dev = AppProfile.Resolve("hiddenpad-dev");
                var current = AppProfile.CompileTimeDefault;
                // Release and dev profiles must differ in both ports and scheme, and only dev
                // carries a badge label; the release badge must be exactly empty.
                bool profilesOk = release.DefaultTcpPort == 19801 && release.DefaultUdpPort == 19802
                    && release.UriScheme == "hiddenpad" && release.TrackBadgeLabel == ""
                    && dev.DefaultTcpPort == 19811 && dev.DefaultUdpPort == 19812
                    && dev.UriScheme == "hiddenpad-dev" && dev.TrackBadgeLabel == "DEV";
                // Pass or fail depends only on the two resolved profiles; the compile-time default
                // appears in the detail text but is not compared against anything.
                record("DualTrackProfiles", profilesOk,
                    $"default={current.Id}({current.DefaultTcpPort}/{current.DefaultUdpPort},badge={current.TrackBadgeLabel}), release=hiddenpad(19801/19802), dev=hiddenpad-dev(19811/19812)");

                // From here down, the order of calls is the order of rows in the output. The
                // awaited checks run one at a time, so no two checks overlap.
                Checked(record, VerifyRfc8439Aead);
                Checked(record, VerifySwiftCryptoKitGoldenVectors);
                Checked(record, VerifyWanE2EEProtocolVector);
                Checked(record, VerifyWakeOnLanMagicPacket);
                Checked(record, VerifyHttpRangeParser);
                Checked(record, VerifyWanSecurityInvariants);
                await CheckedAsync(record, VerifyPipeReadAsync);

                // A probe body carrying both a timestamp and a request id, used to show that the
                // two fields are checked together.
                byte[] probe = Encoding.UTF8.GetBytes("{\"ts\":1000,\"reqId\":\"probe\"}");
                // Passes only if the matching id and time are accepted, while a different id, or
                // the same id with the time moved by 100, is rejected.
                record("WanProbeInnerIdentity",
                    RemoteWanService.IsValidProbe(probe, "probe", 1000L)
                    && !RemoteWanService.IsValidProbe(probe, "other", 1000L)
                    && !RemoteWanService.IsValidProbe(probe, "probe", 1100L),
                    "authenticated probe time and correlation");
                // Pairs at both ends of the long range that differ by 90 must be accepted, and a
                // difference of 91 rejected, so the window includes its edge. Pairs at opposite
                // extremes must be rejected, in either argument order, where a plain subtraction
                // would overflow.
                record("WanTimestampBounds",
                    MRConstants.IsFreshWanTimestamp(long.MaxValue, long.MaxValue - 90)
                    && MRConstants.IsFreshWanTimestamp(long.MinValue, long.MinValue + 90)
                    && !MRConstants.IsFreshWanTimestamp(long.MinValue, long.MaxValue)
                    && !MRConstants.IsFreshWanTimestamp(long.MaxValue, long.MinValue)
                    && !MRConstants.IsFreshWanTimestamp(91L, 0L),
                    "inclusive skew without signed overflow");

                Checked(record, VerifyV1PacketWhitelist);
                Checked(record, VerifyGamepadProtocolAndVigemContract);
                Checked(record, VerifyGamepadMailboxAndOnboardingPolicy);
                Checked(record, VerifyReplayWindow);
                Checked(record, VerifyKeyComboAndSurrogates);
                Checked(record, VerifyCursorPhysicsAndScroll);
                Checked(record, VerifyDpapiSecretStore);
                Checked(record, VerifyNativeUiaAndNetwork);
                Checked(record, VerifyWinFileMediaJsonContract);
                Checked(record, VerifyBugfixRegressionGuards);
                Checked(record, VerifyUipiEvidenceAndClickIntegrity);
                Checked(record, VerifyMixerCoalescingAndFinalFence);
                Checked(record, VerifyWinCursorTerrainSteppingAndUia);
                Checked(record, VerifyWinLocalTerrainFieldAndWire);
                Checked(record, VerifyWinEditModeAndNativeLiveRestore);
                Checked(record, VerifyUdpHotPathNonBlockingGuards);
                await CheckedAsync(record, VerifyDeepAuditRegressionsAsync);
                await CheckedAsync(record, VerifyMsixStoreCertificationGuardsAsync);
                await CheckedAsync(record, VerifyLiveServersAsync);
                await CheckedAsync(record, VerifyScreenCaptureAndRecordingMemoryReleaseAsync);

                // The using block disposes the audio engine right after one read. Only Available
                // decides the result; volume and mute are shown for information.
                using (var audio = new WasapiAudioEngine())
                {
                    var volume = audio.GetVolumeState();
                    // VolumeScalar is scaled to a percent and rounded, e.g. 0.42 shows as 42%.
                    record("WinAudioEndpointVolume", volume.Available,
                        $"endpointAvailable={volume.Available} (vol={Math.Round(volume.VolumeScalar * 100d)}%, muted={volume.IsMuted})");
                }
            }
            catch (Exception ex)
            {
                record("UnhandledException", false, ex.ToString());
            }

            // Counted after the try/catch, so an UnhandledException row is included among the
            // failures.
            foreach (var (name, passed, detail) in results)
                Console.WriteLine($"[{(passed ? "PASS" : "FAIL")}] {name}: {detail}");
            int failed = results.Count(r => !r.Passed);
            Console.WriteLine();
            // For example, 40 rows with 2 failures prints 38/40 PASSED, 2 FAILED.
            Console.WriteLine($"=== HIDDENPAD V1.0 SELF-TEST SUMMARY: {results.Count - failed}/{results.Count} PASSED, {failed} FAILED ===");
            // Any single failed row makes the exit code 1.
            return failed != 0 ? 1 : 0;
        }

        private static void VerifyRfc8439Aead(Action<string, bool, string> record)
        {
            // Fixed key, nonce, AAD and plaintext form a known-answer vector; the expected
            // ciphertext and tag must match byte for byte.
            var key = Convert.FromHexString("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f");
            var nonce = Convert.FromHexString("070000004041424344454647");
            var aad = Convert.FromHexString("50515253c0c1c2c3c4c5c6c7");
            var plain = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
            var expectedCt = Convert.FromHexString(
                "d31a8d34648e60db7b86afbc53ef7ec2a4aded51296e08fea9e2b5a736ee62d63dbea45e8ca9671282fafb69da92728b1a71de0a9e060b2905d6a5b67ecd3b3692ddbd7f2d778b8c9803aee328091b58fab324e4fad675945585808b4831d7bc3ff4def08e4b7a9de576d26586cec64b6116");
            var expectedTag = Convert.FromHexString("1ae10b594f09e26a7e902ecbd0600691");

            // Ciphertext and recovered-text buffers match the plaintext length, and the tag buffer
            // is 16 bytes, the sizes the Encrypt and TryDecrypt calls write into.
            var ct = new byte[plain.Length];
            var tag = new byte[16];
            var rt = new byte[plain.Length];
            ChaCha20Poly1305Aead.Encrypt(key, nonce, plain, ct, tag, aad);
            bool encMatch = ct.SequenceEqual(expectedCt) && tag.SequenceEqual(expectedTag);
            // Decryption must both report success and reproduce the original plaintext exactly.
            bool decOk = ChaCha20Poly1305Aead.TryDecrypt(key, nonce, ct, tag, rt, aad) && rt.SequenceEqual(plain);
            // The AAD is copied before flipping a bit, so the original array remains usable and
            // only the decrypt call below sees the changed data.
            var badAad = (byte[])aad.Clone();
            badAad[0] ^= 0x01;
            // Changing one AAD bit must make decryption fail, which shows the associated data is
            // covered by the tag even though it is not encrypted. rt is reused here, and its
            // contents are not checked afterward.
            bool tamperRejected = !ChaCha20Poly1305Aead.TryDecrypt(key, nonce, ct, tag, rt, badAad);
            record("RFC8439_ChaCha20Poly1305", encMatch && decOk && tamperRejected,
                $"encMatch={encMatch}, decOk={decOk}, tamperRejected={tamperRejected}");
        }

        private static async Task VerifyPipeReadAsync(Action<string, bool, string> record)
        {
            // A 32-byte key buffer for the frame reader; no complete frame is read in this test.
            byte[] key = new byte[32];
            using (var empty = new MemoryStream())
            {
                // An empty stream is a clean end between frames and must give null rather than
                // throw.
                var clean = await RemoteWanService.ReadPipeFrameAsync(empty, key);
                bool ok = clean == null;
                // Both inputs stop partway through a frame, one after 2 bytes and one after 5.
                foreach (var prefix in new[] { new byte[2], new byte[] { 0, 0, 0, 32, 1 } })
                {
                    using var incomplete = new MemoryStream(prefix);
                    // A truncated frame must throw EndOfStreamException; if the call returns
                    // normally the check fails, and any other exception type reaches the outer
                    // catch in RunAllAsync.
                    try { await RemoteWanService.ReadPipeFrameAsync(incomplete, key); ok = false; }
                    catch (EndOfStreamException) { }
                }
                record("WanPipeDistinguishesCleanEof", ok, "only EOF between complete frames finishes an upload");
            }
        }

        // ---------- SwiftCryptoKit ↔ C#(MRCrypto) 互通最终验收 ----------
        // iOS 原型 MRHiddenPadKit 与 C# MRCrypto 必须按比特一致；黄金值取自 Swift 端原型。
        private static void VerifySwiftCryptoKitGoldenVectors(Action<string, bool, string> record)
        {
            // Fixed expected outputs for a device-id hash, a derived session key, a sealed move
            // frame, two request signatures and a server proof, each compared exactly below.
            const ulong expectedHash = 16496872530449152142UL;
            const string expectedKeyHex = "0fd3397315e283d37a6572446ca90e3a798dac37a8864b763a281ae2345632cc";
            const string expectedC2sHex = "4d5202e4f0aa298a52388e00000000000003e979c7f896072880a562a99802ecf382efe73a40c5f81b6e8644dc18";
            const string drawerId = "0123456789abcdef0123456789abcdef";
            const string expectedSig = "yAKMjH9weqKHMsRI0Rse3GOdgYYJIKWrvqdgTp0Hl9g=";
            const string expectedSig21 = "FCLfAw+npluqVTlUz2q4qkKt4si52sIZYxV6eeJhF1Q=";
            const string expectedProof = "7eHYl8elnMcsvvS9MVQZO5+sHjxNOX//AVcz8YSmmOU=";

            ulong hash = MRCrypto.DeviceIdHash("IPHONE-16-PRO-001");
            var key = MRCrypto.DeriveUdpSessionKey("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=");
            // Convert.ToHexString returns uppercase, so both produced hex strings are lowercased
            // to match the lowercase constants.
            string keyHex = Convert.ToHexString(key).ToLowerInvariant();

            var move = new MRPacket.Move(7.5f, -3.25f, 8);
            // A Move packet is sealed with sequence 1001 in the client-to-server direction, using
            // the derived hash and key, and must reproduce the expected frame exactly.
            string c2sHex = Convert.ToHexString(move.SealFrame(hash, 1001UL, key, MRPacketDirection.ClientToServer))
                .ToLowerInvariant();

            // Opening uses the expected frame constant rather than the frame just produced, so
            // decoding is tested on its own. The header sequence and all three move fields must
            // come back unchanged.
            bool openOk = MRPacket.TryOpenFrame(
                Convert.FromHexString(expectedC2sHex),
                key, MRPacketDirection.ClientToServer, out var openedHeader, out var openedPacket)
                && openedHeader.Seq == 1001UL && openedPacket is MRPacket.Move dm
                && dm.Dx == 7.5f && dm.Dy == -3.25f && dm.DtMs == 8;

            // The body is hashed to SHA-256 hex before signing, so the extended signature below
            // covers the body's contents.
            string bodyVector = "{\"active\":true,\"mute_host\":false}";
            string bodyHash = MRCrypto.Sha256Hex(Encoding.UTF8.GetBytes(bodyVector));
            const string v2Nonce = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=";
            // Two signatures over the same request: the first uses the shorter parameter list, and
            // the second adds the drawer id and body hash, so each form is pinned to its own
            // expected value.
            string sigHex = MRCrypto.SignControlRequest(
                "IPHONE-16-PRO-001", 1732279200L, "POST", "/api/v2/speaker?x=1", v2Nonce);
            string sig21Hex = MRCrypto.SignControlRequest(
                "IPHONE-16-PRO-001", 1732279200L, "POST", "/api/v2/speaker?x=1", v2Nonce,
                drawerId, bodyHash);
            string responseProof = MRCrypto.SignServerProof(
                "IPHONE-16-PRO-001", drawerId, v2Nonce);

            bool ok = hash == expectedHash
                && keyHex == expectedKeyHex
                && c2sHex == expectedC2sHex
                && openOk
                && sigHex == expectedSig
                && sig21Hex == expectedSig21
                && responseProof == expectedProof;

            // The detail text omits the shorter-signature comparison, although that comparison is
            // part of ok.
            record("SwiftHiddenPadKit_BitForBit", ok,
                $"hash={hash == expectedHash}, hkdf={keyHex == expectedKeyHex}, "
                + $"c2sMove={c2sHex == expectedC2sHex}, "
                + $"hmacV21={sig21Hex == expectedSig21}, proof={responseProof == expectedProof}");
        }

        private static void VerifyWanE2EEProtocolVector(Action<string, bool, string> record)
        {
            const string expectedWanKeyHex = "9f4048bf8fea7d9ff3f9f67c990eb153049518e2bc53188475ee4c8fb1a4f6be";
            const string expectedTopic = "hp1-2120fee3562fdefdd90d3fea";
            const string expectedSealedB64 =
                "AAECAwQFBgcICQoLzumPor0ziGPJybSzYsZwGStxSs5wU4YBA9n8zpQtjAQRxlLzHzPMJEtxDoIKTvbZhZUOhmjnbKAG2pjMayBjYv88OH3D/bwLjiZiFZWZLkAlnN7+EIpB+wm3/iJVZgdVJrKWrxmynF9mCzg8UteTFrtlIt8k8o5yLGGppCfMaowLLkgrSQdIWDN5lQ==";
            const string expectedFingerprint = "51B3 4258 1390 8DDC";

            const string v2Nonce = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=";
            // The WAN key and topic are both derived from the same nonce string; the topic also
            // mixes in a host name.
            var wanKey = MRCrypto.DeriveWanKey(v2Nonce);
            string wanKeyHex = Convert.ToHexString(wanKey).ToLowerInvariant();
            string topic = MRCrypto.DeriveWanTopic(v2Nonce, "WAN-HOST-01");
            // Beyond matching the exact expected value, the topic must have the prefix hp1- and be
            // 28 characters in total.
            bool topicFormat = topic.StartsWith("hp1-", StringComparison.Ordinal) && topic.Length == 28;

            const string envelopePlain =
                "{\"reqId\":\"00112233445566778899aabbccddeeff\",\"ts\":1767225600,"
                + "\"method\":\"GET\",\"path\":\"/api/v2/status\",\"query\":\"\",\"headers\":{}}";
            // A fixed 12-byte seal nonce keeps the sealed output repeatable, so it can be compared
            // to a constant Base64 string. An empty span is passed for the additional data.
            var sealNonce = Convert.FromHexString("000102030405060708090a0b");
            var sealedEnvelope = MRCrypto.SealWanEnvelope(Encoding.UTF8.GetBytes(envelopePlain), v2Nonce,
                System.ReadOnlySpan<byte>.Empty, sealNonce);
            string sealedB64 = Convert.ToBase64String(sealedEnvelope);
            bool openOk = MRCrypto.TryOpenWanEnvelope(sealedEnvelope, v2Nonce, System.ReadOnlySpan<byte>.Empty, out var opened)
                && Encoding.UTF8.GetString(opened) == envelopePlain;
            // The sealed bytes are copied, and one bit of the last byte is flipped, so the
            // untouched envelope can still be used for the wrong-secret test.
            var tampered = (byte[])sealedEnvelope.Clone();
            tampered[^1] ^= 0x01;
            // Both tampered bytes and a nonce string that differs from v2Nonce only near its end
            // must be rejected.
            bool tamperRejected = !MRCrypto.TryOpenWanEnvelope(tampered, v2Nonce, System.ReadOnlySpan<byte>.Empty, out _)
                && !MRCrypto.TryOpenWanEnvelope(sealedEnvelope, "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh0=", System.ReadOnlySpan<byte>.Empty, out _);

            string fingerprint = RemoteWanService.ComputeKeyFingerprint(v2Nonce);
            bool ok = wanKeyHex == expectedWanKeyHex
                && topic == expectedTopic && topicFormat
                && sealedB64 == expectedSealedB64
                && openOk && tamperRejected
                && fingerprint == expectedFingerprint;
            record("WAN_E2EE_SwiftParityVector", ok,
                $"wanKey={wanKeyHex == expectedWanKeyHex}, topic={topic == expectedTopic}({topic}), sealed={sealedB64 == expectedSealedB64}, open={openOk}, tamper={tamperRejected}, fingerprint={fingerprint}({fingerprint == expectedFingerprint})");
        }
        private static void VerifyWakeOnLanMagicPacket(Action<string, bool, string> record)
        {
            bool magicOk = RemoteWanService.TryBuildMagicPacket("AA:BB:CC:DD:EE:FF", out var packet);
            // 102 bytes are 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC (6 + 16 × 6).
            bool shapeOk = magicOk && packet.Length == 102 && packet.Take(6).All(b => b == 0xFF);
            byte[] mac = { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };
            // Each of the 16 repeats is compared octet by octet, e.g. repeat r=2, octet i=3 is at
            // index 6+12+3 = 21 and must equal 0xDD.
            bool repeatOk = shapeOk && Enumerable.Range(0, 16).All(r =>
                Enumerable.Range(0, 6).All(i => packet[6 + r * 6 + i] == mac[i]));
            // Colon, dash and dotted-group notations, and both letter cases, must all give
            // byte-identical packets.
            bool altFormat = RemoteWanService.TryBuildMagicPacket("aa-bb-cc-dd-ee-ff", out var alt)
                && alt.SequenceEqual(packet);
            bool dotted = RemoteWanService.TryBuildMagicPacket("aabb.ccdd.eeff", out var dot)
                && dot.SequenceEqual(packet);
            // Rejected inputs: too few octets, a non-hex octet, the all-zero and all-0xFF
            // addresses, null, and empty.
            bool rejectsBad = !RemoteWanService.TryBuildMagicPacket("AA:BB:CC:DD:EE", out _)
                && !RemoteWanService.TryBuildMagicPacket("ZZ:BB:CC:DD:EE:FF", out _)
                && !RemoteWanService.TryBuildMagicPacket("00:00:00:00:00:00", out _)
                && !RemoteWanService.TryBuildMagicPacket("FF:FF:FF:FF:FF:FF", out _)
                && !RemoteWanService.TryBuildMagicPacket(null, out _)
                && !RemoteWanService.TryBuildMagicPacket("", out _);
            record("WakeOnLan_102ByteMagicPacket", shapeOk && repeatOk && altFormat && dotted && rejectsBad,
                $"len={(magicOk ? packet.Length : 0)}, header6FF={shapeOk}, mac16x={repeatOk}, dash={altFormat}, dotted={dotted}, rejectBad={rejectsBad}");
        }

        private static void VerifyHttpRangeParser(Action<string, bool, string> record)
        {
            // All cases except the last four run against a resource of 1,000,000 bytes.
            const long size = 1_000_000;
            var none = HttpControlServer.ParseRangeHeader(null, size);
            var blank = HttpControlServer.ParseRangeHeader("   ", size);
            var closed = HttpControlServer.ParseRangeHeader("bytes=0-99", size);
            var open = HttpControlServer.ParseRangeHeader("bytes=65536-", size);
            // A suffix range counts from the end, so -50 gives start 999950 and end 999999.
            var suffix = HttpControlServer.ParseRangeHeader("bytes=-50", size);
            // An end past the resource is clamped to size - 1, so 99999999 becomes 999999 while
            // the start stays 999990.
            var clamped = HttpControlServer.ParseRangeHeader("bytes=999990-99999999", size);
            // A start equal to the size is past the last byte and is reported as Unsatisfiable
            // rather than Malformed.
            var beyond416 = HttpControlServer.ParseRangeHeader("bytes=1000000-", size);
            // Inverted bounds, non-numeric values, multiple ranges and a non-bytes unit are all
            // required to be Malformed.
            var inverted = HttpControlServer.ParseRangeHeader("bytes=90-10", size);
            var hostile = HttpControlServer.ParseRangeHeader("bytes=abc-def", size);
            var multi = HttpControlServer.ParseRangeHeader("bytes=0-1,5-6", size);
            var otherUnit = HttpControlServer.ParseRangeHeader("items=0-1", size);
            var first = HttpControlServer.ParseRangeHeader("bytes=0-0", 1);
            // A suffix longer than the resource covers the whole resource: -999 on 10 bytes gives
            // 0 to 9.
            var overSuffix = HttpControlServer.ParseRangeHeader("bytes=-999", 10);
            var defaultSize = HttpControlServer.ParseRangeHeader(null, 0);
            // With a zero-byte resource, no header gives None, while even bytes=0-0 is
            // Unsatisfiable.
            var emptyFile = HttpControlServer.ParseRangeHeader("bytes=0-0", 0);
            bool ok =
                none.Status == HttpControlServer.RangeParseStatus.None
                && blank.Status == HttpControlServer.RangeParseStatus.None
                && closed.Status == HttpControlServer.RangeParseStatus.Satisfiable
                && closed.Start == 0 && closed.End == 99
                && open.Status == HttpControlServer.RangeParseStatus.Satisfiable
                && open.Start == 65536 && open.End == size - 1
                && suffix.Status == HttpControlServer.RangeParseStatus.Satisfiable
                && suffix.Start == size - 50 && suffix.End == size - 1
                && clamped.Status == HttpControlServer.RangeParseStatus.Satisfiable
                && clamped.Start == 999990 && clamped.End == size - 1
                && beyond416.Status == HttpControlServer.RangeParseStatus.Unsatisfiable
                && inverted.Status == HttpControlServer.RangeParseStatus.Malformed
                && hostile.Status == HttpControlServer.RangeParseStatus.Malformed
                && multi.Status == HttpControlServer.RangeParseStatus.Malformed
                && otherUnit.Status == HttpControlServer.RangeParseStatus.Malformed
                && first.Status == HttpControlServer.RangeParseStatus.Satisfiable && first.Start == 0 && first.End == 0
                && overSuffix.Status == HttpControlServer.RangeParseStatus.Satisfiable && overSuffix.Start == 0 && overSuffix.End == 9
                && defaultSize.Status == HttpControlServer.RangeParseStatus.None
                && emptyFile.Status == HttpControlServer.RangeParseStatus.Unsatisfiable;
            record("HTTP_Range_Parser", ok,
                $"closed={closed.Start}-{closed.End}, open={open.Start}-{open.End}, suffix={suffix.Start}-{suffix.End}, clamp={clamped.End}, 416={beyond416.Status}, malformed={hostile.Status}, first={first.Status}, overSuffix={overSuffix.Start}-{overSuffix.End}, zero={emptyFile.Status}");
        }

        private static void VerifyWanSecurityInvariants(Action<string, bool, string> record)
        {
            // A parse failure counts as a mismatch, so a bad address literal fails the check
            // instead of throwing.
            static bool Classify(string ip, bool expected)
            {
                try { return NetworkInterfaces.IsPrivateOrLoopback(IPAddress.Parse(ip)) == expected; }
                catch { return false; }
            }
            bool privateSetOk =
                Classify("127.0.0.1", true) && Classify("::1", true)
                && Classify("192.168.50.10", true) && Classify("10.1.2.3", true)
                && Classify("172.20.5.5", true) && Classify("172.32.0.1", false)
                && Classify("169.254.7.7", true) && Classify("fe80::1", true) && Classify("fd00::1", true)
                && Classify("8.8.8.8", false) && Classify("100.64.3.4", false)
                && Classify("2001:4860:4860::8888", false);

            // The response is built with a null argument and serialized with the shared JSON
            // options; the checks below require a headers object to appear anyway.
            string body = JsonSerializer.Serialize(
                new WANInnerResponse("req-1", 403, "application/json", null, "wan_lan_only"), MRJson.Options);
            bool present;
            bool objEmpty;
            int occurrences;
            using (var doc = JsonDocument.Parse(body))
            {
                present = doc.RootElement.TryGetProperty("headers", out var hdrEl);
                // Only the kind is tested here, not the key count; emptiness is checked later
                // through the round trip.
                objEmpty = present && hdrEl.ValueKind == JsonValueKind.Object;
                // Splitting on the quoted name counts how many times the property appears in the
                // raw text; exactly one is required.
                occurrences = body.Split("\"headers\"").Length - 1;
            }
            bool headersContract = objEmpty && occurrences == 1;

            bool roundTrip = false;
            bool legacyOk = false;
            try
            {
                // Deserializing the same text must give back status 403, the error code, and a
                // non-null Headers with zero entries.
                var parsed = JsonSerializer.Deserialize<WANInnerResponse>(body, MRJson.Options);
                roundTrip = parsed != null && parsed.Status == 403
                    && parsed.Error == "wan_lan_only" && parsed.Headers != null && parsed.Headers.Count == 0;
                // A body with no headers property must still deserialize with a non-null Headers.
                var legacyParsed = JsonSerializer.Deserialize<WANInnerResponse>(
                    "{\"reqId\":\"r2\",\"status\":200}", MRJson.Options);
                legacyOk = legacyParsed != null && legacyParsed.Status == 200
                    && legacyParsed.Headers != null;
            }
            catch
            {
                // legacyOk already starts false, so a throw from either deserialization fails the
                // row.
                roundTrip = false;
            }
            // The detail includes the serialized JSON so a failing shape can be read directly from
            // the output.
            record("WAN_Security_Invariants", privateSetOk && headersContract && roundTrip && legacyOk,
                $"privateClassify={privateSetOk}, headersPresent={present}, headersEmpty={objEmpty}, headersKeys={occurrences}, roundTrip={roundTrip}, legacyDecode={legacyOk}, json={body}");
        }
    }
}
