/*
 * Maps a set of onboarding facts to a readiness state, plus flags that say whether the pairing
 * code and link may be offered and whether the ready celebration plays. The rules are checked in a
 * fixed priority order: required permission, demo mode, an existing session, deferral, optional
 * permission, paired device, then channel reachability.
 */

namespace HiddenPadWin.UI;

public readonly record struct HPOnboardingDecision(
    HPOnboardingReadinessState State,
    bool CanShowPairingCode,
    bool CanCopyPairingLink,
    bool ShowsReadyCelebration);

public static class HPOnboardingPolicy
{
    public static HPOnboardingDecision Evaluate(HPOnboardingFacts facts)
    {
        // Offering pairing needs both a reachable channel and a valid pair URI; if either is
        // false, the code and the link are hidden.
        var canPair = facts.HasReachablePairingChannel && facts.HasValidPairUri;

        if (!facts.RequiredPermissionGranted)
        {
            // Without the required permission, the code and link appear only when the user
            // deferred setup and pairing is possible.
            return new HPOnboardingDecision(
                facts.UserDeferredSetup ? HPOnboardingReadinessState.DeferredSetup : HPOnboardingReadinessState.RequiredPermissionPending,
                facts.UserDeferredSetup && canPair,
                facts.UserDeferredSetup && canPair,
                false);
        }

        if (facts.IsDemoMode)
        {
            return new HPOnboardingDecision(
                facts.HasPairedDevice ? HPOnboardingReadinessState.Paired : (canPair ? HPOnboardingReadinessState.ReadyToPair : HPOnboardingReadinessState.ChannelUnavailable),
                canPair, canPair,
                false);
        }

        // A live or remote session outranks deferral and the permission checks. Restriction is
        // tested before verification, so restricted control never celebrates.
        if (facts.HasFreshLiveSession || facts.HasActiveRemoteSession)
        {
            if (facts.IsControlRestricted) return new HPOnboardingDecision(HPOnboardingReadinessState.ControlRestricted, canPair, canPair, false);
            // This is the only branch that sets ShowsReadyCelebration.
            if (facts.ControlVerified) return new HPOnboardingDecision(HPOnboardingReadinessState.Controllable, canPair, canPair, true);
            return new HPOnboardingDecision(HPOnboardingReadinessState.ConnectedPendingVerification, canPair, canPair, false);
        }

        if (facts.UserDeferredSetup) return new HPOnboardingDecision(HPOnboardingReadinessState.DeferredSetup, canPair, canPair, false);
        // The optional permission prompt is skipped once any device is paired.
        if (!facts.OptionalPermissionGranted && !facts.OptionalPermissionSkipped && !facts.HasPairedDevice)
        {
            return new HPOnboardingDecision(HPOnboardingReadinessState.OptionalPermissionPending, canPair, canPair, false);
        }
        // A paired device whose channel is unreachable reports ChannelUnavailable.
        if (facts.HasPairedDevice) return new HPOnboardingDecision(canPair ? HPOnboardingReadinessState.Paired : HPOnboardingReadinessState.ChannelUnavailable, canPair, canPair, false);
        if (!canPair) return new HPOnboardingDecision(HPOnboardingReadinessState.ChannelUnavailable, false, false, false);
        return new HPOnboardingDecision(HPOnboardingReadinessState.ReadyToPair, true, true, false);
    }
}
