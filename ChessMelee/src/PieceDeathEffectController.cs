/*
 * Runs each dying piece as a coroutine on one lazily created controller that survives scene loads,
 * and tracks every running death in a dictionary keyed by the piece's GameObject. PlayDeath adds
 * the entry, and the routine removes it just before destroying the object. Cancelling stops all
 * routines and destroys their objects at once, so HasActiveAnimations turns false in both cases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays a dead piece off the board: the wound clip fitted into the first segment and held on its
/// last pose, then a special piece flies to the local graveyard icon while any other piece fades.
/// </summary>
public sealed class PieceDeathEffectController : MonoBehaviour
{
    private const float SecondSegmentDuration = 0.3f;

    private static PieceDeathEffectController instance;

    /// <summary>
    /// An entry exists from PlayDeath until the routine ends or CancelAllAnimations clears it; the
    /// coroutine handle is kept so cancelling can stop it.
    /// </summary>
    private readonly Dictionary<GameObject, Coroutine> activeDeaths = new Dictionary<GameObject, Coroutine>();

    public static float FirstSegmentDuration => 0.3f;

    public static bool HasActiveAnimations => instance != null && instance.activeDeaths.Count > 0;

    public static PieceDeathEffectController Instance
    {
        get
        {
            if (instance != null)
                return instance;

            var go = new GameObject("PieceDeathEffectController");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<PieceDeathEffectController>();
            return instance;
        }
    }

    public static void CancelAllAnimationsIfExists()
    {
        if (instance == null)
            return;

        instance.CancelAllAnimations();
    }

    private void Awake()
    {
        // A second controller destroys itself, so the static instance stays the one that holds the
        // running deaths.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// The piece must already be off the board; its GameObject is destroyed when the effect ends.
    /// </summary>
    public void PlayDeath(BasePiece piece, bool isSpecial)
    {
        // A piece already dying is ignored, so a repeated call cannot start a second routine on
        // the same object.
        if (piece == null || activeDeaths.ContainsKey(piece.gameObject))
            return;

        activeDeaths[piece.gameObject] = StartCoroutine(PlayDeathRoutine(piece, isSpecial));
    }

    private IEnumerator PlayDeathRoutine(BasePiece piece, bool isSpecial)
    {
        GameObject pieceObject = piece.gameObject;
        float woundDuration = ChessPieceAnimator.PlayWoundForDuration(pieceObject, FirstSegmentDuration);
        // Waits for the length the animator reports, not for FirstSegmentDuration itself.
        yield return new WaitForSeconds(woundDuration);
        ChessPieceAnimator.FreezeWoundAtEnd(pieceObject);

        SpriteRenderer spriteRenderer = pieceObject.GetComponentInChildren<SpriteRenderer>();
        Vector3 startPosition = pieceObject.transform.position;
        Vector3 startScale = pieceObject.transform.localScale;
        Vector3 targetPosition = startPosition;
        Vector3 targetScale = startScale;
        // Only the local side has a graveyard icon on screen; the opponent's pieces fade in place.
        GamePanel panel = isSpecial ? UIMgr.Instance.GetPanel<GamePanel>() : null;
        bool flies = panel != null &&
            panel.TryGetLocalGraveyardTarget(piece.pieceColor, spriteRenderer, out targetPosition, out targetScale);
        // Fading scales from the sprite's current alpha, so a half-transparent piece fades from
        // half.
        float startAlpha = spriteRenderer != null ? spriteRenderer.color.a : 1f;

        // Time advances by frame, so t never reaches 1; with frames of 0.1 s, t takes 0, 0.33 and
        // 0.67 before the object is destroyed.
        for (float elapsed = 0f; elapsed < SecondSegmentDuration; elapsed += Time.deltaTime)
        {
            float t = elapsed / SecondSegmentDuration;
            if (flies)
            {
                pieceObject.transform.position = startPosition + (targetPosition - startPosition) * t;
                pieceObject.transform.localScale = startScale + (targetScale - startScale) * t;
            }
            else if (spriteRenderer != null)
            {
                Color color = spriteRenderer.color;
                color.a = startAlpha * (1f - t);
                spriteRenderer.color = color;
            }
            yield return null;
        }

        // Removing the entry before Destroy keeps destroyed objects out of the dictionary and lets
        // HasActiveAnimations drop at once.
        activeDeaths.Remove(pieceObject);
        Destroy(pieceObject);
    }

    private void CancelAllAnimations()
    {
        // Cancelled pieces vanish at once, without finishing their flight or fade.
        foreach (KeyValuePair<GameObject, Coroutine> death in activeDeaths)
        {
            if (death.Value != null)
                StopCoroutine(death.Value);
            if (death.Key != null)
                Destroy(death.Key);
        }
        activeDeaths.Clear();
    }
}
