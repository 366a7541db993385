/*
 * Pages a ScrollRect's content horizontally one child at a time and centres the chosen child in
 * the viewport. Start wires the buttons, reads the card width from the first child and calls
 * InitPagePositions, which counts the pages and snaps to the current one instantly. After that,
 * NextPage, PrevPage and JumpToPage only change currentPageIndex and targetX, and Update eases the
 * content toward targetX. pageCount is refreshed only by InitPagePositions, so that method must be
 * called again whenever children are added or removed.
 */
using UnityEngine;
using UnityEngine.UI;

public class SimplePageSnap : MonoBehaviour
{
    [Header("核心组件")]
    public ScrollRect scrollRect;       // 拖入你的ScrollRect
    public RectTransform contentPanel;  // 拖入你的Content（如果ScrollRect已有赋值可选）

    [Header("控制按钮")]
    public Button prevBtn;              // 拖入“上一页”按钮
    public Button nextBtn;              // 拖入“下一页”按钮
    
    // 当前是第几页（碎片）
    private int currentPageIndex = 0;
    // 目标位移：我们要把 Content 移动到这个X坐标
    private float targetX;
    // 是否已初始化
    private bool isInitialized = false;

    [Header("布局参数 (需手动填写或自动获取)")]
    public float spacing = 300;      // 卡片间距
    public float leftPadding = 160;  // Padding Left/Right
    public float childWidth = 500;   // 卡片宽度
    
    // 平滑度
    [Header("平滑设置")]
    public float smoothSpeed = 10f;

    public int CurrentPageIndex => currentPageIndex;
    /// <summary>
    /// Stays 0 until InitPagePositions runs. While it is 0, JumpToPage only stores the requested
    /// index, and InitPagePositions clamps it later.
    /// </summary>
    private int pageCount = 0;

    void Start()
    {
        // 绑定点击事件
        if(prevBtn != null)
        {
            prevBtn.onClick.AddListener(PrevPage);
        }
        if (nextBtn != null)
        {
            nextBtn.onClick.AddListener(NextPage);
        }

        // 自动获取宽度
        if (contentPanel != null && contentPanel.childCount > 0)
        {
            // Only the width is read from the child. spacing and leftPadding keep their inspector
            // values and must match the content's layout.
            RectTransform firstChildRect = contentPanel.GetChild(0).GetComponent<RectTransform>();
            if (firstChildRect != null)
            {
                childWidth = firstChildRect.rect.width;
            }
        }

        InitPagePositions();
    }

    /// <summary>
    /// 计算所有碎片的物理停靠位置
    /// </summary>
    public void InitPagePositions()
    {
        if (scrollRect != null && contentPanel == null)
        {
            contentPanel = scrollRect.content;
        }
        if (contentPanel == null) return;

        pageCount = contentPanel.childCount;
        // With no children the index clamps to 0.
        currentPageIndex = Mathf.Clamp(currentPageIndex, 0, Mathf.Max(0, pageCount - 1));
        targetX = GetPagePositionX(currentPageIndex);

        // 直接强制瞬移过去，不要有动画
        Vector2 pos = contentPanel.anchoredPosition;
        pos.x = targetX;
        contentPanel.anchoredPosition = pos;
        isInitialized = true;
        UpdateButtonsState();
    }

    void Update()
    {
        if (!isInitialized || contentPanel == null) return;
        // 平滑移动过去
        float currentX = contentPanel.anchoredPosition.x;
        if (Mathf.Abs(currentX - targetX) > 0.1f)
        {
            // Each frame covers deltaTime * smoothSpeed of the remaining distance. For example, a
            // smoothSpeed of 10 at 60 fps moves about a sixth of the gap per frame, and movement
            // stops once the content is within 0.1 units of the target.
            float newX = Mathf.Lerp(currentX, targetX, Time.deltaTime * smoothSpeed);
            contentPanel.anchoredPosition = new Vector2(newX, contentPanel.anchoredPosition.y);
        }
    }

    // --- 核心数学计算 ---
    float GetPagePositionX(int index)
    {
        if (scrollRect == null || scrollRect.viewport == null) return 0f;
        float viewportWidth = scrollRect.viewport.rect.width;

        // Example: padding 160, width 500, spacing 300 and viewport 1000 give page 0 a value of
        // 160 + 250 - 500 = -90, so targetX is 90; page 1 gives 710, so targetX is -710.
        float positionX = leftPadding + index * (childWidth + spacing) + childWidth / 2 - viewportWidth / 2;
        
        // 取反：因为 Content 需要往【左边】移，屏幕中心才会落在卡片上
        return -positionX;
    }

    // --- 翻页 ---
    public void NextPage()
    {
        if (currentPageIndex < pageCount - 1)
        {
            currentPageIndex++;
            targetX = GetPagePositionX(currentPageIndex);
            UpdateButtonsState();
            Music.Play(GameSfxId.PageOpen, 0.85f);
        }
    }

    public void PrevPage()
    {
        if (currentPageIndex > 0)
        {
            currentPageIndex--;
            targetX = GetPagePositionX(currentPageIndex);
            UpdateButtonsState();
            Music.Play(GameSfxId.PageOpen, 0.85f);
        }
    }

    public void JumpToPage(int pageIndex, bool instant = true)
    {
        if (pageCount <= 0)
        {
            currentPageIndex = pageIndex;
            return;
        }

        currentPageIndex = Mathf.Clamp(pageIndex, 0, pageCount - 1);
        targetX = GetPagePositionX(currentPageIndex);

        if (instant && contentPanel != null)
        {
            Vector2 pos = contentPanel.anchoredPosition;
            pos.x = targetX;
            contentPanel.anchoredPosition = pos;
        }

        UpdateButtonsState();
    }

    // 更新按钮状态
    private void UpdateButtonsState()
    {
        if (prevBtn != null) prevBtn.interactable = (currentPageIndex > 0);
        // With zero or one page, both buttons are disabled.
        if (nextBtn != null) nextBtn.interactable = (currentPageIndex < pageCount - 1);
    }
}
