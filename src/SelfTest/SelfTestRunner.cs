/*
 * Runs self-checks that each build fixed sample inputs, feed them through the code under test and
 * report one result. Each check passes its name, a combined pass flag and a detail string to the
 * supplied record callback. The checks cover the packet codec, the gamepad driver constants and
 * struct sizes, the replay window, key-combo resolution, Unicode input batching, and the cursor,
 * scroll and magnify integrators. The methods share no state. Inside the cursor check, one
 * timestamp, snap, only moves forward and is threaded through every integrator call.
 */
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.SelfTest;

/// <summary>
/// Automated loopback self-validation covering V0/V1/V2 protocol logic, input
/// physics, key combos, drag hold, window-management mapping, and more.
/// </summary>
public static partial class SelfTestRunner
{
    /// <summary>
    /// Encodes one sample of each packet kind, decodes it and compares only the PacketType, so
    /// field values are not checked here. It then requires five capability names to appear in the
    /// Windows capability list.
    /// </summary>
    private static void VerifyV1PacketWhitelist(Action<string, bool, string> record)
    {
        var sampleMoveMag = new MRPacket.Move(12.5f, -4.25f, 8);
        var sampleScroll = new MRPacket.Scroll(-3.5f, 18.75f, MRScrollPhase.Changed, MRScrollPhase.Began);
        var sampleMag = new MRPacket.Magnify(0.125f, MRScrollPhase.Ended);
        var sampleBtn = new MRPacket.Button(MRMouseButton.Left, MRButtonAction.Down, 2);
        var sampleDrag = new MRPacket.WinDrag(100.5f, -50.25f, 1.15f);
        // The text mixes ASCII, CJK characters and an emoji, so the encoded payload carries
        // multi-byte UTF-8 and a UTF-16 surrogate pair.
        var sampleKey = new MRPacket.TypeDelta(2, "Hello 世界 🚀", PressReturn: true);
        var sampleShortcut = new MRPacket.KeyCombo("cmd+c", 1);
        var sampleHeartbeat = new MRPacket.Heartbeat(42, 1_732_279_200_123UL);
        var sampleAck = new MRPacket.Ack(42, 1_732_279_200_123UL, "Visual Studio Code", "code.exe", true, MRTransportKind.Lan, "Program.cs");
        var sampleShot = new MRPacket.ShotFrame(true, 1, 0.1f, 0.2f, 0.5f, 0.5f);
        var sampleSession = new MRPacket.SessionState(MRSessionMode.Desktop, false);
        var sampleSiri = new MRPacket.SiriState(false);
        var sampleSpeaker = new MRPacket.SpeakerControl(true, true, 0);
        var sampleSpeakerAudio = new MRPacket.SpeakerAudio(1, 48000, 2, 0, 0, [1, 2, 3, 4]);
        var sampleMixer = new MRPacket.MixerControl(MRMixerRail.Output, 1, 0.5f);
        var samplePointer = new MRPacket.PresenterPointer(MRPresenterPointerMode.Remote, 0.5f, 0.5f);
        var sampleMediaBegan = new MRPacket.MediaScrub(MRMediaScrubPhase.Began, 0, 0);
        var sampleMediaChanged = new MRPacket.MediaScrub(MRMediaScrubPhase.Changed, -24.5f, 0.8f);
        var sampleShield = new MRPacket.ShieldState(true, true);
        var sampleGamepad = new MRPacket.GamepadState(MRGamepadProfile.Xbox360, 1, 0x1011, 0xB4, 0xFF, -16384, 32767, 500, -500, 12, -34);
        var sampleGamepadRumble = new MRPacket.GamepadRumble(210, 90, 250);

        // Adding a packet kind to the round-trip check means adding its sample to this array. The
        // recorded result has no per-packet breakdown.
        var packets = new MRPacket[]
        {
            sampleMoveMag, sampleScroll, sampleMag, sampleBtn, sampleDrag, sampleKey, sampleShortcut,
            sampleHeartbeat, sampleAck, sampleShot, sampleSession, sampleSiri,
            sampleSpeaker, sampleSpeakerAudio, sampleMixer, samplePointer,
            sampleMediaBegan, sampleMediaChanged, sampleShield,
            sampleGamepad, sampleGamepadRumble,
        };

        // All stops at the first failure. The null check comes before reading PacketType on the
        // decoded value.
        var encodedMatches = packets.All(pkt =>
            MRPacket.TryDecodePayload(pkt.EncodePayload(), out var decoded) && decoded is not null && decoded.PacketType == pkt.PacketType);

        // A missing name fails the whole record. The detail string reports only the list length,
        // not which name was absent.
        var caps = new[] { "speaker", "mac_files", "brightness", "auto_update", "gamepad" };
        var capsOk = caps.All(c => MRConstants.WindowsCapabilities.Contains(c));
        record("V1_FullPacketAndCapabilityMatrix", encodedMatches && capsOk,
            $"roundTrip={encodedMatches}, capabilitiesCount={MRConstants.WindowsCapabilities.Length}");
    }

