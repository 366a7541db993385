using ChessMelee.Core;
using Photon.Realtime;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ChessMelee.Tests
{
    public class NetworkPolicyTests
    {
        private static readonly FrozenSeatAssignment Seats = new FrozenSeatAssignment(1, 2, "u-black", "u-white", 1);

        [Fact]
        public void WaitingRoomIsFoundByItsPoolFilterAndReadsAsWaiting()
        {
            RoomOptions options = PhotonMatchRoomPolicy.BuildWaitingRoomOptions("Room1", 2);
            Hashtable filter = PhotonMatchRoomPolicy.BuildWaitingFilter("Room1");
            Assert.Equal(2, options.MaxPlayers);
            Assert.True(options.PublishUserId);
            foreach (var entry in filter)
            {
                Assert.Contains((string)entry.Key, options.CustomRoomPropertiesForLobby);
                Assert.Equal(entry.Value, options.CustomRoomProperties[entry.Key]);
            }
            Assert.NotEqual(filter["match_pool"], PhotonMatchRoomPolicy.BuildWaitingFilter("Room2")["match_pool"]);
            Assert.StartsWith("Room1", PhotonMatchRoomPolicy.CreateUniqueRoomName("Room1"));
            Assert.NotEqual(PhotonMatchRoomPolicy.CreateUniqueRoomName("Room1"), PhotonMatchRoomPolicy.CreateUniqueRoomName("Room1"));

            Room room = RoomWith(options.CustomRoomProperties);
            Assert.True(PhotonMatchRoomPolicy.IsWaitingRoomForPool(room, "Room1"));
            Assert.False(PhotonMatchRoomPolicy.IsWaitingRoomForPool(room, "Room2"));
            Assert.Equal("waiting", PhotonMatchRoomPolicy.GetState(room));
            Assert.Equal(6, PhotonMatchRoomPolicy.GetProtocolVersion(room));
            Assert.Equal(0, PhotonMatchRoomPolicy.GetRematchEpoch(room));
            Assert.False(PhotonMatchRoomPolicy.IsPlayingRoom(room));
            Assert.False(PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out _));

            // A room without properties (or no room) has no state, protocol, match or seats.
            foreach (Room empty in new[] { new Room(), null })
            {
                Assert.Equal(string.Empty, PhotonMatchRoomPolicy.GetState(empty));
                Assert.Equal(0, PhotonMatchRoomPolicy.GetProtocolVersion(empty));
                Assert.Equal(string.Empty, PhotonMatchRoomPolicy.GetMatchId(empty));
                Assert.False(PhotonMatchRoomPolicy.IsWaitingRoomForPool(empty, "Room1"));
            }
        }

        [Fact]
        public void RoomStateAndFrozenSeatsReadFromRoomProperties()
        {
            var properties = new Hashtable
            {
                ["match_state"] = "playing",
                ["core_match_id"] = "m-1",
                ["rematch_epoch"] = 3,
                ["seat_version"] = 1,
                ["seat_black_actor"] = 1,
                ["seat_white_actor"] = 2,
                ["seat_black_user"] = "u-black",
                ["seat_white_user"] = "u-white"
            };
            Room room = RoomWith(properties);
            Assert.True(PhotonMatchRoomPolicy.IsPlayingRoom(room));
            Assert.False(PhotonMatchRoomPolicy.IsLoadingRematch(room));
            Assert.Equal("m-1", PhotonMatchRoomPolicy.GetMatchId(room));
            Assert.Equal(3, PhotonMatchRoomPolicy.GetRematchEpoch(room));
            Assert.True(PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out FrozenSeatAssignment seats));
            Assert.True(seats.IsValid);
            Assert.True(FrozenSeatPolicy.TryResolveTeam(seats, 2, "u-white", out Team team));
            Assert.Equal(Team.White, team);

            room.CustomProperties["match_state"] = "loading";
            Assert.True(PhotonMatchRoomPolicy.IsLoadingRematch(room));
            Assert.False(PhotonMatchRoomPolicy.IsPlayingRoom(room));

            // Seats keep their wire types: a long actor number is not a frozen seat.
            room.CustomProperties["seat_white_actor"] = 2L;
            Assert.False(PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out _));
        }

        [Fact]
        public void SeatRegistryKeepsTheFirstSetAndRefusesAnother()
        {
            var registry = new MatchSeatRegistry();
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 1, "a", "b", 1), out string error));
            Assert.NotEmpty(error);

            Assert.True(registry.TryFreeze(Seats, out error));
            Assert.True(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-white", 1), out error));
            Assert.Empty(error);

            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(2, 1, "u-white", "u-black", 1), out error));
            Assert.NotEmpty(error);
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-other", 1), out _));
            Assert.False(registry.TryFreeze(new FrozenSeatAssignment(1, 2, "u-black", "u-white", 2), out _));
            Assert.True(registry.TryFreeze(Seats, out _));
        }

        private static Room RoomWith(Hashtable properties)
        {
            var room = new Room();
            foreach (var entry in properties)
                room.CustomProperties[entry.Key] = entry.Value;
            return room;
        }

        [Theory]
        [InlineData(true, true, true, false, NetworkRecoveryState.Ready, false, false, true, false, true)]
        [InlineData(true, true, true, true, NetworkRecoveryState.Ready, false, false, true, false, false)]
        [InlineData(true, true, true, false, NetworkRecoveryState.AwaitingSnapshot, false, false, true, false, false)]
        [InlineData(true, true, true, false, NetworkRecoveryState.Ready, true, false, true, false, false)]
        [InlineData(true, true, true, false, NetworkRecoveryState.Ready, false, true, true, false, false)]
        [InlineData(true, true, true, false, NetworkRecoveryState.Ready, false, false, false, false, false)]
        [InlineData(true, true, true, false, NetworkRecoveryState.Ready, false, false, true, true, false)]
        public void InputGateOpensOnlyForAReadyAuthoritativeMatch(
            bool networkMode, bool inRoom, bool coreReady, bool finished, NetworkRecoveryState recovery,
            bool applyingSnapshot, bool awaitingResult, bool hasSnapshot, bool rematch, bool expected)
        {
            Assert.Equal(expected, NetworkInputGate.CanAct(
                networkMode, inRoom, coreReady, finished, recovery,
                applyingSnapshot, awaitingResult, hasSnapshot, rematch));
        }
    }
}
