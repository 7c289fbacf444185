/*
 * Tests the mixer dispatcher's queueing of realtime values, the DS4 report builder's mapping of a
 * gamepad state, and the gamepad service's per-frame metrics together with the preset echoed back
 * in its status.
 */
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using Xunit;

namespace HiddenPadWin.Tests;

public class MixerAndGamepadTests
{
    [Fact]
    public void MixerCoalescesRealtimeValuesDropsStaleOnesAndFencesBehindHttp()
    {
        var writes = new List<double>();
        using var gate = new ManualResetEventSlim(false);
        using var entered = new ManualResetEventSlim(false);
        // Write signals that it has started and then blocks on the gate for up to two seconds.
        // This keeps the dispatcher busy, so the next submissions queue up behind it instead of
        // being written at once.
        void Write(double v) { lock (writes) writes.Add(v); entered.Set(); gate.Wait(2000); }
        // Only the third callback records anything; it is the one the brightness submissions
        // reach.
        using var mixer = new WinMixerControlDispatcher((_, _) => { }, _ => { }, Write, _ => { }, null, null);
        mixer.SubmitUdpBrightness(0.1, 0, "d", 10);
        // Waiting until the first write is under way makes the later coalescing deterministic.
        Assert.True(entered.Wait(1000));
        // Both values are submitted while 0.1 is still being written. Once the gate opens, only
        // the newest, 0.3 with sequence 12, is written, and 0.2 is never seen.
        mixer.SubmitUdpBrightness(0.2, 0, "d", 11);
        mixer.SubmitUdpBrightness(0.3, 0, "d", 12);
        gate.Set();
        Assert.True(mixer.WaitForIdle(1000));
        // Sequence 11 is older than the 12 already applied, so 0.9 is dropped and the writes stay
        // [0.1, 0.3].
        mixer.SubmitUdpBrightness(0.9, 0, "d", 11);
        Assert.True(mixer.WaitForIdle(1000));
        Assert.Equal(new[] { 0.1, 0.3 }, writes);

        var relative = new List<double>();
        using var rel = new WinMixerControlDispatcher((_, _) => { }, relative.Add, _ => { }, _ => { }, null, null);
        // An output rail control carrying 40 and -1 reaches the second callback as the single
        // value 2.0.
        rel.Apply(new MRPacket.MixerControl(MRMixerRail.Output, 40, -1f), "d", 1);
        Assert.True(rel.WaitForIdle(1000));
        Assert.Equal(new[] { 2.0 }, relative);
    }

    [Fact]
    public void Ds4ReportMapsHatButtonsAndInvertedSticks()
    {
        // An all-zero state gives a hat nibble of 8 and left stick bytes 128 and 127. The Y axis
        // is inverted, so zero lands on 127 and short.MinValue on 255.
        var idle = ViGEmBusSession.BuildDs4Report(new MRPacket.GamepadState(MRGamepadProfile.DS4, 1, 0, 0, 0, 0, 0, 0, 0));
        Assert.Equal(8, idle.wButtons & 0xF);
        Assert.Equal((128, 127), ((int)idle.bThumbLX, (int)idle.bThumbLY));
        // Button bits 0x0002 and 0x4000 move the hat nibble to 4 and set report bits 0x10 and
        // 0x800.
        var down = ViGEmBusSession.BuildDs4Report(new MRPacket.GamepadState(MRGamepadProfile.DS4, 1, 0x0002 | 0x4000, 0, 200, 0, short.MinValue, 0, 0));
        Assert.Equal(4, down.wButtons & 0xF);
        Assert.NotEqual(0, down.wButtons & 0x10);
        Assert.NotEqual(0, down.wButtons & 0x800);
        Assert.Equal(255, down.bThumbLY);
    }

    [Fact]
    public void GamepadMetricsCountAndTimeEachAppliedFrameAndStatusKeepsThePreset()
    {
        using var pad = new WinGamepadService();
        var status = pad.HandleControlRequest(new GamepadControlRequest("start", null, "kbm_fps", "fps"), "d");
        // The preset given in the start request comes back unchanged in the returned status.
        Assert.Equal("fps", status.Preset);
        pad.Submit("d", new MRPacket.GamepadState(MRGamepadProfile.Auto, 1, 0, 0, 0, 0, 0, 0, 0), 1);
        pad.Submit("d", new MRPacket.GamepadState(MRGamepadProfile.Auto, 1, 0, 0, 0, 0, 0, 0, 0), 0);
        // Both frames count as received, but only the one submitted with 1 as its last argument is
        // applied. It takes the inline path with no ioctl, so the hit rate is 1 of 1.
        var metrics = pad.GetMetrics();
        Assert.Equal((2L, 1L, 1L, 1.0, 0L), (metrics.PacketsReceived, metrics.PacketsSubmitted, metrics.InlineFastPathCount, metrics.InlineHitRate, metrics.IoctlCount));
        // With a single timed sample, the median, mean and maximum are all the same value.
        Assert.True(metrics.SubmitMaxUs > 0 && metrics.SubmitP50Us == metrics.SubmitMaxUs && metrics.SubmitAvgUs == metrics.SubmitMaxUs);
    }
}
