using System;
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    /// <summary>
    /// Scores positions for CoreAiSearch with the weights of an AiEvaluationProfile. Every term is
    /// worked out from Black's side and negated for White, so the two perspectives always sum to
    /// zero. Open positions and immediate-win probes are cached by position key until
    /// ResetCaches.
    /// </summary>
    public sealed class CoreAiEvaluator
    {
        private const int CacheCapacity = 1 << 16;

        private static readonly CellPosition[] LineDirections =
        {
            new CellPosition(1, 0),
            new CellPosition(0, 1),
            new CellPosition(1, 1),
            new CellPosition(1, -1)
        };

        private static readonly CellPosition NoCell = new CellPosition(-1, -1);

        private readonly RuleEngine _engine = new RuleEngine();
        private readonly Dictionary<ulong, AiScoreBreakdown> _staticCache = new Dictionary<ulong, AiScoreBreakdown>();
        private readonly Dictionary<ulong, bool> _winCache = new Dictionary<ulong, bool>();

        public CoreAiEvaluator(AiEvaluationProfile profile)
        {
            Profile = profile;
        }

        public AiEvaluationProfile Profile { get; }

        public void ResetCaches()
        {
            _staticCache.Clear();
            _winCache.Clear();
        }

        /// <summary>
        /// A finished match scores ±TerminalScore, less the turn number so that a sooner win and a
        /// later loss score higher, or 0 for a draw. An open one falls back to EvaluateStatic.
        /// </summary>
        public AiScoreBreakdown Evaluate(GameState state, Team perspective)
        {
            if (!state.Result.IsFinished)
            {
                return EvaluateStatic(state, perspective);
            }

            AiScoreBreakdown breakdown = new AiScoreBreakdown();
            if (state.Result.Outcome == MatchOutcome.Win)
            {
                int terminal = Profile.TerminalScore - state.TurnNumber;
                breakdown.Terminal = state.Result.Winner == perspective ? terminal : -terminal;
            }

            breakdown.RawTotal = breakdown.Terminal;
            breakdown.Total = breakdown.Terminal;
            return breakdown;
        }

        public AiScoreBreakdown EvaluateStatic(GameState state, Team perspective)
        {
            ulong key = GetPositionKey(state, 0UL);
            AiScoreBreakdown black;
            if (!_staticCache.TryGetValue(key, out black))
            {
                black = EvaluateStaticForBlack(state);
                if (_staticCache.Count >= CacheCapacity)
                {
                    _staticCache.Clear();
                }

                _staticCache[key] = black;
            }

            return perspective == Team.Black ? black : black.Negated();
        }

        /// <summary>
        /// Asked for the side not to move, the team is probed on its next normal turn; asked for
        /// the side to move, on the current phase. Only actions that could end the match are
        /// applied.
        /// </summary>
        public bool HasImmediateWinningAction(GameState state, Team team)
        {
            if (state.Result.IsFinished)
            {
                return false;
            }

            List<GameAction> actions = GetPossiblyEndingActions(state, team);
            if (actions.Count == 0)
            {
                return false;
            }

            ulong key = GetPositionKey(state, (ulong)team + 1UL);
            bool wins;
            if (!_winCache.TryGetValue(key, out wins))
            {
                wins = ProbeForWin(state, team, actions);
                if (_winCache.Count >= CacheCapacity)
                {
                    _winCache.Clear();
                }

                _winCache[key] = wins;
            }

            return wins;
        }

        private bool ProbeForWin(GameState state, Team team, List<GameAction> actions)
        {
            GameState probe = state.Clone();
            if (probe.CurrentTeam != team)
            {
                probe.CurrentTeam = team;
                probe.Phase = MatchPhase.NormalTurn;
                probe.PendingFourChainChoices = 0;
            }

            for (int i = 0; i < actions.Count; i++)
            {
                RuleTransition transition = _engine.Apply(probe, actions[i]);
                if (transition.Result.Accepted &&
                    transition.State.Result.Outcome == MatchOutcome.Win &&
                    transition.State.Result.Winner == team)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasImmediateFiveChainAction(GameState state, Team team)
        {
            if (state.Result.IsFinished)
            {
                return false;
            }

            return FindOpportunities(state, team).LongestFive > 0;
        }

        /// <summary>
        /// Orders a candidate by what its events did for the actor, at the profile's threat
        /// values, plus a hundredth of the resulting position's score. Priorities stay below the search's table (9000) and
        /// preferred (10000) bonuses.
        /// </summary>
        public AiTransitionAnalysis AnalyzeTransition(GameState before, RuleTransition transition, Team actor)
        {
            AiTransitionAnalysis analysis = new AiTransitionAnalysis();
            long score = 0;
            int longestCombo = 0;
            bool capturedEnemy = false;

            for (int i = 0; i < transition.Events.Count; i++)
            {
                RuleEvent ruleEvent = transition.Events[i];
                switch (ruleEvent.Kind)
                {
                    case RuleEventKind.MatchEnded:
                        if (ruleEvent.MatchResult.Outcome == MatchOutcome.Win)
                        {
                            analysis.IsImmediateWin = ruleEvent.MatchResult.Winner == actor;
                            score += analysis.IsImmediateWin ? Profile.ImmediateWinThreat : -Profile.ImmediateWinThreat;
                        }
                        break;
                    case RuleEventKind.ComboTriggered:
                        longestCombo = Math.Max(longestCombo, ruleEvent.ComboLength);
                        score += GetComboThreat(ruleEvent.ComboLength);
                        break;
                    case RuleEventKind.FourChainChoiceRequired:
                        analysis.CreatesFourChainChoice = true;
                        break;
                    case RuleEventKind.PieceDied:
                        capturedEnemy |= ruleEvent.PieceTeam != actor;
                        score += ruleEvent.PieceTeam != actor ? Profile.CaptureThreat : -Profile.CaptureThreat;
                        break;
                }
            }

            score += Evaluate(transition.State, actor).Total / 100;
            analysis.OrderingScore = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, score));

            if (analysis.IsImmediateWin)
            {
                analysis.Priority = 8000;
            }
            else if (longestCombo >= 5)
            {
                analysis.Priority = 7000;
            }
            else if (analysis.CreatesFourChainChoice)
            {
                analysis.Priority = 6000;
            }
            else if (capturedEnemy)
            {
                analysis.Priority = 4000;
            }
            else if (longestCombo == 3)
            {
                analysis.Priority = 3000;
            }

            analysis.IsForcing = analysis.IsImmediateWin || longestCombo >= 5 || analysis.CreatesFourChainChoice;
            return analysis;
        }

        /// <summary>
        /// The salt keeps the static scores and each team's win probes apart.
        /// </summary>
        private static ulong GetPositionKey(GameState state, ulong salt)
        {
            return AiPositionHasher.Compute(
                state,
                AiPositionHasher.ComputeConfigurationFingerprint(state.Configuration),
                salt);
        }

        private AiScoreBreakdown EvaluateStaticForBlack(GameState state)
        {
            AiEvaluationProfile profile = Profile;
            AiScoreBreakdown breakdown = new AiScoreBreakdown();
            SpiritRaceAnalysis race = GameResultEvaluator.AnalyzeSpiritRace(state);
            Team mover = state.CurrentTeam;

            breakdown.SpiritRace = (race.BlackSpirit - race.WhiteSpirit) * profile.SpiritValue;
            // Only a margin the other side can no longer catch counts here.
            breakdown.IrreversibleLead =
                (Math.Max(0, race.BlackUncatchableMargin) - Math.Max(0, race.WhiteUncatchableMargin)) *
                profile.IrreversibleMarginValue;
            // Spirits decide first and normal pieces break ties, so every normal piece counts
            // alike here; what specials add is their mobility.
            breakdown.BoardMaterial = (race.BlackNormal - race.WhiteNormal) * profile.BasicPieceValue;
            breakdown.StockValue = GetStockValue(state.Black) - GetStockValue(state.White);
            breakdown.GraveyardValue = GetGraveyardValue(state.Black) - GetGraveyardValue(state.White);

            Opportunities black = FindOpportunities(state, Team.Black);
            Opportunities white = FindOpportunities(state, Team.White);
            int blackWeight = mover == Team.Black ? 1000 : profile.NonCurrentOpportunityPermille;
            int whiteWeight = mover == Team.White ? 1000 : profile.NonCurrentOpportunityPermille;

            // A chance is worth a share of what taking it would gain: a five a spirit per cell of
            // its line, a four a piece and the choice's tempo, a three the special it grants, a
            // squeeze the piece it takes. Only the best chance counts, since one action takes one.
            int fourGain = profile.BasicPieceValue + profile.PendingChoiceTempoValue;
            int threeGain = profile.BasicPieceValue * profile.StockFrontPermille / 1000;
            breakdown.FiveChainPotential =
                Weigh(black.LongestFive * profile.SpiritValue, profile.FiveChainOpportunityPermille, blackWeight) -
                Weigh(white.LongestFive * profile.SpiritValue, profile.FiveChainOpportunityPermille, whiteWeight);
            breakdown.FourChainPotential =
                Weigh(black.FourChain ? fourGain : 0, profile.FourChainOpportunityPermille, blackWeight) -
                Weigh(white.FourChain ? fourGain : 0, profile.FourChainOpportunityPermille, whiteWeight);
            breakdown.ThreeChainPotential =
                Weigh(black.ThreeChain ? threeGain : 0, profile.ThreeChainOpportunityPermille, blackWeight) -
                Weigh(white.ThreeChain ? threeGain : 0, profile.ThreeChainOpportunityPermille, whiteWeight);
            breakdown.TwoChainSqueeze =
                Weigh(black.Squeeze ? profile.BasicPieceValue : 0, profile.TwoChainOpportunityPermille, blackWeight) -
                Weigh(white.Squeeze ? profile.BasicPieceValue : 0, profile.TwoChainOpportunityPermille, whiteWeight);
            breakdown.SpecialMobility = black.SpecialMobility - white.SpecialMobility;
            breakdown.BoardControl = black.Control - white.Control;

            // The side to move threatens now; the other side's threats count only by
            // OpponentNextThreatPermille.
            Team waiting = TeamUtility.Opponent(mover);
            int moverSign = mover == Team.Black ? 1 : -1;
            breakdown.CurrentThreat = moverSign * GetThreat(state, mover, mover == Team.Black ? black : white);
            breakdown.OpponentNextThreat = -moverSign * (int)((long)GetThreat(state, waiting, waiting == Team.Black ? black : white) *
                                                              profile.OpponentNextThreatPermille / 1000);

            int tempo = profile.TempoValue;
            if (state.Phase == MatchPhase.AwaitingFourChainChoice)
            {
                tempo += profile.PendingChoiceTempoValue * state.PendingFourChainChoices;
            }

            breakdown.Tempo = moverSign * tempo;

            breakdown.RawTotal =
                (long)breakdown.SpiritRace + breakdown.IrreversibleLead + breakdown.BoardMaterial +
                breakdown.StockValue + breakdown.GraveyardValue + breakdown.ThreeChainPotential +
                breakdown.FourChainPotential + breakdown.FiveChainPotential + breakdown.CurrentThreat +
                breakdown.OpponentNextThreat + breakdown.SpecialMobility + breakdown.TwoChainSqueeze +
                breakdown.Tempo + breakdown.BoardControl;
            breakdown.Total = (int)Math.Max(-profile.NonTerminalLimit, Math.Min(profile.NonTerminalLimit, breakdown.RawTotal));
            return breakdown;
        }

        /// <summary>
        /// An immediate win, plus the piece a capture would take.
        /// </summary>
        private int GetThreat(GameState state, Team team, Opportunities opportunities)
        {
            int threat = opportunities.Capture ? Profile.BasicPieceValue : 0;
            if (HasImmediateWinningAction(state, team))
            {
                threat += Profile.ImmediateWinThreat;
            }

            return threat;
        }

        private static int Weigh(int gain, int opportunityPermille, int weightPermille)
        {
            return (int)((long)gain * opportunityPermille / 1000 * weightPermille / 1000);
        }

        private int GetComboThreat(int length)
        {
            if (length >= 5)
            {
                return Profile.FiveChainThreat;
            }

            if (length == 4)
            {
                return Profile.FourChainThreat;
            }

            return length == 3 ? Profile.ThreeChainThreat : Profile.TwoChainThreat;
        }

        /// <summary>
        /// Special stock comes out front first, so its later entries are worth less, down to the
        /// minimum permille; remaining basic pieces add a flat value each.
        /// </summary>
        private int GetStockValue(PlayerState player)
        {
            int value = player.RemainingBasicPieces * Profile.RemainingBasicValue;
            for (int i = 0; i < player.SpecialStock.Count; i++)
            {
                int permille = Math.Max(Profile.StockMinimumPermille, Profile.StockFrontPermille - i * Profile.StockStepPermille);
                value += Profile.BasicPieceValue * permille / 1000;
            }

            return value;
        }

        /// <summary>
        /// Revives take the graveyard from its end, so the last entry is worth the most.
        /// </summary>
        private int GetGraveyardValue(PlayerState player)
        {
            int value = 0;
            for (int i = 0; i < player.Graveyard.Count; i++)
            {
                int depth = player.Graveyard.Count - 1 - i;
                int permille = Math.Max(Profile.GraveMinimumPermille, Profile.GraveTopPermille - depth * Profile.GraveStepPermille);
                value += Profile.BasicPieceValue * permille / 1000;
            }

            return value;
        }

        /// <summary>
        /// Finds what one action of the team could do: lines of 3, 4 and 5+ from a placement,
        /// revive or move, squeezing moves of basic pieces, and captures. The side not to move is
        /// read on a normal turn. Mobility of special pieces and board control are summed as
        /// scores.
        /// </summary>
        private Opportunities FindOpportunities(GameState state, Team team)
        {
            Opportunities result = new Opportunities();
            MatchPhase phase = team == state.CurrentTeam ? state.Phase : MatchPhase.NormalTurn;
            bool choosing = phase == MatchPhase.AwaitingFourChainChoice;
            PieceSource source;
            int definitionId;
            bool canPlace = choosing
                ? RuleQueries.TryGetFourChainReviveCandidate(state, team, out source, out definitionId)
                : RuleQueries.TryGetNormalPlacementCandidate(state, team, out source, out definitionId);
            int center = state.BoardSize / 2;

            for (int row = 0; row < state.BoardSize; row++)
            {
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition cell = new CellPosition(row, column);
                    PieceState occupant = state.GetPieceAt(cell);
                    if (occupant == null)
                    {
                        if (canPlace)
                        {
                            CountLine(ref result, GetLongestLine(state, team, cell, NoCell));
                        }

                        continue;
                    }

                    if (occupant.IsSpirit)
                    {
                        continue;
                    }

                    if (occupant.Team != team)
                    {
                        // During a four-chain choice any enemy normal piece can be taken.
                        if (choosing)
                        {
                            result.Capture = true;
                        }

                        continue;
                    }

                    result.Control += Profile.ControlPerCell * CountEmptyNeighbours(state, cell) +
                                      Profile.CentralControlBonus * Math.Max(0, center - Math.Max(Math.Abs(row - center), Math.Abs(column - center)));

                    PieceDefinition definition = state.Configuration.GetPieceDefinition(occupant.DefinitionId);
                    bool basic = definition != null && definition.IsBasic;
                    List<CellPosition> targets = MovementRules.GetLegalTargets(state, occupant);
                    for (int i = 0; i < targets.Count; i++)
                    {
                        bool capture = state.GetPieceAt(targets[i]) != null;
                        if (!basic)
                        {
                            result.SpecialMobility += Profile.MobilityPerTarget + (capture ? Profile.CaptureMobilityBonus : 0);
                        }

                        if (choosing)
                        {
                            continue;
                        }

                        result.Capture |= capture;

                        int length = GetLongestLine(state, team, targets[i], cell);
                        CountLine(ref result, length);
                        if (length == 2 && basic && SqueezesEnemy(state, team, targets[i], cell))
                        {
                            result.Squeeze = true;
                        }
                    }
                }
            }

            return result;
        }

        private static void CountLine(ref Opportunities opportunities, int length)
        {
            if (length >= 5)
            {
                opportunities.LongestFive = Math.Max(opportunities.LongestFive, length);
            }
            else if (length == 4)
            {
                opportunities.FourChain = true;
            }
            else if (length == 3)
            {
                opportunities.ThreeChain = true;
            }
        }

        /// <summary>
        /// The actions of the team that can finish the match at once: filling the last empty cell,
        /// placing the last basic piece, a line of five when an uncatchable lead ends the match,
        /// and any choice that resolves the last pending four-chain. Placements that form no
        /// line of four or more all end alike, so only the first of them is kept.
        /// </summary>
        private List<GameAction> GetPossiblyEndingActions(GameState state, Team team)
        {
            List<GameAction> actions = new List<GameAction>();
            bool lineCanEnd = state.Configuration.EnableUncatchableSpiritLead;
            PieceSource source;
            int definitionId;

            if (team == state.CurrentTeam && state.Phase == MatchPhase.AwaitingFourChainChoice)
            {
                if (state.PendingFourChainChoices != 1)
                {
                    return actions;
                }

                foreach (PieceState piece in state.Pieces)
                {
                    if (piece.Team != team && !piece.IsSpirit)
                    {
                        actions.Add(new FourChainCaptureAction(team, piece.InstanceId));
                    }
                }

                if (RuleQueries.TryGetFourChainReviveCandidate(state, team, out source, out definitionId))
                {
                    AddEndingPlacements(state, team, true, null, actions);
                }

                return actions;
            }

            if (RuleQueries.TryGetNormalPlacementCandidate(state, team, out source, out definitionId))
            {
                bool lastBasic = source == PieceSource.BasicSupply && state.GetPlayer(team).RemainingBasicPieces == 1;
                bool lastCell = CountEmptyCells(state) == 1;
                AddEndingPlacements(
                    state,
                    team,
                    lastBasic || lastCell,
                    new PlacePieceAction(team, definitionId, source, NoCell),
                    actions);
            }

            if (!lineCanEnd)
            {
                return actions;
            }

            foreach (PieceState piece in state.Pieces)
            {
                if (piece.Team != team || piece.IsSpirit)
                {
                    continue;
                }

                List<CellPosition> targets = MovementRules.GetLegalTargets(state, piece);
                for (int i = 0; i < targets.Count; i++)
                {
                    if (GetLongestLine(state, team, targets[i], piece.Position) >= 5)
                    {
                        actions.Add(new MovePieceAction(team, piece.InstanceId, piece.Position, targets[i]));
                    }
                }
            }

            return actions;
        }

        /// <summary>
        /// With a placement template, adds placements; without one, revives. Every empty cell
        /// counts when anyPlacementEnds, otherwise only cells that form a line of five.
        /// </summary>
        private static void AddEndingPlacements(
            GameState state,
            Team team,
            bool anyPlacementEnds,
            PlacePieceAction template,
            List<GameAction> actions)
        {
            bool lineCanEnd = state.Configuration.EnableUncatchableSpiritLead;
            bool plainAdded = false;
            for (int row = 0; row < state.BoardSize; row++)
            {
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition cell = new CellPosition(row, column);
                    if (state.GetPieceAt(cell) != null)
                    {
                        continue;
                    }

                    int length = GetLongestLine(state, team, cell, NoCell);
                    bool add = anyPlacementEnds
                        ? length >= 4 || !plainAdded
                        : lineCanEnd && length >= 5;
                    if (!add)
                    {
                        continue;
                    }

                    plainAdded |= length < 4;
                    actions.Add(template == null
                        ? (GameAction)new FourChainReviveAction(team, cell)
                        : new PlacePieceAction(team, template.PieceDefinitionId, template.Source, cell));
                }
            }
        }

        /// <summary>
        /// Length of the longest line of the team's normal pieces through cell, as if a piece of
        /// the team stood there and vacated were empty.
        /// </summary>
        private static int GetLongestLine(GameState state, Team team, CellPosition cell, CellPosition vacated)
        {
            int longest = 0;
            for (int d = 0; d < LineDirections.Length; d++)
            {
                int length = 1 +
                             CountRun(state, team, cell, vacated, LineDirections[d], 1) +
                             CountRun(state, team, cell, vacated, LineDirections[d], -1);
                longest = Math.Max(longest, length);
            }

            return longest;
        }

        private static int CountRun(GameState state, Team team, CellPosition cell, CellPosition vacated, CellPosition direction, int sign)
        {
            int count = 0;
            CellPosition cursor = Offset(cell, direction, sign);
            while (IsNormalPiece(GetPieceAt(state, cursor, vacated), team))
            {
                count++;
                cursor = Offset(cursor, direction, sign);
            }

            return count;
        }

        /// <summary>
        /// Mirrors the engine's two-chain rule: an enemy normal piece just past an end of the pair
        /// is taken unless a normal piece of its own team stands behind it.
        /// </summary>
        private static bool SqueezesEnemy(GameState state, Team team, CellPosition target, CellPosition vacated)
        {
            for (int d = 0; d < LineDirections.Length; d++)
            {
                CellPosition direction = LineDirections[d];
                int forward = CountRun(state, team, target, vacated, direction, 1);
                int backward = CountRun(state, team, target, vacated, direction, -1);
                if (forward + backward != 1)
                {
                    continue;
                }

                if (IsSqueezable(state, team, Offset(target, direction, -(backward + 1)), direction, -1, vacated) ||
                    IsSqueezable(state, team, Offset(target, direction, forward + 1), direction, 1, vacated))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsSqueezable(GameState state, Team team, CellPosition position, CellPosition direction, int sign, CellPosition vacated)
        {
            PieceState victim = GetPieceAt(state, position, vacated);
            if (victim == null || victim.Team == team || victim.IsSpirit)
            {
                return false;
            }

            return !IsNormalPiece(GetPieceAt(state, Offset(position, direction, sign), vacated), victim.Team);
        }

        private static PieceState GetPieceAt(GameState state, CellPosition position, CellPosition vacated)
        {
            return position == vacated ? null : state.GetPieceAt(position);
        }

        private static bool IsNormalPiece(PieceState piece, Team team)
        {
            return piece != null && piece.Team == team && !piece.IsSpirit;
        }

        private static int CountEmptyNeighbours(GameState state, CellPosition cell)
        {
            int count = 0;
            for (int row = cell.Row - 1; row <= cell.Row + 1; row++)
            {
                for (int column = cell.Column - 1; column <= cell.Column + 1; column++)
                {
                    CellPosition neighbour = new CellPosition(row, column);
                    if (neighbour != cell && state.IsInside(neighbour) && state.GetPieceAt(neighbour) == null)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        private static int CountEmptyCells(GameState state)
        {
            int count = state.BoardSize * state.BoardSize;
            foreach (PieceState piece in state.Pieces)
            {
                count--;
            }

            return count;
        }

        private static CellPosition Offset(CellPosition origin, CellPosition direction, int amount)
        {
            return new CellPosition(origin.Row + direction.Row * amount, origin.Column + direction.Column * amount);
        }

        private struct Opportunities
        {
            public int LongestFive;
            public bool FourChain;
            public bool ThreeChain;
            public bool Squeeze;
            public bool Capture;
            public int SpecialMobility;
            public int Control;
        }
    }
}
