/*
 * Checks the onboarding policy's state priority by changing one or two facts at a time from the
 * record's defaults.
 */
using HiddenPadWin.UI;
using Xunit;

namespace HiddenPadWin.Tests;

public class OnboardingPolicyTests
{
    [Fact]
    public void PolicyFollowsItsPriorityOrder()
    {
        // A deferral by the user wins over a missing required permission, and the pairing code can
        // still be shown.
        var deferred = HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(RequiredPermissionGranted: false, UserDeferredSetup: true));
        Assert.Equal((HPOnboardingReadinessState.DeferredSetup, true), (deferred.State, deferred.CanShowPairingCode));
        // A fresh live session outranks the user's deferral.
        var live = HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(HasFreshLiveSession: true, UserDeferredSetup: true));
        Assert.Equal(HPOnboardingReadinessState.ConnectedPendingVerification, live.State);
        // The optional permission counts as pending only while it is neither granted nor skipped.
        var optional = HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(OptionalPermissionGranted: false, OptionalPermissionSkipped: false));
        Assert.Equal(HPOnboardingReadinessState.OptionalPermissionPending, optional.State);
        // Without a valid pair URI the channel is unavailable, and copying the pairing link is
        // turned off.
        var noChannel = HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(HasValidPairUri: false));
        Assert.Equal((HPOnboardingReadinessState.ChannelUnavailable, false), (noChannel.State, noChannel.CanCopyPairingLink));
        Assert.Equal(HPOnboardingReadinessState.ReadyToPair, HPOnboardingPolicy.Evaluate(new HPOnboardingFacts(HasPairedDevice: false)).State);
    }
}
