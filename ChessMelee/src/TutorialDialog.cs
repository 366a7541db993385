/*
 * Shows a text bubble at a given anchored position by activating its object and setting the text,
 * and hides it by deactivating the object.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// 教程对话框组件（不使用动画）
/// </summary>
public class TutorialDialog : MonoBehaviour
{
    public TextMeshProUGUI contentText;
    public RectTransform dialogRect;

    private void Awake()
    {
        if (dialogRect == null)
        {
            dialogRect = GetComponent<RectTransform>();
        }
    }

    public void Show(string content, Vector2 anchoredPos)
    {
        gameObject.SetActive(true);
        if (contentText != null)
        {
            contentText.text = content;
            // Rebuilds the text mesh immediately, so its geometry matches the new content within
            // this frame.
            contentText.ForceMeshUpdate(true, true);
        }
        
        if (dialogRect != null)
        {
            dialogRect.anchoredPosition = anchoredPos;
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
