/*
 * Holds the current network recovery state, changes it only when NetworkRecoveryStatePolicy allows
 * the move, and resets it to Ready for each new match.
 */
using ChessMelee.Core;

public sealed class NetworkRecoveryStateMachine
{
    public NetworkRecoveryState State { get; private set; }

    public bool TryTransition(NetworkRecoveryState next, out NetworkRecoveryState previous)
    {
        previous = State;
        if (!NetworkRecoveryStatePolicy.CanTransition(State, next)) return false;

        State = next;
        return true;
    }

    public void ResetForNewMatch()
    {
        State = NetworkRecoveryState.Ready;
    }
}
