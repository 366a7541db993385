/*
 * Lets a computer-controlled side take its turns on the Core game session, and hands one shared
 * input device between two human players. Each frame the AI component checks that its color may
 * act, then starts one coroutine. That coroutine clones the Core state and searches the clone in a
 * cancellable background operation, or asks the tutorial policy. It waits frame by frame,
 * cancelling if the live revision, turn or result changes, then applies the chosen action and any
 * four-chain follow-up choices through the session before completing the turn. The hotseat
 * coordinator reacts to turn changes by reconciling the input player and the shared basket once
 * the projected color agrees with Core.
 */
using System.Collections;
using System.Collections.Generic;
using ChessMelee.AI;
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using UnityEngine;
using Core = ChessMelee.Core;

/// <summary>
/// Presentation controller for a scene-local AI player.  It runs the pure C#
/// search on a worker thread, then executes the resulting action through the
/// existing authoritative mode (local/network) on Unity's application thread.
/// </summary>
public sealed class AIPlayer : MonoBehaviour
{
    /// <summary>
    /// Easy and Hard select their own search profiles; Tutorial skips search entirely and asks
    /// TutorialAiPolicy, steered by tutorialPreferredActionKeys.
    /// </summary>
    public enum Difficulty
    {
        Easy,
        Medium,
        Hard,
        Tutorial
    }

    /// <summary>
    /// Set by Initialize and converted to a Core team every time the live or snapshot state is
    /// checked.
    /// </summary>
    public PieceColor myColor;
    [Header("AI 设置")]
    public Difficulty difficulty = Difficulty.Medium;
    /// <summary>
    /// Seconds waited before the snapshot is taken; zero or a negative value skips the wait.
    /// </summary>
    public float thinkingDelay;
    /// <summary>
    /// Real-time pause before each applied action, measured with realtimeSinceStartup so time scale
    /// has no effect; it ends early if the revision or turn changes and is skipped in tutorial
    /// mode.
    /// </summary>
    [Min(0f)] public float postDecisionDelaySeconds = 1.5f;
    /// <summary>
    /// Copied into a new directive on every tutorial decision, so edits apply from the next
    /// decision on.
    /// </summary>
    public List<string> tutorialPreferredActionKeys = new List<string>();

    /// <summary>
    /// Set for the whole life of a ThinkAndAct run; Update will not start another run while it is
    /// true.
    /// </summary>
    private bool isThinking;
    private bool hasInitialized;
    /// <summary>
    /// The cancellable operation of the current non-tutorial search, or null; tutorial decisions
    /// never set it.
    /// </summary>
    private AiSearchOperation activeSearch;
    /// <summary>
    /// Task of the latest search, tutorial ones included, so Update also refuses to start while an
    /// earlier task is still running.
    /// </summary>
    private System.Threading.Tasks.Task<AiDecision> lastSearchTask;

    private bool HasSearchInFlight => lastSearchTask != null && !lastSearchTask.IsCompleted;

    /// <summary>
    /// Marking the component initialized lets OnEnable and OnDisable re-register and unregister it
    /// with the manager later.
    /// </summary>
    public void Initialize(PieceColor color)
    {
        myColor = color;
        hasInitialized = true;
        GameMgr.Instance.RegisterAIPlayer(this);
    }

    private void OnEnable()
    {
        if (hasInitialized)
            GameMgr.Instance.RegisterAIPlayer(this);
    }

    private void OnDisable()
    {
        // The search is cancelled before unregistering, so no result from it is applied after the
        // component is disabled.
        CancelActiveSearch();
        isThinking = false;
        if (hasInitialized)
            GameMgr.Instance.UnregisterAIPlayer(this);
    }

    private void Update()
    {
        // All of these must hold: game not over, this AI's color on turn, acting allowed and the
        // session initialized.
        if (GameMgr.Instance.isGameOver ||
            GameMgr.Instance.pieceColor != myColor ||
            !GameMgr.Instance.canAct)
            return;
        if (!CoreGameSession.Instance.IsInitialized)
            return;

        if (!isThinking && !HasSearchInFlight)
            StartCoroutine(ThinkAndAct());
    }

    /// <summary>
    /// Cancel only authoritative local AI search. It does not touch the player
    /// input, Unity time scale or the visible action selector state.
    /// </summary>
    public bool CancelSearchForAuthoritativeTimeout()
    {
        // Network mode and any state where the AI is not the team to move return false and leave
        // the search running.
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network ||
            !CoreGameSession.Instance.IsInitialized)
            return false;

