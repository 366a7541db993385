// Stands in for the Unity player's window: tells in plain text what would be on screen (and heard).
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    internal static class ScreenReport
    {
        internal static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("screen (frame ").Append(EngineHost.FrameCount).Append(", scene ").Append(SceneManager.GetActiveScene().name).Append(")\n");
            foreach (GameObject root in EngineHost.GetRootObjects())
            {
                if (!root.activeInHierarchy) continue;
                if (root.GetComponent<Canvas>() != null)
                {
                    for (int i = 0; i < root.transform.childCount; i++) DescribePanel(root.transform.GetChild(i), sb);
                }
                else
                {
                    DescribeSprites(root.transform, sb);
                }
            }
            if (Music.Instance != null && Music.Instance.bkAudioSource != null)
            {
                AudioSource bk = Music.Instance.bkAudioSource;
                sb.Append("music ").Append(bk.mute ? "off" : "on").Append(", volume ").Append(F(bk.volume));
                MusicData data = DataMgr.Instance.musicData;
                sb.Append("; sound ").Append(data.isSoundOn ? "on" : "off").Append(", volume ").Append(F(data.soundVolume)).Append('\n');
            }
            sb.Append("end of screen");
            return sb.ToString();
        }

        private static void DescribePanel(Transform panel, StringBuilder sb)
        {
            if (!panel.gameObject.activeInHierarchy) return;
            BasePanel basePanel = panel.GetComponent<BasePanel>();
            sb.Append("panel ").Append(panel.name);
            if (basePanel != null && !basePanel.isShow) sb.Append(" (closing)");
            sb.Append('\n');
            DescribeControls(panel, sb);
        }

        private static void DescribeControls(Transform t, StringBuilder sb)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (!child.gameObject.activeInHierarchy) continue;
                Button button = child.GetComponent<Button>();
                Toggle toggle = child.GetComponent<Toggle>();
                Slider slider = child.GetComponent<Slider>();
                TMP_Text text = child.GetComponent<TMP_Text>();
                if (button != null)
                {
                    sb.Append("  button ").Append(child.name).Append(Label(child));
                    if (!button.interactable) sb.Append(" (disabled)");
                    sb.Append('\n');
                }
                else if (toggle != null)
                {
                    sb.Append("  toggle ").Append(child.name).Append(toggle.isOn ? " on" : " off").Append(Label(child)).Append('\n');
                }
                else if (slider != null)
                {
                    sb.Append("  slider ").Append(child.name).Append(' ').Append(F(slider.value)).Append('\n');
                }
                else
                {
                    if (text != null && !string.IsNullOrEmpty(text.text)) sb.Append("  text ").Append(child.name).Append(" \"").Append(text.text).Append("\"\n");
                    DescribeControls(child, sb);
                }
            }
        }

        private static string Label(Transform control)
        {
            StringBuilder label = new StringBuilder();
            foreach (TMP_Text text in control.GetComponentsInChildren<TMP_Text>(false))
            {
                if (string.IsNullOrEmpty(text.text)) continue;
                label.Append(label.Length == 0 ? "" : " ").Append(text.text);
            }
            return label.Length == 0 ? "" : " \"" + label + "\"";
        }

        private static void DescribeSprites(Transform t, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            SpriteRenderer sr = t.GetComponent<SpriteRenderer>();
            if (sr != null && sr.enabled && sr.sprite != null && sr.color.a > 0f)
            {
                Vector3 p = t.position;
                sb.Append("sprite ").Append(t.name).Append(" [").Append(sr.sprite.name).Append("] at (")
                    .Append(F(p.x)).Append(", ").Append(F(p.y)).Append(")\n");
            }
            for (int i = 0; i < t.childCount; i++) DescribeSprites(t.GetChild(i), sb);
        }

        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
