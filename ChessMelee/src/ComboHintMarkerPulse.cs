/*
 * Plays a breathing pulse on a marker sprite. BeginPulse records the current local scale and
 * sprite color as a baseline. Each Advance call, driven by the caller's frame time, moves scale
 * and alpha around that baseline. ResetPulse puts the baseline back. The component keeps itself
 * disabled, so all motion comes only from Advance calls.
 */
using UnityEngine;

/// <summary>主/副典籍目标格标记上的轻呼吸；无 SpriteRenderer 时静默跳过。</summary>
public sealed class ComboHintMarkerPulse : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;
    private Vector3 initialScale;
    private Color initialColor;
    private float elapsed;
    private bool hasBaseline;

    public bool IsPulsing => hasBaseline;

    //组件挂载时缓存标记内的 SpriteRenderer，再默认关闭自身 Update。
    private void Awake()
    {
        spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        enabled = false;
    }

    //记录当前缩放和颜色作为呼吸基准，并重置相位与启用状态。
    public void BeginPulse()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        initialScale = transform.localScale;
        initialColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
        elapsed = 0f;
        hasBaseline = true;
        enabled = false;
    }

    //终止呼吸状态并恢复进入 pulse 前记录的缩放与颜色。
    public void ResetPulse()
    {
        if (hasBaseline)
        {
            transform.localScale = initialScale;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = initialColor;
            }
        }

        elapsed = 0f;
        hasBaseline = false;
        enabled = false;
    }

    public void Advance(float deltaTime)
    {
        if (!hasBaseline)
        {
            return;
        }

        // Negative deltaTime is clamped to 0 so the phase never runs backwards. The period is 0.86
        // s. At elapsed 0.215 s, sin is 1, so wave is 1: scale is 1.10x and alpha is 1. At 0.645
        // s, wave is 0: scale is 1x and alpha is 0.76.
        elapsed += Mathf.Max(0f, deltaTime);
        float wave = (Mathf.Sin(elapsed * Mathf.PI * 2f / 0.86f) + 1f) * 0.5f;
        transform.localScale = initialScale * Mathf.Lerp(1f, 1.10f, wave);
        if (spriteRenderer != null)
        {
            Color color = initialColor;
            color.a = Mathf.Lerp(0.76f, 1f, wave);
            spriteRenderer.color = color;
        }
    }
}
