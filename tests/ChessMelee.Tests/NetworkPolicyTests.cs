/*
 * Exercises the network policy helpers without any connection: the Photon room options and lobby
 * filter of a matchmaking pool, frozen seats read back from room properties, the seat registry's
 * accept-or-refuse rule, and the input gate. Rooms are built in memory by copying a Hashtable into
 * a new Room's custom properties.
 */
using ChessMelee.Core;
using Photon.Realtime;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ChessMelee.Tests
{
    public class NetworkPolicyTests
    {
        /// <summary>
        /// The registry test later offers a separately built assignment with these same arguments,
        /// and it is accepted as a match.
        /// </summary>
        private static readonly FrozenSeatAssignment Seats = new FrozenSeatAssignment(1, 2, "u-black", "u-white", 1);

        [Fact]
        public void PoolFilterFindsOnlyThePoolsWaitingRoomAndSeatsKeepTheirWireTypes()
        {
            RoomOptions options = PhotonMatchRoomPolicy.BuildWaitingRoomOptions("Room1", 2);
            // Matchmaking's filter matches the lobby properties of its own pool's waiting room, not another pool's.
            foreach (var entry in PhotonMatchRoomPolicy.BuildWaitingFilter("Room1"))
            {
                Assert.Contains((string)entry.Key, options.CustomRoomPropertiesForLobby);
                Assert.Equal(entry.Value, options.CustomRoomProperties[entry.Key]);
            }
            // The pool name reaches the filter: the match_pool entries for Room1 and Room2 differ,
            // so one pool's search does not return the other pool's room.
            Assert.NotEqual(PhotonMatchRoomPolicy.BuildWaitingFilter("Room1")["match_pool"], PhotonMatchRoomPolicy.BuildWaitingFilter("Room2")["match_pool"]);
            Room waiting = RoomWith(options.CustomRoomProperties);
            Assert.True(PhotonMatchRoomPolicy.IsWaitingRoomForPool(waiting, "Room1"));
            Assert.False(PhotonMatchRoomPolicy.IsWaitingRoomForPool(waiting, "Room2"));

            Room room = RoomWith(new Hashtable
            {
                ["seat_version"] = 1, ["seat_black_actor"] = 1, ["seat_white_actor"] = 2,
                ["seat_black_user"] = "u-black", ["seat_white_user"] = "u-white"
            });
            Assert.True(PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out FrozenSeatAssignment seats));
            Assert.True(FrozenSeatPolicy.TryResolveTeam(seats, 2, "u-white", out Team team));
            Assert.Equal(Team.White, team);
            // A long actor number is not a frozen seat.
            room.CustomProperties["seat_white_actor"] = 2L;
            Assert.False(PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out _));
        }

        [Fact]
        public void SeatRegistryKeepsTheFirstSetAndRefusesAnother()
        {
            var registry = new MatchSeatRegistry();
            // Both actor numbers are 1 here, and even an empty registry refuses this set with a
            // non-empty error.
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 1, "a", "b", 1), out string error));
            Assert.NotEmpty(error);

            Assert.True(registry.TryFreeze(Seats, out error));
            // A separately built assignment with the same values is accepted again and leaves the
            // error empty.
            Assert.True(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-white", 1), out error));
            Assert.Empty(error);

            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(2, 1, "u-white", "u-black", 1), out error));
            Assert.NotEmpty(error);
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-other", 1), out _));
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-white", 2), out _));
            // None of the refusals above replaced the first set, so it is still accepted.
            Assert.True(registry.TryFreeze(Seats, out _));
        }

        private static Room RoomWith(Hashtable properties)
        {
            var room = new Room();
            foreach (var entry in properties)
                room.CustomProperties[entry.Key] = entry.Value;
            return room;
        }

        [Fact]
        public void EachFreezeFlagShutsTheInputGate()
        {
            // The first call is the accepted baseline. Each later call changes one argument from
            // it (the recovery state, or the sixth, seventh or ninth boolean) and is refused.
            Assert.True(NetworkInputGate.CanAct(true, true, true, false, NetworkRecoveryState.Ready, false, false, true, false));
            Assert.False(NetworkInputGate.CanAct(true, true, true, false, NetworkRecoveryState.AwaitingSnapshot, false, false, true, false));
            Assert.False(NetworkInputGate.CanAct(true, true, true, false, NetworkRecoveryState.Ready, true, false, true, false));
            Assert.False(NetworkInputGate.CanAct(true, true, true, false, NetworkRecoveryState.Ready, false, true, true, false));
            Assert.False(NetworkInputGate.CanAct(true, true, true, false, NetworkRecoveryState.Ready, false, false, true, true));
        }
    }
}
