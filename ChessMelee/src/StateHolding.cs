/*
 * Player state while a piece is held: each frame the piece and its placeholder follow the mouse,
 * and a click either cancels or places the piece. The placeholder is released on exit.
 */
using UnityEngine;

public class StateHolding : IPlayerState
{
    public void Enter(Player player)
    {
        // 进入托起状态
    }
    
    public void Exit(Player player)
    {
        // 销毁占位标记
        player.ReleasePlaceHolderMarker();
    }
    
    public void Update(Player player)
    {
        if (player.chessObj != null)
        {
            Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            player.chessObj.transform.position = new Vector3(mousePos.x, mousePos.y, 0);
            player.UpdatePlaceHolderVisual(mousePos);
        }
    }
    
    public void HandleInput(Player player)
    {
        // Layer bit mask. A click whose ray hits a collider on these layers cancels the hold, and
        // any other click places the piece.
        int layerMask = 8;
        Vector2 origin = Camera.main.ScreenPointToRay(Input.mousePosition).origin;
        Vector2 direction = Camera.main.ScreenPointToRay(Input.mousePosition).direction;
        
        RaycastHit2D hit = Physics2D.Raycast(origin, direction, Mathf.Infinity, layerMask);
        if (hit.collider != null)
        {
            // During the tutorial such a click does nothing at all; it neither cancels nor places
            // the piece.
            if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Tutorial
                || (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive))
            {
                return; // 教程中强制放置
            }
            player.CancelHoldingPiece();
            return;
        }

        player.PlacePiece();
    }
}
