/*
 * Drives a piece's Unity Animator through four triggers and reports how long the wound animation
 * will take. Attach adds or reuses the component and has Configure load an override controller
 * from Resources, using a path built from the piece's resource name. The static Play methods find
 * that controller through TryGetAnimator and send triggers through Trigger, which first clears any
 * pending ones. The wound helpers scale Animator.speed so the clip fits a given time, and
 * FreezeWoundAtEnd holds the last pose. When there is no usable controller, each call does nothing
 * or returns its fallback duration.
 */
using System.IO;
using UnityEngine;

public sealed class ChessPieceAnimator : MonoBehaviour
{
    private const string IdleState = "Idle";
    private const string ClickTrigger = "Click";
    private const string CancelClickTrigger = "CancelClick";
    private const string JumpTrigger = "Jump";
    private const string WoundTrigger = "Wound";
    private const float WoundPlaybackSpeed = 2f;
    /// <summary>
    /// Lets callers time a death wound at the same speed PlayWound uses, so a 0.5 s clip lasts 0.25
    /// s.
    /// </summary>
    public static float DeathWoundPlaybackSpeed => WoundPlaybackSpeed;

    /// <summary>
    /// Set only by Configure. TryGetAnimator accepts it only while it holds a runtime controller.
    /// </summary>
    private Animator animator;

    /// <summary>
    /// Returns null and adds nothing when the object, piece or its pieceData is missing. Calling it
    /// again on the same object reconfigures the existing component.
    /// </summary>
    public static ChessPieceAnimator Attach(GameObject pieceObject, BasePiece piece)
    {
        if (pieceObject == null || piece == null || piece.pieceData == null)
        {
            return null;
        }

        ChessPieceAnimator controller = pieceObject.GetComponent<ChessPieceAnimator>();
        if (controller == null)
        {
            controller = pieceObject.AddComponent<ChessPieceAnimator>();
        }

        controller.Configure(piece);
        return controller;
    }

    public static void PlayClick(GameObject pieceObject)
    {
        Trigger(pieceObject, ClickTrigger);
    }

    public static void PlayCancelClick(GameObject pieceObject)
    {
        Trigger(pieceObject, CancelClickTrigger);
    }

    public static void PlayJump(GameObject pieceObject)
    {
        Trigger(pieceObject, JumpTrigger);
    }

    /// <summary>
    /// With a controller, returns the clip length divided by WoundPlaybackSpeed, so a 0.44 s clip
    /// gives 0.22. Without one, it returns fallbackDuration unchanged, without dividing.
    /// </summary>
    public static float PlayWound(GameObject pieceObject, float fallbackDuration = 0.22f)
    {
        return TriggerAndGetClipLength(pieceObject, WoundTrigger, WoundTrigger, fallbackDuration, WoundPlaybackSpeed);
    }

    /// <summary>
    /// Durations are clamped to at least 0.01 s so the speed division never divides by zero. With
    /// no animator it still returns the clamped target, so callers can wait that long either way.
    /// </summary>
    public static float PlayWoundForDuration(GameObject pieceObject, float targetDuration, float fallbackClipLength = 0.22f)
    {
        if (!TryGetAnimator(pieceObject, out Animator anim))
        {
            return Mathf.Max(0.01f, targetDuration);
        }

        float resolvedDuration = Mathf.Max(0.01f, targetDuration);
        float resolvedSpeed = GetWoundPlaybackSpeedForDuration(pieceObject, resolvedDuration, fallbackClipLength);
        // The speed must be set after Trigger, because Trigger resets it to 1.
        Trigger(pieceObject, WoundTrigger);
        anim.speed = resolvedSpeed;
        return resolvedDuration;
    }

    public static float GetWoundPlaybackSpeedForDuration(GameObject pieceObject, float targetDuration, float fallbackClipLength = 0.22f)
    {
        float resolvedDuration = Mathf.Max(0.01f, targetDuration);
        float clipLength = GetWoundClipLength(pieceObject, fallbackClipLength);
        // For a 0.5 s clip and a 1 s target, the speed is 0.5. The 0.01 floor keeps the Animator
        // from being fully paused.
        return Mathf.Max(0.01f, clipLength / resolvedDuration);
    }

    public static float GetWoundClipLength(GameObject pieceObject, float fallbackClipLength = 0.22f)
    {
        if (!TryGetAnimator(pieceObject, out Animator anim))
        {
            return fallbackClipLength;
        }

        return GetClipLength(anim, WoundTrigger, fallbackClipLength);
    }

    public static void FreezeWoundAtEnd(GameObject pieceObject)
    {
        if (!TryGetAnimator(pieceObject, out Animator anim))
        {
            return;
        }

        anim.speed = 1f;
        // Jumps to the state named "Wound" at 99.9% of its normalised time. Update(0) applies that
        // pose at once, before speed 0 holds it there.
        anim.Play(WoundTrigger, 0, 0.999f);
        anim.Update(0f);
        anim.speed = 0f;
    }

