namespace HiddenPadWin.UI;

/// <summary>
/// A read-only snapshot of the Windows companion's onboarding-relevant facts,
/// gathered once by the Dashboard and handed to the window.
/// Every field is a plain value read from existing state at capture time; the window
/// holds no reference back to the capturing object.
/// </summary>
/// <param name="RequiredPermissionGranted">Every required local-control permission is usable now.</param>
/// <param name="OptionalPermissionGranted">All optional Remote-Desktop permissions are granted.</param>
/// <param name="OptionalPermissionSkipped">The user deliberately skipped the optional Remote-Desktop permissions.</param>
/// <param name="UserDeferredSetup">The user deferred the setup.</param>
/// <param name="HasReachablePairingChannel">A reachable pairing route exists.</param>
/// <param name="HasValidPairUri">The <c>CompanionRuntime.TryBuildPairingUri</c> precondition would pass.</param>
/// <param name="HasActiveRemoteSession">A remote WAN client link is live right now.</param>
/// <param name="HasPairedDevice">At least one paired device exists.</param>
/// <param name="HasFreshLiveSession">A real control packet from a paired device arrived recently.</param>
/// <param name="ControlVerified">True only if the user explicitly confirmed control.</param>
/// <param name="IsControlRestricted">The security-mode posture check.</param>
/// <param name="IsDemoMode">Demo mode is on.</param>
public readonly record struct HPOnboardingFacts(
    bool RequiredPermissionGranted = true,
    bool OptionalPermissionGranted = true,
    bool OptionalPermissionSkipped = true,
    bool UserDeferredSetup = false,
    bool HasReachablePairingChannel = true,
    bool HasValidPairUri = true,
    bool HasActiveRemoteSession = false,
    bool HasPairedDevice = false,
    bool HasFreshLiveSession = false,
    bool ControlVerified = false,
    bool IsControlRestricted = false,
    bool IsDemoMode = false);
