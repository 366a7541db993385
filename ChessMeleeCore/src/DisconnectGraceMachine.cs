/*
 * Carries one disconnect grace check's result: its decision, whether a grace turn completed, and
 * the forfeit turn.
 */
namespace ChessMelee.Core
{
    public enum DisconnectGraceDecision
    {
        None,
        GraceTurnCompleted,
        Forfeit
    }

    public struct DisconnectGraceEvaluation
    {
        public DisconnectGraceDecision Decision;
        public bool GraceTurnCompleted;
        public int ForfeitTurn;
    }
}