    /// <summary>
    /// Checks that gamepad state and rumble packets encode to fixed byte lengths with a fixed
    /// leading byte and decode back equal to the sample. It then pins the driver IOCTL codes, the
    /// unmanaged sizes of four interop structs and parts of the DS4 report mapping.
    /// </summary>
    private static void VerifyGamepadProtocolAndVigemContract(Action<string, bool, string> record)
    {
        // The left stick is set to short.MinValue and short.MaxValue, so the report mapping is
        // tested at both ends of the signed range.
        var sample = new MRPacket.GamepadState(MRGamepadProfile.DS4, 5, 0xB109, 0x80, 0xFF, short.MinValue, short.MaxValue, 16384, -16384, 100, -200);
        var payload = sample.EncodePayload();
        // The decoded value is compared with == against the sample, so every field of the gamepad
        // state must survive the round trip.
        var gpOk = payload.Length == 19 && payload[0] == 29
            && MRPacket.TryDecodePayload(payload, out var gpDecoded) && gpDecoded is MRPacket.GamepadState gp && gp == sample;

        var rumble = new MRPacket.GamepadRumble(240, 110, 300);
        var rumblePayload = rumble.EncodePayload();
        var rumbleOk = rumblePayload.Length == 5 && rumblePayload[0] == 30
            && MRPacket.TryDecodePayload(rumblePayload, out var rumbleDecoded) && rumbleDecoded is MRPacket.GamepadRumble decodedRumble && decodedRumble == rumble;

        // These are exact-value pins. Changing any IOCTL constant fails this check even if the new
        // value is internally consistent.
        var ioctlOk = ViGEmBusSession.IOCTL_VIGEM_PLUGIN_TARGET == 0x002A_A004u
            && ViGEmBusSession.IOCTL_VIGEM_UNPLUG_TARGET == 0x002A_A008u
            && ViGEmBusSession.IOCTL_VIGEM_CHECK_VERSION == 0x002A_A00Cu
            && ViGEmBusSession.IOCTL_XUSB_REQUEST_NOTIFICATION == 0x002A_E804u
            && ViGEmBusSession.IOCTL_XUSB_SUBMIT_REPORT == 0x002A_A808u
            && ViGEmBusSession.IOCTL_DS4_SUBMIT_REPORT == 0x002A_A80Cu;

        // Marshal.SizeOf returns the unmanaged size used when marshaling, so these pins catch
        // field or packing changes to the structs passed to the driver.
        var sizesOk = System.Runtime.InteropServices.Marshal.SizeOf<ViGEmBusSession.VigemCheckVersion>() == 8
            && System.Runtime.InteropServices.Marshal.SizeOf<ViGEmBusSession.VigemPluginTarget>() == 16
            && System.Runtime.InteropServices.Marshal.SizeOf<ViGEmBusSession.XusbSubmitReport>() == 20
            && System.Runtime.InteropServices.Marshal.SizeOf<ViGEmBusSession.Ds4SubmitReport>() == 20;

        var ds4Report = ViGEmBusSession.BuildDs4Report(sample);
        // The pass requires the low nibble of wButtons to be 1 and bits 0x20, 0x40 and 0x80 set.
        // Both left-stick bytes must be 0 even though X is the minimum and Y the maximum, so the
        // mapping must turn maximum Y into the lowest byte.
        var ds4Ok = (ds4Report.wButtons & 0x000F) == 0x0001
            && (ds4Report.wButtons & 0x0020) != 0 && (ds4Report.wButtons & 0x0040) != 0 && (ds4Report.wButtons & 0x0080) != 0
            && ds4Report.bThumbLX == 0 && ds4Report.bThumbLY == 0 && ds4Report.bTriggerR == 0xFF;

        record("Gamepad_Protocol_And_ViGEmContract", gpOk && rumbleOk && ioctlOk && sizesOk && ds4Ok,
            $"gp19B={gpOk}, rumble5B={rumbleOk}, ioctls={ioctlOk}, sizes={sizesOk}, ds4Map={ds4Ok}");
    }

