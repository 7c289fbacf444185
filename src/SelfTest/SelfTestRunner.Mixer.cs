/*
 * Verifies the mixer-control path with three groups of checks that feed one recorded result. The
 * first group drives WasapiAudioEngine.ApplyVolumeOrder with delegates that record each call,
 * checking whether scalar or mute is applied first and how failing HRESULTs are reported. The
 * second group checks UdpRealtimeServer's speaker endpoint eligibility and target selection
 * against a small in-memory endpoint table. The third group runs WinMixerControlDispatcher with
 * fake write callbacks and events that hold the brightness worker inside a write. This makes the
 * order of queued UDP values, an authoritative HTTP value, a late sequence number and relative
 * deltas predictable.
 */
using System.Net.Sockets;
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.SelfTest;

/// <summary>补充自测：混音器串行化（独立单线程 + 序号闸）、speaker 精确端点目标选择。</summary>
public static partial class SelfTestRunner
{
    /// <summary>
    /// 核对：①音量与静音的下发次序及失败报告；
    /// ②speaker 精确端点的地址资格与目标选择；
    /// ③亮度 UDP 连发合并、HTTP 最终值围栏、stale seq 丢弃、相对增量各只累计一次。
    /// 仅测本地合成路径（无真正 COM/端点），符合自测边界。
    /// </summary>
    private static void VerifyMixerCoalescingAndFinalFence(Action<string, bool, string> record)
    {
        // Named failure HRESULT returned by the fake setters; unchecked is needed because the hex
        // literal exceeds int.MaxValue, so the cast keeps the bit pattern as a negative int.
        const int E_ACCESSDENIED = unchecked((int)0x80070005);

        // === ① 音量下发次序：取消静音时 scalar 先、mute 后；静音时 mute 先、scalar 后 ===
        var opsUnmuteLow = new List<(string name, double? scalar, bool? mute)>();
        // Each delegate records its call and returns 0 (S_OK); scalars are rounded to 4 places so
        // the SequenceEqual checks below compare exact doubles.
        var resUnmuteLow = WasapiAudioEngine.ApplyVolumeOrder(
            0.05, false,
            s => { opsUnmuteLow.Add(("scalar", Math.Round(s, 4), null)); return 0; },
            m => { opsUnmuteLow.Add(("mute", null, m)); return 0; });

        var opsMuteDown = new List<(string name, double? scalar, bool? mute)>();
        var resMuteDown = WasapiAudioEngine.ApplyVolumeOrder(
            0d, true,
            s => { opsMuteDown.Add(("scalar", Math.Round(s, 4), null)); return 0; },
            m => { opsMuteDown.Add(("mute", null, m)); return 0; });

        // scalar 返回失败 HRESULT：整体报告失败文案
        var opsScalarFail = new List<(string name, double? scalar, bool? mute)>();
        // The mute delegate here records nothing, so the expected list shows only that the scalar
        // call was made and the failure was reported without needing the mute step.
        var resScalarFail = WasapiAudioEngine.ApplyVolumeOrder(
            0.05, false,
            s => { opsScalarFail.Add(("scalarFail", Math.Round(s, 4), null)); return E_ACCESSDENIED; },
            m => { return 0; });

        // mute 返回失败 HRESULT：同样报告失败文案
        var resMuteFail = WasapiAudioEngine.ApplyVolumeOrder(
            0.25, false, _ => 0, _ => E_ACCESSDENIED);

        // ① 补强：较高音量取消静音、静音归零
        var opsSFalseUnmute = new List<(string name, double? scalar, bool? mute)>();
        var resSFalseUnmute = WasapiAudioEngine.ApplyVolumeOrder(
            0.84, false,
            s => { opsSFalseUnmute.Add(("scalar", Math.Round(s, 4), null)); return 0; },
            m => { opsSFalseUnmute.Add(("mute", null, m)); return 0; });

        var opsSFalseMute = new List<(string name, double? scalar, bool? mute)>();
        var resSFalseMute = WasapiAudioEngine.ApplyVolumeOrder(
            0d, true,
            s => { opsSFalseMute.Add(("scalar", Math.Round(s, 4), null)); return 0; },
            m => { opsSFalseMute.Add(("mute", null, m)); return 0; });

        // 只下发 mute：S_FALSE 视为成功，失败 HRESULT 报告失败
        var resNoEndpoint = WasapiAudioEngine.ApplyVolumeOrder(
            null, false, _ => 0, _ => 1);
        // Same null-scalar call as the S_FALSE case above but with a real failure code, so only
        // the mute result decides the outcome.
        var resNoEndpointBr = WasapiAudioEngine.ApplyVolumeOrder(
            null, false, _ => 0, _ => E_ACCESSDENIED);

        // A volume above zero with mute false must record scalar then mute(false); a volume of
        // zero with mute true must record mute(true) then scalar; either failing setter must give
        // ok false with a non-empty reason.
        var orderOk =
            resUnmuteLow.ok && resUnmuteLow.reason is null &&
            opsUnmuteLow.SequenceEqual(new[]
            {
                ("scalar", (double?)0.05, (bool?)null),
                ("mute", (double?)null, (bool?)false),
            }) &&
            resMuteDown.ok && resMuteDown.reason is null &&
            opsMuteDown.SequenceEqual(new[]
            {
                ("mute", (double?)null, (bool?)true),
                ("scalar", (double?)0d, (bool?)null),
            }) &&
            !resScalarFail.ok && !string.IsNullOrEmpty(resScalarFail.reason) &&
            opsScalarFail.SequenceEqual(new[]
            {
                ("scalarFail", (double?)0.05, (bool?)null),
            }) &&
            !resMuteFail.ok && !string.IsNullOrEmpty(resMuteFail.reason);

        // Repeats the ordering checks with 0.84 in place of 0.05, and adds the mute-only pair:
        // HRESULT 1 must count as success with a null reason, while the failure code must not.
        var independentOk =
            resSFalseUnmute.ok && resSFalseUnmute.reason is null &&
            opsSFalseUnmute.SequenceEqual(new[]
            {
                ("scalar", (double?)0.84, (bool?)null),
                ("mute", (double?)null, (bool?)false),
            }) &&
            resSFalseMute.ok && resSFalseMute.reason is null &&
            opsSFalseMute.SequenceEqual(new[]
            {
                ("mute", (double?)null, (bool?)true),
                ("scalar", (double?)0d, (bool?)null),
            }) &&
            resNoEndpoint.ok && resNoEndpoint.reason is null &&
            !resNoEndpointBr.ok && !string.IsNullOrEmpty(resNoEndpointBr.reason);

        // ② speaker 精确端点：LAN/USB、IPv6 link-local、loopback 放行，
        // 中继、公网 IPv4/IPv6、CGNAT 及流状态下注册端点拒绝
        var nowSt = DateTimeOffset.UtcNow;
        // Sample addresses paired with the eligibility expectations below; only the IPAddress
        // values matter, and every endpoint uses port 19802.
        var lanAddr = System.Net.IPAddress.Parse("192.168.50.10");
        var linkAddr = System.Net.IPAddress.Parse("169.254.10.2");
        var v6Addr = System.Net.IPAddress.Parse("fe80::1");
        var v6ULA = System.Net.IPAddress.Parse("240e:390:1234::1");
        var pubAddr = System.Net.IPAddress.Parse("8.8.8.8");
        var cgnatAddr = System.Net.IPAddress.Parse("100.96.144.36");

        // The first four calls must be true and the rest false; the last two reuse the LAN
        // address, so the Relay transport alone, or a true third argument alone, is enough to
        // reject it.
        var eligibleFlags =
            UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, lanAddr, false) &&
            UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Usb, linkAddr, false) &&
            UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, v6Addr, false) &&
            UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, System.Net.IPAddress.Loopback, false) &&
            !UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, v6ULA, false) &&
            !UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, pubAddr, false) &&
            !UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, cgnatAddr, false) &&
            !UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Relay, lanAddr, false) &&
            !UdpRealtimeServer.IsEligibleLocalSpeakerEndpoint(MRTransportKind.Lan, lanAddr, true);

        // Endpoint table keyed by device id, with the tuple layout TrySelectLocalSpeakerTarget
        // expects; a null send callback marks an entry with no send delegate.
        var endpoints = new Dictionary<string, (System.Net.IPEndPoint remote, MRTransportKind transport, DateTimeOffset lastSeenUtc, Action<byte[]>? send)>
        {
            ["dev-owner"] = (new System.Net.IPEndPoint(lanAddr, 19802), MRTransportKind.Lan, nowSt, null),
            ["dev-other"] = (new System.Net.IPEndPoint(linkAddr, 19802), MRTransportKind.Usb, nowSt, null),
        };
        // The cutoff is 30 seconds before nowSt and both entries were last seen at nowSt, so
        // freshness does not decide these cases; selection must return the requested owner id and
        // its exact endpoint.
        var selected = UdpRealtimeServer.TrySelectLocalSpeakerTarget(
            "dev-owner", endpoints, nowSt.AddSeconds(-30), out var selDeviceId, out var selEp);
        // The null-forgiving operator is used on selEp because it is only dereferenced after
        // selected is true.
        var selectOk = selected && selDeviceId == "dev-owner" && selEp!.Equals(new System.Net.IPEndPoint(lanAddr, 19802));

        // 缺失/空 deviceId 不选目标
        var missNoTarget = !UdpRealtimeServer.TrySelectLocalSpeakerTarget(null, endpoints, nowSt.AddSeconds(-30), out _, out _) &&
                            !UdpRealtimeServer.TrySelectLocalSpeakerTarget("", endpoints, nowSt.AddSeconds(-30), out _, out _);
        // 公网 IPv6 端点不可选
        endpoints["dev-owner"] = (new System.Net.IPEndPoint(v6ULA, 19802), MRTransportKind.Lan, nowSt, null);
        // Despite the variable name, this case keeps the entry fresh and only swaps in the v6ULA
        // address, which the eligibility check above rejects.
        var staleRejected = !UdpRealtimeServer.TrySelectLocalSpeakerTarget("dev-owner", endpoints, nowSt.AddSeconds(-30), out _, out _);
        // 中继端点（带发送回调）不可选
        endpoints["dev-owner"] = (new System.Net.IPEndPoint(lanAddr, 19802), MRTransportKind.Relay, nowSt, bytes => { });
        // The LAN address is restored but the transport is Relay and a send callback is set, so
        // rejection must come from the transport and callback rather than the address.
        var duringStreamRejected = !UdpRealtimeServer.TrySelectLocalSpeakerTarget("dev-owner", endpoints, nowSt.AddSeconds(-30), out _, out _);

        var speakerOk = eligibleFlags && selectOk && missNoTarget && staleRejected && duringStreamRejected;

        var volOrderOk = orderOk && independentOk && speakerOk;

        // ③ 真实 WinMixerControlDispatcher 路径：
        // 亮度 UDP 连发合并、HTTP 最终值围栏；不依赖本机 COM。
        var briWrites = new List<double>();
        // Shared sinks filled by the dispatcher's worker and the test thread; each write is done
        // under a lock on the list, and the checks below read them after the worker is idle.
        var volWrites = new List<(double vol, bool mute)>();
        var volRelDeltas = new List<double>();
        var briRelDeltas = new List<double>();
        // briGate holds every brightness write open; briEnteredFirst signals that the worker has
        // reached the first write; httpFenceRegistered is set by the dispatcher's fence callback.
        var briGate = new ManualResetEventSlim(false);
        var briEnteredFirst = new ManualResetEventSlim(false);
        var httpFenceRegistered = new ManualResetEventSlim(false);
        var latestBriState = 0.5;
        var briActiveConcurrent = 0;
        var briMaxConcurrent = 0;

        // Fake brightness writer shared by the UDP worker and the HTTP path, so briMaxConcurrent
        // shows whether the two ever overlap.
        void WriteBrightness(double br)
        {
            var cur = Interlocked.Increment(ref briActiveConcurrent);
            while (true)
            {
                // Lock-free maximum: retries the CompareExchange until the stored value is already
                // at least cur or this thread installs cur; for example, cur 2 over a seen value
                // of 1 stores 2.
                var seen = Volatile.Read(ref briMaxConcurrent);
                if (cur <= seen || Interlocked.CompareExchange(ref briMaxConcurrent, cur, seen) == seen) break;
            }
            try
            {
                lock (briWrites) briWrites.Add(br);
                latestBriState = br;
                briEnteredFirst.Set();
                // Blocks for up to 2 s until briGate is set, keeping the first UDP write in
                // progress so later submissions pile up behind it.
                briGate.Wait(2000);
            }
            finally { Interlocked.Decrement(ref briActiveConcurrent); }
        }

        // Constructor callbacks, in order: absolute volume, relative volume, absolute brightness,
        // relative brightness, fence registered, and a post-dequeue hook (null here).
        using (var disp = new WinMixerControlDispatcher(
            (vol, mute) => { lock (volWrites) volWrites.Add((vol, mute)); },
            volRel => { lock (volRelDeltas) volRelDeltas.Add(volRel); },
            WriteBrightness,
            brRel => { lock (briRelDeltas) briRelDeltas.Add(brRel); },
            () => { httpFenceRegistered.Set(); },
            null))
        {
            disp.SubmitUdpBrightness(0.20, 0, "dev-1", seq: 10);
            // Waiting until the worker is blocked inside the 0.20 write ensures the next 25
            // values, 0.22 to 0.70 with seq 11 to 35, are all queued rather than written.
            var enteredFirst = briEnteredFirst.Wait(1500);
            for (var i = 1; i <= 25; i++)
            {
                disp.SubmitUdpBrightness(0.20 + i * 0.02, 0, "dev-1", seq: (ulong)(10 + i));
            }
            // Times a UDP volume plus an authoritative volume while the brightness worker is still
            // blocked; finishing under 250 ms shows that volume does not queue behind brightness.
            var vsw = System.Diagnostics.Stopwatch.StartNew();
            disp.SubmitUdpVolume(0.003, 0, "dev-1", seq: 100);
            var httpVal = disp.ExecuteAuthoritativeVolume(() => 0.42);
            vsw.Stop();
            // HTTP final vol 不被 br worker 阻塞（< 250ms）
            var volIsolated = vsw.ElapsedMilliseconds < 250 && Math.Abs(httpVal - 0.42) < 1e-6;

            var httpReturned = -1d;
            // HTTP 最终亮度在 worker 写入期间登记围栏，gate 释放后执行
            var httpTask = Task.Run(() =>
            {
                // Run on another task because the authoritative call must wait for the blocked
                // worker; its own write goes through WriteBrightness, so overlap with the worker
                // would raise briMaxConcurrent to 2.
                httpReturned = disp.ExecuteAuthoritativeBrightness(() =>
                {
                    WriteBrightness(0.88);
                    return 0.88;
                });
            });
            // The gate is released only after the fence is registered, so the queued UDP values
            // are already fenced off when the worker resumes.
            var fenceSignaled = httpFenceRegistered.Wait(1500);

            briGate.Set();
            var httpDone = httpTask.Wait(2500);
            var idle = disp.WaitForIdle(1500);

            // 迟到/乱序的 stale 序号必须丢弃
            disp.SubmitUdpBrightness(0.11, 0, "dev-1", seq: 20);
            // Seq 20 is below the 35 already submitted for dev-1; the short sleep gives the worker
            // a chance to pick the value up before idle is awaited, so if it were written,
            // briWrites would grow to 3.
            Thread.Sleep(20);
            disp.WaitForIdle(500);

            // 2 次写入（首条 UDP + HTTP 最终值）；排队中的 UDP 值被围栏丢弃
            var coalescedFenced = enteredFirst && fenceSignaled && httpDone && idle
                && briMaxConcurrent == 1 && Math.Abs(httpReturned - 0.88) < 1e-6
                && Math.Abs(latestBriState - 0.88) < 1e-6
                && briWrites.Count == 2
                && Math.Abs(briWrites[0] - 0.20) < 1e-6
                && Math.Abs(briWrites[1] - 0.88) < 1e-6;

            // HTTP 最终亮度抢在已出队但未写入的 UDP 值之前：旧 epoch 的 UDP 值须丢弃
            var dequeuedGate = new ManualResetEventSlim(false);
            var workerDequeued = new ManualResetEventSlim(false);
            var raceWrites = new List<double>();
            // A second dispatcher whose post-dequeue hook signals workerDequeued, then blocks
            // until dequeuedGate is set, stopping the worker between taking 0.33 off the queue and
            // writing it.
            using (var raceDisp = new WinMixerControlDispatcher(
                (_, _) => { },
                _ => { },
                br => { lock (raceWrites) raceWrites.Add(br); },
                _ => { },
                null,
                () => { workerDequeued.Set(); dequeuedGate.Wait(2000); }))
            {
                raceDisp.SubmitUdpBrightness(0.33, 0, "dev-r", seq: 1);
                var dequeued = workerDequeued.Wait(1500);
                // Runs on the test thread while 0.33 is held after dequeue; after the gate opens
                // the worker must drop 0.33, leaving 0.91 as the only write.
                raceDisp.ExecuteAuthoritativeBrightness(() =>
                {
                    lock (raceWrites) raceWrites.Add(0.91);
                    return 0.91;
                });
                dequeuedGate.Set();
                var raceIdle = raceDisp.WaitForIdle(1500);
                var dequeuedEpochOk = dequeued && raceIdle && raceWrites.Count == 1 && Math.Abs(raceWrites[0] - 0.91) < 1e-6;

                // 新会话复位序号后：极低音量带静音下发，相对增量各只累计一次
                disp.ResetSequenceForDevice("dev-1");
                // Without the reset, seq 1 would be older than the seq 100 volume sent earlier and
                // would be dropped as stale.
                disp.SubmitUdpVolume(0.003, 0, "dev-1", seq: 1);
                disp.WaitForIdle(500);
                // Relative-only submissions (null absolute value); the assertions expect +2 to
                // reach the volume callback as 0.125 and -1 to reach brightness as -0.0625, so
                // each unit counts as 0.0625 and each must arrive exactly once.
                disp.SubmitUdpVolume(null, 2, "dev-1", seq: 2);
                disp.SubmitUdpBrightness(null, -1, "dev-1", seq: 3);
                var relIdle = disp.WaitForIdle(1000);

                bool muteOk;
                lock (volWrites)
                {
                    // Passes if any recorded absolute volume write of 0.003 carried mute true,
                    // which is what this check expects a very low volume to be sent with.
                    muteOk = volWrites.Any(w => Math.Abs(w.vol - 0.003) < 1e-6 && w.mute);
                }

                bool relOk;
                lock (volRelDeltas)
                {
                    lock (briRelDeltas)
                    {
                        relOk = relIdle
                            && volRelDeltas.Count == 1 && Math.Abs(volRelDeltas[0] - 0.125) < 1e-6
                            && briRelDeltas.Count == 1 && Math.Abs(briRelDeltas[0] + 0.0625) < 1e-6;
                    }
                }

                // Every check must pass; the detail string also reports the timing, write count,
                // peak concurrency and final brightness to help diagnose a failure.
                record("MixerCoalescingAndFinalFence",
                    volOrderOk && volIsolated && coalescedFenced && dequeuedEpochOk && muteOk && relOk,
                    $"volOrder={volOrderOk}, volIsolated={volIsolated}({vsw.ElapsedMilliseconds}ms), " +
                    $"coalescedFenced={coalescedFenced}(briWrites={briWrites.Count},maxConc={briMaxConcurrent},final={latestBriState:F2}), " +
                    $"dequeuedEpoch={dequeuedEpochOk}, mute={muteOk}, rel={relOk}");
            }
        }
    }
}
