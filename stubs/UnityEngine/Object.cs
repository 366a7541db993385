// Stands in for the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject), coroutine handles, yield instructions and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static readonly List<WeakReference<Object>> all = new List<WeakReference<Object>>();
        private static int pruneAt = 1024;

        internal bool destroyed;
        internal bool destroyQueued;
        internal string objectName = "";

        public Object()
        {
            lock (all)
            {
                if (all.Count >= pruneAt)
                {
                    all.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
                    pruneAt = Math.Max(1024, all.Count * 2);
                }
                all.Add(new WeakReference<Object>(this));
            }
        }

        public string name
        {
            get { return this is Component c && c.go != null ? c.go.objectName : objectName; }
            set
            {
                if (this is Component c && c.go != null) c.go.objectName = value;
                else objectName = value;
            }
        }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public override bool Equals(object other) { return other is Object o ? this == o : (other == null && IsNull(this)); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static List<T> AllLive<T>() where T : class
        {
            List<T> result = new List<T>();
            lock (all)
            {
                foreach (WeakReference<Object> w in all)
                {
                    if (w.TryGetTarget(out Object o) && !o.destroyed && o is T t) result.Add(t);
                }
            }
            return result;
        }

        // Takes effect at the end of the frame, or t seconds later.
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        // Marks the root of the object's hierarchy to survive Single scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.go;
            if (go == null) return;
            // For a component or a child object this marks the topmost ancestor. Unity instead
            // only logs a warning and leaves an object that is not a root untouched.
            go.RootObject().persistent = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (T found in Engine.FindInScene<T>(false)) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.FindInScene<T>(false).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null);
        }

        // The copy keeps its local values under the parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        internal bool inScene;
        internal bool persistent;
        internal int layerValue;
        internal string tagValue = "Untagged";

        // Prefab and clone building: an object outside the scene, taking no messages.
        internal GameObject(string name, bool inScene, bool rect)
        {
            objectName = name;
            this.inScene = inScene;
            Transform t = rect ? new RectTransform() : new Transform();
            t.go = this;
            components.Add(t);
            if (inScene) Engine.roots.Add(this);
        }

        public GameObject(string name) : this(name, true, false) { }

        public GameObject(string name, params Type[] components) : this(name, true, false)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// The layer and tag setters store any value. Unity rejects layers outside 0 to 31 with an
        /// error, and it throws a UnityException when the tag is not defined in the project's tag
        /// list.
        /// </summary>
        public int layer { get { return layerValue; } set { layerValue = value; } }

        // Host API: the player tags the camera "MainCamera".
        public string tag { get { return tagValue; } set { tagValue = value; } }

        public bool activeSelf => activeFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentT)
                {
                    if (!t.go.activeFlag) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            bool was = activeInHierarchy;
            activeFlag = value;
            if (inScene) Engine.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (typeof(RectTransform).IsAssignableFrom(componentType)) return MakeRect();
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (inScene) Engine.ComponentAdded(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            if (c.NeedsRect) MakeRect();
            components.Add(c);
        }

        // A RectTransform takes the Transform's place, keeping its values and family.
        internal RectTransform MakeRect()
        {
            if (transform is RectTransform existing) return existing;
            Transform old = transform;
            RectTransform rt = new RectTransform();
            rt.go = this;
            rt.lp = old.lp;
            rt.lr = old.lr;
            rt.ls = old.ls;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            foreach (Transform child in old.children)
            {
                child.parentT = rt;
                rt.children.Add(child);
            }
            old.children.Clear();
            old.destroyed = true;
            components[0] = rt;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t) return t;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            List<T> list = new List<T>();
            Collect(list, false, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        internal void Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t)
                {
                    list.Add(t);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.go.Collect(list, includeInactive, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        internal GameObject RootObject()
        {
            Transform t = transform;
            while (t.parentT != null) t = t.parentT;
            return t.go;
        }

        // Finds an active object by name, or by a path of names separated by '/'.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in Engine.AllSceneObjects(false))
            {
                if (go.objectName != parts[parts.Length - 1]) continue;
                Transform t = go.transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parentT;
                    match = t != null && t.go.objectName == parts[i];
                }
                if (match && (!name.StartsWith("/") || t.parentT == null)) return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        internal virtual bool NeedsRect => false;

        public GameObject gameObject => go;

        public Transform transform => go.transform;

        public T GetComponent<T>() { return go.GetComponent<T>(); }

        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in go.components)
            {
                if (!c.destroyed && c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            go.Collect(list, includeInactive, false);
            return list.ToArray();
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        internal Transform() { }

        public virtual Vector3 localPosition { get { return lp; } set { lp = value; } }

        public Quaternion localRotation { get { return lr; } set { lr = value; } }

        public virtual Vector3 localScale { get { return ls; } set { ls = value; } }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }

        public int childCount => children.Count;

        public Transform GetChild(int index) { return children[index]; }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? lr : Quaternion.Mul(parentT.rotation, lr); }
            set { lr = parentT == null ? value : Quaternion.Mul(Quaternion.Inverse(parentT.rotation), value); }
        }

        internal Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + Quaternion.Rotate(lr, Vector3.Scale(localScale, p));
            return parentT == null ? local : parentT.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 q = parentT == null ? w : parentT.InverseTransformPoint(w);
            return Vector3.Divide(Quaternion.Rotate(Quaternion.Inverse(lr), q - localPosition), localScale);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            lr = Quaternion.Mul(lr, Quaternion.Euler(xAngle, yAngle, zAngle));
        }

        public void SetAsFirstSibling() { MoveSibling(true); }

        public void SetAsLastSibling() { MoveSibling(false); }

        private void MoveSibling(bool first)
        {
            if (parentT != null)
            {
                parentT.children.Remove(this);
                if (first) parentT.children.Insert(0, this);
                else parentT.children.Add(this);
            }
            else if (go.inScene && Engine.roots.Remove(go))
            {
                if (first) Engine.roots.Insert(0, go);
                else Engine.roots.Add(go);
            }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (Transform t = p; t != null; t = t.parentT)
            {
                if (ReferenceEquals(t, this)) return;
            }
            bool was = go.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 wsc = lossyScale;
            if (parentT != null) parentT.children.Remove(this);
            else Engine.roots.Remove(go);
            parentT = p;
            if (p != null) p.children.Add(this);
            else if (go.inScene) Engine.roots.Add(go);
            if (worldPositionStays)
            {
                ls = p == null ? wsc : Vector3.Divide(wsc, p.lossyScale);
                rotation = wr;
                position = wp;
            }
            if (go.inScene) Engine.ActiveChanged(go, was);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb) Engine.EnabledChanged(mb);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enableSent;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) Engine.StopCoroutine(routine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int waitFrame;
        internal double resumeAt;
        internal bool done;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();

        internal Coroutine() { }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame
    {
        public WaitForEndOfFrame() { }
    }

    public class AsyncOperation
    {
        internal bool isDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        private Action<AsyncOperation> completedHandlers;

        internal void Complete()
        {
            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList())
            {
                try { h(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }

        // Host API: the player reads when to run the method.
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
        public SerializeField() { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
        public HideInInspector() { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped. Unity's HeaderAttribute keeps it in a public header field,
        /// and Range, Min and TextArea below likewise keep their arguments in public fields that
        /// these stubs lack.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(int minLines, int maxLines) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public CreateAssetMenuAttribute() { }

        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
