/*
 * Checks how edition names and the command-line profile argument map to the two app profiles.
 */
using HiddenPadWin.Profiles;
using Xunit;

namespace HiddenPadWin.Tests;

public class ProfileTests
{
    [Fact]
    public void ProfileNamesResolveToTheirEditionAndUnknownNamesThrow()
    {
        Assert.Same(AppProfile.HiddenPad, AppProfile.Resolve(null));
        // Surrounding spaces are trimmed and the name's case is ignored.
        Assert.Same(AppProfile.HiddenPadDev, AppProfile.Resolve(" DEV "));
        Assert.Equal("HiddenPad Dev", AppProfile.HiddenPadDev.FullDisplayName(false));
        Assert.NotEqual(AppProfile.HiddenPad.MutexName, AppProfile.HiddenPadDev.MutexName);
        // A name that is not an edition throws ArgumentException instead of falling back to the
        // release.
        Assert.Throws<ArgumentException>(() => AppProfile.Resolve("beta"));
    }

    [Fact]
    public void ProfileArgumentPicksTheEditionAndItsAbsenceTheRelease()
    {
        Assert.Same(AppProfile.HiddenPadDev, Program.ProfileFromArgs(["--replace", "--profile", "dev"]));
        // A trailing `--profile` with no value, or an empty value, falls back to the release
        // edition.
        Assert.Same(AppProfile.HiddenPad, Program.ProfileFromArgs(["--profile"]));
        Assert.Same(AppProfile.HiddenPad, Program.ProfileFromArgs(["--profile", ""]));
    }
}
