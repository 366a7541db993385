/*
 * Plain serializable data types for a match: piece definitions, placed pieces, per-player stock,
 * match results, the game configuration, and the event, result and transition records produced
 * when rules are applied. Each mutable type has a Clone that copies deeply enough for GameState to
 * keep its own independent copies. List and dictionary contents go into fresh collections, and
 * PieceDefinition values are cloned one by one. MatchResult, RuleResult and TeamUtility supply
 * small factory and lookup helpers used by the evaluators.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    [Serializable]
    public sealed class PieceDefinition
    {
        public int Id;
        public string Name;
        public Team Team;
        public PieceMovementKind MovementKind;
        public int MoveRange;
        public int MaxCount;
        public bool IsBasic;
        public bool IsKing;

        public PieceDefinition Clone()
        {
            // A memberwise copy is enough because every field is a value or a string, and a string
            // cannot be changed in place.
            return (PieceDefinition)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class PieceState
    {
        public int InstanceId;
        public int DefinitionId;
        public Team Team;
        public CellPosition Position;
        public bool IsSpirit;

        public PieceState Clone()
        {
            return (PieceState)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class PlayerState
    {
        public int RemainingBasicPieces;
        public readonly List<int> SpecialStock = new List<int>();
        public readonly List<int> Graveyard = new List<int>();

        /// <summary>
        /// The lists are readonly, so the copy cannot be given new lists. Instead the contents are
        /// appended to the copy's own lists, which keeps the two instances independent.
        /// </summary>
        public PlayerState Clone()
        {
            PlayerState copy = new PlayerState
            {
                RemainingBasicPieces = RemainingBasicPieces
            };
            copy.SpecialStock.AddRange(SpecialStock);
            copy.Graveyard.AddRange(Graveyard);
            return copy;
        }
    }

    [Serializable]
    public sealed class MatchResult
    {
        public MatchOutcome Outcome;
        public Team Winner;
        public MatchEndReason Reason;

        public bool IsFinished
        {
            // Any outcome other than Ongoing counts as finished, so both Win and Draw end the
            // match.
            get { return Outcome != MatchOutcome.Ongoing; }
        }

        public MatchResult Clone()
        {
            return (MatchResult)MemberwiseClone();
        }

        /// <summary>
        /// Leaves every field at its default. GameState uses this as its starting result.
        /// </summary>
        public static MatchResult Ongoing()
        {
            return new MatchResult();
        }

        public static MatchResult Win(Team winner, MatchEndReason reason)
        {
            return new MatchResult
            {
                Outcome = MatchOutcome.Win,
                Winner = winner,
                Reason = reason
            };
        }

        /// <summary>
        /// Winner stays at its default, so it only carries meaning when Outcome is Win.
        /// </summary>
        public static MatchResult Draw(MatchEndReason reason)
        {
            return new MatchResult
            {
                Outcome = MatchOutcome.Draw,
                Reason = reason
            };
        }
    }

    [Serializable]
    public sealed class GameConfiguration
    {
        public int BoardSize = 19;
        public int InitialBasicPiecesPerTeam = 100;
        public int BlackBasicPieceDefinitionId = 1;
        public int WhiteBasicPieceDefinitionId = 2;
        /// <summary>
        /// A seed of 0 is replaced by 1 when GameState is constructed, because the xorshift
        /// generator would otherwise stay at zero.
        /// </summary>
        public ulong RandomSeed = 1UL;
        public bool EnableUncatchableSpiritLead = true;
        public TurnPolicy TurnPolicy;
        public readonly Dictionary<int, PieceDefinition> PieceDefinitions = new Dictionary<int, PieceDefinition>();

        /// <summary>
        /// Any team other than Black gets the White basic definition id.
        /// </summary>
        public int GetBasicPieceDefinitionId(Team team)
        {
            return team == Team.Black ? BlackBasicPieceDefinitionId : WhiteBasicPieceDefinitionId;
        }

        public PieceDefinition GetPieceDefinition(int definitionId)
        {
            PieceDefinition definition;
            // Returns null for an unknown id rather than throwing. Callers such as the spirit
            // evaluators skip pieces whose definition is missing.
            return PieceDefinitions.TryGetValue(definitionId, out definition) ? definition : null;
        }

        public GameConfiguration Clone()
        {
            GameConfiguration copy = new GameConfiguration
            {
                BoardSize = BoardSize,
                InitialBasicPiecesPerTeam = InitialBasicPiecesPerTeam,
                BlackBasicPieceDefinitionId = BlackBasicPieceDefinitionId,
                WhiteBasicPieceDefinitionId = WhiteBasicPieceDefinitionId,
                RandomSeed = RandomSeed,
                EnableUncatchableSpiritLead = EnableUncatchableSpiritLead,
                TurnPolicy = TurnPolicy
            };
            
            // Definitions are cloned one by one so that edits to the copy's definitions never
            // reach the original.
            foreach (var pair in PieceDefinitions)
            {
                copy.PieceDefinitions.Add(pair.Key, pair.Value.Clone());
            }
            return copy;
        }
    }

    public static class TeamUtility
    {
        public static Team Opponent(Team team)
        {
            // Any value other than Black maps to Black, so the enum is treated as two-sided.
            return team == Team.Black ? Team.White : Team.Black;
        }
    }

    [Serializable]
    public sealed class RuleEvent
    {
        public RuleEventKind Kind;
        public string ActionId;
        public Team Actor;
        public Team PieceTeam;
        public int PieceInstanceId;
        public int PieceDefinitionId;
        public CellPosition From;
        public CellPosition To;
        public int ComboLength;
        public MatchResult MatchResult;
        public readonly List<CellPosition> Cells = new List<CellPosition>();
    }

    public sealed class RuleResult
    {
        public bool Accepted;
        public RuleRejectionCode RejectionCode;
        public string Message;

        public static RuleResult Accept()
        {
            return new RuleResult { Accepted = true, RejectionCode = RuleRejectionCode.None };
        }

        public static RuleResult Reject(RuleRejectionCode code, string message)
        {
            return new RuleResult
            {
                Accepted = false,
                RejectionCode = code,
                Message = message
            };
        }
    }

    public sealed class RuleTransition
    {
        public GameAction Action;
        public RuleResult Result;
        public readonly List<RuleEvent> Events = new List<RuleEvent>();
        public GameState State;
        public ulong PreviousStateHash;
        public ulong StateHash;
    }
}
