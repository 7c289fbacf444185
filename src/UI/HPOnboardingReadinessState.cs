/*
 * The onboarding states HPOnboardingPolicy decides between, and the states of the inbound firewall
 * rule probe that the pairing window runs once (NotYetChecked is the field's default).
 */
namespace HiddenPadWin.UI;

public enum HPOnboardingReadinessState
{
    RequiredPermissionPending,
    DeferredSetup,
    OptionalPermissionPending,
    ChannelUnavailable,
    ReadyToPair,
    Paired,
    PairedAwaitingConnection,
    ConnectedPendingVerification,
    ControlRestricted,
    Controllable,
}

public enum HPFirewallProbeState
{
    NotYetChecked,
    Checking,
    Allowed,
    Missing,
    Failed,
}
