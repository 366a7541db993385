// Stands in for the Unity player's pointer on the UI: presses buttons, flips toggles and drags sliders by object name.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityPlayer
{
    internal static class Controls
    {
        // A showing panel's control first, then controls outside panels, then those of panels fading out;
        // among equals the one drawn last (on top) first.
        internal static bool Click(string name)
        {
            foreach (GameObject go in Candidates(name))
            {
                if (EngineHost.Click(go)) return true;
            }
            return false;
        }

        internal static bool SetSlider(string name, float value)
        {
            foreach (GameObject go in Candidates(name))
            {
                Slider slider = go.GetComponent<Slider>();
                if (slider == null || !slider.isActiveAndEnabled || !slider.interactable) continue;
                slider.value = value;
                return true;
            }
            return false;
        }

        private static List<GameObject> Candidates(string name)
        {
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject root in EngineHost.GetRootObjects()) Collect(root.transform, name, found);
            found.Reverse();
            List<GameObject> ordered = new List<GameObject>();
            for (int rank = 0; rank < 3; rank++)
            {
                foreach (GameObject go in found)
                {
                    if (Rank(go) == rank) ordered.Add(go);
                }
            }
            return ordered;
        }

        private static void Collect(Transform t, string name, List<GameObject> found)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.gameObject.name == name) found.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), name, found);
        }

        private static int Rank(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                BasePanel panel = t.GetComponent<BasePanel>();
                if (panel != null) return panel.isShow ? 0 : 2;
            }
            return 1;
        }
    }
}
