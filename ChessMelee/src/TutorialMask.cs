/*
 * Darkens the screen except for a circular hole by writing a centre and radius into a per-instance
 * copy of the image's material. SetHoleAtWorldPos converts a world point to screen pixels and
 * scales the authored radius to the current resolution, while CloseHole sets the radius to 0. The
 * rect is re-stretched to fill its parent on Awake and whenever its size changes.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 挖孔遮罩 (用于高亮引导)
/// </summary>
public class TutorialMask : MonoBehaviour
{
    [Header("Mask")]
    public Image maskImage;

    [Header("Adaptive Radius (Authored at 2560x1440)")]
    public bool adaptiveRadiusByResolution = true;
    public Vector2 referenceResolution = new Vector2(2560f, 1440f);
    [Range(0.1f, 5f)]
    public float minScale = 0.5f;
    [Range(0.1f, 5f)]
    public float maxScale = 3f;
    [Range(0.5f, 2f)]
    public float radiusMultiplier = 1.3f;

    [Header("Adaptive Rect")]
    public bool autoStretchToFullscreen = true;

    private Material maskMat;
    private RectTransform rectTransform;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        EnsureFullscreenRect();
        InitMaterial();
    }

    private void OnDestroy()
    {
        // The copied material belongs to this mask alone.
        if (maskMat != null) Destroy(maskMat);
    }

    private void OnRectTransformDimensionsChange()
    {
        EnsureFullscreenRect();
    }

    private void InitMaterial()
    {
        if (maskImage == null) maskImage = GetComponent<Image>();
        // If the image has no material, maskMat stays null; both public methods then retry this
        // call and otherwise do nothing.
        if (maskMat == null && maskImage != null && maskImage.material != null)
        {
            // 实例化材质以避免影响 Asset
            maskMat = new Material(maskImage.material);
            maskImage.material = maskMat;
        }
    }

    /// <summary>
    /// 在世界坐标下挖孔
    /// </summary>
    public void SetHoleAtWorldPos(Vector3 worldPos, float radius = 80f)
    {
        if (maskMat == null) InitMaterial();
        if (maskMat == null) return;

        Camera cam = Camera.main;
        // Without a main camera, the hole is left unchanged.
        if (cam != null)
        {
            Vector3 screenPos = cam.WorldToScreenPoint(worldPos);
            // 翻转 Y 轴以匹配 Shader 的坐标方向
            screenPos.y = cam.pixelHeight - screenPos.y;
            
            // 更新 Shader 参数
            maskMat.SetVector("_Center", screenPos);
            maskMat.SetFloat("_Radius", GetAdaptiveRadius(radius));
        }
    }

    /// <summary>
    /// 关闭挖孔 (全遮住)
    /// </summary>
    public void CloseHole()
    {
        if (maskMat == null) InitMaterial();
        if (maskMat != null)
        {
            // 半径设为 0 即为纯黑遮罩
            maskMat.SetFloat("_Radius", 0f);
        }
    }

    private void EnsureFullscreenRect()
    {
        if (!autoStretchToFullscreen || rectTransform == null) return;
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.anchoredPosition = Vector2.zero;
        // Anchors at the parent's corners, combined with zero position and zero size delta, make
        // the rect cover the parent exactly.
        rectTransform.sizeDelta = Vector2.zero;
    }

    private float GetAdaptiveRadius(float authoredRadius)
    {
        float baseRadius = Mathf.Max(0f, authoredRadius);
        if (!adaptiveRadiusByResolution)
        {
            return baseRadius * radiusMultiplier;
        }

        // The floor of 1 keeps a zero reference size from causing a division by zero.
        float refW = Mathf.Max(1f, referenceResolution.x);
        float refH = Mathf.Max(1f, referenceResolution.y);
        float scaleX = Screen.width / refW;
        float scaleY = Screen.height / refH;
        // UI radius should follow the more conservative axis to avoid over-expansion on ultrawide.
        float scale = Mathf.Min(scaleX, scaleY);
        // Example: at 1920x1080 both scales are 0.75, so a radius of 80 becomes 80 * 0.75 * 1.3 =
        // 78. At 3440x1440 the scales are about 1.34 and 1.0, the minimum picks 1.0, and the
        // radius becomes 104. Scales outside minScale..maxScale are clamped.
        scale = Mathf.Clamp(scale, minScale, maxScale);
        return baseRadius * scale * radiusMultiplier;
    }
}
