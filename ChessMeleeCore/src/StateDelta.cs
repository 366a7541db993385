/*
 * Holds a state from before a change, whether the change was applied, and the hashes before and
 * after. Only this assembly can construct it or read Before.
 */
namespace ChessMelee.Core
{
    public sealed class StateDelta
    {
        internal readonly GameState Before;
        public readonly bool WasApplied;
        public readonly ulong BeforeHash;
        public readonly ulong AfterHash;

        internal StateDelta(GameState before, bool applied, ulong beforeHash, ulong afterHash)
        {
            Before = before;
            WasApplied = applied;
            BeforeHash = beforeHash;
            AfterHash = afterHash;
        }
    }
}
