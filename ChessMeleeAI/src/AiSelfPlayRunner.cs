/*
 * Plays engine-versus-engine games and sums their statistics. RunPaired walks the seeds firstSeed,
 * firstSeed+1, and so on. For each seed it plays two games from the same generated start, first
 * with the contender as Black and then with the baseline as Black. AddGame then maps each game's
 * per-color counters onto contender and baseline totals. RunGame repeatedly asks the side to move
 * for a decision, then validates and applies it through the shared rule engine and records it. At
 * the end it rebuilds the game from the recorded actions to confirm the final hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ChessMelee.Core;
namespace ChessMelee.AI
{
public sealed class AiSelfPlayRunner
{
/// <summary>
/// This form gives each side its own new CoreAiSearch and passes no progress callbacks.
/// </summary>
public AiSelfPlayBatchResult RunPaired(
int pairCount,
int boardSize,
int initialBasicPieces,
ulong firstSeed,
AiSearchSettings contender,
AiSearchSettings baseline,
int maxActionsPerGame)
{
return RunPaired(
pairCount,
boardSize,
initialBasicPieces,
firstSeed,
contender,
baseline,
new CoreAiSearch(),
new CoreAiSearch(),
maxActionsPerGame,
null,
null);
}
public AiSelfPlayBatchResult RunPaired(
int pairCount,
int boardSize,
int initialBasicPieces,
ulong firstSeed,
AiSearchSettings contender,
AiSearchSettings baseline,
IAiSearchStrategy contenderSearch,
IAiSearchStrategy baselineSearch,
int maxActionsPerGame)
{
return RunPaired(
pairCount,
boardSize,
initialBasicPieces,
firstSeed,
contender,
baseline,
contenderSearch,
baselineSearch,
maxActionsPerGame,
null,
null);
}
/// <summary>
/// Settings and strategies must be non-null, and a null ProfileId is stored as an empty string.
/// progress runs after AddGame, so the batch it receives already counts the game just finished.
/// </summary>
public AiSelfPlayBatchResult RunPaired(
int pairCount,
int boardSize,
int initialBasicPieces,
ulong firstSeed,
AiSearchSettings contender,
AiSearchSettings baseline,
IAiSearchStrategy contenderSearch,
IAiSearchStrategy baselineSearch,
int maxActionsPerGame,
Action<AiSelfPlayBatchResult, AiSelfPlayGameResult> progress,
Action<AiSelfPlayGameResult> actionProgress)
{
if (contender == null) throw new ArgumentNullException("contender");
if (baseline == null) throw new ArgumentNullException("baseline");
if (contenderSearch == null) throw new ArgumentNullException("contenderSearch");
if (baselineSearch == null) throw new ArgumentNullException("baselineSearch");
AiSelfPlayBatchResult batch = new AiSelfPlayBatchResult
{
ContenderProfileId = contender.ProfileId ?? string.Empty,
BaselineProfileId = baseline.ProfileId ?? string.Empty
};
int gameIndex = 0;
// A zero or negative pairCount plays no games and returns an empty batch.
for (int pair = 0; pair < Math.Max(0, pairCount); pair++)
{
// Both games of a pair share this seed, so they start from the same configuration. gameIndex rises
// across both games: pair 1 plays games 2 and 3 with firstSeed + 1. The addition wraps on ulong
// overflow in an unchecked context.
ulong seed = firstSeed + (ulong)pair;
AiSelfPlayGameResult contenderAsBlack = RunGame(
gameIndex++,
seed,
boardSize,
initialBasicPieces,
contender,
baseline,
contenderSearch,
baselineSearch,
maxActionsPerGame,
actionProgress);
AddGame(batch, contenderAsBlack, true);
if (progress != null) progress(batch, contenderAsBlack);
// Here the colors are swapped. The baseline moves as Black, so settings and strategies trade
// argument positions, and AddGame is told the contender is White.
AiSelfPlayGameResult baselineAsBlack = RunGame(
gameIndex++,
seed,
boardSize,
initialBasicPieces,
baseline,
contender,
baselineSearch,
contenderSearch,
maxActionsPerGame,
actionProgress);
AddGame(batch, baselineAsBlack, false);
if (progress != null) progress(batch, baselineAsBlack);
}
return batch;
}
public AiSelfPlayGameResult RunGame(
int gameIndex,
ulong seed,
int boardSize,
int initialBasicPieces,
AiSearchSettings black,
AiSearchSettings white,
int maxActions)
{
return RunGame(
gameIndex,
seed,
boardSize,
initialBasicPieces,
black,
white,
new CoreAiSearch(),
new CoreAiSearch(),
maxActions,
null);
}
public AiSelfPlayGameResult RunGame(
int gameIndex,
ulong seed,
int boardSize,
int initialBasicPieces,
AiSearchSettings black,
AiSearchSettings white,
IAiSearchStrategy blackSearch,
IAiSearchStrategy whiteSearch,
int maxActions)
{
return RunGame(
gameIndex,
seed,
boardSize,
initialBasicPieces,
black,
white,
blackSearch,
whiteSearch,
maxActions,
null);
}
public AiSelfPlayGameResult RunGame(
int gameIndex,
ulong seed,
int boardSize,
int initialBasicPieces,
AiSearchSettings black,
AiSearchSettings white,
IAiSearchStrategy blackSearch,
IAiSearchStrategy whiteSearch,
int maxActions,
Action<AiSelfPlayGameResult> actionProgress)
{
GameConfiguration configuration = StandardPieceCatalog.CreateConfiguration(
boardSize,
initialBasicPieces,
seed);
// The seed goes into both the configuration and the state's id string, so game 3 with seed 42 gets
// the id selfplay-3-42.
GameState initialState = new GameState(configuration, "selfplay-" + gameIndex.ToString() + "-" + seed.ToString());
GameState state = initialState;
List<ReplayEntry> replayEntries = new List<ReplayEntry>();
AiSelfPlayGameResult result = new AiSelfPlayGameResult
{
GameIndex = gameIndex,
Seed = seed,
BlackProfileId = black.ProfileId ?? string.Empty,
WhiteProfileId = white.ProfileId ?? string.Empty
};
// At least one action is allowed, so a maxActions of 0 or less still lets one move be tried.
int actionLimit = Math.Max(1, maxActions);
while (!state.Result.IsFinished && result.AppliedActions < actionLimit)
{
Team actingTeam = state.CurrentTeam;
AiSearchSettings activeSettings = actingTeam == Team.Black ? black : white;
IAiSearchStrategy strategy = actingTeam == Team.Black
? blackSearch
: whiteSearch;
// Only the search call is timed. Validation, application and replay bookkeeping fall outside the
// measured milliseconds.
Stopwatch timer = Stopwatch.StartNew();
AiDecision decision = strategy.FindBestMove(
state,
actingTeam,
activeSettings);
timer.Stop();
result.TotalThinkMilliseconds += timer.ElapsedMilliseconds;
if (actingTeam == Team.Black)
{
result.BlackThinkMilliseconds += timer.ElapsedMilliseconds;
result.BlackDecisions++;
result.BlackCompletedDepthTotal += decision.CompletedDepth;
if (decision.CompletedDepth == 0) result.BlackZeroDepthDecisions++;
if (decision.StopReason == AiSearchStopReason.HardDeadline) result.BlackHardDeadlineStops++;
}
else
{
result.WhiteThinkMilliseconds += timer.ElapsedMilliseconds;
result.WhiteDecisions++;
result.WhiteCompletedDepthTotal += decision.CompletedDepth;
if (decision.CompletedDepth == 0) result.WhiteZeroDepthDecisions++;
if (decision.StopReason == AiSearchStopReason.HardDeadline) result.WhiteHardDeadlineStops++;
}
result.TotalVisitedNodes += decision.VisitedNodes;
result.TotalTranspositionHits += decision.TranspositionHits;
// A missing action, or one the engine rejects, ends the game at once without being applied. The
// decision has still been counted in the per-color totals above.
if (!decision.HasAction ||
!_engine.Validate(state, decision.Action).Accepted)
{
result.IllegalActions++;
break;
}
RuleTransition transition = _engine.Apply(state, decision.Action);
// Apply's own result is checked as well, and a rejection here ends the game the same way.
if (!transition.Result.Accepted)
{
result.IllegalActions++;
break;
}
// Each entry pairs the action with the hash the live engine produced after it. The replay record
// is captured from this list.
replayEntries.Add(new ReplayEntry
{
Action = decision.Action,
ExpectedStateHash = transition.StateHash
});
state = transition.State;
result.AppliedActions++;
if (actionProgress != null) actionProgress(result);
}
// This is true only when the game is unfinished and the limit was reached. A break on an illegal
// action leaves AppliedActions below the limit, so the flag stays false in that case.
result.ReachedActionLimit =
!state.Result.IsFinished &&
result.AppliedActions >= actionLimit;
// Unfinished games report Ongoing and MatchEndReason.None, while Winner is copied from the state
// either way.
result.Outcome = state.Result.IsFinished
? state.Result.Outcome
: MatchOutcome.Ongoing;
result.Winner = state.Result.Winner;
result.EndReason = state.Result.IsFinished
? state.Result.Reason
: MatchEndReason.None;
result.FinalStateHash = GameStateHasher.Compute(state);
SpiritRaceAnalysis spiritAnalysis = GameResultEvaluator.AnalyzeSpiritRace(state);
result.BlackSpirit = spiritAnalysis.BlackSpirit;
result.WhiteSpirit = spiritAnalysis.WhiteSpirit;
result.BlackNormal = spiritAnalysis.BlackNormal;
result.WhiteNormal = spiritAnalysis.WhiteNormal;
result.BlackRemainingBasic = state.Black.RemainingBasicPieces;
result.WhiteRemainingBasic = state.White.RemainingBasicPieces;
result.BlackSpecialStock = state.Black.SpecialStock.Count;
result.WhiteSpecialStock = state.White.SpecialStock.Count;
result.BlackGraveyard = state.Black.Graveyard.Count;
result.WhiteGraveyard = state.White.Graveyard.Count;
// Replay rebuilds the game from the unchanged initialState and the configuration, using fresh
// RuleEngine instances separate from _engine.
GameReplayRecord record = GameReplayRecord.Capture(
initialState,
replayEntries,
new RuleEngine());
ReplayVerificationResult replayVerification = record.Verify(
configuration,
new RuleEngine());
// Verification needs success, the same number of applied actions as were recorded, and the same
// final hash as the live game.
result.ReplayVerified =
replayVerification.Success &&
replayVerification.AppliedActionCount == replayEntries.Count &&
replayVerification.FinalStateHash == result.FinalStateHash;
return result;
}
/// <summary>
/// There is one engine per runner instance, used for every Validate and Apply call in RunGame.
/// </summary>
private readonly RuleEngine _engine = new RuleEngine();

/// <summary>
/// Copies each per-color counter to the contender or baseline side, choosing by contenderIsBlack.
/// </summary>
private static void AddGame(
AiSelfPlayBatchResult batch,
AiSelfPlayGameResult game,
bool contenderIsBlack)
{
batch.Games.Add(game);
batch.IllegalActions += game.IllegalActions;
batch.TotalThinkMilliseconds += game.TotalThinkMilliseconds;
// This adds applied actions, so a decision rejected as illegal counts in the per-color decision
// totals but not here.
batch.TotalDecisions += game.AppliedActions;
if (contenderIsBlack)
{
batch.ContenderThinkMilliseconds += game.BlackThinkMilliseconds;
batch.ContenderDecisions += game.BlackDecisions;
batch.ContenderCompletedDepthTotal += game.BlackCompletedDepthTotal;
batch.ContenderZeroDepthDecisions += game.BlackZeroDepthDecisions;
batch.ContenderHardDeadlineStops += game.BlackHardDeadlineStops;
batch.BaselineThinkMilliseconds += game.WhiteThinkMilliseconds;
batch.BaselineDecisions += game.WhiteDecisions;
batch.BaselineCompletedDepthTotal += game.WhiteCompletedDepthTotal;
batch.BaselineZeroDepthDecisions += game.WhiteZeroDepthDecisions;
batch.BaselineHardDeadlineStops += game.WhiteHardDeadlineStops;
}
else
{
batch.ContenderThinkMilliseconds += game.WhiteThinkMilliseconds;
batch.ContenderDecisions += game.WhiteDecisions;
batch.ContenderCompletedDepthTotal += game.WhiteCompletedDepthTotal;
batch.ContenderZeroDepthDecisions += game.WhiteZeroDepthDecisions;
batch.ContenderHardDeadlineStops += game.WhiteHardDeadlineStops;
batch.BaselineThinkMilliseconds += game.BlackThinkMilliseconds;
batch.BaselineDecisions += game.BlackDecisions;
batch.BaselineCompletedDepthTotal += game.BlackCompletedDepthTotal;
batch.BaselineZeroDepthDecisions += game.BlackZeroDepthDecisions;
batch.BaselineHardDeadlineStops += game.BlackHardDeadlineStops;
}
// Any outcome other than Win counts as a draw, including unfinished games that hit the action
// limit or stopped on an illegal action.
if (game.Outcome != MatchOutcome.Win)
{
batch.Draws++;
return;
}
// A Win goes to the contender when the winning color matches the contender's color; otherwise it
// goes to the baseline.
if ((contenderIsBlack && game.Winner == Team.Black) ||
(!contenderIsBlack && game.Winner == Team.White))
batch.ContenderWins++;
else
batch.BaselineWins++;
}
}
}
