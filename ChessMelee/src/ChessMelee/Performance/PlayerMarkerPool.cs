/*
 * Pools marker objects for one player, with one queue of inactive markers per marker kind, all
 * parked under a root object parented to the owner. Acquire reuses a queued marker or instantiates
 * a new one, then activates it at the requested position; Release resets a marker and queues it
 * again. Creation instantiates the kind's prefab, ensures a PooledPlayerMarker component, adds a
 * pulse component to every non-Move kind, and counts the creation both here and in
 * MarkerLifecycleMetrics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChessMelee.Performance
{
    public sealed class PlayerMarkerPool
    {
        /// <summary>
        /// Indexed by (int)kind, so PlayerMarkerKind values must fall in 0..2.
        /// </summary>
        private readonly Queue<PooledPlayerMarker>[] available =
        {
            new Queue<PooledPlayerMarker>(),
            new Queue<PooledPlayerMarker>(),
            new Queue<PooledPlayerMarker>()
        };

        private readonly GameObject movePrefab;
        private readonly GameObject capturePrefab;
        private readonly Transform poolRoot;

        public int CreatedCount { get; private set; }
        public Transform PoolRoot => poolRoot;

        public PlayerMarkerPool(Player owner, GameObject moveMarkerPrefab, GameObject captureMarkerPrefab)
        {
            movePrefab = moveMarkerPrefab;
            capturePrefab = captureMarkerPrefab;

            GameObject root = new GameObject($"[MarkerPool] {owner.color}");
            root.transform.SetParent(owner.transform, false);
            poolRoot = root.transform;
        }

        /// <summary>
        /// Tops the queue up to count rather than adding count; a zero or negative count creates
        /// nothing. Each new marker is reset through ReturnToPool before it is queued.
        /// </summary>
        public void Prewarm(PlayerMarkerKind kind, int count)
        {
            Queue<PooledPlayerMarker> queue = GetQueue(kind);
            while (queue.Count < Mathf.Max(0, count))
            {
                PooledPlayerMarker marker = Create(kind);
                marker.ReturnToPool(poolRoot);
                queue.Enqueue(marker);
            }
        }

        public PooledPlayerMarker Acquire(
            PlayerMarkerKind kind,
            Vector3 worldPosition,
            Vector3 localScale,
            int layer)
        {
            Queue<PooledPlayerMarker> queue = GetQueue(kind);
            // An empty queue falls back to Create, which throws only when the kind's prefab is
            // missing.
            PooledPlayerMarker marker = queue.Count > 0 ? queue.Dequeue() : Create(kind);
            marker.Activate(worldPosition, localScale, layer);
            return marker;
        }

        public void Release(PooledPlayerMarker marker)
        {
            // Null or already pooled markers are ignored, so releasing twice cannot enqueue the
            // same marker twice.
            if (marker == null || marker.IsInPool)
            {
                return;
            }

            marker.ReturnToPool(poolRoot);
            GetQueue(marker.Kind).Enqueue(marker);
        }

        private PooledPlayerMarker Create(PlayerMarkerKind kind)
        {
            // Move uses the move prefab; every other kind uses the capture prefab.
            GameObject source = kind == PlayerMarkerKind.Move ? movePrefab : capturePrefab;
            if (source == null)
            {
                throw new InvalidOperationException($"Missing prefab for marker pool kind {kind}.");
            }

            GameObject instance = UnityEngine.Object.Instantiate(source, poolRoot);
            instance.name = $"{source.name} [Pooled {kind}]";
            PooledPlayerMarker marker = instance.GetComponent<PooledPlayerMarker>();
            if (marker == null)
            {
                marker = instance.AddComponent<PooledPlayerMarker>();
            }

            if (kind != PlayerMarkerKind.Move && instance.GetComponent<ComboHintMarkerPulse>() == null)
            {
                instance.AddComponent<ComboHintMarkerPulse>();
            }

            // Initialize must run before the marker is activated or returned, because it captures
            // the defaults those calls restore.
            marker.Initialize(this, kind, poolRoot);
            MarkerLifecycleMetrics.RecordInstantiate();
            CreatedCount++;
            return marker;
        }

        private Queue<PooledPlayerMarker> GetQueue(PlayerMarkerKind kind)
        {
            return available[(int)kind];
        }
    }
}
