/*
 * Starts a local AI or hotseat match. It applies difficulty and mode, clears any pending tutorial
 * config, shuts down an existing network session, hides the selection panels, queues a sound and
 * loads GameScene asynchronously. The static isLoading flag rejects overlapping starts until the
 * load completes, and it is reset if loading fails to start or throws.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public static class LocalMatchLauncher
{
    private static bool isLoading;

    public static bool TryStart(GameMgr.GameMode mode, LevelConfig.Difficulty difficulty)
    {
        if (isLoading)
        {
            return false;
        }

        if (mode != GameMgr.GameMode.LocalAI && mode != GameMgr.GameMode.LocalHotseat)
        {
            Debug.LogError($"[LocalMatchLauncher] Unsupported local mode: {mode}.");
            return false;
        }

        isLoading = true;
        LevelConfig.SetDifficulty(difficulty);
        GameMgr.Instance.CurrentMode = mode;
        GameMgr.Instance.pendingTutorialConfig = null;
        if (NetworkLobbyMgr.Instance != null)
        {
            NetworkLobbyMgr.Instance.ShutdownNetworkSessionForLocalPlay();
        }

        UIMgr.Instance.HideUI<LocalModeSelectPanel>(true);
        UIMgr.Instance.HideUI<LevelPanel>(true);
        Music.QueueSfx(GameSfxId.BoardReset);

        AsyncOperation operation;
        try
        {
            operation = SceneManager.LoadSceneAsync("GameScene");
            if (operation == null)
            {
                isLoading = false;
                Debug.LogError("[LocalMatchLauncher] GameScene load did not start.");
                return false;
            }
            // The flag clears only when the scene load finishes, so calls made mid-load return
            // false.
            operation.completed += _ => isLoading = false;
        }
        catch
        {
            isLoading = false;
            throw;
        }

        return true;
    }
}
