/*
 * Holds the complete, cloneable state of a match, builds and validates initial states, and hashes
 * state for synchronization. GameState keeps a row-major array of piece instance ids, where 0
 * marks an empty cell, alongside a dictionary from instance id to PieceState.
 * AddPieceWithInstanceId, MovePiece and RemovePiece update both structures together so they stay
 * in step. GameState also owns a seeded xorshift generator whose state is part of every snapshot.
 * GameStateBuilder changes a fresh state through fluent setters and validates it in Build, while
 * GameStateHasher folds the fields, in a fixed order and with sorted collections, into a 64-bit
 * FNV-1a digest.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    [Serializable]
    public sealed class GameState
    {
        /// <summary>
        /// One instance id per cell in row-major order (Row * BoardSize + Column). 0 means empty,
        /// which cannot clash with a piece because instance ids below 1 are rejected.
        /// </summary>
        private readonly int[] _board;
        /// <summary>
        /// Maps instance id to piece. Every nonzero id written to _board is added here in the same
        /// call.
        /// </summary>
        private readonly Dictionary<int, PieceState> _pieces;

        public string MatchId;
        public long Revision;
        public int TurnNumber;
        public Team CurrentTeam;
        public MatchPhase Phase;
        public int PendingFourChainChoices;
        public int NextPieceInstanceId;
        public ulong RandomState;
        public MatchResult Result;
        public GameConfiguration Configuration;
        public PlayerState Black;
        public PlayerState White;
        /// <summary>
        /// Remaining supply per non-basic definition id. The field is readonly, so CopyFrom refills
        /// it instead of replacing it.
        /// </summary>
        public readonly Dictionary<int, int> SpecialSupplyRemaining;

        /// <summary>
        /// Reads through to the configuration. The board array's length is fixed at construction,
        /// so indexing relies on BoardSize keeping that value.
        /// </summary>
        public int BoardSize
        {
            get { return Configuration.BoardSize; }
        }

        public IEnumerable<PieceState> Pieces
        {
            // Enumeration order of a dictionary is not guaranteed, which is why GameStateHasher
            // sorts pieces before hashing.
            get { return _pieces.Values; }
        }

        public GameState(GameConfiguration configuration, string matchId)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (configuration.BoardSize <= 0)
            {
                throw new ArgumentOutOfRangeException("configuration.BoardSize");
            }

            // The configuration is cloned so later edits to the caller's object do not change this
            // state. The following lines still read the caller's object, which holds the same
            // values at this point.
            Configuration = configuration.Clone();
            // A null or empty match id becomes "local".
            MatchId = string.IsNullOrEmpty(matchId) ? "local" : matchId;
            Revision = 0;
            TurnNumber = 1;
            CurrentTeam = Team.Black;
            Phase = MatchPhase.NormalTurn;
            PendingFourChainChoices = 0;
            NextPieceInstanceId = 1;
            // A zero seed would leave xorshift stuck at zero, so it is replaced by 1.
            RandomState = configuration.RandomSeed == 0 ? 1 : configuration.RandomSeed;
            Result = MatchResult.Ongoing();
            Black = new PlayerState { RemainingBasicPieces = configuration.InitialBasicPiecesPerTeam };
            White = new PlayerState { RemainingBasicPieces = configuration.InitialBasicPiecesPerTeam };
            SpecialSupplyRemaining = new Dictionary<int, int>();

            foreach (var definition in Configuration.PieceDefinitions)
            {
                if (!definition.Value.IsBasic)
                {
                    // Basic definitions get no supply entry, and a negative MaxCount becomes 0.
                    SpecialSupplyRemaining[definition.Key] = Math.Max(0, definition.Value.MaxCount);
                }
            }

            _board = new int[configuration.BoardSize * configuration.BoardSize];
            _pieces = new Dictionary<int, PieceState>();
        }

        /// <summary>
        /// Deep copy used by Clone. The configuration, result, players, supply, board and every
        /// piece are copied, so changing the clone never affects the source.
        /// </summary>
        private GameState(GameState source)
        {
            Configuration = source.Configuration.Clone();
            MatchId = source.MatchId;
            Revision = source.Revision;
            TurnNumber = source.TurnNumber;
            CurrentTeam = source.CurrentTeam;
            Phase = source.Phase;
            PendingFourChainChoices = source.PendingFourChainChoices;
            NextPieceInstanceId = source.NextPieceInstanceId;
            RandomState = source.RandomState;
            Result = source.Result.Clone();
            Black = source.Black.Clone();
            White = source.White.Clone();
            SpecialSupplyRemaining = new Dictionary<int, int>(source.SpecialSupplyRemaining);
            _board = (int[])source._board.Clone();
            _pieces = new Dictionary<int, PieceState>();

            foreach (var pair in source._pieces)
            {
                _pieces.Add(pair.Key, pair.Value.Clone());
            }
        }

        public GameState Clone()
        {
            return new GameState(this);
        }

        public PlayerState GetPlayer(Team team)
        {
            return team == Team.Black ? Black : White;
        }

        public bool IsInside(CellPosition position)
        {
            return position.Row >= 0 &&
                   position.Row < BoardSize &&
                   position.Column >= 0 &&
                   position.Column < BoardSize;
        }

        public int GetPieceInstanceId(CellPosition position)
        {
            // Off-board positions read as empty instead of throwing, so GetPieceAt returns null
            // for them.
            return IsInside(position) ? _board[ToIndex(position)] : 0;
        }

        public PieceState GetPieceAt(CellPosition position)
        {
            int instanceId = GetPieceInstanceId(position);
            return instanceId == 0 ? null : GetPiece(instanceId);
        }

        public PieceState GetPiece(int instanceId)
        {
            PieceState piece;
            return _pieces.TryGetValue(instanceId, out piece) ? piece : null;
        }

        internal PieceState AddPiece(int definitionId, Team team, CellPosition position, bool isSpirit)
        {
            return AddPieceWithInstanceId(NextPieceInstanceId, definitionId, team, position, isSpirit);
        }

        /// <summary>
        /// Adds a piece with a caller-chosen id, either directly or through AddPiece with
        /// NextPieceInstanceId. Throws if the cell is off-board or occupied, or if the id is not
        /// positive or is already in use. Nothing is changed when it throws.
        /// </summary>
        internal PieceState AddPieceWithInstanceId(
            int instanceId,
            int definitionId,
            Team team,
            CellPosition position,
            bool isSpirit)
        {
            if (!IsInside(position))
            {
                throw new ArgumentOutOfRangeException("position");
            }

            if (GetPieceInstanceId(position) != 0)
            {
                throw new InvalidOperationException("Cell is already occupied.");
            }

            if (instanceId <= 0 || _pieces.ContainsKey(instanceId))
            {
                throw new InvalidOperationException("Piece instance id is invalid or duplicated.");
            }

            var piece = new PieceState
            {
                InstanceId = instanceId,
                DefinitionId = definitionId,
                Team = team,
                Position = position,
                IsSpirit = isSpirit
            };

            _pieces.Add(piece.InstanceId, piece);
            _board[ToIndex(position)] = piece.InstanceId;
            // Keeps NextPieceInstanceId above every id used. Adding id 7 while it is 3 raises it
            // to 8, and later adding id 5 leaves it at 8.
            if (NextPieceInstanceId <= instanceId)
            {
                NextPieceInstanceId = instanceId + 1;
            }

            return piece;
        }

        /// <summary>
        /// Throws if the target is off-board or occupied, including when the target is the piece's
        /// own cell.
        /// </summary>
        internal void MovePiece(PieceState piece, CellPosition target)
        {
            if (piece == null)
            {
                throw new ArgumentNullException("piece");
            }

            if (!IsInside(target))
            {
                throw new ArgumentOutOfRangeException("target");
            }

            if (GetPieceInstanceId(target) != 0)
            {
                throw new InvalidOperationException("Target cell is occupied.");
            }

            // The cell to clear is taken from the position stored on the piece. That cell is
            // cleared before the piece's position and the new cell are written.
            _board[ToIndex(piece.Position)] = 0;
            piece.Position = target;
            _board[ToIndex(target)] = piece.InstanceId;
        }

        /// <summary>
        /// Returns null and changes nothing when the cell is empty or off-board. Otherwise it
        /// unlinks the piece from both the board and the dictionary and returns it.
        /// </summary>
        internal PieceState RemovePiece(CellPosition position)
        {
            PieceState piece = GetPieceAt(position);
            if (piece == null)
            {
                return null;
            }

            _board[ToIndex(position)] = 0;
            _pieces.Remove(piece.InstanceId);
            return piece;
        }

        internal void SetSpirit(PieceState piece, bool isSpirit)
        {
            if (piece == null)
            {
                throw new ArgumentNullException("piece");
            }

            piece.IsSpirit = isSpirit;
        }

        internal ulong NextRandomUInt64()
        {
            RandomState = AdvanceRandom(RandomState);
            return RandomState;
        }

        /// <summary>
        /// Computes the step from the current RandomState without storing it, so the next
        /// NextRandomUInt64 returns this same value.
        /// </summary>
        internal ulong PeekNextRandomUInt64()
        {
            return AdvanceRandom(RandomState);
        }

        /// <summary>
        /// One xorshift step using shifts of 13, 7 and 17. A zero result is replaced by 1 so the
        /// sequence can never get stuck at zero.
        /// </summary>
        private static ulong AdvanceRandom(ulong value)
        {
            // Deterministic xorshift is persisted in snapshots and reproduced by every peer.
            value ^= value << 13;
            value ^= value >> 7;
            value ^= value << 17;
            return value == 0 ? 1UL : value;
        }

        /// <summary>
        /// Advances RandomState and maps the new value into 0 to exclusiveMax - 1 by remainder.
        /// exclusiveMax must be positive.
        /// </summary>
        internal int NextRandom(int exclusiveMax)
        {
            if (exclusiveMax <= 0)
            {
                throw new ArgumentOutOfRangeException("exclusiveMax");
            }

            return (int)(NextRandomUInt64() % (ulong)exclusiveMax);
        }

        /// <summary>
        /// Returns the value the next NextRandom call with the same exclusiveMax would return,
        /// without advancing RandomState.
        /// </summary>
        internal int PeekNextRandom(int exclusiveMax)
        {
            if (exclusiveMax <= 0)
            {
                throw new ArgumentOutOfRangeException("exclusiveMax");
            }

            return (int)(PeekNextRandomUInt64() % (ulong)exclusiveMax);
        }

        internal int[] CopyBoard()
        {
            return (int[])_board.Clone();
        }

        /// <summary>
        /// Overwrites this state in place with a deep copy of source. The board sizes must match
        /// because _board is readonly and is filled with Array.Copy rather than replaced. The piece
        /// and supply dictionaries are cleared and refilled for the same reason.
        /// </summary>
        internal void CopyFrom(GameState source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (source.BoardSize != BoardSize)
            {
                throw new InvalidOperationException("Cannot copy a state with a different board size.");
            }

            Configuration = source.Configuration.Clone();
            MatchId = source.MatchId;
            Revision = source.Revision;
            TurnNumber = source.TurnNumber;
            CurrentTeam = source.CurrentTeam;
            Phase = source.Phase;
            PendingFourChainChoices = source.PendingFourChainChoices;
            NextPieceInstanceId = source.NextPieceInstanceId;
            RandomState = source.RandomState;
            Result = source.Result.Clone();
            Black = source.Black.Clone();
            White = source.White.Clone();
            Array.Copy(source._board, _board, _board.Length);
            _pieces.Clear();
            foreach (var pair in source._pieces)
            {
                _pieces.Add(pair.Key, pair.Value.Clone());
            }

            SpecialSupplyRemaining.Clear();
            foreach (var pair in source.SpecialSupplyRemaining)
            {
                SpecialSupplyRemaining.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Plain row-major index with no bounds check. Callers check IsInside first, because an
        /// off-board position could map onto another cell or fall outside the array.
        /// </summary>
        private int ToIndex(CellPosition position)
        {
            return position.Row * BoardSize + position.Column;
        }
    }

    /// <summary>
    /// Builds an initial state step by step. Each With or Add method changes the held state and
    /// returns this builder for chaining.
    /// </summary>
    public sealed class GameStateBuilder
    {
        private readonly GameState _state;

        public GameStateBuilder(GameConfiguration configuration, string matchId)
        {
            _state = new GameState(configuration, matchId);
        }

        public GameStateBuilder WithCurrentTeam(Team team)
        {
            _state.CurrentTeam = team;
            return this;
        }

        public GameStateBuilder WithTurnNumber(int turnNumber)
        {
            // Turn numbers below 1 are raised to 1. The next two setters clamp negative counts to
            // 0.
            _state.TurnNumber = Math.Max(1, turnNumber);
            return this;
        }

        public GameStateBuilder WithRemainingBasicPieces(Team team, int count)
        {
            _state.GetPlayer(team).RemainingBasicPieces = Math.Max(0, count);
            return this;
        }

        public GameStateBuilder WithSpecialSupply(int definitionId, int count)
        {
            _state.SpecialSupplyRemaining[definitionId] = Math.Max(0, count);
            return this;
        }

        /// <summary>
        /// The piece's team comes from its definition, not from a parameter. An unknown definition
        /// id throws ArgumentException, and AddPiece still throws for an off-board or occupied
        /// cell.
        /// </summary>
        public GameStateBuilder AddInitialPiece(int definitionId, CellPosition position, bool isSpirit)
        {
            PieceDefinition definition = _state.Configuration.GetPieceDefinition(definitionId);
            if (definition == null)
            {
                throw new ArgumentException("Unknown piece definition " + definitionId + ".", "definitionId");
            }

            _state.AddPiece(definitionId, definition.Team, position, isSpirit);
            return this;
        }

        public GameStateBuilder AddStock(Team team, params int[] definitionIds)
        {
            // A null array is ignored rather than throwing.
            if (definitionIds != null)
            {
                _state.GetPlayer(team).SpecialStock.AddRange(definitionIds);
            }
            return this;
        }

        public GameStateBuilder AddGraveyard(Team team, params int[] definitionIds)
        {
            if (definitionIds != null)
            {
                _state.GetPlayer(team).Graveyard.AddRange(definitionIds);
            }
            return this;
        }

        public GameState Build()
        {
            // All validation errors are collected and joined with " | " into a single exception
            // message.
            List<string> errors = GameStateInvariantValidator.Validate(_state);
            if (errors.Count > 0)
            {
                throw new InvalidOperationException("Invalid initial game state: " + string.Join(" | ", errors.ToArray()));
            }

            // Return a detached copy so post-build setup mutations cannot bypass validation.
            return _state.Clone();
        }
    }

    /// <summary>
    /// Deterministic FNV-1a digest for state synchronization and replay checks.
    /// It intentionally excludes UI/runtime-only information.
    /// </summary>
    public static class GameStateHasher
    {
        /// <summary>
        /// The standard 64-bit FNV offset basis and prime.
        /// </summary>
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>
        /// Folds fields in a fixed order, so two peers with equal states get equal hashes. A null
        /// state hashes to 0. The board array is not hashed directly, because each piece's instance
        /// id and position already determine it.
        /// </summary>
        public static ulong Compute(GameState state)
        {
            if (state == null)
            {
                return 0;
            }

            ulong hash = OffsetBasis;
            // Order matters: moving any of these calls changes every resulting hash.
            Add(ref hash, state.MatchId);
            AddConfiguration(ref hash, state.Configuration);
            Add(ref hash, state.Revision);
            Add(ref hash, state.TurnNumber);
            Add(ref hash, (int)state.CurrentTeam);
            Add(ref hash, (int)state.Phase);
            Add(ref hash, state.PendingFourChainChoices);
            Add(ref hash, state.NextPieceInstanceId);
            Add(ref hash, state.RandomState);
            Add(ref hash, (int)state.Result.Outcome);
            Add(ref hash, (int)state.Result.Winner);
            Add(ref hash, (int)state.Result.Reason);
            AddPlayer(ref hash, state.Black);
            AddPlayer(ref hash, state.White);

            var supplyIds = new List<int>(state.SpecialSupplyRemaining.Keys);
            supplyIds.Sort();
            // Each sequence is prefixed with its count, so items from adjacent sequences cannot
            // run together into the same byte stream.
            Add(ref hash, supplyIds.Count);
            for (int i = 0; i < supplyIds.Count; i++)
            {
                int definitionId = supplyIds[i];
                Add(ref hash, definitionId);
                Add(ref hash, state.SpecialSupplyRemaining[definitionId]);
            }

            var pieces = new List<PieceState>(state.Pieces);
            // Sorting by instance id removes any dependence on dictionary enumeration order.
            pieces.Sort(delegate(PieceState left, PieceState right)
            {
                return left.InstanceId.CompareTo(right.InstanceId);
            });
            Add(ref hash, pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
            {
                PieceState piece = pieces[i];
                Add(ref hash, piece.InstanceId);
                Add(ref hash, piece.DefinitionId);
                Add(ref hash, (int)piece.Team);
                Add(ref hash, piece.Position.Row);
                Add(ref hash, piece.Position.Column);
                Add(ref hash, piece.IsSpirit ? 1 : 0);
            }

            return hash;
        }

        private static void AddConfiguration(ref ulong hash, GameConfiguration configuration)
        {
            if (configuration == null)
            {
                // A missing configuration contributes a -1 marker instead of its fields.
                Add(ref hash, -1);
                return;
            }

            Add(ref hash, configuration.BoardSize);
            Add(ref hash, configuration.InitialBasicPiecesPerTeam);
            Add(ref hash, configuration.BlackBasicPieceDefinitionId);
            Add(ref hash, configuration.WhiteBasicPieceDefinitionId);
            Add(ref hash, configuration.RandomSeed);
            Add(ref hash, configuration.EnableUncatchableSpiritLead ? 1 : 0);
            Add(ref hash, (int)configuration.TurnPolicy);

            // IMPORTANT: sort IDs before hashing; dictionary order must not affect sync hashes.
            var ids = new List<int>(configuration.PieceDefinitions.Keys);
            ids.Sort();
            Add(ref hash, ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                PieceDefinition definition = configuration.PieceDefinitions[ids[i]];
                Add(ref hash, ids[i]);
                Add(ref hash, definition.Name);
                Add(ref hash, (int)definition.Team);
                Add(ref hash, (int)definition.MovementKind);
                Add(ref hash, definition.MoveRange);
                Add(ref hash, definition.MaxCount);
                Add(ref hash, definition.IsBasic ? 1 : 0);
                Add(ref hash, definition.IsKing ? 1 : 0);
            }
        }

        /// <summary>
        /// Stock and graveyard are hashed in list order, so the same ids in a different order give
        /// a different hash.
        /// </summary>
        private static void AddPlayer(ref ulong hash, PlayerState player)
        {
            Add(ref hash, player.RemainingBasicPieces);
            Add(ref hash, player.SpecialStock.Count);
            for (int i = 0; i < player.SpecialStock.Count; i++)
            {
                Add(ref hash, player.SpecialStock[i]);
            }

            Add(ref hash, player.Graveyard.Count);
            for (int i = 0; i < player.Graveyard.Count; i++)
            {
                Add(ref hash, player.Graveyard[i]);
            }
        }

        private static void Add(ref ulong hash, int value)
        {
            // Casting through uint zero-extends the value, so -1 is hashed as four FF bytes
            // followed by four zero bytes.
            Add(ref hash, (ulong)(uint)value);
        }

        private static void Add(ref ulong hash, long value)
        {
            // The cast keeps the 64-bit two's-complement bits unchanged.
            Add(ref hash, (ulong)value);
        }

        private static void Add(ref ulong hash, ulong value)
        {
            // Eight little-endian bytes, independent of platform/runtime endianness.
            for (int i = 0; i < sizeof(ulong); i++)
            {
                // FNV-1a order: the byte is XORed in first, then the hash is multiplied by the
                // prime.
                hash ^= (byte)(value & 0xFF);
                hash *= Prime;
                value >>= 8;
            }
        }

        private static void Add(ref ulong hash, string value)
        {
            if (value == null)
            {
                // Null is marked with -1, which cannot be mistaken for a length because string
                // lengths are never negative.
                Add(ref hash, -1);
                return;
            }

            Add(ref hash, value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // Each char goes through the int overload, so it contributes eight bytes holding
                // its UTF-16 code unit.
                Add(ref hash, value[i]);
            }
        }
    }
}