        Core.GameState state = CoreGameSession.Instance.State;
        Team aiTeam = LegacyGameStateProjection.ToCoreTeam(myColor);
        if (state.Result.IsFinished || state.CurrentTeam != aiTeam)
            return false;

        CancelActiveSearch();
        return true;
    }

    private IEnumerator ThinkAndAct()
    {
        isThinking = true;
        if (thinkingDelay > 0f)
            yield return new WaitForSeconds(thinkingDelay);

        if (!CoreGameSession.Instance.IsInitialized)
        {
            isThinking = false;
            yield break;
        }

        // The search works on a clone so the live state can keep changing; the clone's Revision is
        // compared later to detect a stale result.
        Core.GameState snapshot = CoreGameSession.Instance.State.Clone();
        Team aiTeam = LegacyGameStateProjection.ToCoreTeam(myColor);
        if (snapshot.Result.IsFinished || snapshot.CurrentTeam != aiTeam)
        {
            isThinking = false;
            yield break;
        }

        AiSearchSettings settings = CreateSearchSettings();
        // Cancels any earlier operation so activeSearch never refers to two searches at once.
        CancelActiveSearch();
        AiSearchOperation operation = null;
        System.Threading.Tasks.Task<AiDecision> searchTask;
        if (difficulty == Difficulty.Tutorial)
        {
            // The tutorial policy runs synchronously; wrapping it in a completed task lets the
            // wait loop below handle both paths alike, with operation left null so nothing is
            // cancelled or disposed.
            searchTask = System.Threading.Tasks.Task.FromResult(
                CreateTutorialDecision(snapshot, aiTeam));
        }
        else
        {
            operation = new AiSearchOperation(cancellationToken =>
                new CoreAiSearch().FindBestMove(
                    snapshot, aiTeam, settings, cancellationToken));
            activeSearch = operation;
            searchTask = operation.Task;
        }
        lastSearchTask = searchTask;
        // Any change of revision, team, initialization or result only requests cancellation; the
        // loop still waits for the task to finish before going on.
        while (!searchTask.IsCompleted)
        {
            if (!CoreGameSession.Instance.IsInitialized ||
                CoreGameSession.Instance.State.Revision != snapshot.Revision ||
                CoreGameSession.Instance.State.CurrentTeam != aiTeam ||
                CoreGameSession.Instance.State.Result.IsFinished)
            {
                operation?.Cancel();
            }
            yield return null;
        }
        // Shared fields are cleared only while they still refer to this run, since
        // CancelActiveSearch or a newer run may have replaced them.
        if (operation != null && activeSearch == operation)
            activeSearch = null;
        if (lastSearchTask == searchTask)
            lastSearchTask = null;
        operation?.Dispose();

        AiDecision decision = null;
        GameAction action = null;
        // A faulted or cancelled task leaves decision and action null and falls through to the
        // fallback; only a fault is logged.
        if (!searchTask.IsFaulted && !searchTask.IsCanceled)
        {
            decision = searchTask.Result;
            action = decision.Action;
            if (decision.StopReason == AiSearchStopReason.HardDeadline)
            {
                Debug.Log(
                    "[CoreAI] Hard deadline reached. profile=" +
                    decision.SearchProfileId + ", depth=" +
                    decision.CompletedDepth + ", elapsedMs=" +
                    decision.ElapsedMilliseconds + ", hardLimitMs=" +
                    decision.HardDeadlineMilliseconds + ", overshootMs=" +
                    decision.DeadlineOvershootMilliseconds + ", nodes=" +
                    decision.VisitedNodes + ", source=" +
                    decision.DecisionSource + ", action=" +
                    CoreAiSearch.GetStableActionKey(action));
            }
        }
        else if (searchTask.Exception != null)
        {
            Debug.LogError("[CoreAI] 搜索失败：" + searchTask.Exception);
        }

        // If no decision exists, a minimal one is built from the snapshot's revision, hash and
        // random state, so IsDecisionCurrent can check the fallback like a searched move.
        if (action == null)
        {
            action = FindDeterministicFallback(snapshot, aiTeam);
            if (decision == null)
            {
                decision = new AiDecision
                {
                    RootRevision = snapshot.Revision,
                    RootStateHash = GameStateHasher.Compute(snapshot),
                    RootRandomState = snapshot.RandomState
                };
            }
            decision.Action = action;
        }

        // AI decisions are produced effectively instantly. Give humans one
        // short, non-networked beat before executing that pre-selected action,
        // while still revalidating the authoritative state afterwards.
        if (action != null)
            yield return WaitForPostDecisionDelay(snapshot, aiTeam);
        // Checked after the delay; on a mismatch the run ends with isThinking cleared, and Update
        // starts a fresh search on a later frame if the turn is still this AI's.
        if (!CoreAiSearch.IsDecisionCurrent(CoreGameSession.Instance.State, decision))
        {
            Debug.Log("[CoreAI] Authoritative state changed during search; discard the stale decision and search again.");
            isThinking = false;
            yield break;
        }

        // A null or rejected action ends the turn through FinishTurnWithoutAction, which records a
        // timeout when possible.
        if (action == null || !ExecuteCoreAction(action))
        {
            Debug.LogWarning("[CoreAI] 没有可执行的合法行动，本回合直接结束。");
            FinishTurnWithoutAction();
            yield break;
        }

        // An unactioned four-chain is a privately-owned pending snapshot.
        // Core's hidden-information rule must not expose it or its followers.
        bool fourChainResolved = false;
        // The callback reports whether every follow-up choice was applied; on false the turn is
        // not completed and canAct is left unchanged.
        yield return ResolvePendingFourChainChoices(decision, value =>
        {
            fourChainResolved = value;
        });
        if (!fourChainResolved)
        {
            isThinking = false;
            yield break;
        }

        CompleteTurn();
        isThinking = false;
    }

    /// <summary>
    /// Medium, Tutorial and any other value fall to the medium profile; in tutorial mode the
    /// settings are built but never used.
    /// </summary>
    private AiSearchSettings CreateSearchSettings()
    {
        switch (difficulty)
        {
            case Difficulty.Easy: return AiSearchProfiles.CreateEasy();
            case Difficulty.Hard: return AiSearchProfiles.CreateHard();
            default: return AiSearchProfiles.CreateMedium();
        }
    }

    /// <summary>
    /// Fills the same root fields as a searched decision so IsDecisionCurrent can check it, with
    /// the action as the only principal-variation entry; follow-up choices read from index 1, so in
    /// tutorial mode they come from the fallback.
    /// </summary>
    private AiDecision CreateTutorialDecision(Core.GameState snapshot, Team aiTeam)
    {
        var directive = new TutorialAiDirective();
        directive.PreferredActionKeys.AddRange(tutorialPreferredActionKeys);
        Core.GameAction action = TutorialAiPolicy.SelectAction(
            snapshot, aiTeam, directive);
        var decision = new AiDecision
        {
            Action = action,
            RootRevision = snapshot.Revision,
            RootStateHash = GameStateHasher.Compute(snapshot),
            RootRandomState = snapshot.RandomState,
            SearchProfileId = "tutorial-script-v1",
            StopReason = action != null
                ? AiSearchStopReason.Completed
                : AiSearchStopReason.NoLegalAction
        };
        if (action != null)
            decision.PrincipalVariation.Add(action);
        return decision;
    }

    private void CancelActiveSearch()
    {
        // The field is cleared before cancelling, so ThinkAndAct's ownership check at the end of
        // its wait fails and it does not clear a newer search.
        AiSearchOperation operation = activeSearch;
        activeSearch = null;
        operation?.CancelAndDisposeWhenCompleted();
    }

    /// <summary>
    /// Considers only placement, move and the two four-chain action types, and keeps the one whose
    /// stable key sorts lowest by ordinal comparison, so list order never changes the pick. Returns
    /// null when no legal action is of those types.
    /// </summary>
    private static Core.GameAction FindDeterministicFallback(
        Core.GameState state, Team actor)
    {
        List<Core.GameAction> actions = new RuleEngine().GetLegalActions(state, actor);
        Core.GameAction best = null;
        string bestKey = null;
        for (int i = 0; i < actions.Count; i++)
        {
            Core.GameAction action = actions[i];
            if (!(action is Core.PlacePieceAction) &&
                !(action is Core.MovePieceAction) &&
                !(action is Core.FourChainCaptureAction) &&
                !(action is Core.FourChainReviveAction))
                continue;
            string key = CoreAiSearch.GetStableActionKey(action);
            if (best == null || string.CompareOrdinal(key, bestKey) < 0)
            {
                best = action;
                bestKey = key;
            }
        }
        return best;
    }

    /// <summary>
    /// Execute through the same mode boundary the player uses. Network mode
    /// refuses the action, since the local AI may not bypass the authoritative
    /// intent protocol.
    /// </summary>
    private bool ExecuteCoreAction(Core.GameAction action)
    {
        if (action == null || !CoreGameSession.Instance.IsInitialized)
            return false;
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
        {
            Debug.LogError("[CoreAI] AI cannot bypass the authoritative intent protocol in network mode.");
            return false;
        }

        // The AI deliberately searches a clone while this frame still presents
        // the current Core snapshot.  Bind its one action to that snapshot so
        // the session rejects a changed revision instead of racing with it.
        action.ExpectedRevision = CoreGameSession.Instance.State.Revision;
        try
        {
            // The manager's transition handler is passed as the projection step; an exception from
            // it is caught and logged, and the action counts as failed.
            Core.RuleTransition transition = CoreGameSession.Instance.ApplyWithProjection(
                action, GameMgr.Instance.ApplyAuthoritativeTransition);
            if (transition.Result != null && transition.Result.Accepted)
                return true;
            Debug.LogWarning("[CoreAI] Authoritative action was rejected: " +
                (transition.Result != null
                    ? transition.Result.RejectionCode + " - " + transition.Result.Message
                    : "missing result"));
            return false;
        }
        catch (System.Exception exception)
        {
            Debug.LogError("[CoreAI] Projection failed and the Core transaction was rolled back: " + exception);
            return false;
        }
    }

    /// <summary>
    /// Keeps acting while the session stays in AwaitingFourChainChoice. It prefers the next planned
    /// action from the decision's principal variation if that still validates, and otherwise uses
    /// the fallback. Each step waits the post-decision delay and executes only if revision, team
    /// and full hash still match the clone taken before waiting.
    /// </summary>
    private IEnumerator ResolvePendingFourChainChoices(
        AiDecision originalDecision, System.Action<bool> completed)
    {
        // The loop bound scales with the board area, for example 8×8×2 = 128 steps, with at least
        // 16, so a rule that never leaves AwaitingFourChainChoice cannot hang the coroutine.
        int safety = CoreGameSession.Instance.IsInitialized
            ? Mathf.Max(16, CoreGameSession.Instance.State.BoardSize *
                CoreGameSession.Instance.State.BoardSize * 2)
            : 16;
        // Entry 0 is skipped because it is treated as the action ThinkAndAct already executed.
        int variationIndex = 1;
        while (CoreGameSession.Instance.State.Phase == MatchPhase.AwaitingFourChainChoice &&
               safety-- > 0)
        {
            Team actor = LegacyGameStateProjection.ToCoreTeam(myColor);
            Core.GameState choiceSnapshot = CoreGameSession.Instance.State.Clone();
            Core.GameAction choice = null;
            if (originalDecision != null &&
                variationIndex < originalDecision.PrincipalVariation.Count)
            {
                // The index advances even when the planned action fails validation, so a rejected
                // entry is dropped and never retried.
                Core.GameAction plannedAction = originalDecision.PrincipalVariation[variationIndex++];
                if (new RuleEngine().Validate(
                        CoreGameSession.Instance.State, plannedAction).Accepted)
                    choice = plannedAction;
            }
            if (choice == null)
                choice = FindDeterministicFallback(
                    CoreGameSession.Instance.State, actor);
            if (choice == null)
            {
                completed(false);
                yield break;
            }

            yield return WaitForPostDecisionDelay(choiceSnapshot, actor);
            // The full hash is compared as well as the revision, because choice was picked against
            // choiceSnapshot.
            if (!IsExpectedStateCurrent(choiceSnapshot, actor) ||
                !ExecuteCoreAction(choice))
            {
                completed(false);
                yield break;
            }
        }

        // Still being in this phase here means the safety count ran out; with the minimum of 16
        // the loop runs at most 16 times.
        if (CoreGameSession.Instance.State.Phase == MatchPhase.AwaitingFourChainChoice)
        {
            Debug.LogError("[CoreAI] Four-chain continuation exceeded its safety bound; refuse a partial turn.");
            completed(false);
            yield break;
        }

        completed(true);
    }

    /// <summary>
    /// Returns early and silently when the state changes; callers re-check the state themselves
    /// afterwards.
    /// </summary>
    private IEnumerator WaitForPostDecisionDelay(
        Core.GameState expectedState, Team actor)
    {
        if (difficulty == Difficulty.Tutorial || postDecisionDelaySeconds <= 0f)
            yield break;

        float deadline = Time.realtimeSinceStartup + postDecisionDelaySeconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (!IsExpectedStateRevisionCurrent(expectedState, actor))
                yield break;
            yield return null;
        }
    }

    /// <summary>
    /// A cheap check of revision, team and result, used every frame while waiting.
    /// </summary>
    private static bool IsExpectedStateRevisionCurrent(
        Core.GameState expectedState, Team actor)
    {
        if (expectedState == null || !CoreGameSession.Instance.IsInitialized)
            return false;
        Core.GameState state = CoreGameSession.Instance.State;
        return state.Revision == expectedState.Revision &&
               state.CurrentTeam == actor && !state.Result.IsFinished;
    }

    /// <summary>
    /// Adds a full hash comparison on top of the revision check, used once right before a follow-up
    /// choice is executed.
    /// </summary>
    private static bool IsExpectedStateCurrent(
        Core.GameState expectedState, Team actor)
    {
        return IsExpectedStateRevisionCurrent(expectedState, actor) &&
            GameStateHasher.Compute(CoreGameSession.Instance.State) ==
                GameStateHasher.Compute(expectedState);
    }

    private void CompleteTurn()
    {
        // canAct is cleared first so Update cannot start another search; SwitchTurn runs only if
        // the manager does not end the game here.
        GameMgr.Instance.canAct = false;
        if (!GameMgr.Instance.TryFinishRealGameIfNeeded("ai_game_over"))
            GameMgr.Instance.SwitchTurn();
    }

    private void FinishTurnWithoutAction()
    {
        // Timeout is an authoritative Core transition.  If an
        // older presentation path advanced the phase first, skip its timeout
        // record rather than re-entering Core's final clock-expiry rule.
        if (CoreGameSession.Instance.IsInitialized &&
            CoreGameSession.Instance.State.Phase == MatchPhase.NormalTurn &&
            !CoreGameSession.Instance.State.Result.IsFinished)
        {
            // Bound to the current revision; its result is not checked, and the turn is switched
            // afterwards unless the game is over.
            var timeout = new Core.TurnTimeoutAction(
                LegacyGameStateProjection.ToCoreTeam(myColor));
            timeout.ExpectedRevision = CoreGameSession.Instance.State.Revision;
            ExecuteCoreAction(timeout);
        }

        GameMgr.Instance.canAct = false;
        if (!GameMgr.Instance.isGameOver)
            GameMgr.Instance.SwitchTurn();

        isThinking = false;
    }
}

