/// <summary>
/// Identifies game sound effects for UI, board actions, summons, results and scoring.
/// </summary>
public enum GameSfxId
{
    UiClick,
    PiecePlaceOrMove,
    BoardReset,
    SummonMagic,
    SummonCard,
    MenuOpen,
    TutorialHint,
    GameWin,
    GameLose,
    PopupSuccess,
    Score,
    ScoreFreeze,
    RewardCombo,
    PageOpen
}