    /// <summary>
    /// Checks the replay window. 10 is accepted, then rejected as a duplicate, and the older 9 is
    /// accepted once. After 100 arrives, 36 (100 - 64) is rejected and 37 (100 - 63) is accepted,
    /// which fixes the window edge.
    /// </summary>
    private static void VerifyReplayWindow(Action<string, bool, string> record)
    {
        var replay = new ReplayWindow();
        var ok = replay.Accept(10) && !replay.Accept(10) && replay.Accept(9) && !replay.Accept(9)
                 && replay.Accept(100) && !replay.Accept(36) && replay.Accept(37);
        record("ReplayWindow64", ok, $"highest={replay.HighestSequence}");
    }

    /// <summary>
    /// Resolves Mac-style combo strings to Windows virtual-key codes and modifiers and checks the
    /// exact results. It then checks how Unicode text is split into SendInput batches.
    /// </summary>
    private static void VerifyKeyComboAndSurrogates(Action<string, bool, string> record)
    {
        // The trailing "+" must be read as the key itself, not as a separator. The pass requires
        // VK_OEM_PLUS (0xBB) with left Ctrl (0xA2) and no left Win key (0x5B), so cmd maps to Ctrl
        // here.
        var cmdPlus = WinInputEngine.ResolveKeyComboSpec("cmd++");
        bool plusOk = (int?)cmdPlus.MainKey == 0xBB && cmdPlus.Modifiers.Contains((ushort)0xA2) && !cmdPlus.Modifiers.Contains((ushort)0x5B);

        var ctrlPlus = WinInputEngine.ResolveKeyComboSpec("ctrl++");
        bool ctrlPlusOk = (int?)ctrlPlus.MainKey == 0xBB && ctrlPlus.Modifiers.Contains((ushort)0xA2);

        var redo = WinInputEngine.ResolveKeyComboSpec("cmd+shift+z");
        // Redo must become Ctrl+Y, and SequenceEqual requires that left Ctrl be the only modifier,
        // so shift is dropped.
        bool redoOk = (int?)redo.MainKey == (int?)'Y' && redo.Modifiers.SequenceEqual([0xA2]);

        var homeEnd = WinInputEngine.ResolveKeyComboSpec("cmd+left");
        // cmd+left and cmd+right must resolve to plain Home (0x24) and End (0x23).
        bool homeEndOk = (int?)homeEnd.MainKey == 0x24 && (int?)WinInputEngine.ResolveKeyComboSpec("cmd+right").MainKey == 0x23;

        // cmd+m resolves to a named window action instead of a keystroke.
        bool minOk = WinInputEngine.ResolveKeyComboSpec("cmd+m").WindowAction == "minimize";
        var noOpLookup = WinInputEngine.ResolveKeyComboSpec("ctrl+cmd+d");
        // ctrl+cmd+d must resolve to a no-op with no main key, so nothing is sent.
        bool noOpOk = noOpLookup.IsNoOp && noOpLookup.MainKey is null;

        // The pass needs "delete" to map to VK_DELETE (0x2E) and "backspace" to VK_BACK (0x08), so
        // the two names must not be swapped.
        bool delOk = (int?)WinInputEngine.ResolveKeyComboSpec("delete").MainKey == 0x2E
                     && (int?)WinInputEngine.ResolveKeyComboSpec("backspace").MainKey == 0x08;

        var paraStart = WinInputEngine.ResolveKeyComboSpec("cmd+h");
        var paraEnd = WinInputEngine.ResolveKeyComboSpec("opt+cmd+h");
        var delWord = WinInputEngine.ResolveKeyComboSpec("cmd+backspace");
        var winSwitch = WinInputEngine.ResolveKeyComboSpec("cmd+`");
        var winSwitchRev = WinInputEngine.ResolveKeyComboSpec("cmd+shift+`");
        var selAll = WinInputEngine.ResolveKeyComboSpec("cmd+a");
        var cutKey = WinInputEngine.ResolveKeyComboSpec("cmd+x");
        // SequenceEqual checks modifier order as well as membership. For example, the reverse
        // window switch must list left Alt (0xA4) before left Shift (0xA0), and cmd+backspace must
        // carry no modifiers at all.
        bool extOk = (int?)paraStart.MainKey == 0x28 && paraStart.Modifiers.SequenceEqual([0x5B])
                     && (int?)paraEnd.MainKey == 0x24 && paraEnd.Modifiers.SequenceEqual([0x5B])
                     && (int?)delWord.MainKey == 0x2E && delWord.Modifiers.Length == 0
                     && (int?)winSwitch.MainKey == 0x1B && winSwitch.Modifiers.SequenceEqual([0xA4])
                     && (int?)winSwitchRev.MainKey == 0x1B && winSwitchRev.Modifiers.SequenceEqual([0xA4, 0xA0])
                     && (int?)selAll.MainKey == 0x41 && selAll.Modifiers.SequenceEqual([0xA2])
                     && (int?)cutKey.MainKey == 0x58 && cutKey.Modifiers.SequenceEqual([0xA2]);

        // The text is 31 'a', a rocket emoji (two UTF-16 units) and 'z', which is 34 units or 68
        // key events. Each unit gives a down and an up event, so the 31 letters fill 62 slots.
        // Adding the pair's four events would pass the limit of 64, so the pair moves whole to the
        // second batch with 'z', giving 6 events.
        var batches = WinInputEngine.BuildUnicodeInputBatches(new string('a', 31) + "🚀z", 64);
        // Within a surrogate pair, both key-down events must come before both key-up events, high
        // surrogate first each time.
        bool surrogateOk = batches.Count == 2 && batches[0].Count == 62 && batches[1].Count == 6
                           && char.IsHighSurrogate((char)batches[1][0].U.ki.wScan) && (batches[1][0].U.ki.dwFlags & Win32Native.KEYEVENTF_KEYUP) == 0
                           && char.IsLowSurrogate((char)batches[1][1].U.ki.wScan) && (batches[1][1].U.ki.dwFlags & Win32Native.KEYEVENTF_KEYUP) == 0
                           && char.IsHighSurrogate((char)batches[1][2].U.ki.wScan) && (batches[1][2].U.ki.dwFlags & Win32Native.KEYEVENTF_KEYUP) != 0
                           && char.IsLowSurrogate((char)batches[1][3].U.ki.wScan) && (batches[1][3].U.ki.dwFlags & Win32Native.KEYEVENTF_KEYUP) != 0;

        record("KeyCombo_And_SurrogatePairs", plusOk && ctrlPlusOk && redoOk && homeEndOk && minOk && noOpOk && delOk && extOk && surrogateOk,
            $"cmd++={plusOk}, ctrl++={ctrlPlusOk}, redo={redoOk}, homeEnd={homeEndOk}, cmdM={minOk}, lookupNoOp={noOpOk}, delVsBs={delOk}, extraMacMaps={extOk}, surrogateBatch={surrogateOk}");
    }

