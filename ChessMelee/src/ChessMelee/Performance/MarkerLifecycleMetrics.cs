/*
 * Counts marker creations and destructions in two process-wide totals and hands out frozen
 * readings of them. Callers bump the totals through RecordInstantiate and RecordDestroy. Capture
 * copies both current values into an immutable struct, so comparing two captures shows what
 * happened between them.
 */
namespace ChessMelee.Performance
{
    /// <summary>Immutable counter view captured at one point in time.</summary>
    public readonly struct MarkerLifecycleSnapshot
    {
        public MarkerLifecycleSnapshot(long instantiated, long destroyed)
        {
            Instantiated = instantiated;
            Destroyed = destroyed;
        }

        public long Instantiated { get; }
        public long Destroyed { get; }
    }

    /// <summary>Production marker lifecycle counters.</summary>
    public static class MarkerLifecycleMetrics
    {
        private static long instantiated;
        private static long destroyed;

        public static MarkerLifecycleSnapshot Capture()
        {
            return new MarkerLifecycleSnapshot(instantiated, destroyed);
        }

        public static void RecordInstantiate()
        {
            instantiated++;
        }

        public static void RecordDestroy()
        {
            destroyed++;
        }
    }
}
