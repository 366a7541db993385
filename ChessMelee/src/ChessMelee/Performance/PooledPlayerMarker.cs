/*
 * Makes a marker instance reusable by capturing its clean state once and restoring it on every
 * hand-out and return. Initialize records the layers of the whole hierarchy, the enabled state of
 * each 2D collider and the visual settings of each sprite renderer. Activate restores those,
 * detaches and places the marker, and returns colliders to their captured states. ReturnToPool
 * restores them, disables all colliders and parks the marker inactive under the pool root.
 * IsResetForPool checks those conditions, and Release hands the marker back to the pool that
 * created it.
 */
using UnityEngine;

namespace ChessMelee.Performance
{
    public sealed class PooledPlayerMarker : MonoBehaviour
    {
        private PlayerMarkerPool ownerPool;
        private Transform poolRoot;
        /// <summary>
        /// Parallel arrays: defaultLayers[i] belongs to hierarchy[i], and defaultColliderStates[i]
        /// belongs to colliders[i].
        /// </summary>
        private Transform[] hierarchy;
        private int[] defaultLayers;
        private Collider2D[] colliders;
        private bool[] defaultColliderStates;
        private RendererDefaults[] rendererDefaults;
        private Vector3 defaultLocalScale;

        public PlayerMarkerKind Kind { get; private set; }
        public bool IsInPool { get; private set; }
        public bool IsFourChainEnhanced { get; private set; }
        /// <summary>
        /// Uses the first captured renderer's sorting order, or 0 when there are no renderers or
        /// Initialize hasn't run.
        /// </summary>
        public int DefaultSortingOrder => rendererDefaults != null && rendererDefaults.Length > 0
            ? rendererDefaults[0].SortingOrder
            : 0;

        internal void Initialize(PlayerMarkerPool pool, PlayerMarkerKind kind, Transform markerPoolRoot)
        {
            ownerPool = pool;
            Kind = kind;
            poolRoot = markerPoolRoot;
            defaultLocalScale = transform.localScale;

            // Includes this object's own transform and inactive children, so deactivated parts are
            // restored too.
            hierarchy = GetComponentsInChildren<Transform>(true);
            defaultLayers = new int[hierarchy.Length];
            for (int index = 0; index < hierarchy.Length; index++)
            {
                defaultLayers[index] = hierarchy[index].gameObject.layer;
            }

            colliders = GetComponentsInChildren<Collider2D>(true);
            defaultColliderStates = new bool[colliders.Length];
            for (int index = 0; index < colliders.Length; index++)
            {
                defaultColliderStates[index] = colliders[index].enabled;
            }

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            rendererDefaults = new RendererDefaults[renderers.Length];
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer renderer = renderers[index];
                // sharedMaterial is captured and restored, so a reset reassigns the material asset
                // without creating a per-renderer copy.
                rendererDefaults[index] = new RendererDefaults
                {
                    Renderer = renderer,
                    Sprite = renderer.sprite,
                    Material = renderer.sharedMaterial,
                    Color = renderer.color,
                    SortingLayerId = renderer.sortingLayerID,
                    SortingOrder = renderer.sortingOrder,
                    Enabled = renderer.enabled
                };
            }
        }

        internal void Activate(Vector3 worldPosition, Vector3 localScale, int layer)
        {
            // Defaults are restored before the root layer is set, so only the root takes the
            // requested layer while children return to their captured layers.
            RestoreVisualDefaults();
            RestoreHierarchyLayers();
            // Detached from the pool root with worldPositionStays false, then given an absolute
            // world position, identity rotation and the caller's scale.
            transform.SetParent(null, false);
            transform.position = worldPosition;
            transform.rotation = Quaternion.identity;
            transform.localScale = localScale;
            gameObject.layer = layer;
            IsInPool = false;
            gameObject.SetActive(true);
            // Colliders return to their captured states only after activation; while pooled they
            // are all disabled.
            RestoreColliderDefaults();
        }

        public void MarkFourChainEnhanced()
        {
            IsFourChainEnhanced = true;
        }

