/*
 * Runs a scripted tutorial level on top of the normal game. InitLevel copies a stage's step list
 * and enemy-action flags, and StartTutorial resets the state and runs the first step. ExecuteStep
 * then shows the step's dialog, places the spotlight mask and sets the displayed turn colour. A
 * step moves on through one of three routes: a click in Update for AnyClick steps, a permitted
 * action passed to CheckPermission, or an accepted rule-core transition whose events match the
 * step. Enemy steps instead run a coroutine that plays White's piece and then advances; once the
 * index passes the last step, the tutorial ends and BeginScene loads.
 */
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement; 

/// <summary>
/// Instance is set in Awake, so other code reaches whichever component awoke most recently.
/// </summary>
public class TutorialMgr : MonoBehaviour
{
    public static TutorialMgr Instance;

    [Header("关卡步骤数据（手动拖入所有做好的SO）")]
    public List<TutorialStageSO> allStageSteps;

    // 当前正在执行的关卡步骤
    [HideInInspector]
    public List<TutorialStep> currentSteps = new List<TutorialStep>();
    /// <summary>
    /// A value of -1 means no step has started; IsTimerEnabled, Update and StartCurrentEnemyAction
    /// all treat an out-of-range index as "no current step".
    /// </summary>
    private int currentIndex = -1;

    // 组件引用
    public TutorialMask maskCtrl;
    public TutorialDialog dialogCtrl;

    /// <summary>
    /// Written only in ExecuteStep and read on every frame by RefreshMaskForStep; if a basket step
    /// finds no PieceBasket, the previous step's position stays in place.
    /// </summary>
    private Vector3 currentTargetPos; // 缓存当前步骤聚光灯的中心点
    /// <summary>
    /// Set each time ExecuteStep runs; Update ignores clicks for 0.3 seconds after it, so the click
    /// that finished one step does not also confirm or advance the next.
    /// </summary>
    private float lastStepSwitchTime;
    /// <summary>
    /// When true, enemy steps wait in Update for a mouse click instead of starting the enemy action
    /// at once.
    /// </summary>
    private bool requireEnemyActionConfirmation;
    /// <summary>
    /// When true, RefreshMaskForStep hides the mask during enemy steps so the whole board is
    /// visible while White acts.
    /// </summary>
    private bool revealEnemyActions;
    /// <summary>
    /// Set by ExecuteStep for enemy steps that need confirmation, and cleared once Update sees the
    /// click.
    /// </summary>
    private bool waitingForEnemyActionConfirmation;
    /// <summary>
    /// Guards StartCurrentEnemyAction so a single step cannot start a second enemy coroutine; the
    /// coroutine clears it just before advancing.
    /// </summary>
    private bool enemyActionRunning;
    public bool IsTutorialActive { get; private set; }

    /// <summary>
    /// 当前教学步骤是否显示总倒计时。
    /// </summary>
    public bool IsTimerEnabled
    {
        get
        {
            // Also covers the time before StartTutorial and after the last step, when no step
            // exists to read the flag from.
            if (!IsTutorialActive || currentIndex < 0 || currentIndex >= currentSteps.Count)
            {
                return false;
            }

            return currentSteps[currentIndex].enableTimer;
        }
    }

    public PieceColor CurrentTurnColor { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
        // CoreGameSession.Instance must already exist when this component is enabled, because the
        // subscription is made unconditionally.
        CoreGameSession.Instance.TransitionApplied += OnCoreTransitionApplied;
    }

    private void OnDisable()
    {
        CoreGameSession.Instance.TransitionApplied -= OnCoreTransitionApplied;
    }