    private static void VerifyCursorPhysicsAndScroll(Action<string, bool, string> record)
    {
        // Gain curve starts at 0.65, rises monotonically and stays below 8.5
        var gains = new[]
        {
            WinCursorPhysics.ComputeCursorGain(0.0),
            WinCursorPhysics.ComputeCursorGain(0.5),
            WinCursorPhysics.ComputeCursorGain(2.0),
            WinCursorPhysics.ComputeCursorGain(10.0),
            WinCursorPhysics.ComputeCursorGain(30.0),
        };
        // The constants 0.65, 0.8 and 7.05 sum to 8.5, the same bound checked on the gain curve.
        // The expected gain at 10 is computed on its own and must match within 1e-6.
        double expectedG10 = 0.65 + 0.8 * (1.0 - Math.Exp(-25.0 / 2.125)) + 7.05 * (1.0 - Math.Exp(-10.0 / 14.0));
        bool curveOk = Math.Abs(gains[0] - 0.65) < 1e-9
                       && gains[0] < gains[1] && gains[1] < gains[2] && gains[2] < gains[3]
                       && gains[3] < gains[4] && gains[4] < 8.5
                       && Math.Abs(gains[3] - expectedG10) < 1e-6;

        // Pointer velocity must match between 8ms and 17ms polling intervals.
        double velAt60 = WinCursorPhysics.ComputeAcceleratedLogicalDelta(2.0, 0.0, 8, null).Gain;
        // The inputs are 2 units over 8 ms (0.25 per ms) and 4 units over 17 ms (about 0.235 per
        // ms). The velocities returned as Gain must agree within 0.08.
        double velAt120 = WinCursorPhysics.ComputeAcceleratedLogicalDelta(4.0, 0.0, 17, null).Gain;
        bool fpsIndependentOk = Math.Abs(velAt60 - velAt120) < 0.08;

        // DPI-aware per-display cursor scale.
        bool dpiOk = Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(96, 1920, 1080) - 1.0) < 1e-6
                     && Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(96, 2560, 1440) - 1.0) < 1e-6
                     && Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(96, 3840, 2160) - 1.5) < 1e-6
                     && Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(144, 3840, 2160) - 1.5) < 1e-6
                     && Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(192, 3840, 2160) - 2.0) < 1e-6
                     && Math.Abs(WinCursorPhysics.ComputeDisplayCursorScale(288, 3840, 2160) - 3.0) < 1e-6;
        // In-range pixels and boundaries of two desktop layouts must
        // round-trip exactly through the normalized virtual desktop.
        bool normRoundTrip = new[] { 0, 1, 2, 1919, 1920, 3838, 3839 }.All(px =>
            (WinCursorPhysics.PixelToNormalizedVirtualDesktop(px, 0, 0, 0, 3840, 2160).X * 3840 >> 16) == px)
            && new[] { -3840, -3839, -1, 0, 1, 3839 }.All(px =>
                (-3840 + ((WinCursorPhysics.PixelToNormalizedVirtualDesktop(px, 0, -3840, 0, 7680, 2160).X * 7680) >> 16)) == px);

        // Sub-pixel packets must accumulate instead of vanishing.
        var metrics1080 = new List<DisplayCursorMetrics> { new(0, 0, 1920, 1080, 96, 1.0) };
        // The integrator keeps the fractional remainder between calls, so it must be reused across
        // the loop.
        var padDelta = new WinCursorIntegrator();
        // snap is advanced by the same 8 passed as the interval argument. Later checks add larger
        // jumps to create gaps, so it must never move backward.
        int absX = 500, absY = 500, mapped = 0; long snap = 1000;
        for (int tick = 0; tick < 20; tick++)
        {
            snap += 8;
            if (padDelta.StepAbsolute(0.25, -0.15, 8, 1.0, absX, absY, false, snap, metrics1080, out int nx, out int ny))
            {
                absX = nx; absY = ny; mapped++;
            }
        }
        // Twenty ticks of 0.25 and -0.15 sum to exactly 5 and -3. The pass requires exactly those
        // totals, so with these arguments no acceleration is applied. It also requires at least
        // five steps that produced a move.
        bool subPixelOk = absX - 500 == 5 && absY - 500 == -3 && mapped >= 5;

        // A jump to an unrelated absolute position maps from that position.
        snap += 8;
        // The integrator is given 1200,600, unrelated to its last output, and must return
        // 1202,600, applied from the passed position.
        bool extMapped = padDelta.StepAbsolute(2.0, 0.0, 8, 1.0, 1200, 600, false, snap, metrics1080, out int extNx, out int extNy);
        bool syncOk = extMapped && extNx == 1202 && extNy == 600;

        // Held button: each step maps from the position passed in.
        var extHold = new WinCursorIntegrator();
        int holdX = 600, holdY = 400;
        snap += 8;
        extHold.StepAbsolute(10.0, 0.0, 8, 1.0, holdX, holdY, true, snap, metrics1080, out holdX, out holdY);
        snap += 8;
        // While held, the pass needs 620, not the 560 that mapping from the lagging 550 would
        // give, so a small mismatch follows the earlier output.
        bool extHoldStepOk = extHold.StepAbsolute(10.0, 0.0, 8, 1.0, holdX - 60, holdY, true, snap, metrics1080, out int extHoldX, out int extHoldY)
                             && extHoldX == 620 && extHoldY == 400;
        snap += 8;
        // A far position, 1500 compared with the previous 620, is taken as given, and the result
        // is 1505.
        bool extIndepStepOk = extHold.StepAbsolute(5.0, 0.0, 8, 1.0, 1500, 700, true, snap, metrics1080, out int extIndX, out int extIndY)
                              && extIndX == 1505 && extIndY == 700;
        bool extDragLagOk = extHoldStepOk && extIndepStepOk;

        // Relative mode must accumulate sub-pixel deltas the same way.
        var relative = new WinCursorIntegrator();
        int relSumX = 0, relSumY = 0;
        for (int tick = 0; tick < 20; tick++)
        {
            snap += 8;
            if (relative.StepRelative(0.25, -0.15, 8, 1.0, 1.0, 1.0, snap, out int dx, out int dy))
            {
                relSumX += dx; relSumY += dy;
            }
        }
        // Relative mode must produce the same whole-pixel totals, 5 and -3, as the absolute loop.
        bool subPixelRelOk = relSumX == 5 && relSumY == -3;

        // A swipe across a 4K display must cover the expected distance.
        var metrics4k = new List<DisplayCursorMetrics> { new(0, 0, 3840, 2160, 192, 2.0) };
        // This display reports 192 DPI and scale 2.0, and null is passed where the earlier checks
        // passed 1.0.
        var fixed4k = new WinCursorIntegrator();
        int fx = 200, fy = 1080;
        for (int tick = 0; tick < 20; tick++)
        {
            snap += 8;
            if (fixed4k.StepAbsolute(10.0, 0.0, 8, null, fx, fy, false, snap, metrics4k, out int nx, out int ny))
            {
                fx = nx;
                fy = ny;
            }
        }
        int travel4k = fx - 200;
        // Twenty ticks of 10 raw units total 200, and travel must land between 1900 and 2200,
        // roughly tenfold here.
        bool fixedOk = travel4k >= 1900 && travel4k <= 2200;

        // Mixed-DPI desktop: a cross-display swipe uses the scale of the
        // display it lands on.
        var multi = new List<DisplayCursorMetrics>
        {
            new(-3840, 0, 0, 2160, 288, 3.0),
            new(0, 0, 3840, 2160, 144, 1.5),
        };
        var cwj = new WinCursorIntegrator();
        // The 500 jump gives a long gap before this integrator's first step.
        snap += 500;
        bool orphanOk = cwj.StepAbsolute(-5.0, 0.0, 8, 1.0, 2, 1000, false, snap, multi, out int cx2, out int _);
        snap += 8;
        bool swipeOk = cwj.StepAbsolute(-10.0, 0.0, 8, 1.0, cx2, 1000, false, snap, multi, out int swx, out int _);
        // From x=2, a -5 step must cross onto the left display, where scale is 3.0. The next -10
        // step must then move exactly 30 pixels, which is 10 × 3.0.
        bool crossDisplayOk = orphanOk && cx2 < 0 && swipeOk && (cx2 - swx) == 30;

        // Scroll: fractional deltas accumulate, line multiplier applies,
        // reversals keep the remainder and a stale gap drops the output.
        var scroll = new WinScrollIntegrator();
        int scrollSumX = 0, scrollSumY = 0;
        for (int tick = 0; tick < 10; tick++)
        {
            if (scroll.Step(-0.3, 0.25, tick == 0 ? MRScrollPhase.Began : MRScrollPhase.Changed, MRScrollPhase.None, 3, 3, out int sx, out int sy, 0))
            {
                scrollSumX += sx;
                scrollSumY += sy;
            }
        }
        // The raw totals over ten ticks are -3.0 horizontally and 2.5 vertically. The pass needs 6
        // and 5, which is twice the raw magnitudes with the horizontal sign flipped.
        bool scrollAccumOk = scrollSumY == 5 && scrollSumX == 6;

        scroll.Reset();
        // A single step of 10.0 with 6 as the first line argument must emit exactly 10.
        bool scrollMultiplierOk = scroll.Step(0.0, 10.0, MRScrollPhase.Began, MRScrollPhase.None, 6, 3, out _, out int bigY, 0) && bigY == 10;

        scroll.Reset();
        scroll.Step(0.0, 0.4, MRScrollPhase.Began, MRScrollPhase.None, 3, 3, out _, out int firstY, 1000);
        bool reverseStep = scroll.Step(0.0, -0.6, MRScrollPhase.Changed, MRScrollPhase.None, 3, 3, out _, out int reverseY, 1008);
        // 0.4 alone emits nothing. The opposite-sign -0.6 eight units later must emit -1 and leave
        // -0.2 in RemainderY.
        bool reverseOk = firstY == 0 && reverseStep && reverseY == -1 && Math.Abs(scroll.RemainderY + 0.2) < 1e-6;
        scroll.Step(0.0, 0.4, MRScrollPhase.Changed, MRScrollPhase.None, 3, 3, out _, out _, 1016);
        // This step comes 484 after the previous one at 1016. It must return false, emit 0, and
        // leave 0.8 in RemainderY.
        bool staleOk = !scroll.Step(0.0, 0.4, MRScrollPhase.Changed, MRScrollPhase.None, 3, 3, out _, out int staleY, 1500)
                       && staleY == 0 && Math.Abs(scroll.RemainderY - 0.8) < 1e-6;
        bool scrollOk = scrollAccumOk && scrollMultiplierOk && reverseOk && staleOk;

        // Magnify: each step maps to exactly one wheel notch.
        var magnify = new WinMagnifyIntegrator();
        int magnifyNotches = 0;
        long magnifyNow = 5000;
        for (int tick = 0; tick < 10; tick++)
        {
            magnifyNow += 80;
            // Steps are 80 apart, and each must return exactly 120, one standard wheel notch.
            int wheel = magnify.Step(0.16, tick == 0 ? MRScrollPhase.Began : MRScrollPhase.Changed, magnifyNow);
            if (wheel == 120)
            {
                magnifyNotches++;
            }
            else if (wheel != 0)
            {
                // Any other nonzero value sets the count to -999 so that it can never reach 10. A
                // zero return also leaves the count short.
                magnifyNotches = -999;
            }
        }
        bool magnifyOk = magnifyNotches == 10;

        // Every sub-check must pass. The detail string reports each flag, the gain at speed 10 and
        // the measured 4K travel, so a failure can be traced to one part.
        bool allOk = curveOk && fpsIndependentOk && dpiOk && normRoundTrip && subPixelOk && syncOk && extDragLagOk
                     && subPixelRelOk && fixedOk && crossDisplayOk && scrollOk && magnifyOk;
        record("CursorPhysics_DPI_Scroll_Magnify", allOk, $"curve={curveOk}(g10={gains[3]:F2}), fpsIndep={fpsIndependentOk}, dpi={dpiOk}, norm={normRoundTrip}, subPxAbs={subPixelOk}, extSync={syncOk}, dragLagGuard={extDragLagOk}, subPxRel={subPixelRelOk}, 4kSwipe={travel4k}px({fixedOk}), dualCross={crossDisplayOk}, scroll={scrollOk}, mag1to1={magnifyOk}");
    }
}
