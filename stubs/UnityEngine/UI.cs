// Stands in for the Unity engine: UnityEngine.Events (UnityAction, UnityEvent), UnityEngine.EventSystems and
// UnityEngine.UI (Graphic, Image, Button, Toggle, Slider, CanvasScaler, ScrollRect, ...).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Runs each listener; an exception is logged and the others still run.
        internal static void Run(Delegate[] calls, Action<Delegate> call)
        {
            foreach (Delegate d in calls)
            {
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { calls.Add(call); }

        public void RemoveAllListeners() { calls.Clear(); }

        /// <summary>
        /// Invoke is internal in this stub, whereas UnityEvent.Invoke in Unity is public.
        /// </summary>
        internal void Invoke() { Run(calls.ToArray(), d => ((UnityAction)d)()); }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { calls.Add(call); }

        /// <summary>
        /// Invoke is internal here as well, whereas Unity's UnityEvent&lt;T0&gt;.Invoke is public.
        /// </summary>
        internal void Invoke(T0 arg0) { Run(calls.ToArray(), d => ((UnityAction<T0>)d)(arg0)); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : Behaviour
    {
        internal override bool NeedsRect => true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        internal Material materialValue;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;

        // The nearest Canvas on this object or above it.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentT)
                {
                    Canvas c = t.go.GetComponent<Canvas>();
                    if (c != null) return c;
                }
                return null;
            }
        }

        // With none set, the shared default UI material, as in Unity.
        public Material material { get { return materialValue ?? Material.Default; } set { materialValue = value; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        /// <summary>
        /// Only ScaleWithScreenSize = 1 is declared, so the default uiScaleMode of 0 has no name in
        /// this stub; in Unity, 0 is ConstantPixelSize.
        /// </summary>
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        // Clickable when active, interactable, and no CanvasGroup above turns interaction or raycasts off.
        internal bool Clickable()
        {
            if (!isActiveAndEnabled || !interactable) return false;
            for (Transform t = transform; t != null; t = t.parentT)
            {
                foreach (Component c in t.go.components)
                {
                    if (c is CanvasGroup g && g.enabledFlag && (!g.interactable || !g.blocksRaycasts)) return false;
                }
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Press invokes the listeners with no active or interactable check, unlike Unity's Button,
        /// whose Press returns early when the button is inactive or not interactable.
        /// </summary>
        internal void Press() { onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        internal bool on = true;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        // Setting a new value tells the listeners.
        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        /// <summary>
        /// The range is fixed at 0 to 1 by internal fields, whereas Unity's Slider exposes minValue
        /// and maxValue as settable public properties.
        /// </summary>
        internal float minValue = 0f;
        internal float maxValue = 1f;
        internal float current;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        // Clamped to the slider's range; a change tells the listeners.
        public float value
        {
            get { return current; }
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (current == v) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
