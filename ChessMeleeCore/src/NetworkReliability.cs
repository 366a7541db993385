/*
 * Defines enums naming network recovery states, exit dispositions, room join classifications and
 * player spawn decisions. No behaviour is attached here, so their meaning lies in the code that
 * uses them.
 */
namespace ChessMelee.Core
{
    public enum NetworkRecoveryState
    {
        Ready,
        NetworkLost,
        RejoiningRoom,
        RestoringPlayer,
        AwaitingSnapshot,
        ExplicitQuit,
        GraceExpired,
        ServerFailure,
        IncompatibleSession
    }

    public enum NetworkExitDisposition
    {
        PermanentLeave,
        PreserveSeat
    }

    public enum NetworkRoomJoinClassification
    {
        FreshJoin,
        ResumeMatch,
        IncompatibleProtocol,
        FinishedMatch,
        InvalidSession
    }

    public enum NetworkPlayerSpawnDecision
    {
        UseRestoredPlayer,
        WaitForRestoredPlayer,
        SpawnFreshPlayer,
        RecoveryFailed,
        RejectDuplicatePlayers
    }
}
