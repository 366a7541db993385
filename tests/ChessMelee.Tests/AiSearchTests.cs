/*
 * Runs xUnit checks on the game's AI. Each test builds a position with GameStateBuilder or by
 * applying placements through RuleEngine, then runs a search, a policy, a self-play batch or the
 * evaluator on it, and replays every returned action through AssertLegal. Three helpers supply the
 * positions, so several tests share them: a win in one for Black, a White four-in-a-row to block,
 * and a seeded 9-cell middlegame. Budgets and depths are set on profile settings before each
 * search. The assertions read the decision's stop reason, completed depth and decision source to
 * tell which limit ended the search.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ChessMelee.AI;
using ChessMelee.Core;
using Xunit;

namespace ChessMelee.Tests
{
    /// <summary>
    /// The search AI on small boards with short budgets: the searches, their budgets, the baseline,
    /// the fallback and tutorial policies, self-play, and the evaluator they rest on.
    /// </summary>
    public class AiSearchTests
    {
        /// <summary>
        /// Side length of the builder boards; every cell the helpers and tests place on stays
        /// within 0..6 on it.
        /// </summary>
        private const int Size = 7;

        private static CellPosition P(int row, int column)
        {
            return new CellPosition(row, column);
        }

        /// <summary>
        /// Each builder board uses the same size, seed 5 and id, so helper positions differ only in
        /// the pieces added to them.
        /// </summary>
        private static GameStateBuilder Board(int basicPieces = 20)
        {
            return new GameStateBuilder(StandardPieceCatalog.CreateConfiguration(Size, basicPieces, 5UL), "ai-test");
        }

        /// <summary>
        /// Black places its last basic piece. A placement at (4,0) or (4,5) makes five and wins on
        /// spirits; any other placement ends the match drawn.
        /// </summary>
        private static GameState WinInOne()
        {
            // With one basic piece left, Black's next placement is its last, so the match ends on
            // that move.
            GameStateBuilder builder = Board().WithRemainingBasicPieces(Team.Black, 1);
            // Four pieces of id 1 fill row 4, columns 1 to 4, so only the end cells (4,0) and
            // (4,5) extend them to five; the id 2 pieces sit on rows 0 and 6, off that row.
            for (int column = 1; column <= 4; column++)
                builder.AddInitialPiece(1, P(4, column), false);
            builder.AddInitialPiece(2, P(0, 1), false).AddInitialPiece(2, P(0, 3), false).AddInitialPiece(2, P(0, 5), false)
                .AddInitialPiece(2, P(6, 1), false).AddInitialPiece(2, P(6, 3), false);
            return builder.Build();
        }

        /// <summary>
        /// White has four in a row on row 2 and makes five at (2,4) unless Black takes that cell.
        /// </summary>
        private static GameState WhiteThreatensFive(Team toMove = Team.Black)
        {
            // toMove lets the same four-in-a-row be built with either side to play; the evaluator
            // test compares the two.
            GameStateBuilder builder = Board().WithCurrentTeam(toMove);
            for (int column = 0; column <= 3; column++)
                builder.AddInitialPiece(2, P(2, column), false);
            return builder.Build();
        }

        /// <summary>
        /// An open middlegame from a seeded opening, where searches have plenty to do.
        /// </summary>
        private static GameState Middlegame()
        {
            // A 9-cell board with 30 basic pieces a side and seed 3 gives the searches more room
            // than the 7-cell helpers.
            GameState state = new GameState(StandardPieceCatalog.CreateConfiguration(9, 30, 3UL), "ai-middlegame");
            RuleEngine engine = new RuleEngine();
            // Ten (row, column) pairs read two at a time; each is placed with the basic piece of
            // whichever team the current state says is to move.
            int[] cells = { 3, 3, 3, 4, 4, 4, 2, 2, 5, 3, 4, 5, 2, 5, 5, 2, 6, 4, 3, 6 };
            for (int i = 0; i < cells.Length; i += 2)
            {
                Team team = state.CurrentTeam;
                state = engine.Apply(state, new PlacePieceAction(team, state.Configuration.GetBasicPieceDefinitionId(team),
                    PieceSource.BasicSupply, P(cells[i], cells[i + 1]))).State;
            }
            // Ten placements from a supply of 30 + 30 leave 60 − 10 = 50, which confirms that
            // every placement drew a piece from the supply.
            Assert.Equal(50, state.Black.RemainingBasicPieces + state.White.RemainingBasicPieces);
            return state;
        }

        private static RuleTransition AssertLegal(GameState state, GameAction action)
        {
            // A null action fails here first, so a search that returned nothing is reported as
            // such rather than as a rule error.
            Assert.NotNull(action);
            // A fresh RuleEngine replays the action, so legality is judged by the rules alone; the
            // engine's message becomes the failure text.
            RuleTransition transition = new RuleEngine().Apply(state, action);
            Assert.True(transition.Result.Accepted, transition.Result.Message);
            return transition;
        }

        [Fact]
        public void FindBestMove_TakesTheWinAndBlocksFive()
        {
            AiSearchSettings settings = AiSearchProfiles.CreateHard();
            // Budgets fit a test run in a debug build beside other tests; the deadline tests below
            // cover what happens when they run out.
            settings.SoftTimeBudgetMilliseconds = 1000;
            // The hard budget is ten times the soft one, so a slow run should end on the soft
            // deadline, not the hard one.
            settings.HardTimeBudgetMilliseconds = 10000;
            GameState win = WinInOne();

            AiDecision decision = new CoreAiSearch().FindBestMove(win, Team.Black, settings);

            MatchResult result = AssertLegal(win, decision.Action).State.Result;
            Assert.Equal(MatchOutcome.Win, result.Outcome);
            Assert.Equal(Team.Black, result.Winner);
            Assert.Equal(settings.ProfileId, decision.SearchProfileId);
            // Either reason is accepted because a slow run may pass the 1000 ms soft budget before
            // all depths finish.
            Assert.Contains(decision.StopReason, new[] { AiSearchStopReason.Completed, AiSearchStopReason.SoftDeadline });
            Assert.InRange(decision.CompletedDepth, settings.MinDepth, settings.MaxDepth);
            // No move has been applied to win since the search, so the decision is expected to
            // still count as current for it.
            Assert.True(CoreAiSearch.IsDecisionCurrent(win, decision));

            GameState threat = WhiteThreatensFive();
            decision = new CoreAiSearch().FindBestMove(threat, Team.Black, settings);

            GameState after = AssertLegal(threat, decision.Action).State;
            PlacePieceAction block = Assert.IsType<PlacePieceAction>(decision.Action);
            Assert.Equal(P(2, 4), block.Target);
            // Besides landing on (2,4), the block must leave White with no action that makes five
            // at once.
            Assert.False(new CoreAiEvaluator(AiEvaluationProfile.CreateDefault()).HasImmediateFiveChainAction(after, Team.White));
        }

        [Fact]
        public void FindBestMove_CancelledOrPastTheHardDeadline_StopsWithAnAction()
        {
            GameState state = Middlegame();
            AiSearchSettings settings = AiSearchProfiles.CreateHard();

            using (CancellationTokenSource cancelled = new CancellationTokenSource())
            {
                // The token is cancelled before the search starts, so no depth completes and the
                // action comes from the deterministic seed; it must still be legal.
                cancelled.Cancel();
                AiDecision decision = new CoreAiSearch().FindBestMove(state, state.CurrentTeam, settings, cancelled.Token);
                Assert.Equal(AiSearchStopReason.Cancelled, decision.StopReason);
                Assert.Equal(0, decision.CompletedDepth);
                Assert.Equal(AiDecisionSource.DeterministicSeed, decision.DecisionSource);
                AssertLegal(state, decision.Action);
            }

            // With depth fixed at 6 and a 40 ms hard budget on the middlegame, the hard deadline
            // is expected to cut the search short. It should report TimedOut, at least 40 ms
            // elapsed and fewer than 6 completed depths.
            settings.MinDepth = 6;
            settings.MaxDepth = 6;
            settings.HardTimeBudgetMilliseconds = 40;
            AiDecision timedOut = new CoreAiSearch().FindBestMove(state, state.CurrentTeam, settings);
            Assert.Equal(AiSearchStopReason.HardDeadline, timedOut.StopReason);
            Assert.True(timedOut.TimedOut);
            Assert.True(timedOut.ElapsedMilliseconds >= 40);
            Assert.True(timedOut.CompletedDepth < 6);
            AssertLegal(state, timedOut.Action);
        }

        [Fact]
        public async Task AiSearchOperation_RunsInTheBackgroundAndCancels()
        {
            GameState state = Middlegame();
            AiSearchSettings settings = AiSearchProfiles.CreateHard();
            settings.MinDepth = 8;
            settings.MaxDepth = 8;
            // With zero budgets and depth fixed at 8, time is not expected to stop this search, so
            // it is still running after the 100 ms sleep and only the cancel can end it.
            settings.SoftTimeBudgetMilliseconds = 0;
            settings.HardTimeBudgetMilliseconds = 0;

            AiSearchOperation operation = new AiSearchOperation(token =>
                new CoreAiSearch().FindBestMove(state, state.CurrentTeam, settings, token));
            Thread.Sleep(100);
            Assert.False(operation.Task.IsCompleted);

            operation.Cancel();
            // The wait is bounded at 10 seconds, and the operation's own task, not the delay, must
            // be the one that finishes.
            Assert.Same(operation.Task, await Task.WhenAny(operation.Task, Task.Delay(10000)));
            AiDecision decision = await operation.Task;
            Assert.True(operation.IsCancellationRequested);
            Assert.Equal(AiSearchStopReason.Cancelled, decision.StopReason);
            AssertLegal(state, decision.Action);
            // Dispose comes after the result has been awaited and read, and IsDisposed must then
            // report it.
            operation.Dispose();
            Assert.True(operation.IsDisposed);
        }

        [Fact]
        public void SearchBudgets_NodeBudgetAbortsButSoftDeadlineWaitsForMinimumDepth()
        {
            GameState state = Middlegame();
            AiSearchSettings nodes = AiSearchProfiles.CreateMedium();
            // A budget of three nodes stops the search after exactly three visits; a node-budget
            // stop also sets TimedOut.
            nodes.MaxVisitedNodes = 3;
            AiDecision limited = new CoreAiSearch().FindBestMove(state, state.CurrentTeam, nodes);
            Assert.Equal(AiSearchStopReason.NodeBudget, limited.StopReason);
            Assert.True(limited.TimedOut);
            Assert.Equal(3, limited.VisitedNodes);
            AssertLegal(state, limited.Action);

            AiSearchSettings soft = AiSearchProfiles.CreateMedium();
            // The 1 ms soft budget passes almost at once, yet depth 2 is still completed and its
            // result used. The soft deadline therefore never cuts the search below MinDepth, while
            // a zero hard budget adds no limit of its own.
            soft.SoftTimeBudgetMilliseconds = 1;
            soft.HardTimeBudgetMilliseconds = 0;
            soft.MinDepth = 2;
            soft.MaxDepth = 3;
            AiDecision decision = new CoreAiSearch().FindBestMove(state, state.CurrentTeam, soft);
            Assert.Equal(AiSearchStopReason.SoftDeadline, decision.StopReason);
            Assert.Equal(2, decision.CompletedDepth);
            Assert.Equal(AiDecisionSource.CompletedIteration, decision.DecisionSource);
            AssertLegal(state, decision.Action);
        }

        [Fact]
        public void LegacyAiSearch_ReturnsALegalWinningAction()
        {
            AiSearchSettings settings = AiSearchProfiles.CreateLegacyBaseline();
            // The legacy search takes a single TimeBudgetMilliseconds rather than the soft and
            // hard budgets set for the core search.
            settings.TimeBudgetMilliseconds = 300;
            GameState state = WinInOne();

            AiDecision decision = new LegacyAiSearch().FindBestMove(state, Team.Black, settings);

            Assert.Equal(Team.Black, AssertLegal(state, decision.Action).State.Result.Winner);
            Assert.Equal("legacy-ai-v1", decision.SearchProfileId);
            // Black is to move in WinInOne, so asking for a White move gives a decision whose
            // action is null.
            Assert.Null(new LegacyAiSearch().FindBestMove(state, Team.White, settings).Action);
        }

        [Fact]
        public void FindBestMove_RootMoveCutOffAtTheBestScoreDoesNotWinTheTieBreak()
        {
            GameState state = Board().AddInitialPiece(1, P(2, 4), false).AddInitialPiece(2, P(6, 5), false)
                .AddInitialPiece(2, P(5, 3), false).AddInitialPiece(2, P(0, 4), false).Build();
            // Black at (0,2) sorts first but only ties as a bound: White's reply (0,1) scores exactly the
            // best score and cuts the search off, while the reply (1,3) makes it worth less.
            AiSearchSettings core = AiSearchProfiles.CreateMedium();
            core.MinDepth = 2;
            core.MaxDepth = 2;
            core.SoftTimeBudgetMilliseconds = 0;
            core.HardTimeBudgetMilliseconds = 0;
            AiDecision decision = new CoreAiSearch().FindBestMove(state, Team.Black, core);
            Assert.Equal(AiSearchStopReason.Completed, decision.StopReason);
            // The stable key pins the exact root action the tie-break picks, so the root move that
            // tied only as a bound must lose.
            Assert.Equal("P:1:0:1:3", CoreAiSearch.GetStableActionKey(decision.Action));

            AiSearchSettings legacy = AiSearchProfiles.CreateLegacyBaseline();
            legacy.MaxDepth = 2;
            // A 60-second budget lets depth 2 finish, which the CompletedDepth check confirms.
            legacy.TimeBudgetMilliseconds = 60000;
            decision = new LegacyAiSearch().FindBestMove(state, Team.Black, legacy);
            Assert.Equal(2, decision.CompletedDepth);
            // On the same position and depth, the legacy search picks the placement at (3,3), not
            // the core search's choice.
            Assert.Equal(P(3, 3), Assert.IsType<PlacePieceAction>(decision.Action).Target);
        }

        [Fact]
        public void FallbackAndTutorialPolicies_PickDeterministicLegalActions()
        {
            GameState empty = Board().Build();
            // On the empty 7-cell board the fallback places Black at the centre (3,3) and gives
            // null for White, which is not to move.
            PlacePieceAction centre = Assert.IsType<PlacePieceAction>(AiTimeoutFallbackPolicy.Select(empty, Team.Black));
            Assert.Equal(P(3, 3), centre.Target);
            Assert.Null(AiTimeoutFallbackPolicy.Select(empty, Team.White));

            // A four-chain leaves Black choosing; the fallback then captures or revives.
            GameState choosing = Board().AddInitialPiece(1, P(4, 1), false).AddInitialPiece(1, P(4, 2), false)
                .AddInitialPiece(1, P(4, 3), false).AddInitialPiece(2, P(0, 0), false).Build();
            // Black's fourth piece at (4,4) completes the run (4,1)..(4,4), and the match moves to
            // AwaitingFourChainChoice.
            choosing = new RuleEngine().Apply(choosing, new PlacePieceAction(Team.Black, 1, PieceSource.BasicSupply, P(4, 4))).State;
            Assert.Equal(MatchPhase.AwaitingFourChainChoice, choosing.Phase);
            GameAction choice = AiTimeoutFallbackPolicy.Select(choosing, Team.Black);
            Assert.True(choice is FourChainCaptureAction || choice is FourChainReviveAction);
            AssertLegal(choosing, choice);

            GameState state = WinInOne();
            TutorialAiDirective directive = new TutorialAiDirective();
            // The policy skips the first preferred key and returns the placement at (2,2) named by
            // the second, as the assertion below shows.
            directive.PreferredActionKeys.Add("P:1:0:9:9");
            directive.PreferredActionKeys.Add("P:1:0:2:2");
            PlacePieceAction preferred = Assert.IsType<PlacePieceAction>(TutorialAiPolicy.SelectAction(state, Team.Black, directive));
            Assert.Equal(P(2, 2), preferred.Target);

            // With a null directive the policy still returns a deterministic legal action, pinned
            // by its stable key.
            GameAction smallest = TutorialAiPolicy.SelectAction(state, Team.Black, null);
            Assert.Equal("M:1:4:1:3:1", CoreAiSearch.GetStableActionKey(smallest));
            AssertLegal(state, smallest);

            // Left with only the first key and with the fallback turned off, the policy returns
            // null.
            directive.PreferredActionKeys.RemoveAt(1);
            directive.AllowDeterministicFallback = false;
            Assert.Null(TutorialAiPolicy.SelectAction(state, Team.Black, directive));
        }

        [Fact]
        public void SelfPlay_RunPairedPlaysSwappedSeededGamesThatReplay()
        {
            AiSearchSettings contender = AiSearchProfiles.CreateEasy();
            AiSearchSettings baseline = AiSearchProfiles.CreateEmergency();

            // The batch holds two games that share seed 21 and swap the contender and the baseline
            // between Black and White.
            AiSelfPlayBatchResult batch = new AiSelfPlayRunner().RunPaired(1, 5, 6, 21UL, contender, baseline, 300);

            Assert.Equal(2, batch.Games.Count);
            Assert.Equal(new[] { "easy-v4", "emergency-v1" }, new[] { batch.Games[0].BlackProfileId, batch.Games[0].WhiteProfileId });
            Assert.Equal(new[] { "emergency-v1", "easy-v4" }, new[] { batch.Games[1].BlackProfileId, batch.Games[1].WhiteProfileId });
            Assert.Equal(batch.Games[0].Seed, batch.Games[1].Seed);
            foreach (AiSelfPlayGameResult game in batch.Games)
            {
                Assert.NotEqual(MatchOutcome.Ongoing, game.Outcome);
                Assert.Equal(0, game.IllegalActions);
                Assert.True(game.ReplayVerified);
            }

            // Every game ends in a win or a draw, so the counts add up to 2. The score rate counts
            // a draw as half a win: one contender win and one draw give (1 + 0.5) / 2 = 0.75.
            Assert.Equal(2, batch.ContenderWins + batch.BaselineWins + batch.Draws);
            Assert.Equal((batch.ContenderWins + batch.Draws * 0.5) / 2, batch.ContenderScoreRate);
            // The CSV is a header plus one row per game, and each game row has 34 fields. The
            // second game's row begins with 1, the seed 21, the swapped profile ids and its
            // outcome.
            string[] rows = batch.ToCsv().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, rows.Length);
            Assert.Equal(34, rows[1].Split(',').Length);
            Assert.StartsWith("1,21,emergency-v1,easy-v4," + batch.Games[1].Outcome + ",", rows[2]);
        }

        [Fact]
        public void Evaluator_ScoresTerminalsAndIsAntisymmetricAndDeterministic()
        {
            CoreAiEvaluator evaluator = new CoreAiEvaluator(AiEvaluationProfile.CreateDefault());
            RuleEngine engine = new RuleEngine();
            GameState win = WinInOne();

            // From WinInOne, the placement at (4,5) makes five and wins for Black, while (0,0)
            // ends the match drawn.
            GameState won = engine.Apply(win, new PlacePieceAction(Team.Black, 1, PieceSource.BasicSupply, P(4, 5))).State;
            GameState drawn = engine.Apply(win, new PlacePieceAction(Team.Black, 1, PieceSource.BasicSupply, P(0, 0))).State;
            // A sooner win scores higher: the terminal score less the turn number.
            Assert.Equal(1000000000 - won.TurnNumber, evaluator.Evaluate(won, Team.Black).Total);
            // The same won state scores the exact negative for White, and a draw scores 0.
            Assert.Equal(-(1000000000 - won.TurnNumber), evaluator.Evaluate(won, Team.White).Total);
            Assert.Equal(0, evaluator.Evaluate(drawn, Team.Black).Total);
            Assert.True(evaluator.HasImmediateWinningAction(win, Team.Black));
            // Black is to move in WhiteThreatensFive, so White has no immediate winning action
            // despite its four in a row.
            Assert.False(evaluator.HasImmediateWinningAction(WhiteThreatensFive(), Team.White));

            // For each position the static score must be antisymmetric between the teams and stay
            // within ±100,000,000, well below the 1,000,000,000 terminal score. A fresh evaluator
            // must also repeat it exactly.
            GameState[] positions = { win, WhiteThreatensFive(), Middlegame() };
            foreach (GameState position in positions)
            {
                AiScoreBreakdown black = evaluator.EvaluateStatic(position, Team.Black);
                AiScoreBreakdown white = evaluator.EvaluateStatic(position, Team.White);
                Assert.Equal(-black.Total, white.Total);
                Assert.Equal(-black.FiveChainPotential, white.FiveChainPotential);
                Assert.InRange(black.Total, -100000000, 100000000);
                Assert.Equal(black.Total, new CoreAiEvaluator(AiEvaluationProfile.CreateDefault()).EvaluateStatic(position, Team.Black).Total);
            }

            // White's five is worth more when White is to move than when Black is.
            AiScoreBreakdown threatened = evaluator.EvaluateStatic(WhiteThreatensFive(Team.White), Team.White);
            Assert.True(threatened.FiveChainPotential > evaluator.EvaluateStatic(WhiteThreatensFive(), Team.White).FiveChainPotential);
            // With White to move, White's total is positive.
            Assert.True(threatened.Total > 0);

            // (4,0) is the other winning end of Black's row-4 four, while (0,0) draws.
            RuleTransition winning = engine.Apply(win, new PlacePieceAction(Team.Black, 1, PieceSource.BasicSupply, P(4, 0)));
            RuleTransition drawing = engine.Apply(win, new PlacePieceAction(Team.Black, 1, PieceSource.BasicSupply, P(0, 0)));
            AiTransitionAnalysis winAnalysis = evaluator.AnalyzeTransition(win, winning, Team.Black);
            AiTransitionAnalysis drawAnalysis = evaluator.AnalyzeTransition(win, drawing, Team.Black);
            Assert.True(winAnalysis.IsImmediateWin && winAnalysis.IsForcing);
            // The winning transition must be immediate and forcing, and it must order ahead of the
            // drawing one. Its priority must lie above the draw's and be at most 8999.
            Assert.InRange(winAnalysis.Priority, drawAnalysis.Priority + 1, 8999);
            Assert.False(drawAnalysis.IsForcing);
            Assert.True(winAnalysis.OrderingScore > drawAnalysis.OrderingScore);
        }
    }
}
