/*
 * Creates a match identity from a caller-given scope plus a fresh GUID, then derives its random
 * seed from the resulting ID alone. The same match ID therefore always yields the same seed.
 */
using System;

namespace ChessMelee.Core
{
    /// <summary>Immutable identity authority for one match.</summary>
    public sealed class AuthoritativeMatchIdentity
    {
        public AuthoritativeMatchIdentity(string matchId, ulong randomSeed)
        {
            MatchId = matchId;
            RandomSeed = randomSeed;
        }

        public string MatchId { get; private set; }
        public ulong RandomSeed { get; private set; }
    }

    /// <summary>Creates match identities and derives a nonzero random seed from a match ID.</summary>
    public static class MatchRandomSeedPolicy
    {
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>
        /// The scope is trimmed before the 64-character limit is applied, so surrounding whitespace
        /// does not count. The ID is the scope, a hyphen and the 32 hex digits of GUID format "N".
        /// </summary>
        public static AuthoritativeMatchIdentity CreateNew(string authorityScope)
        {
            if (string.IsNullOrWhiteSpace(authorityScope))
                throw new ArgumentException("An authority scope is required to create a match identity.", "authorityScope");
            string scope = authorityScope.Trim();
            if (scope.Length > 64) throw new ArgumentException("Authority scope cannot exceed 64 characters.", "authorityScope");
            string id = scope + "-" + Guid.NewGuid().ToString("N");
            return new AuthoritativeMatchIdentity(id, FromMatchId(id));
        }

        /// <summary>
        /// Hashes each UTF-16 code unit in turn: XOR it into the running value, then multiply by
        /// Prime, wrapping modulo 2^64 under unchecked. A final value of zero is replaced by 1, so
        /// the returned seed is never zero.
        /// </summary>
        public static ulong FromMatchId(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) throw new ArgumentException("Match ID is required to derive a random seed.", "matchId");
            unchecked
            {
                ulong hash = OffsetBasis;
                for (int index = 0; index < matchId.Length; index++) { hash ^= matchId[index]; hash *= Prime; }
                return hash == 0UL ? 1UL : hash;
            }
        }
    }
}
