/*
 * One action to replay with its expected post-action state hash, where 0 skips the check.
 */
using System;

namespace ChessMelee.Core
{
    [Serializable]
    public sealed class ReplayEntry
    {
        public GameAction Action;
        public ulong ExpectedStateHash;
    }
}
