using ChessMelee.Core;

public static class NetworkInputGate
{
    /// <summary>
    /// Local input is frozen while recovering, applying a snapshot, awaiting an authoritative
    /// result, without an authoritative snapshot, or during a rematch transition.
    /// </summary>
    public static bool CanAct(
        bool networkMode, bool inRoom, bool coreReady, bool finished,
        NetworkRecoveryState recoveryState, bool applyingSnapshot,
        bool awaitingAuthoritativeResult, bool hasAuthoritativeSnapshot,
        bool rematchTransition)
    {
        bool localInputFrozen = recoveryState != NetworkRecoveryState.Ready ||
                                applyingSnapshot ||
                                awaitingAuthoritativeResult ||
                                rematchTransition;
        return NetworkInputPolicy.CanActInStartedMatch(
            networkMode, inRoom, coreReady, finished, localInputFrozen, hasAuthoritativeSnapshot);
    }
}
