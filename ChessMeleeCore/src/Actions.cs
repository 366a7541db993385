/*
 * Defines serializable action records that a team submits, each carrying its acting team, a fresh
 * identifier and an expected revision. Subclasses add only the data their kind of action needs,
 * such as a piece definition, source and target cell for placement, a piece instance with two
 * cells for movement, or a target for a four-chain capture or revive. Concede, turn timeout and
 * disconnect forfeit carry nothing beyond the base fields.
 */
using System;

namespace ChessMelee.Core
{
    [Serializable]
    public abstract class GameAction
    {
        /// <summary>
        /// Assigned once per instance in the constructor, so two actions with identical contents
        /// still get distinct identifiers.
        /// </summary>
        public string ActionId;
        public Team Actor;
        /// <summary>
        /// Starts at -1, and nothing in these classes assigns it afterwards, so any other value has
        /// to be set by the caller.
        /// </summary>
        public long ExpectedRevision = -1;

        protected GameAction(Team actor)
        {
            Actor = actor;
            // Format "N" yields 32 hexadecimal digits with no hyphens.
            ActionId = Guid.NewGuid().ToString("N");
        }
    }

    [Serializable]
    public sealed class PlacePieceAction : GameAction
    {
        public int PieceDefinitionId;
        public PieceSource Source;
        public CellPosition Target;

        public PlacePieceAction(Team actor, int pieceDefinitionId, PieceSource source, CellPosition target) : base(actor)
        {
            PieceDefinitionId = pieceDefinitionId;
            Source = source;
            Target = target;
        }
    }

    [Serializable]
    public sealed class MovePieceAction : GameAction
    {
        /// <summary>
        /// Moves name a piece instance, whereas placement names a piece definition id.
        /// </summary>
        public int PieceInstanceId;
        public CellPosition From;
        public CellPosition To;

        public MovePieceAction(Team actor, int pieceInstanceId, CellPosition from, CellPosition to) : base(actor)
        {
            PieceInstanceId = pieceInstanceId;
            From = from;
            To = to;
        }
    }

    [Serializable]
    public sealed class FourChainCaptureAction : GameAction
    {
        public int TargetPieceInstanceId;

        public FourChainCaptureAction(Team actor, int targetPieceInstanceId) : base(actor)
        {
            TargetPieceInstanceId = targetPieceInstanceId;
        }
    }

    [Serializable]
    public sealed class FourChainReviveAction : GameAction
    {
        public CellPosition Target;

        public FourChainReviveAction(Team actor, CellPosition target) : base(actor)
        {
            Target = target;
        }
    }

    [Serializable]
    public sealed class ConcedeAction : GameAction
    {
        public ConcedeAction(Team actor) : base(actor)
        {
        }
    }

    [Serializable]
    public sealed class TurnTimeoutAction : GameAction
    {
        public TurnTimeoutAction(Team actor) : base(actor)
        {
        }
    }

    [Serializable]
    public sealed class DisconnectForfeitAction : GameAction
    {
        public DisconnectForfeitAction(Team actor) : base(actor)
        {
        }
    }
}