    /// <summary>
    /// 初始化关卡步骤（核心数据加载）
    /// </summary>
    /// <param name="levelId">关卡ID</param>
    public void InitLevel(int levelId)
    {
        // 1. 匹配对应关卡的 SO 数据
        TutorialStageSO targetStageSO = allStageSteps.Find(s => s.levelId == levelId);
        // Find returns the first stage with a matching levelId, so any later duplicate is ignored;
        // a new list is built so that changes to currentSteps leave the asset's list untouched.
        if (targetStageSO != null)
        {
            // 2. 将 SO 的数据赋值给当前步骤列表
            currentSteps = new List<TutorialStep>(targetStageSO.steps);
            requireEnemyActionConfirmation = targetStageSO.requireEnemyActionConfirmation;
            revealEnemyActions = targetStageSO.revealEnemyActions;
        }
        else
        {
            // With the list cleared, a following StartTutorial call logs a warning and does not
            // start.
            Debug.LogError($"未找到 ID 为 {levelId} 的教程步骤配置 SO！");
            // 兼容：若未找到对应SO，清空步骤避免报错
            currentSteps.Clear();
            requireEnemyActionConfirmation = false;
            revealEnemyActions = false;
        }
    }

    /// <summary>
    /// 开始当前关卡的练习
    /// </summary>
    public void StartTutorial()
    {
        if (currentSteps == null || currentSteps.Count == 0)
        {
            Debug.LogWarning("StartTutorial 被调用，但 currentSteps 为空。请先调用 InitLevel。");
            return;
        }

        IsTutorialActive = true;
        currentIndex = 0;
        waitingForEnemyActionConfirmation = false;
        enemyActionRunning = false;
        // This is only a starting value, because ExecuteStep recomputes the colour for each step
        // straight away.
        CurrentTurnColor = PieceColor.Black;

        // 初始显示聚光灯遮罩
        if (maskCtrl != null)
        {
            maskCtrl.gameObject.SetActive(true);
        }

        ExecuteStep();
    }


