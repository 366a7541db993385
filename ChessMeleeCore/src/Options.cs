/*
 * Declares the shared enums of the core rules: movement kinds, teams, piece sources, match phases,
 * outcomes and end reasons, replay actions, rule events and rejection codes.
 */
namespace ChessMelee.Core
{
    public enum PieceMovementKind { BasicOrthogonal, OrthogonalLine, AllDirectionLine, Horse, Cannon, Soldier, Minister, Guard }
    /// <summary>
    /// Team has explicit values 0 and 1. GameStateSnapshot.ToState uses Enum.IsDefined to reject
    /// any other stored value for CurrentTeam or Winner.
    /// </summary>
    public enum Team { Black = 0, White = 1 }
    public enum PieceSource { BasicSupply, SpecialStock, Graveyard }
    public enum MatchPhase { NormalTurn, AwaitingFourChainChoice, Finished }
    public enum TurnPolicy { Alternating, ExternallyControlled }
    public enum MatchOutcome { Ongoing, Win, Draw }
    public enum MatchEndReason { None, BoardFull, PieceExhausted, UncatchableSpiritLead, Concede, DisconnectTimeout }
    public enum ReplayActionKind { PlacePiece, MovePiece, FourChainCapture, FourChainRevive, Concede, TurnTimeout, DisconnectForfeit }
    public enum RuleEventKind
    {
        PiecePlaced, PieceMoved, PieceDied, PieceRevived, ComboTriggered,
        SpecialPieceGranted, FourChainChoiceRequired, FourChainChoiceResolved,
        PieceAscended, TurnChanged, MatchEnded, TurnTimedOut
    }
    /// <summary>
    /// None is the first member and so has the value 0, which is what an unassigned
    /// RuleRejectionCode field holds.
    /// </summary>
    public enum RuleRejectionCode
    {
        None, NullState, NullAction, MatchAlreadyFinished, StateVersionMismatch,
        WrongTurn, WrongPhase, OutOfBounds, CellOccupied, CellEmpty, PieceNotFound,
        PieceNotOwned, PieceIsSpirit, PieceDefinitionNotFound, PieceColorMismatch,
        PieceUnavailable, IllegalMove, InvalidFourChainChoice, TargetNotEnemy,
        TargetIsSpirit, NoPendingFourChainChoice, InvariantViolation
    }
}
