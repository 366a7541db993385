/*
 * Tutorial level picker. Each time the panel is enabled it rebuilds its pages from
 * DataMgr.tutorialLevelConfigs, six buttons per page, then uses pageSnap to jump to the page index
 * stored in DataMgr. The index is written back on disable and before a level starts, but only
 * after a restore has succeeded. A level button sets Tutorial mode and Easy difficulty, stores the
 * chosen config in GameMgr and loads GameScene.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TutorialPanel : BasePanel
{
    public SimplePageSnap pageSnap;
    public Button btnClose;
    public Button buttonSet;

    [Header("生成设置")]
    public Transform contentRoot;
    public GameObject pagePrefab;
    public GameObject levelButtonPrefab;
    private const int ITEMS_PER_PAGE = 6;

    /// <summary>
    /// True only after the page index has been restored. This stops a disable before the restore,
    /// or a panel with no pageSnap, from overwriting the stored index.
    /// </summary>
    private bool isLoaded = false;

    public override void Init()
    {
        btnClose.onClick.AddListener(() =>
        {
            UIMgr.Instance.HideUI<TutorialPanel>(true);
            UIMgr.Instance.ShowUI<ChoosePanel>();
        });

        if (buttonSet != null)
            buttonSet.onClick.AddListener(() => { UIMgr.Instance.ShowUI<SetPanel>(); });
    }

    private void OnEnable()
    {
        isLoaded = false;
        GenerateLevelButtons();
        if (pageSnap != null)
        {
            // If contentPanel is unset, the scroll rect's content is used instead.
            if (pageSnap.contentPanel == null && pageSnap.scrollRect != null)
                pageSnap.contentPanel = pageSnap.scrollRect.content;

            // Forces a layout pass so the freshly instantiated pages are laid out before
            // InitPagePositions runs.
            Canvas.ForceUpdateCanvases();

            pageSnap.InitPagePositions();

            int targetPage = DataMgr.Instance.runtimeTutorialPageIndex;
            Debug.Log($"[TutorialPanel] 恢复页码: {targetPage}");
            pageSnap.JumpToPage(targetPage, true);
            isLoaded = true;
        }
    }

    private void OnDisable()
    {
        SaveCurrentPageIndex();
    }

    private void SaveCurrentPageIndex()
    {
        if (!isLoaded) return;
        if (pageSnap == null) return;

        DataMgr.Instance.runtimeTutorialPageIndex = pageSnap.CurrentPageIndex;
        Debug.Log($"[TutorialPanel] 保存页码: {pageSnap.CurrentPageIndex}");
    }

    private void GenerateLevelButtons()
    {
        // Children are destroyed in reverse so the indices stay valid. DestroyImmediate removes
        // them at once, so old pages never sit beside the new ones.
        for (int i = contentRoot.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(contentRoot.GetChild(i).gameObject);


        List<TutorialLevelConfig> configs = DataMgr.Instance.tutorialLevelConfigs;
        if (configs == null || configs.Count == 0) return;
        
        // For example, 13 configs give 13/6 ≈ 2.17, rounded up to 3 pages, and the last page holds
        // one button.
        int totalPages = Mathf.CeilToInt(configs.Count / (float)ITEMS_PER_PAGE);

        for (int pageIndex = 0; pageIndex < totalPages; pageIndex++)
        {
            // 创建当前页
            GameObject pageGo = Instantiate(pagePrefab, contentRoot);
            pageGo.name = $"Page_{pageIndex}";

            for (int i = 0; i < ITEMS_PER_PAGE; i++)
            {
                int configIndex = pageIndex * ITEMS_PER_PAGE + i;
                // Stops filling once the configs run out on the last page.
                if (configIndex >= configs.Count) break;

                TutorialLevelConfig config = configs[configIndex];

                GameObject lvBtn = Instantiate(levelButtonPrefab, pageGo.transform);

                TextMeshProUGUI lvText = lvBtn.GetComponentInChildren<TextMeshProUGUI>();
                if (lvText != null)
                    lvText.text = config.title;

                Button btn = lvBtn.GetComponent<Button>();

         
                // config is a local declared inside the loop, so each lambda captures its own
                // level.
                btn.onClick.AddListener(() =>
                {
                    EnterTutorialLevel(config);
                });

                RegisterButtonSound(btn);
            }
        }


    }
    private void EnterTutorialLevel(TutorialLevelConfig config)
    {
        // Saves the page first so returning to the picker lands on the same page.
        SaveCurrentPageIndex();
        GameMgr.Instance.CurrentMode = GameMgr.GameMode.Tutorial;
        LevelConfig.SetDifficulty(LevelConfig.Difficulty.Easy);
        GameMgr.Instance.pendingTutorialConfig = config;

        Music.QueueSfx(GameSfxId.BoardReset);

        UIMgr.Instance.HideUI<TutorialPanel>(true);

        // The load is not awaited. The chosen level reaches the game only through
        // GameMgr.pendingTutorialConfig, set above.
        SceneManager.LoadSceneAsync("GameScene");
    }
    private void OnDestroy()
    {
        isLoaded = false;
    }


}
