// Stands in for the Unity engine: camera, 2D physics point tests, RectTransform and canvas components, and the
// renderer/audio/animation/mesh/material stand-ins that keep what is set on them and draw or play nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        internal Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        internal Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        internal Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        internal Vector2 anchored;
        internal Vector2 size = new Vector2(100f, 100f);

        internal RectTransform() { }

        internal void CopyRect(RectTransform o)
        {
            anchorMinValue = o.anchorMinValue;
            anchorMaxValue = o.anchorMaxValue;
            pivotValue = o.pivotValue;
            anchored = o.anchored;
            size = o.size;
        }

        public Vector2 anchorMin { get { return anchorMinValue; } set { anchorMinValue = value; } }
        public Vector2 anchorMax { get { return anchorMaxValue; } set { anchorMaxValue = value; } }
        public Vector2 pivot { get { return pivotValue; } set { pivotValue = value; } }
        public Vector2 anchoredPosition { get { return anchored; } set { anchored = value; } }
        public Vector2 sizeDelta { get { return size; } set { size = value; } }

        public Vector2 offsetMin
        {
            get { return new Vector2(anchored.x - size.x * pivotValue.x, anchored.y - size.y * pivotValue.y); }
            set
            {
                Vector2 max = offsetMax;
                SetOffsets(value, max);
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(anchored.x + size.x * (1f - pivotValue.x), anchored.y + size.y * (1f - pivotValue.y)); }
            set
            {
                Vector2 min = offsetMin;
                SetOffsets(min, value);
            }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            size = new Vector2(max.x - min.x, max.y - min.y);
            anchored = new Vector2(min.x + size.x * pivotValue.x, min.y + size.y * pivotValue.y);
        }

        // The parent's size: a parent RectTransform's rect, the screen for a root canvas.
        private Vector2 ParentSize()
        {
            if (parentT is RectTransform p)
            {
                Rect r = p.rect;
                return new Vector2(r.w, r.h);
            }
            return new Vector2(Screen.width, Screen.height);
        }

        public Rect rect
        {
            get
            {
                float w, h;
                if (RootCanvas() != null)
                {
                    w = Screen.width;
                    h = Screen.height;
                }
                else
                {
                    Vector2 ps = ParentSize();
                    w = ps.x * (anchorMaxValue.x - anchorMinValue.x) + size.x;
                    h = ps.y * (anchorMaxValue.y - anchorMinValue.y) + size.y;
                }
                return new Rect(-pivotValue.x * w, -pivotValue.y * h, w, h);
            }
        }

        private Canvas RootCanvas() { return parentT == null ? go.GetComponent<Canvas>() : null; }

        // A root canvas fills the screen: in pixels for an overlay, in front of its camera (100 units) for a
        // camera canvas, scaled so one pixel is one screen pixel.
        private Camera CanvasCamera()
        {
            Canvas c = RootCanvas();
            return c != null && c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera != null ? c.worldCamera : null;
        }

        public override Vector3 localScale
        {
            get
            {
                Camera cam = CanvasCamera();
                if (cam == null) return ls;
                float k = cam.orthographicSize * 2f / Math.Max(1, Screen.height);
                return new Vector3(k, k, k);
            }
            set { ls = value; }
        }

        // Local position follows the anchors: the anchor reference point in the parent's rect plus anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                Camera cam = CanvasCamera();
                if (cam != null)
                {
                    Vector3 p = cam.transform.position;
                    return new Vector3(p.x, p.y, p.z + 100f);
                }
                if (RootCanvas() != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, lp.z);
                Vector2 r = AnchorReference();
                return new Vector3(r.x + anchored.x, r.y + anchored.y, lp.z);
            }
            set
            {
                Vector2 r = AnchorReference();
                anchored = new Vector2(value.x - r.x, value.y - r.y);
                lp = new Vector3(0f, 0f, value.z);
            }
        }

        private Vector2 AnchorReference()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            float ax = anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x;
            float ay = anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y;
            return new Vector2(pr.x + pr.w * ax, pr.y + pr.h * ay);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.h, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.w, r.y + r.h, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.w, r.y, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases (no camera) are already in screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            return cam.WorldToScreenPoint(worldPoint);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1 }

    public class Canvas : Behaviour
    {
        internal override bool NeedsRect => true;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>
        /// Does nothing in this stub, where Unity's ForceUpdateCanvases makes every canvas update
        /// its content at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;

        // The enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in Engine.FindInScene<Camera>(false))
                {
                    if (c.enabledFlag && c.go.tagValue == "MainCamera") return c;
                }
                return null;
            }
        }

        public int pixelHeight => Screen.height;

        private float UnitsPerPixel => orthographicSize * 2f / Math.Max(1, Screen.height);

        /// <summary>
        /// Always maps as an orthographic camera and ignores the orthographic flag, where Unity
        /// projects with perspective when that flag is false.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float k = UnitsPerPixel;
            return new Vector3(c.x + (position.x - Screen.width * 0.5f) * k, c.y + (position.y - Screen.height * 0.5f) * k, c.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float k = UnitsPerPixel;
            return new Vector3((position.x - c.x) / k + Screen.width * 0.5f, (position.y - c.y) / k + Screen.height * 0.5f, position.z - c.z);
        }

        // An orthographic ray starts on the near plane and looks along +z.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            return new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0.3f)), new Vector3(0f, 0f, 1f));
        }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }

        internal virtual bool Contains(Vector2 p) { return false; }

        internal Vector2 Center
        {
            get
            {
                Vector3 c = transform.TransformPoint(new Vector3(offset.x, offset.y, 0f));
                return new Vector2(c.x, c.y);
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        internal Vector2 sizeValue = Vector2.one;

        public Vector2 size { get { return sizeValue; } set { sizeValue = value; } }

        /// <summary>
        /// An axis-aligned test that ignores the object's rotation, unlike Unity's box collider,
        /// which turns with its transform.
        /// </summary>
        internal override bool Contains(Vector2 p)
        {
            Vector3 s = transform.lossyScale;
            Vector2 c = Center;
            return Math.Abs(p.x - c.x) <= Math.Abs(sizeValue.x * s.x) * 0.5f && Math.Abs(p.y - c.y) <= Math.Abs(sizeValue.y * s.y) * 0.5f;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override bool Contains(Vector2 p)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            Vector2 c = Center;
            float dx = p.x - c.x, dy = p.y - c.y;
            return dx * dx + dy * dy <= r * r;
        }
    }

    public struct RaycastHit2D
    {
        internal RaycastHit2D(Collider2D collider) { this.collider = collider; }

        public Collider2D collider { get; }
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) { return Raycast(origin, direction, float.PositiveInfinity, -5); }

        // A point test at the origin (the game casts along the view axis): the enabled collider on an active
        // object in the mask that contains the point, the nearest to the camera first.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            Collider2D best = null;
            float bestZ = float.PositiveInfinity;
            foreach (Collider2D c in Engine.FindInScene<Collider2D>(false))
            {
                if (!c.enabledFlag || (layerMask & (1 << c.go.layerValue)) == 0 || !c.Contains(origin)) continue;
                float z = c.transform.position.z;
                if (best == null || z < bestZ)
                {
                    best = c;
                    bestZ = z;
                }
            }
            return new RaycastHit2D(best);
        }
    }

    public class Texture : Object
    {
        internal Texture() { }
    }

    public sealed class Sprite : Object
    {
        internal Sprite() { }

        // A blank sprite one world unit across, centred on its pivot.
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal Shader() { }

        /// <summary>
        /// Any name gives a shader, made on its first request, where Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!found.TryGetValue(name, out s))
            {
                s = new Shader();
                s.objectName = name;
                found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                int id;
                if (!ids.TryGetValue(name, out id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        internal static readonly Material Default = new Material { objectName = "Default-Material" };

        internal Shader shader;
        internal Color colorValue = Color.white;
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();

        internal Material() { }

        public Material(Shader shader)
        {
            this.shader = shader;
            objectName = shader != null ? shader.objectName : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            colorValue = source.colorValue;
            foreach (KeyValuePair<int, float> f in source.floats) floats[f.Key] = f.Value;
            foreach (KeyValuePair<string, Vector4> v in source.vectors) vectors[v.Key] = v.Value;
            objectName = source.objectName;
        }

        public Color color { get { return colorValue; } set { colorValue = value; } }

        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }
        public void SetVector(string name, Vector4 value) { vectors[name] = value; }
    }

    public class Renderer : Component
    {
        internal bool enabledValue = true;
        internal Material shared;
        internal bool ownMaterial;

        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get { return shared ?? Material.Default; }
            set
            {
                shared = value;
                ownMaterial = false;
            }
        }

        // The renderer's own copy of its material, made on first use as Unity does.
        public Material material
        {
            get
            {
                if (!ownMaterial)
                {
                    shared = new Material(sharedMaterial);
                    ownMaterial = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                ownMaterial = true;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Mesh() { }

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        /// <summary>
        /// Does nothing here, where Unity recomputes the mesh's bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public enum LineAlignment { View = 0 }

    public enum LineTextureMode { Stretch = 0 }

    public class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[0];

        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }

    public class TrailRenderer : Renderer
    {
        public LineAlignment alignment { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float time { get; set; } = 5f;
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { }

        // A blank clip lasts no time.
        public float length => 0f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;

        // Plays nothing: a blank clip ends at once.
        public bool isPlaying => false;

        public void Play() { }

        /// <summary>
        /// Ignores the clip and the volume scale and plays nothing, where Unity plays the clip once
        /// alongside what the source is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AnimationClip : Object
    {
        internal AnimationClip() { }

        public float frameRate { get; set; } = 60f;
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController() { }

        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        internal readonly HashSet<string> triggers = new HashSet<string>();
        internal string state;

        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>
        /// Only records the state name and ignores the layer and normalized time; stored triggers
        /// are never acted on here, where Unity evaluates the controller's state machine.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { state = stateName; }
        public void SetTrigger(string name) { triggers.Add(name); }
        public void ResetTrigger(string name) { triggers.Remove(name); }
        /// <summary>
        /// Does nothing, where Unity's Animator.Update advances the animator by the given time.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Draws nothing, where Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        internal SpriteAtlas() { }

        // A blank sprite named after the request, the same one each time.
        public Sprite GetSprite(string name)
        {
            Sprite s;
            if (!sprites.TryGetValue(name, out s))
            {
                s = (Sprite)Activator.CreateInstance(typeof(Sprite), true);
                s.objectName = name;
                sprites[name] = s;
            }
            return s;
        }
    }
}
