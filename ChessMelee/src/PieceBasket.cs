/*
 * Runs a team's capture basket: the sprite it shows and when its 2D collider takes hits. By
 * default the collider is on only during its own colour's turn, updated through GameMgr's
 * TurnChanged event. In shared mode, ApplySharedTurn recolours the basket to the active side and
 * keeps the collider on. Each sprite swap rescales the object and resizes a circle collider so
 * that any sprite appears at the size recorded for the blue sprite.
 */
using UnityEngine;

public class PieceBasket : MonoBehaviour
{
    public PieceColor pieceColor;
    public Collider2D collider2d;

    /// <summary>
    /// Guards every refresh, because OnEnable can subscribe and receive turn events before
    /// Initialize runs.
    /// </summary>
    private bool initialized;
    private bool followActiveTurn;
    /// <summary>
    /// The colour from Initialize. pieceColor can change in shared mode, so this keeps the basket's
    /// own colour to return to.
    /// </summary>
    private PieceColor ownColor;
    private SpriteRenderer spriteRenderer;
    private Sprite blueSprite;
    private Sprite redSprite;
    private bool hasAuthoredBlueGeometry;
    private Vector3 authoredBlueScale;
    private float authoredBlueColliderRadius;

    public void Initialize(PieceColor color, Collider2D basketCollider)
    {
        pieceColor = color;
        ownColor = color;
        collider2d = basketCollider;
        spriteRenderer = GetComponent<SpriteRenderer>();
        blueSprite = Resources.Load<Sprite>("ChessRes/bluePieceGetImg");
        redSprite = Resources.Load<Sprite>("ChessRes/redPieceGetImg");
        // Must run before ApplySprite, because ApplyGeometry needs the recorded reference scale
        // and radius.
        CacheAuthoredBlueGeometry();
        initialized = true;
        ApplySprite(color);
        RefreshCollider(GameMgr.Instance.pieceColor);
    }

    public void SetFollowActiveTurn(bool follow)
    {
        followActiveTurn = follow;
        if (followActiveTurn)
        {
            ApplySharedTurn(GameMgr.Instance.pieceColor);
            return;
        }

        // Leaving shared mode gives the basket back its own colour.
        if (initialized)
        {
            pieceColor = ownColor;
            ApplySprite(ownColor);
        }
        RefreshCollider(GameMgr.Instance.pieceColor);
    }

    public void ApplySharedTurn(PieceColor activeColor)
    {
        if (!initialized)
        {
            return;
        }

        pieceColor = activeColor;
        ApplySprite(activeColor);
        if (collider2d != null)
        {
            collider2d.enabled = true;
        }
    }

    private void OnEnable()
    {
        GameMgr.Instance.TurnChanged += RefreshCollider;
        if (initialized)
        {
            RefreshCollider(GameMgr.Instance.pieceColor);
        }
    }

    private void OnDisable()
    {
        GameMgr.Instance.TurnChanged -= RefreshCollider;
    }

    private void RefreshCollider(PieceColor currentTurn)
    {
        if (!initialized || collider2d == null)
        {
            return;
        }
        if (followActiveTurn)
        {
            return;
        }

        // For example, a Red basket gets hits only while currentTurn is Red.
        collider2d.enabled = currentTurn == pieceColor;
    }

    private void ApplySprite(PieceColor color)
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // Black shows the blue sprite, and every other colour shows the red one.
        Sprite sprite = color == PieceColor.Black ? blueSprite : redSprite;
        if (sprite == null)
        {
            Debug.LogError($"PieceBasket: missing sprite for {color}.");
            return;
        }

        spriteRenderer.sprite = sprite;
        ApplyGeometry(sprite);
    }

    /// <summary>
    /// Records the scale and circle radius once, on the first Initialize, as the geometry for the
    /// blue sprite. Later sprite swaps always scale from these values, never from the current ones.
    /// </summary>
    private void CacheAuthoredBlueGeometry()
    {
        if (hasAuthoredBlueGeometry)
        {
            return;
        }

        authoredBlueScale = transform.localScale;
        CircleCollider2D circle = collider2d as CircleCollider2D;
        if (circle != null)
        {
            authoredBlueColliderRadius = circle.radius;
        }
        hasAuthoredBlueGeometry = true;
    }

    /// <summary>
    /// With the blue sprite 2 units wide, a red one 4 units wide and a scale of 1, x becomes 0.5. A
    /// recorded radius of 0.5 becomes 0.5 × 4 / 2 = 1, which the 0.5 scale brings back to the same
    /// size in the world.
    /// </summary>
    private void ApplyGeometry(Sprite target)
    {
        if (!hasAuthoredBlueGeometry || blueSprite == null || target == null)
        {
            return;
        }

        Vector2 blueSize = blueSprite.bounds.size;
        Vector2 targetSize = target.bounds.size;

        Vector3 scale = authoredBlueScale;
        if (targetSize.x > Mathf.Epsilon)
        {
            scale.x *= blueSize.x / targetSize.x;
        }
        if (targetSize.y > Mathf.Epsilon)
        {
            scale.y *= blueSize.y / targetSize.y;
        }
        transform.localScale = scale;

        CircleCollider2D circle = collider2d as CircleCollider2D;
        if (circle == null || authoredBlueColliderRadius <= Mathf.Epsilon)
        {
            return;
        }

        float blueRadius = Mathf.Max(blueSize.x, blueSize.y);
        float targetRadius = Mathf.Max(targetSize.x, targetSize.y);
        if (blueRadius > Mathf.Epsilon)
        {
            circle.radius = authoredBlueColliderRadius * targetRadius / blueRadius;
        }
        // Centres the circle on the sprite's bounds in case its pivot is not at the middle.
        circle.offset = target.bounds.center;
    }
}
