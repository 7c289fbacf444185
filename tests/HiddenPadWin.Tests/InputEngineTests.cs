/*
 * Exercises static helpers of the Windows input engine without sending real input: combo strings
 * resolved to a main key, modifier list, window action or no-op, Unicode text split into bounded
 * batches, and the click sequence's recovery when a send is cut short.
 */
using HiddenPadWin.Native;
using Xunit;

namespace HiddenPadWin.Tests;

public class InputEngineTests
{
    [Fact]
    public void MacCombosResolveToWindowsKeys()
    {
        var plus = WinInputEngine.ResolveKeyComboSpec("cmd++");
        Assert.Equal((ushort)0xBB, plus.MainKey);
        Assert.Equal(new[] { 0xA2 }, plus.Modifiers);
        Assert.Equal((ushort)'Y', WinInputEngine.ResolveKeyComboSpec("cmd+shift+z").MainKey);
        Assert.Equal(new[] { 0xA4, 0xA0 }, WinInputEngine.ResolveKeyComboSpec("cmd+shift+`").Modifiers);
        Assert.Equal("minimize", WinInputEngine.ResolveKeyComboSpec("cmd+m").WindowAction);
        Assert.True(WinInputEngine.ResolveKeyComboSpec("cmd+nosuchkey").IsNoOp);
    }

    [Fact]
    public void UnicodeBatchesKeepSurrogatePairsWhole()
    {
        // The 31 letters, the emoji's surrogate pair and "z" make 34 UTF-16 units at two inputs
        // each. The letters fill 62 slots; adding the pair's four inputs would pass 64, so the
        // pair moves whole to the second batch with z: 4 + 2 = 6.
        var batches = WinInputEngine.BuildUnicodeInputBatches(new string('a', 31) + "🚀z", 64);
        Assert.Equal(new[] { 62, 6 }, batches.Select(b => b.Count));
        Assert.True(char.IsHighSurrogate((char)batches[1][0].U.ki.wScan));
        Assert.True(char.IsLowSurrogate((char)batches[1][1].U.ki.wScan));
    }

    [Fact]
    public void ClickCutShortSendsASecondUpAndReportsStuckWhenThatFails()
    {
        var flags = new List<uint>();
        // The callback stands in for the send: it gets each input array and returns how many were
        // taken. Returning 1 for the two-event click cuts it short, so a lone extra up follows;
        // that one is taken, so stuck stays false. With `_ => 0` even the extra up fails, and
        // stuck is reported.
        var ok = WinInputEngine.ExecuteClickSequence(false, 2, 4, a => { flags.AddRange(a.Select(x => x.U.mi.dwFlags)); return 1; });
        Assert.Equal(new uint[] { 2, 4, 4 }, flags);
        Assert.False(ok.stuck);
        Assert.True(WinInputEngine.ExecuteClickSequence(true, 2, 4, _ => 0).stuck);
    }
}
