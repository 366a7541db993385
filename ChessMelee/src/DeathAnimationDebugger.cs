/*
 * Drives the Wound animation on one target piece's Animator so it can be inspected. It can play
 * the animation at its clip length, at a custom speed, or at the speed the death flow uses, and it
 * can hold the last frame through a delayed coroutine. It can also reset the piece to Idle or run
 * the full death effect on a throwaway clone. Every play path calls StopPlayback first, so at most
 * one freeze coroutine is pending and the animator speed returns to 1. Clip lookups run fresh on
 * each call; nothing is cached.
 */
using System.Collections;
using UnityEngine;

public sealed class DeathAnimationDebugger : MonoBehaviour
{
    private const string IdleState = "Idle";
    private const string WoundState = "Wound";
    private const string ClickTrigger = "Click";
    private const string CancelClickTrigger = "CancelClick";
    private const string JumpTrigger = "Jump";
    private const string WoundTrigger = "Wound";

    public BasePiece targetPiece;
    public float customPlaybackSpeed = 2f;
    public float fallbackClipLength = 0.22f;
    public bool freezeAtEnd = true;
    public bool logToConsole = true;

    /// <summary>
    /// The pending FreezeAfter coroutine, or null when no freeze is scheduled.
    /// </summary>
    private Coroutine playbackRoutine;

    public GameObject TargetObject
    {
        get { return targetPiece != null ? targetPiece.gameObject : null; }
    }

    /// <summary>
    /// Returns true only when the target has an Animator with a controller assigned. On a false
    /// return, anim can still hold an Animator that has no controller, so callers must check the
    /// result, not anim.
    /// </summary>
    public bool TryGetAnimator(out Animator anim)
    {
        anim = null;
        GameObject target = TargetObject;
        if (target == null)
            return false;

        anim = target.GetComponent<Animator>();
        return anim != null && anim.runtimeAnimatorController != null;
    }