    // 执行当前步骤的“引导表现”
    private void ExecuteStep()
    {
        // Stamped before the end check, so the click debounce always measures from the latest step
        // switch.
        lastStepSwitchTime = Time.time;

        // 安全检查：列表为空或者越界了
        if (currentSteps == null || currentSteps.Count == 0 || currentIndex >= currentSteps.Count)
        {
            Debug.Log("教程所有步骤执行完毕");
            EndTutorial(); // 没有步骤了，直接结束
            return;
        }

        TutorialStep step = currentSteps[currentIndex];
        bool isEnemyEventStep = step.requiredEvent == TutorialEventType.EnemyAutoPlace ||
                                step.requiredEvent == TutorialEventType.EnemyAutoMove;
        // Cleared on every step so a confirmation wait or running flag from the previous step
        // cannot carry over.
        waitingForEnemyActionConfirmation = false;
        enemyActionRunning = false;

        if (step.requiredEvent == TutorialEventType.EnemyAutoPlace ||
            step.requiredEvent == TutorialEventType.EnemyAutoMove)
        {
            // Enemy steps display White's turn and every other step displays Black's, whatever the
            // game's own turn counter says.
            CurrentTurnColor = PieceColor.White;
        }
        else
        {
            CurrentTurnColor = PieceColor.Black;
        }

        ApplyStepTurnPresentation();

        // 1. 气泡对话逻辑
        if (dialogCtrl != null)
        {
            if (!string.IsNullOrEmpty(step.dialogContent))
            {
                string dialogContent = step.dialogContent;
                // The click hint is added only when this step will actually wait for a click
                // before White moves.
                if (isEnemyEventStep && requireEnemyActionConfirmation)
                {
                    dialogContent += "\n<color=#8A4B24><b>点击屏幕，红方才会行动</b></color>";
                }

                // 文本不为空：显示对话框
                dialogCtrl.Show(dialogContent, step.dialogPos);
                Music.Play(GameSfxId.TutorialHint);
            }
            else
            {
                // 文本为空：隐藏对话框
                dialogCtrl.Hide();
            }
        }

        // 2. 聚光灯缓存逻辑（仅计算位置，不设置颜色！）
        if (step.isBasketTarget)
        {
            // The scene is searched each time a basket step runs; if there is no basket, the
            // spotlight keeps its previous centre.
            PieceBasket basket = FindFirstObjectByType<PieceBasket>();
            if (basket)
            {
                currentTargetPos = basket.transform.position;
            }
        }
        else
        {
            currentTargetPos = GameMgr.Instance.GetWorldPos(step.targetGridPos.x, step.targetGridPos.y);
        }

        // 调用统一聚光灯刷新方法
        RefreshMaskForStep(step);

        // 3. 敌方动作逻辑
        if (isEnemyEventStep)
        {
            // Either the step waits for a click handled in Update, or the enemy coroutine starts
            // immediately.
            if (requireEnemyActionConfirmation)
            {
                waitingForEnemyActionConfirmation = true;
            }
            else
            {
                StartCurrentEnemyAction();
            }
        }
    }
    /// <summary>
    /// Waits one second, plays the step's enemy action through GameMgr, waits another half second,
    /// then advances by itself, because MapRuleEvent never produces EnemyAutoPlace or EnemyAutoMove
    /// and rule events therefore cannot complete these steps.
    /// </summary>
    private IEnumerator Co_ExecuteEnemyAction(TutorialStep step)
    {
        yield return new WaitForSeconds(1f);

        if (step.requiredEvent == TutorialEventType.EnemyAutoPlace)
        {
            int autoPieceDefinitionId = step.autoPieceDefinitionId;
            // An id of zero or less means "use the configured basic White piece", but only once
            // the core session is initialised; otherwise the id is passed to the lookup as it is.
            if (autoPieceDefinitionId <= 0 && CoreGameSession.Instance.IsInitialized)
            {
                autoPieceDefinitionId = CoreGameSession.Instance.State.Configuration
                    .GetBasicPieceDefinitionId(Team.White);
            }

            PieceData enemyPieceData = DataMgr.Instance.GetPieceDataById(autoPieceDefinitionId);
            if (enemyPieceData == null)
            {
                Debug.LogError($"[Tutorial] 敌方自动落子找不到棋子定义：{autoPieceDefinitionId}");
                yield break;
            }

            GameObject pieceObj = GameMgr.Instance.GeneratePieceGameObject(enemyPieceData);
            if (pieceObj == null)
            {
                Debug.LogError($"[Tutorial] 敌方自动落子无法生成棋子：{autoPieceDefinitionId}");
                yield break;
            }
            // Scale and position are set before PlacePiece so the object already sits on its cell
            // if the rule core accepts it.
            pieceObj.transform.localScale = Vector3.one * LevelConfig.CurrentPieceScale;
            pieceObj.transform.position = GameMgr.Instance.GetWorldPos(step.targetGridPos.x, step.targetGridPos.y);


            if (!GameMgr.Instance.PlacePiece(step.targetGridPos.x, step.targetGridPos.y, PieceColor.White, pieceObj))
            {
                // The spawned object is destroyed on rejection, so nothing unplaced is left on the
                // board.
                Destroy(pieceObj);
                Debug.LogError($"[Tutorial] 敌方自动落子被规则核心拒绝：{step.targetGridPos}");
                yield break;
            }

            // A placement is processed with isActiveMove false, while the move branch below passes
            // true.
            List<GameMgr.ComboResult> results = GameMgr.Instance.CheckAndProcessCombos(
                step.targetGridPos.x,
                step.targetGridPos.y,
                pieceObj.GetComponent<BasePiece>(),
                isActiveMove: false);

            // If any result is FourChainTrigger, canAct is left as combo processing set it; for
            // example, results [FourChainTrigger] with canAct still true means SwitchTurn is
            // skipped.
            bool fourChainTriggered = false;
            foreach (GameMgr.ComboResult result in results)
            {
                if (result == GameMgr.ComboResult.FourChainTrigger)
                {
                    fourChainTriggered = true;
                }
            }

            if (!fourChainTriggered)
            {
                GameMgr.Instance.canAct = false;
            }

            // The turn passes only when White can no longer act and the match has not ended.
            if (!GameMgr.Instance.canAct && !GameMgr.Instance.isGameOver)
            {
                GameMgr.Instance.SwitchTurn();
            }
        }
        else if (step.requiredEvent == TutorialEventType.EnemyAutoMove)
        {
            // If the rule core refuses the move, no combo is processed, but the step still
            // advances after the delay below.
            bool moved = GameMgr.Instance.MovePiece(
                step.startGridPos.x,
                step.startGridPos.y,
                step.targetGridPos.x,
                step.targetGridPos.y);

            if (moved)
            {
                GameObject pieceObj = GameMgr.Instance.GetPieceObjectAt(
                    step.targetGridPos.x,
                    step.targetGridPos.y);
                if (pieceObj)
                {
                    // The moved object is snapped to the target cell's world position so the
                    // visual matches the board state.
                    pieceObj.transform.position = GameMgr.Instance.GetWorldPos(
                        step.targetGridPos.x,
                        step.targetGridPos.y);
                }

                List<GameMgr.ComboResult> results = GameMgr.Instance.CheckAndProcessCombos(
                    step.targetGridPos.x,
                    step.targetGridPos.y,
                    pieceObj.GetComponent<BasePiece>(),
                    isActiveMove: true);

                bool fourChainTriggered = false;
                foreach (GameMgr.ComboResult result in results)
                {
                    if (result == GameMgr.ComboResult.FourChainTrigger)
                    {
                        fourChainTriggered = true;
                    }
                }

                if (!fourChainTriggered)
                {
                    GameMgr.Instance.canAct = false;
                }

                if (!GameMgr.Instance.canAct && !GameMgr.Instance.isGameOver)
                {
                    GameMgr.Instance.SwitchTurn();
                }
            }
        }

        // 动作完成后推进步骤
        yield return new WaitForSeconds(0.5f);
        // The flag is cleared before ExecuteStep so that the next enemy step can start its own
        // coroutine.
        enemyActionRunning = false;
        currentIndex++;
        ExecuteStep();
    }
    
