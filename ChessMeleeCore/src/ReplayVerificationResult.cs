/*
 * Outcome of a replay; FailedActionIndex stays -1 unless a particular action or step failed.
 */
namespace ChessMelee.Core
{
    public sealed class ReplayVerificationResult
    {
        public bool Success;
        public int AppliedActionCount;
        public int FailedActionIndex = -1;
        public string Error;
        public ulong FinalStateHash;
        public GameState FinalState;
    }
}
