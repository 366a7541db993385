/*
 * Builds 64-bit keys for game positions and rule sets, and runs an AI search on a background task
 * with cancellation and deferred cleanup. Compute folds the configuration and evaluation
 * fingerprints, the turn and result fields, both players' reserves, the special supply and every
 * board cell into one FNV-1a style hash. ComputeConfigurationFingerprint produces a value of the
 * kind Compute takes as its configurationFingerprint argument, so a rule change alters every
 * position key. AiSearchOperation starts the search at construction; Cancel, Dispose and
 * CancelAndDisposeWhenCompleted can be called in any order and more than once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    public static class AiPositionHasher
    {
        /// <summary>
        /// Seed and multiplier of the FNV-1a 64-bit scheme used by Add: each byte is XORed in, then
        /// the hash is multiplied by Prime.
        /// </summary>
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>
        /// Returns 0 for a null state. Field order is part of the key, so reordering any Add call
        /// changes every hash.
        /// </summary>
        public static ulong Compute(GameState state, ulong configurationFingerprint, ulong evaluationProfileFingerprint)
        {
            if (state == null)
                return 0UL;

            var hash = OffsetBasis;
            Add(ref hash, configurationFingerprint);
            Add(ref hash, evaluationProfileFingerprint);
            Add(ref hash, state.BoardSize);
            Add(ref hash, (int)state.CurrentTeam);
            Add(ref hash, (int)state.Phase);
            Add(ref hash, state.PendingFourChainChoices);
            Add(ref hash, state.NextPieceInstanceId);
            Add(ref hash, state.RandomState);
            Add(ref hash, (int)state.Result.Outcome);
            Add(ref hash, (int)state.Result.Winner);
            Add(ref hash, (int)state.Result.Reason);

            // Black is mixed in before White, so swapping the two players' reserves gives a
            // different key.
            AddPlayer(ref hash, state.Black);
            AddPlayer(ref hash, state.White);

            // Keys are sorted so dictionary enumeration order cannot change the result. The count
            // is hashed first, so entries of this section cannot blend with the board values after
            // it.
            var supplyKeys = new List<int>(state.SpecialSupplyRemaining.Keys);
            supplyKeys.Sort();
            Add(ref hash, supplyKeys.Count);
            for (var i = 0; i < supplyKeys.Count; i++)
            {
                var definitionId = supplyKeys[i];
                Add(ref hash, definitionId);
                Add(ref hash, state.SpecialSupplyRemaining[definitionId]);
            }

            // Column-major scan. An empty cell still adds a value, so every piece stays tied to its
            // cell.
            for (var column = 0; column < state.BoardSize; column++)
            {
                for (var row = 0; row < state.BoardSize; row++)
                {
                    var piece = state.GetPieceAt(new CellPosition(row, column));
                    if (piece == null)
                    {
                        Add(ref hash, 0);
                        continue;
                    }

                    Add(ref hash, piece.InstanceId);
                    Add(ref hash, piece.DefinitionId);
                    Add(ref hash, (int)piece.Team);
                    Add(ref hash, piece.IsSpirit ? 1 : 0);
                }
            }

            return hash;
        }

        public static ulong ComputeConfigurationFingerprint(GameConfiguration configuration)
        {
            if (configuration == null)
                return 0UL;

            var hash = OffsetBasis;
            Add(ref hash, configuration.BoardSize);
            Add(ref hash, configuration.InitialBasicPiecesPerTeam);
            Add(ref hash, configuration.BlackBasicPieceDefinitionId);
            Add(ref hash, configuration.WhiteBasicPieceDefinitionId);
            Add(ref hash, configuration.RandomSeed);
            Add(ref hash, configuration.EnableUncatchableSpiritLead ? 1 : 0);
            Add(ref hash, (int)configuration.TurnPolicy);

            // A fixed order makes identical definition dictionaries hash identically.
            var definitionIds = new List<int>(configuration.PieceDefinitions.Keys);
            definitionIds.Sort();
            Add(ref hash, definitionIds.Count);
            for (var i = 0; i < definitionIds.Count; i++)
            {
                var definition = configuration.PieceDefinitions[definitionIds[i]];
                Add(ref hash, definition.Id);
                Add(ref hash, (int)definition.Team);
                Add(ref hash, (int)definition.MovementKind);
                Add(ref hash, definition.MoveRange);
                Add(ref hash, definition.MaxCount);
                Add(ref hash, definition.IsBasic ? 1 : 0);
                Add(ref hash, definition.IsKing ? 1 : 0);
            }
            return hash;
        }

        /// <summary>
        /// Each list is preceded by its length so list boundaries stay unambiguous: stock [7] with
        /// an empty graveyard hashes as 1,7,0, while an empty stock with graveyard [7] hashes as
        /// 0,1,7.
        /// </summary>
        private static void AddPlayer(ref ulong hash, PlayerState player)
        {
            Add(ref hash, player.RemainingBasicPieces);
            Add(ref hash, player.SpecialStock.Count);
            for (var i = 0; i < player.SpecialStock.Count; i++)
                Add(ref hash, player.SpecialStock[i]);
            Add(ref hash, player.Graveyard.Count);
            for (var i = 0; i < player.Graveyard.Count; i++)
                Add(ref hash, player.Graveyard[i]);
        }

        /// <summary>
        /// Casting to uint before widening stops sign extension: -1 becomes 0xFFFFFFFF, so the
        /// bytes fed in are FF FF FF FF 00 00 00 00.
        /// </summary>
        private static void Add(ref ulong hash, int value)
        {
            Add(ref hash, unchecked((uint)value));
        }

        /// <summary>
        /// Always consumes all eight bytes, low byte first, even when the upper bytes are zero, so
        /// every value adds the same number of steps.
        /// </summary>
        private static void Add(ref ulong hash, ulong value)
        {
            for (var i = 0; i < 8; i++)
            {
                hash ^= unchecked((byte)(value & 0xFF));
                hash *= Prime;
                value >>= 8;
            }
        }
    }

    /// <summary>
    /// Runs one search delegate on the thread pool and owns the CancellationTokenSource whose token
    /// is passed to it.
    /// </summary>
    public sealed class AiSearchOperation : IDisposable
    {
        private int _cancellationRequested;
        private int _disposeScheduled;
        private int _disposed;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public AiSearchOperation(Func<CancellationToken, AiDecision> search)
        {
            if (search == null)
                throw new ArgumentNullException(nameof(search));

            var token = _cancellation.Token;
            // The token is read before the task starts, so the delegate never touches the source
            // directly.
            Task = System.Threading.Tasks.Task.Run(() => search(token));
        }

        public Task<AiDecision> Task { get; }
        public bool IsCancellationRequested => Volatile.Read(ref _cancellationRequested) != 0;
        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public void Cancel()
        {
            // The flag lets only the first call signal cancellation; later calls return at once.
            if (Interlocked.Exchange(ref _cancellationRequested, 1) != 0)
                return;

            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void CancelAndDisposeWhenCompleted()
        {
            Cancel();
            ScheduleDisposal();
        }

        /// <summary>
        /// If the search is still running, it is cancelled and disposal is deferred until the task
        /// completes, so the source is not disposed while the search may still use its token.
        /// </summary>
        public void Dispose()
        {
            if (!Task.IsCompleted)
            {
                CancelAndDisposeWhenCompleted();
                return;
            }

            ObserveFailure(Task);
            DisposeCancellationSource();
        }

        private void ScheduleDisposal()
        {
            // Registers the continuation once, even when Dispose and CancelAndDisposeWhenCompleted
            // are both called.
            if (Interlocked.Exchange(ref _disposeScheduled, 1) != 0)
                return;

            Task.ContinueWith(
                completed =>
                {
                    ObserveFailure(completed);
                    DisposeCancellationSource();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default
            );
        }

        /// <summary>
        /// Reading Exception marks a faulted task's failure as observed, so it is not reported
        /// later as an unobserved task exception.
        /// </summary>
        private static void ObserveFailure(Task<AiDecision> completed)
        {
            if (completed.IsFaulted)
                _ = completed.Exception?.Flatten();
        }

        private void DisposeCancellationSource()
        {
            // Both the direct Dispose path and the continuation reach here; the flag ensures the
            // source is disposed once and sets IsDisposed.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            _cancellation.Dispose();
        }
    }
}