    // 每帧刷新聚光灯，并处理点击推进
    private void Update()
    {
        if (IsTutorialActive && currentIndex >= 0 && currentIndex < currentSteps.Count)
        {
            TutorialStep step = currentSteps[currentIndex];
            // The mask is re-applied every frame from the cached centre, and is switched on or off
            // as the current step requires.
            RefreshMaskForStep(step);

            if (waitingForEnemyActionConfirmation)
            {
                // The same 0.3-second debounce applies here, so a click made just as the step
                // switched does not confirm White's action.
                if (Time.time - lastStepSwitchTime < 0.3f) return;

                if (Input.GetMouseButtonUp(0))
                {
                    waitingForEnemyActionConfirmation = false;
                    StartCurrentEnemyAction();
                }
                return;
            }

            // 仅处理“点击任意位置”的步骤，其他步骤交由各自游戏事件推进
            if (step.requiredEvent == TutorialEventType.AnyClick)
            {
                if (Time.time - lastStepSwitchTime < 0.3f) return;

                if (Input.GetMouseButtonUp(0))
                {
                    // Passes through CheckPermission, which matches AnyClick against the step and
                    // advances it.
                    CheckPermission(TutorialEventType.AnyClick);
                }
            }
        }
    }

    /// <summary>
    /// 玩家操作判定（操作执行前调用，判断是否允许执行）
    /// </summary>
    public bool CheckPermission(TutorialEventType eventType, object data = null)
    {
        if (!IsTutorialActive)
        {
            // 非教程状态下，直接放行所有操作
            return true;
        }

        // Past the last step the tutorial no longer restricts anything, and this also covers the
        // moment before EndTutorial runs.
        if (currentIndex >= currentSteps.Count)
        {
            // 步骤全部执行完，直接放行
            return true; 
        }

        TutorialStep step = currentSteps[currentIndex];
        // A revive step accepts a placement at its target cell but does not advance here; the rule
        // core's PieceRevived event advances it later.
        bool isRevivePlaceStep = step.requiredEvent == TutorialEventType.RevivePiece &&
                                 eventType == TutorialEventType.PlacePiece;

        // 规则校验
        if (step.requiredEvent != eventType && !isRevivePlaceStep) return false;

        // 数据校验
        if (eventType == TutorialEventType.PlacePiece ||
            eventType == TutorialEventType.SelectPiece ||
            eventType == TutorialEventType.ConfirmMove ||
            eventType == TutorialEventType.CapturePiece)
        {
            // Position-based actions must pass the exact grid cell, and any other payload, null
            // included, is refused.
            if (data is Vector2Int)
            {
                Vector2Int playerPos = (Vector2Int)data;
                if (playerPos != step.targetGridPos) return false;
            }
            else
            {
                Debug.LogError($"[Tutorial] 步骤 {currentIndex} 需要 Vector2Int 参数，但传入了 null 或其他类型 (eventType={eventType})");
                return false;
            }
        }

        // 权限校验通过：落子、移动、吃子由规则核心事件推进，其余直接推进
        if (eventType != TutorialEventType.PlacePiece &&
            eventType != TutorialEventType.ConfirmMove &&
            eventType != TutorialEventType.CapturePiece)
        {
            AdvanceStep();
        }

        return true;
    }

