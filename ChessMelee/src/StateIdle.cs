/*
 * Idle player state: markers are cleared on entry, and a click acts on the first collider hit by
 * an unmasked ray. Layer 3 goes to TryPickUpPieceFromBasket, layer 6 goes to TryChooseMoveObj, and
 * other layers are ignored.
 */
using UnityEngine;

public class StateIdle : IPlayerState
{
    public void Enter(Player player)
    {
        // 进入待机状态时清除所有标记
        player.ClearAllMarkers();
    }
    
    public void Exit(Player player)
    {
        // 离开待机状态
    }
    
    public void Update(Player player)
    {
    }
    
    public void HandleInput(Player player)
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        RaycastHit2D hit = Physics2D.Raycast(ray.origin, ray.direction);
        
        if (hit.collider == null) return;
        
        switch (hit.collider.gameObject.layer)
        {
            case 3:
                player.TryPickUpPieceFromBasket(hit.collider);
                break;
                
            case 6:
                player.TryChooseMoveObj(hit.collider);
                break;
        }
    }
}
