using ChessMelee.Core;
using Photon.Pun;
using UnityEngine;

namespace ChessMelee.Timing
{
    /// <summary>
    /// Non-networked battle clock. Unity's unscaled clock avoids Time.timeScale cheating.
    /// </summary>
    public sealed class UnityUnscaledClock : IAuthoritativeClock
    {
        /// <summary>
        /// Unscaled time keeps advancing while Time.timeScale is zero or altered, so pausing or
        /// slow motion does not freeze the battle clock.
        /// </summary>
        public double Now => Time.unscaledTimeAsDouble;
    }

    /// <summary>
    /// Photon-synchronized battle clock. Requires a connected PUN room.
    /// </summary>
    public sealed class PhotonNetworkClock : IAuthoritativeClock
    {
        /// <summary>
        /// Shared room time, so every client reads the same value; outside a connected room this
        /// value is not synchronized.
        /// </summary>
        public double Now => PhotonNetwork.Time;
    }

    /// <summary>
    /// Keeps the active move timer elapsed without requiring player input.
    /// </summary>
    public sealed class TurnClockRuntimeDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs every frame so the active move timer keeps counting even when no player acts;
        /// GameMgr.Instance must already exist or this throws.
        /// </summary>
        private void Update()
        {
            var game = GameMgr.Instance;
            game.UpdateLocalTurnClock();
        }
    }
}