    private void OnCoreTransitionApplied(RuleTransition transition)
    {
        // Rejected or empty transitions never advance the tutorial.
        if (!IsTutorialActive || transition == null || transition.Result == null || !transition.Result.Accepted)
        {
            return;
        }

        // One transition can complete several steps in a row; for example, a PieceMoved event
        // followed by a PieceDied event can finish a ConfirmMove step and then a CapturePiece
        // step.
        for (int i = 0; i < transition.Events.Count; i++)
        {
            // This is checked again on each event, because AdvanceStep may have ended the tutorial
            // or moved past the last step.
            if (!IsTutorialActive || currentIndex < 0 || currentIndex >= currentSteps.Count)
            {
                return;
            }

            RuleEvent ruleEvent = transition.Events[i];
            TutorialEventType mappedEventType = MapRuleEvent(ruleEvent);
            if (mappedEventType == TutorialEventType.None)
            {
                continue;
            }

            TutorialStep step = currentSteps[currentIndex];
            if (step.requiredEvent != mappedEventType)
            {
                continue;
            }

            if (mappedEventType == TutorialEventType.PlacePiece ||
                mappedEventType == TutorialEventType.ConfirmMove ||
                mappedEventType == TutorialEventType.CapturePiece ||
                mappedEventType == TutorialEventType.RevivePiece)
            {
                // Row becomes x and Column becomes y, matching how targetGridPos is used with
                // GetWorldPos elsewhere.
                Vector2Int eventPosition = new Vector2Int(ruleEvent.To.Row, ruleEvent.To.Column);
                if (eventPosition != step.targetGridPos)
                {
                    continue;
                }
            }

            AdvanceStep();
        }
    }

    private static TutorialEventType MapRuleEvent(RuleEvent ruleEvent)
    {
        switch (ruleEvent.Kind)
        {
            case RuleEventKind.PiecePlaced:
                return TutorialEventType.PlacePiece;
            case RuleEventKind.PieceMoved:
                return TutorialEventType.ConfirmMove;
            case RuleEventKind.PieceDied:
                return TutorialEventType.CapturePiece;
            case RuleEventKind.PieceRevived:
                return TutorialEventType.RevivePiece;
            case RuleEventKind.MatchEnded:
                return TutorialEventType.MatchEnded;
            case RuleEventKind.ComboTriggered:
                // Lengths 2, 3 and 4 map one to one, any length of 5 or more counts as ComboFive,
                // and shorter lengths map to None.
                if (ruleEvent.ComboLength == 2)
                {
                    return TutorialEventType.ComboTwo;
                }

                if (ruleEvent.ComboLength == 3)
                {
                    return TutorialEventType.ComboThree;
                }

                if (ruleEvent.ComboLength == 4)
                {
                    return TutorialEventType.ComboFour;
                }

                if (ruleEvent.ComboLength >= 5)
                {
                    return TutorialEventType.ComboFive;
                }

                return TutorialEventType.None;
            default:
                return TutorialEventType.None;
        }
    }