    /// <summary>
    /// Matches any clip whose name contains the Wound text, ignoring case, and returns the first
    /// match in the controller's clip order.
    /// </summary>
    public AnimationClip FindWoundClip()
    {
        Animator anim;
        if (!TryGetAnimator(out anim))
            return null;

        AnimationClip[] clips = anim.runtimeAnimatorController.animationClips;
        if (clips == null)
            return null;

        for (int i = 0; i < clips.Length; i++)
        {
            AnimationClip clip = clips[i];
            if (clip != null && clip.name.IndexOf(WoundState, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return clip;
        }

        return null;
    }

    /// <summary>
    /// Falls back to fallbackClipLength when no Wound clip is found, and that value then sets the
    /// freeze delay.
    /// </summary>
    public float GetWoundClipLength()
    {
        AnimationClip clip = FindWoundClip();
        return clip != null ? clip.length : fallbackClipLength;
    }

    /// <summary>
    /// Returns 0 fps when no Wound clip exists, so a zero in the info text means the clip is
    /// missing.
    /// </summary>
    public float GetWoundSampleRate()
    {
        AnimationClip clip = FindWoundClip();
        return clip != null ? clip.frameRate : 0f;
    }

    public float GetCurrentDeathFlowDuration()
    {
        return PieceDeathEffectController.FirstSegmentDuration;
    }

    public float GetCurrentDeathFlowPlaybackSpeed()
    {
        return ChessPieceAnimator.GetWoundPlaybackSpeedForDuration(
            TargetObject,
            PieceDeathEffectController.FirstSegmentDuration,
            fallbackClipLength);
    }

    /// <summary>
    /// Each getter called here runs FindWoundClip again, so one summary searches the clip list
    /// several times.
    /// </summary>
    public string GetResolvedInfo()
    {
        AnimationClip clip = FindWoundClip();
        string clipName = clip != null ? clip.name : "Missing Wound clip";
        float length = GetWoundClipLength();
        float sampleRate = GetWoundSampleRate();
        float speed = GetCurrentDeathFlowPlaybackSpeed();
        float duration = GetCurrentDeathFlowDuration();

        return "Clip: " + clipName + "\n"
             + $"Sample Rate: {sampleRate:0.##} fps\n"
             + $"clip.length: {length:0.###} s\n"
             + $"Auto Death Speed: {speed:0.##}x\n"
             + $"Fixed First Segment: {duration:0.###} s";
    }

    public void PlayWoundAtClipLength()
    {
        PlayWoundAtSpeed(1f, "clip.length");
    }

    public void PlayWoundAtCustomSpeed()
    {
        PlayWoundAtSpeed(customPlaybackSpeed, "custom speed");
    }

    /// <summary>
    /// Speed and timing come from ChessPieceAnimator, and its returned duration times the freeze.
    /// Unlike PlayWoundAtSpeed, this path does not check for an Animator itself.
    /// </summary>
    public void PlayWoundAtDeathFlowSpeed()
    {
        if (TargetObject == null)
            return;

        StopPlayback();
        float duration = ChessPieceAnimator.PlayWoundForDuration(
            TargetObject,
            PieceDeathEffectController.FirstSegmentDuration,
            fallbackClipLength);

        if (freezeAtEnd)
            playbackRoutine = StartCoroutine(FreezeAfter(duration));

        Log($"Play Wound at death flow speed. duration={duration:0.###}s");
    }

    public void FreezeWoundAtEnd()
    {
        if (TargetObject == null)
            return;

        StopPlayback();
        ChessPieceAnimator.FreezeWoundAtEnd(TargetObject);
        Log("Freeze Wound at last frame.");
    }

    /// <summary>
    /// All four triggers are cleared so a queued one cannot fire after Idle starts. Update(0)
    /// applies the Idle pose right away instead of on the next frame.
    /// </summary>
    public void ResetToIdle()
    {
        StopPlayback();

        Animator anim;
        if (!TryGetAnimator(out anim))
            return;

        anim.speed = 1f;
        anim.ResetTrigger(ClickTrigger);
        anim.ResetTrigger(CancelClickTrigger);
        anim.ResetTrigger(JumpTrigger);
        anim.ResetTrigger(WoundTrigger);
        anim.Play(IdleState, 0, 0f);
        anim.Update(0f);
        Log("Reset to Idle.");
    }

    /// <summary>
    /// Builds a new GameObject with copied transform, layer and sprite settings instead of
    /// duplicating the piece. The clone therefore carries only a BasePiece and the attached
    /// animator, and the real piece is left untouched.
    /// </summary>
    public void PreviewFullDeathFlightOnClone()
    {
        if (targetPiece == null || targetPiece.pieceData == null)
            return;

        GameObject source = targetPiece.gameObject;
        GameObject clone = new GameObject("DeathAnimationDebugPreview");
        clone.transform.position = source.transform.position;
        clone.transform.rotation = source.transform.rotation;
        clone.transform.localScale = source.transform.localScale;
        clone.layer = source.layer;

        SpriteRenderer sourceRenderer = source.GetComponentInChildren<SpriteRenderer>();
        SpriteRenderer cloneRenderer = clone.AddComponent<SpriteRenderer>();
        if (sourceRenderer != null)
        {
            cloneRenderer.sprite = sourceRenderer.sprite;
            cloneRenderer.color = sourceRenderer.color;
            cloneRenderer.flipX = sourceRenderer.flipX;
            cloneRenderer.flipY = sourceRenderer.flipY;
            cloneRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
            cloneRenderer.sortingOrder = sourceRenderer.sortingOrder;
        }

        BasePiece clonePiece = clone.AddComponent<BasePiece>();
        clonePiece.InitPiece(targetPiece.pieceData);
        clonePiece.pieceColor = targetPiece.pieceColor;
        clonePiece.isSpirit = targetPiece.isSpirit;
        clonePiece.SetPosition(targetPiece.row, targetPiece.col);
        ChessPieceAnimator.Attach(clone, clonePiece);

        PieceDeathEffectController.Instance.PlayDeath(clonePiece, false);
        Log("Preview full death flight on a temporary clone.");
    }

    /// <summary>
    /// Cancelling the coroutine stops an earlier freeze from cutting into a playback that starts
    /// later.
    /// </summary>
    public void StopPlayback()
    {
        if (playbackRoutine != null)
        {
            StopCoroutine(playbackRoutine);
            playbackRoutine = null;
        }

        Animator anim;
        if (TryGetAnimator(out anim))
            anim.speed = 1f;
    }

    private void PlayWoundAtSpeed(float speed, string label)
    {
        StopPlayback();

        Animator anim;
        if (!TryGetAnimator(out anim))
            return;

        // The 0.01 floor keeps the division finite. For example, a 0.5 s clip at speed 2 gives a
        // freeze delay of 0.25 s.
        speed = Mathf.Max(0.01f, speed);
        float duration = GetWoundClipLength() / speed;
        anim.speed = speed;
        // Pending triggers are cleared before Wound is set, so the state machine reacts only to
        // Wound.
        anim.ResetTrigger(ClickTrigger);
        anim.ResetTrigger(CancelClickTrigger);
        anim.ResetTrigger(JumpTrigger);
        anim.ResetTrigger(WoundTrigger);
        anim.SetTrigger(WoundTrigger);

        if (freezeAtEnd)
            playbackRoutine = StartCoroutine(FreezeAfter(duration));

        Log($"Play Wound at {label}. speed={speed:0.##}x duration={duration:0.###}s");
    }

    private IEnumerator FreezeAfter(float duration)
    {
        // The 0.01 s floor keeps a zero or negative duration from freezing on the same frame.
        yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
        // The field is cleared first because FreezeWoundAtEnd calls StopPlayback, which would
        // otherwise try to stop this routine while it is running.
        playbackRoutine = null;
        FreezeWoundAtEnd();
    }

    private void Log(string message)
    {
        if (logToConsole)
            Debug.Log("[" + GetType().Name + "] " + message, this);
    }
}
