// Stands in for the Unity engine's TextMesh Pro package (TMPro): text components that keep their text and settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, Midline = 4610 }

    public class TMP_FontAsset : Object
    {
        internal TMP_FontAsset() { }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;

        // Nothing is drawn, so there is no mesh to rebuild.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