    private void StartCurrentEnemyAction()
    {
        // This keeps a confirmation click or a repeated call from starting a second coroutine for
        // the same step.
        if (enemyActionRunning || currentSteps == null || currentIndex < 0 || currentIndex >= currentSteps.Count)
        {
            return;
        }

        TutorialStep step = currentSteps[currentIndex];
        if (step.requiredEvent != TutorialEventType.EnemyAutoPlace &&
            step.requiredEvent != TutorialEventType.EnemyAutoMove)
        {
            return;
        }

        enemyActionRunning = true;
        StartCoroutine(Co_ExecuteEnemyAction(step));
    }

    private void RefreshMaskForStep(TutorialStep step)
    {
        if (maskCtrl == null)
        {
            return;
        }

        bool useSpotlight = ShouldUseSpotlight(step.requiredEvent, revealEnemyActions);
        if (maskCtrl.gameObject.activeSelf != useSpotlight)
        {
            maskCtrl.gameObject.SetActive(useSpotlight);
        }

        if (!useSpotlight)
        {
            return;
        }

        float radius = step.radius;
        // A radius of 1 or less, such as an unset 0, falls back to 100.
        if (radius <= 1f)
        {
            radius = 100f;
        }

        maskCtrl.SetHoleAtWorldPos(currentTargetPos, radius);
    }

    private static bool ShouldUseSpotlight(TutorialEventType eventType, bool revealEnemyAction)
    {
        bool isEnemyEventStep = eventType == TutorialEventType.EnemyAutoPlace ||
                                eventType == TutorialEventType.EnemyAutoMove;
        // The spotlight is hidden only when the stage reveals enemy actions and this is an enemy
        // step; with reveal off, it shows on every step.
        return !revealEnemyAction || !isEnemyEventStep;
    }

    private void ApplyStepTurnPresentation()
    {
        if (GameMgr.Instance == null)
        {
            return;
        }

        GameMgr.Instance.pieceColor = CurrentTurnColor;
        // GameMgr's colour is overwritten with the tutorial's colour and listeners are notified,
        // so the turn display follows the script.
        GameMgr.Instance.NotifyTurnChanged();

        GamePanel gamePanel = UIMgr.Instance.GetPanel<GamePanel>();
        if (gamePanel == null)
        {
            return;
        }

        gamePanel.RefreshGraveyard();
        // The round shown is at least 1, so a turnCount of 0 is displayed as round 1.
        gamePanel.RefreshRound(GameMgr.Instance.NumToChinese(Mathf.Max(1, GameMgr.Instance.turnCount)));
        gamePanel.RefreshTime(GameMgr.Instance.timeLimit);
    }

    private void AdvanceStep()
    {
        currentIndex++;
        // This runs synchronously, so callers such as CheckPermission return only after the next
        // step has been set up or the tutorial has ended.
        ExecuteStep();
    }

    public void EndTutorial()
    {
        IsTutorialActive = false;
        waitingForEnemyActionConfirmation = false;
        enemyActionRunning = false;

        // 隐藏聚光灯
        if (maskCtrl != null)
        {
            maskCtrl.gameObject.SetActive(false);
        }

        if (dialogCtrl != null)
        {
            dialogCtrl.Hide();
        }

        // 关闭旧的自动显示面板标记
        Main.AutoShowBeginPanel = false;
        // The game panel is hidden before the scene switch starts.
        UIMgr.Instance.HideUI<GamePanel>(true);

        // 异步加载场景
        AsyncOperation loadOperation = SceneManager.LoadSceneAsync("BeginScene");

        // 切换模式
        GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;

        // 场景加载完成后，再显示教程面板
        loadOperation.completed += (operation) =>
        {
            // TutorialPanel is shown only after BeginScene has finished loading.
            UIMgr.Instance.ShowUI<TutorialPanel>();
        };
    }
}
