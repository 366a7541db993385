/*
 * Converts a live GameState into a serializable record of plain fields and arrays, and rebuilds a
 * GameState from one. FromState copies the scalar fields and both players, then writes pieces
 * sorted by instance id and special supply sorted by definition id, so the order of those arrays
 * depends only on the data. ToState rejects bad scalar fields before building anything. It then
 * creates a new GameState from the given configuration, overwrites its fields, re-adds each piece
 * under its saved id, and finally runs GameStateInvariantValidator, throwing
 * InvalidOperationException on any failure. Null arrays or null entries in a snapshot are read as
 * empty or skipped.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    [Serializable]
    public sealed class PieceSnapshot
    {
        public int InstanceId;
        public int DefinitionId;
        public Team Team;
        public int Row;
        public int Column;
        public bool IsSpirit;
    }

    [Serializable]
    public sealed class PlayerSnapshot
    {
        public int RemainingBasicPieces;
        public int[] SpecialStock = new int[0];
        public int[] Graveyard = new int[0];
    }

    [Serializable]
    public sealed class SupplySnapshot
    {
        public int DefinitionId;
        public int Remaining;
    }

    [Serializable]
    public sealed class GameStateSnapshot
    {
        /// <summary>
        /// ToState accepts only version 1 and checks it first, so an unknown version fails with
        /// InvalidOperationException even when the configuration argument is null.
        /// </summary>
        public int SchemaVersion = 1;
        public string MatchId;
        public long Revision;
        public int TurnNumber;
        public Team CurrentTeam;
        public MatchPhase Phase;
        public int PendingFourChainChoices;
        public int NextPieceInstanceId;
        public ulong RandomState;
        public PieceSnapshot[] Pieces = new PieceSnapshot[0];
        public PlayerSnapshot Black;
        public PlayerSnapshot White;
        public SupplySnapshot[] SpecialSupply = new SupplySnapshot[0];
        public MatchOutcome Outcome;
        public Team Winner;
        public MatchEndReason EndReason;

        public static GameStateSnapshot FromState(GameState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");
            GameStateSnapshot snapshot = new GameStateSnapshot
            {
                MatchId = state.MatchId,
                Revision = state.Revision,
                TurnNumber = state.TurnNumber,
                CurrentTeam = state.CurrentTeam,
                Phase = state.Phase,
                PendingFourChainChoices = state.PendingFourChainChoices,
                NextPieceInstanceId = state.NextPieceInstanceId,
                RandomState = state.RandomState,
                Outcome = state.Result.Outcome,
                Winner = state.Result.Winner,
                EndReason = state.Result.Reason,
                Black = FromPlayer(state.Black),
                White = FromPlayer(state.White)
            };

            // Sorting a copy by InstanceId leaves state.Pieces untouched and makes the Pieces
            // array order independent of how the state enumerates its pieces.
            List<PieceState> pieces = new List<PieceState>(state.Pieces);
            pieces.Sort(delegate(PieceState left, PieceState right) { return left.InstanceId.CompareTo(right.InstanceId); });
            snapshot.Pieces = new PieceSnapshot[pieces.Count];
            for (int index = 0; index < pieces.Count; index++)
            {
                PieceState piece = pieces[index];
                snapshot.Pieces[index] = new PieceSnapshot
                {
                    InstanceId = piece.InstanceId,
                    DefinitionId = piece.DefinitionId,
                    Team = piece.Team,
                    Row = piece.Position.Row,
                    Column = piece.Position.Column,
                    IsSpirit = piece.IsSpirit
                };
            }

            // Sorting the keys gives SpecialSupply a fixed order: keys 12, 4 and 8 become entries
            // for 4, 8 and 12.
            List<int> definitions = new List<int>(state.SpecialSupplyRemaining.Keys);
            definitions.Sort();
            snapshot.SpecialSupply = new SupplySnapshot[definitions.Count];
            for (int index = 0; index < definitions.Count; index++)
            {
                int definitionId = definitions[index];
                snapshot.SpecialSupply[index] = new SupplySnapshot { DefinitionId = definitionId, Remaining = state.SpecialSupplyRemaining[definitionId] };
            }
            return snapshot;
        }

        /// <summary>
        /// The checks before the GameState is built throw without doing any work. The later ones,
        /// the instance id check and the invariant check, throw after the new state is filled, and
        /// that state is then dropped and never returned.
        /// </summary>
        public GameState ToState(GameConfiguration configuration)
        {
            if (SchemaVersion != 1)
                throw new InvalidOperationException("Unsupported state snapshot schema " + SchemaVersion + ".");
            if (configuration == null)
                throw new ArgumentNullException("configuration");
            if (Revision < 0L)
                throw new InvalidOperationException("Snapshot revision cannot be negative.");
            if (TurnNumber < 1)
                throw new InvalidOperationException("Snapshot turn number must be positive.");
            // Enum.IsDefined catches integers that match no member, such as a Team of 2 read from
            // serialized data, which a plain field assignment would let through.
            if (!Enum.IsDefined(typeof(Team), CurrentTeam))
                throw new InvalidOperationException("Snapshot current team is invalid.");
            if (!Enum.IsDefined(typeof(MatchPhase), Phase))
                throw new InvalidOperationException("Snapshot phase is invalid.");
            if (PendingFourChainChoices < 0)
                throw new InvalidOperationException("Snapshot pending choice count cannot be negative.");
            if (NextPieceInstanceId < 1)
                throw new InvalidOperationException("Snapshot next piece instance id must be positive.");
            if (RandomState == 0UL)
                throw new InvalidOperationException("Snapshot random state cannot be zero.");
            if (!Enum.IsDefined(typeof(MatchOutcome), Outcome))
                throw new InvalidOperationException("Snapshot outcome is invalid.");
            if (!Enum.IsDefined(typeof(Team), Winner))
                throw new InvalidOperationException("Snapshot winner is invalid.");
            if (!Enum.IsDefined(typeof(MatchEndReason), EndReason))
                throw new InvalidOperationException("Snapshot end reason is invalid.");
            if (Black == null || White == null)
                throw new InvalidOperationException("Snapshot player state is missing.");
            if (Black.RemainingBasicPieces < 0 || White.RemainingBasicPieces < 0)
                throw new InvalidOperationException("Snapshot basic supply cannot be negative.");

            // Fields are overwritten one by one after construction. Player lists and special
            // supply are cleared before filling, so only the snapshot's contents remain, whatever
            // the constructor put there.
            GameState restored = new GameState(configuration, MatchId);
            restored.Revision = Revision;
            restored.TurnNumber = TurnNumber;
            restored.CurrentTeam = CurrentTeam;
            restored.Phase = Phase;
            restored.PendingFourChainChoices = PendingFourChainChoices;
            restored.RandomState = RandomState;
            restored.Result = new MatchResult { Outcome = Outcome, Winner = Winner, Reason = EndReason };
            ApplyPlayer(restored.Black, Black);
            ApplyPlayer(restored.White, White);
            restored.SpecialSupplyRemaining.Clear();
            if (SpecialSupply != null)
            {
                for (int index = 0; index < SpecialSupply.Length; index++)
                {
                    SupplySnapshot supply = SpecialSupply[index];
                    if (supply != null)
                        restored.SpecialSupplyRemaining[supply.DefinitionId] = supply.Remaining;
                }
            }
            if (Pieces != null)
            {
                for (int index = 0; index < Pieces.Length; index++)
                {
                    PieceSnapshot piece = Pieces[index];
                    if (piece == null)
                        continue;
                    // Pieces keep their saved instance ids instead of receiving new ones. The
                    // check below compares against restored.NextPieceInstanceId as these calls
                    // leave it.
                    restored.AddPieceWithInstanceId(piece.InstanceId, piece.DefinitionId, piece.Team, new CellPosition(piece.Row, piece.Column), piece.IsSpirit);
                }
            }
            // Suppose adding pieces with ids 1 to 5 leaves the state's counter at 6. A saved value
            // of 4 then throws, while 6 or 9 is accepted and assigned, so any gap of ids stays
            // unused.
            if (NextPieceInstanceId < restored.NextPieceInstanceId)
                throw new InvalidOperationException("Snapshot next piece instance id is not greater than existing ids.");
            restored.NextPieceInstanceId = NextPieceInstanceId;
            // Validation runs on the finished state, and every issue found is joined with " | "
            // into one exception message.
            List<string> issues = GameStateInvariantValidator.Validate(restored);
            if (issues.Count > 0)
                throw new InvalidOperationException("Snapshot restored an invalid state: " + string.Join(" | ", issues.ToArray()));
            return restored;
        }

        /// <summary>
        /// Flattens one player into a snapshot with its basic count, special stock and graveyard as
        /// arrays.
        /// </summary>
        private static PlayerSnapshot FromPlayer(PlayerState player)
        {
            return new PlayerSnapshot { RemainingBasicPieces = player.RemainingBasicPieces, SpecialStock = player.SpecialStock.ToArray(), Graveyard = player.Graveyard.ToArray() };
        }

        /// <summary>
        /// Clears each list before refilling it, so the lists carry only the snapshot's entries,
        /// and a null array leaves the list empty. A null source throws, matching the check already
        /// made in ToState.
        /// </summary>
        private static void ApplyPlayer(PlayerState target, PlayerSnapshot source)
        {
            if (source == null)
                throw new InvalidOperationException("Snapshot player state is missing.");
            target.RemainingBasicPieces = source.RemainingBasicPieces;
            target.SpecialStock.Clear();
            target.Graveyard.Clear();
            if (source.SpecialStock != null)
                target.SpecialStock.AddRange(source.SpecialStock);
            if (source.Graveyard != null)
                target.Graveyard.AddRange(source.Graveyard);
        }
    }
}
