/*
 * End-of-game panel that shows the winner text and offers two ways on: back to the begin scene or
 * a restart. In network mode a restart hands off to PPPanel, either as a rematch confirmation or
 * as fresh matchmaking; other modes reload GameScene directly. SetWinner writes the text and plays
 * a win or lose sound at most once per showing, and ShowMe clears that once-flag.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class OverPanel : BasePanel
{
    public TextMeshProUGUI textWinner;
    public Button buttonReStart;
    public Button buttonBack;
    /// <summary>
    /// Set once a result sound has played; cleared in ShowMe so each showing can play one.
    /// </summary>
    private bool hasPlayedResultSfx;

    public override void ShowMe()
    {
        base.ShowMe();
        hasPlayedResultSfx = false;
    }

    public override void Init()
    {
        // Back shuts down any network session, forces LocalAI mode and hides both panels, then
        // loads BeginScene with AutoShowBeginPanel off; ChoosePanel is shown only after the load
        // completes.
        buttonBack.onClick.AddListener(() =>
        {
            if (NetworkLobbyMgr.Instance != null)
                NetworkLobbyMgr.Instance.ShutdownNetworkSessionForLocalPlay();

            GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;
            UIMgr.Instance.HideUI<OverPanel>(true);
            UIMgr.Instance.HideUI<GamePanel>(true);
            Main.AutoShowBeginPanel = false;
            SceneManager.LoadSceneAsync("BeginScene").completed += asyncOp =>
            {
                UIMgr.Instance.ShowUI<ChoosePanel>();
            };
        });

        buttonReStart.onClick.AddListener(() =>
        {
            if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
            {
                // EnsureInstance rather than Instance, so a lobby manager exists before its
                // rematch state is read.
                NetworkLobbyMgr lobby = NetworkLobbyMgr.EnsureInstance();
                UIMgr.Instance.HideUI<OverPanel>(true);

                // The Prepare call stages PPPanel's mode and must come before ShowUI, because
                // PPPanel.ShowMe consumes the staged values.
                if (lobby.CanRequestRematch)
                    PPPanel.PrepareForRematchConfirm("等待玩家确认");
                else
                    PPPanel.PrepareForMatch(LevelConfig.CurrentDifficulty);

                UIMgr.Instance.ShowUI<PPPanel>();
            }
            else
            {
                UIMgr.Instance.HideUI<OverPanel>(true);
                UIMgr.Instance.HideUI<GamePanel>(true);
                Music.QueueSfx(GameSfxId.BoardReset);

                SceneManager.LoadSceneAsync("GameScene").completed += asyncOp =>
                {
                    UIMgr.Instance.ShowUI<GamePanel>();
                };
            }
        });
    }
    public void SetWinner(string winner)
    {
        // A draw shows the text unchanged and plays no result sound.
        if (winner == "平局")
        {
            textWinner.text = winner;
            return;
        }

        textWinner.text = winner + "胜利！";
        PlayResultSfx(ParseWinnerColor(winner));
    }

    private void PlayResultSfx(PieceColor? winnerColor)
    {
        if (hasPlayedResultSfx)
            return;

        // In LocalHotseat mode any parsed winner plays GameWin, with no check of the local colour.
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.LocalHotseat && winnerColor.HasValue)
        {
            hasPlayedResultSfx = true;
            Music.Play(GameSfxId.GameWin, 1f);
            return;
        }

        PieceColor? localColor = FindLocalPlayerColor();
        // If either colour is unknown, no sound plays and the flag stays false, so a later
        // SetWinner in the same showing can still play one.
        if (!winnerColor.HasValue || !localColor.HasValue)
            return;

        hasPlayedResultSfx = true;
        Music.Play(winnerColor.Value == localColor.Value ? GameSfxId.GameWin : GameSfxId.GameLose, 1f);
    }

    private PieceColor? ParseWinnerColor(string winner)
    {
        if (string.IsNullOrEmpty(winner))
            return null;

        // 蓝 is checked first, so text holding both characters yields Black; text holding neither
        // yields null.
        if (winner.Contains("蓝"))
            return PieceColor.Black;
        if (winner.Contains("红"))
            return PieceColor.White;
        return null;
    }

    private PieceColor? FindLocalPlayerColor()
    {
        // Only active Player objects are found, in no particular order.
        Player[] players = Object.FindObjectsByType<Player>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        if (players == null || players.Length == 0)
            return null;

        // In network mode only the Player whose PhotonView was created by the local player counts.
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
        {
            for (int i = 0; i < players.Length; i++)
            {
                Player player = players[i];
                if (player == null || !PhotonSessionPolicy.IsViewCreatedByLocalPlayer(player.pv))
                    continue;
                return player.color;
            }

            return null;
        }

        // Other modes take the first non-null Player; with several players and no sort order,
        // which one that is is not fixed.
        for (int i = 0; i < players.Length; i++)
        {
            Player player = players[i];
            if (player == null)
                continue;
            return player.color;
        }

        return null;
    }
}