    /// <summary>
    /// Works from the components alone, without TryGetAnimator, so it disables both components even
    /// when no controller was loaded.
    /// </summary>
    public static void DisableForStaticSprite(GameObject pieceObject)
    {
        if (pieceObject == null)
        {
            return;
        }

        Animator anim = pieceObject.GetComponent<Animator>();
        if (anim != null)
        {
            anim.enabled = false;
        }

        ChessPieceAnimator controller = pieceObject.GetComponent<ChessPieceAnimator>();
        if (controller != null)
        {
            controller.enabled = false;
        }
    }

    private static void Trigger(GameObject pieceObject, string triggerName)
    {
        if (pieceObject == null)
        {
            return;
        }
        if (!TryGetAnimator(pieceObject, out Animator anim))
        {
            return;
        }

        anim.speed = 1f;
        anim.ResetTrigger(ClickTrigger);
        anim.ResetTrigger(CancelClickTrigger);
        anim.ResetTrigger(JumpTrigger);
        anim.ResetTrigger(WoundTrigger);
        anim.SetTrigger(triggerName);
    }

    private static float TriggerAndGetClipLength(GameObject pieceObject, string triggerName, string clipNameHint, float fallbackDuration, float playbackSpeed)
    {
        if (!TryGetAnimator(pieceObject, out Animator anim))
        {
            return fallbackDuration;
        }

        Trigger(pieceObject, triggerName);
        anim.speed = Mathf.Max(0.01f, playbackSpeed);
        float clipLength = GetClipLength(anim, clipNameHint, fallbackDuration);
        return clipLength / Mathf.Max(0.01f, playbackSpeed);
    }

    private static bool TryGetAnimator(GameObject pieceObject, out Animator anim)
    {
        anim = null;
        if (pieceObject == null)
        {
            return false;
        }

        ChessPieceAnimator controller = pieceObject.GetComponent<ChessPieceAnimator>();
        if (controller == null || controller.animator == null || controller.animator.runtimeAnimatorController == null)
        {
            return false;
        }

        anim = controller.animator;
        return true;
    }

    /// <summary>
    /// Picks the first clip whose name contains the hint, ignoring case. Its length is floored at
    /// 0.05 s, and the fallback is used when no clip matches.
    /// </summary>
    private static float GetClipLength(Animator anim, string clipNameHint, float fallbackDuration)
    {
        if (anim == null || anim.runtimeAnimatorController == null)
        {
            return fallbackDuration;
        }

        AnimationClip[] clips = anim.runtimeAnimatorController.animationClips;
        if (clips == null || clips.Length == 0)
        {
            return fallbackDuration;
        }

        for (int i = 0; i < clips.Length; i++)
        {
            AnimationClip clip = clips[i];
            if (clip == null)
            {
                continue;
            }
            if (clip.name.IndexOf(clipNameHint, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Mathf.Max(clip.length, 0.05f);
            }
        }

        return fallbackDuration;
    }

    /// <summary>
    /// Reuses an existing Animator or adds one. Idle is played from its start so a newly configured
    /// piece does not hold a stale pose.
    /// </summary>
    private void Configure(BasePiece piece)
    {
        animator = GetComponent<Animator>();
        if (animator == null)
        {
            animator = gameObject.AddComponent<Animator>();
        }

        RuntimeAnimatorController controller = LoadController(piece.pieceData.res);
        if (controller == null)
        {
            // With no override controller the Animator stays disabled, and TryGetAnimator then
            // rejects it because the controller is cleared.
            animator.enabled = false;
            animator.runtimeAnimatorController = null;
            Debug.LogWarning($"[{nameof(ChessPieceAnimator)}] Missing animator override for {piece.pieceData.res}. Expected Resources path: {GetControllerResourcesPath(piece.pieceData.res)}");
            return;
        }

        animator.enabled = true;
        animator.speed = 1f;
        // Root motion is off so clips cannot move the piece away from its board position.
        animator.applyRootMotion = false;
        animator.runtimeAnimatorController = controller;
        animator.Play(IdleState, 0, 0f);
    }

    private static RuntimeAnimatorController LoadController(string resPath)
    {
        string resourcePath = GetControllerResourcesPath(resPath);
        if (string.IsNullOrEmpty(resourcePath))
        {
            return null;
        }

        RuntimeAnimatorController controller = Resources.Load<RuntimeAnimatorController>(resourcePath);
        return controller != null ? controller : null;
    }

    /// <summary>
    /// For example, "Pieces\redSoldier.png" gives the key "redSoldier" and the path
    /// "ChessAnimations/Animator/RedChess/redSoldierOverride". Any key not starting with "red" goes
    /// to BlueChess.
    /// </summary>
    private static string GetControllerResourcesPath(string resPath)
    {
        string pieceKey = GetPieceKey(resPath);
        if (string.IsNullOrEmpty(pieceKey))
        {
            return string.Empty;
        }

        string folder = pieceKey.StartsWith("red", System.StringComparison.OrdinalIgnoreCase) ? "RedChess" : "BlueChess";
        return $"ChessAnimations/Animator/{folder}/{pieceKey}Override";
    }

    private static string GetPieceKey(string resPath)
    {
        if (string.IsNullOrEmpty(resPath))
        {
            return string.Empty;
        }

        // Backslashes are turned into slashes so the file name is found whichever separator the
        // resource name uses.
        return Path.GetFileNameWithoutExtension(resPath.Replace('\\', '/'));
    }
}