        internal void ReturnToPool(Transform markerPoolRoot)
        {
            // Any running pulse is reset first, so no effect carries over to the next use.
            ComboHintMarkerPulse pulse = GetComponent<ComboHintMarkerPulse>();
            if (pulse != null)
            {
                pulse.ResetPulse();
            }

            RestoreVisualDefaults();
            RestoreHierarchyLayers();
            // Every collider is disabled regardless of its captured default; Activate restores
            // those defaults.
            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] != null)
                {
                    colliders[index].enabled = false;
                }
            }

            // The root passed in replaces the stored one, and IsResetForPool compares the parent
            // against it.
            poolRoot = markerPoolRoot;
            transform.SetParent(poolRoot, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = defaultLocalScale;
            // Clearing the flag here means a reused marker starts unenhanced.
            IsFourChainEnhanced = false;
            IsInPool = true;
            gameObject.SetActive(false);
        }

        public void Release()
        {
            // Without an owning pool, which Initialize sets, this does nothing.
            ownerPool?.Release(this);
        }

        /// <summary>
        /// True only when the marker matches everything ReturnToPool sets: inactive, parked at the
        /// pool root with the default transform, layers and renderers, no enabled collider, no
        /// enhancement flag and no active pulse. A destroyed renderer fails the check, while
        /// destroyed hierarchy entries and colliders are skipped.
        /// </summary>
        public bool IsResetForPool()
        {
            if (!IsInPool
                || gameObject.activeSelf
                || transform.parent != poolRoot
                || transform.localPosition != Vector3.zero
                || transform.localRotation != Quaternion.identity
                || transform.localScale != defaultLocalScale
                || IsFourChainEnhanced)
            {
                return false;
            }

            for (int index = 0; index < hierarchy.Length; index++)
            {
                if (hierarchy[index] != null && hierarchy[index].gameObject.layer != defaultLayers[index])
                {
                    return false;
                }
            }

            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] != null && colliders[index].enabled)
                {
                    return false;
                }
            }

            for (int index = 0; index < rendererDefaults.Length; index++)
            {
                RendererDefaults expected = rendererDefaults[index];
                SpriteRenderer renderer = expected.Renderer;
                if (renderer == null
                    || renderer.sprite != expected.Sprite
                    || renderer.sharedMaterial != expected.Material
                    || renderer.color != expected.Color
                    || renderer.sortingLayerID != expected.SortingLayerId
                    || renderer.sortingOrder != expected.SortingOrder
                    || renderer.enabled != expected.Enabled)
                {
                    return false;
                }
            }

            ComboHintMarkerPulse pulse = GetComponent<ComboHintMarkerPulse>();
            return pulse == null || !pulse.IsPulsing;
        }

        private void RestoreVisualDefaults()
        {
            for (int index = 0; index < rendererDefaults.Length; index++)
            {
                RendererDefaults defaults = rendererDefaults[index];
                SpriteRenderer renderer = defaults.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                renderer.sprite = defaults.Sprite;
                renderer.sharedMaterial = defaults.Material;
                renderer.color = defaults.Color;
                renderer.sortingLayerID = defaults.SortingLayerId;
                renderer.sortingOrder = defaults.SortingOrder;
                renderer.enabled = defaults.Enabled;
            }
        }

        private void RestoreHierarchyLayers()
        {
            for (int index = 0; index < hierarchy.Length; index++)
            {
                if (hierarchy[index] != null)
                {
                    hierarchy[index].gameObject.layer = defaultLayers[index];
                }
            }
        }

        private void RestoreColliderDefaults()
        {
            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] != null)
                {
                    colliders[index].enabled = defaultColliderStates[index];
                }
            }
        }

        /// <summary>
        /// Captured once per sprite renderer in Initialize; Enabled is restored too, so renderers
        /// disabled in the prefab stay disabled.
        /// </summary>
        private struct RendererDefaults
        {
            public SpriteRenderer Renderer;
            public Sprite Sprite;
            public Material Material;
            public Color Color;
            public int SortingLayerId;
            public int SortingOrder;
            public bool Enabled;
        }
    }
}
