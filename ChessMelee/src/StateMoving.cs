/*
 * Player state after a piece has been chosen to move. A click on the masked layers tries the move,
 * and a click elsewhere cancels the selection and pops back to the previous state.
 */
using UnityEngine;

public class StateMoving : IPlayerState
{
    public void Enter(Player player)
    {
        // 进入移动状态
    }
    
    public void Exit(Player player)
    {
        // 离开移动状态，清除所有标记
        player.ClearAllMarkers();
    }
    
    public void Update(Player player)
    {
    }
    
    public void HandleInput(Player player)
    {
        int layerMask = 384;
        Vector2 origin = Camera.main.ScreenPointToRay(Input.mousePosition).origin;
        Vector2 direction = Camera.main.ScreenPointToRay(Input.mousePosition).direction;
        
        RaycastHit2D hit = Physics2D.Raycast(origin, direction, Mathf.Infinity, layerMask);
        
        if (hit.collider == null)
        {
            // 如果是教程模式且不允许取消，则停留选择
            if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Tutorial && TutorialMgr.Instance != null)
            {
                return;
            }
            // Markers are cleared here as well as in Exit.
            player.ClearAllMarkers();
            // 播放取消动画
            ChessPieceAnimator.PlayCancelClick(player.chessObj);
            player.BroadcastCurrentPieceCancelAnimation();
            player.chessObj = null;
            player.PopState();
            return;
        }

        player.TryMovePieceOnClick();
    }
}
