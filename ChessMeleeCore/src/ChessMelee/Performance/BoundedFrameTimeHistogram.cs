/*
 * Records frame durations one at a time into a fixed array of 1001 counters, along with a running
 * sum, a maximum, threshold counts and a slow-frame streak. Add must receive finite values and
 * clamps negatives to zero. Percentile walks the counters in order and reads them together with
 * the stored maximum, so it can be called between any two Add calls.
 */
using System;

namespace ChessMelee.Performance
{
    /// <summary>
    /// Fixed-memory diagnostic histogram with 0.25 millisecond buckets and a final
    /// overflow bucket. Percentile precision is therefore only the bucket width.
    /// </summary>
    public sealed class BoundedFrameTimeHistogram
    {
        private const double BucketWidthMilliseconds = 0.25;
        private const double MaximumBucketMilliseconds = 250.0;
        /// <summary>
        /// About 33.33 ms, the frame time at 30 frames per second; the "Over33" members compare
        /// against this value rather than against 33 exactly.
        /// </summary>
        private const double SlowFrameMilliseconds = 1000.0 / 30.0;
        /// <summary>
        /// Indices 0 to 999 cover [0, 250) ms in 0.25 ms steps, and index 1000 holds everything at
        /// or above 250 ms.
        /// </summary>
        private readonly long[] _buckets = new long[(int)(MaximumBucketMilliseconds / BucketWidthMilliseconds) + 1];
        private double _sumMilliseconds;
        private double _maximumMilliseconds;
        /// <summary>
        /// Length of the current run of slow frames, reset by any frame at or below the slow
        /// threshold.
        /// </summary>
        private int _currentConsecutiveSlowFrames;

        public long Count { get; private set; }
        public long FramesOver16Milliseconds { get; private set; }
        public long FramesOver33Milliseconds { get; private set; }
        public long FramesOver50Milliseconds { get; private set; }
        public long FramesOver100Milliseconds { get; private set; }
        public int LongestConsecutiveFramesOver33Milliseconds { get; private set; }
        public double AverageMilliseconds { get { return Count == 0 ? 0.0 : _sumMilliseconds / Count; } }
        public double MaximumMilliseconds { get { return _maximumMilliseconds; } }

        public void Add(double milliseconds)
        {
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds))
            {
                throw new ArgumentOutOfRangeException("milliseconds", "Frame time must be finite.");
            }

            // A negative time still increments Count but adds zero to the sum, which lowers the
            // average.
            milliseconds = Math.Max(0.0, milliseconds);
            // Example: 16.1 ms gives index 64, which covers 16.0 to 16.25 ms; 400 ms computes
            // index 1600 and is capped to 1000.
            int bucket = Math.Min((int)(milliseconds / BucketWidthMilliseconds), _buckets.Length - 1);
            _buckets[bucket]++;
            Count++;
            _sumMilliseconds += milliseconds;
            _maximumMilliseconds = Math.Max(_maximumMilliseconds, milliseconds);

            // These thresholds are strict, so a frame of exactly 16.0 ms is not counted.
            if (milliseconds > 16.0) FramesOver16Milliseconds++;
            if (milliseconds > SlowFrameMilliseconds)
            {
                FramesOver33Milliseconds++;
                _currentConsecutiveSlowFrames++;
                LongestConsecutiveFramesOver33Milliseconds = Math.Max(
                    LongestConsecutiveFramesOver33Milliseconds,
                    _currentConsecutiveSlowFrames);
            }
            else
            {
                _currentConsecutiveSlowFrames = 0;
            }
            if (milliseconds > 50.0) FramesOver50Milliseconds++;
            if (milliseconds > 100.0) FramesOver100Milliseconds++;
        }

        public double Percentile(double percentile)
        {
            if (percentile <= 0.0 || percentile > 1.0)
            {
                throw new ArgumentOutOfRangeException("percentile", "Percentile must be greater than zero and at most one.");
            }
            if (Count == 0) return 0.0;

            // The rank is 1-based: with 10 frames, 0.95 targets the 10th smallest and 0.5 targets
            // the 5th.
            long targetRank = (long)Math.Ceiling(Count * percentile);
            long seen = 0;
            for (int bucket = 0; bucket < _buckets.Length; bucket++)
            {
                seen += _buckets[bucket];
                if (seen >= targetRank)
                {
                    // The overflow bucket has no upper edge, so the recorded maximum is returned
                    // instead.
                    if (bucket == _buckets.Length - 1) return _maximumMilliseconds;
                    // Returns the bucket's upper edge, so a frame of 16.0 ms in bucket 64 is
                    // reported as 16.25 ms.
                    return (bucket + 1) * BucketWidthMilliseconds;
                }
            }
            return _maximumMilliseconds;
        }
    }
}
