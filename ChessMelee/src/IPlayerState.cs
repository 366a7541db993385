/*
 * Player state contract with enter, exit, input and update hooks, each receiving the player.
 */
using UnityEngine;

public interface IPlayerState
{
    void Enter(Player player);

    void Exit(Player player);

    void HandleInput(Player player);

    void Update(Player player);
}