/// <summary>
/// Coordinates two real players who share one scene and input device; this
/// only manages the turn handoff.
/// </summary>
public sealed class LocalHotseatTurnCoordinator : MonoBehaviour
{
    private Player inputPlayer;
    private PieceBasket basket;
    private bool initialized;

    /// <summary>
    /// Runs only once; a missing player or basket disables the component before any subscription is
    /// made.
    /// </summary>
    public void Initialize(Player player)
    {
        if (initialized)
            return;
        inputPlayer = player;
        basket = player != null ? player.Basket : null;
        if (inputPlayer == null || basket == null)
        {
            Debug.LogError("[LocalHotseat] Player and shared basket are required.");
            enabled = false;
            return;
        }
        initialized = true;
        basket.SetFollowActiveTurn(true);
        GameMgr.Instance.TurnChanged += OnTurnChanged;
    }

    private void OnDestroy()
    {
        // Unsubscribes only after a successful Initialize, matching where the subscription was
        // made.
        if (initialized)
            GameMgr.Instance.TurnChanged -= OnTurnChanged;
    }

    private void OnTurnChanged(PieceColor activeColor)
    {
        // Events are ignored outside hotseat mode or before the session is initialized.
        if (!initialized ||
            GameMgr.Instance.CurrentMode != GameMgr.GameMode.LocalHotseat ||
            !CoreGameSession.Instance.IsInitialized)
            return;
        Core.GameState state = CoreGameSession.Instance.State;
        PieceColor coreActiveColor = LegacyGameStateProjection.ToLegacyColor(state.CurrentTeam);
        // A mismatch clears canAct to block input, rather than showing one side while Core has the
        // other on turn.
        if (activeColor != coreActiveColor)
        {
            Debug.LogError("[LocalHotseat] Turn projection differs from Core.");
            GameMgr.Instance.canAct = false;
            return;
        }

        // Selection is presentation-only, but never lets a stale local pending
        // move survive into the other human's turn.
        inputPlayer.ReconcileLocalHotseatTurn(state);
        // The basket is switched only after the input player has been reconciled with the same
        // Core state.
        basket.ApplySharedTurn(activeColor);
        GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
        if (panel != null)
            panel.RefreshLocalHotseatTurn();
    }
}
