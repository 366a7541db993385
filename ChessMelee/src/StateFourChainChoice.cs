/*
 * Player state for the four-chain choice: enemy pieces are highlighted on entry, every click goes
 * to the player's handler, and the highlights are cleared on exit.
 */
using UnityEngine;

public class StateFourChainChoice : IPlayerState
{
    public void Enter(Player player)
    {
        Debug.Log("进入四连选择状态");
        player.HighlightAllEnemyPiecesForFourChain();
    }

    public void Exit(Player player)
    {
        player.ClearEnemyPieceHighlightMarkers();
    }

    public void Update(Player player)
    {
    }

    public void HandleInput(Player player)
    {
        player.HandleFourChainChoiceClick();
    }
}
