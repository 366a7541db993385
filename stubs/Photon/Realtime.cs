// Stand-in for Photon.Realtime (Photon's LoadBalancing API): the room, player and option types
// of the PUN client, and LoadBalancingClient with its peer and SimulateConnectionLoss.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        DnsExceptionOnConnect,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByServerReasonUnknown,
        InvalidAuthentication,
        CustomAuthenticationFailed,
        AuthenticationTicketExpired,
        MaxCcuReached,
        InvalidRegion,
        OperationNotAllowedInCurrentState,
        DisconnectByClientLogic,
        DisconnectByOperationLimit,
        DisconnectByDisconnectMessage,
        ApplicationQuit,
        SendException,
        ReceiveException,
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    /// <summary>
    /// Only FillRoom exists in this stub; Photon's MatchmakingMode also offers SerialMatching and
    /// RandomMatching.
    /// </summary>
    public enum MatchmakingMode : byte
    {
        FillRoom = 0,
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class AuthenticationValues
    {
        public AuthenticationValues()
        {
        }

        public AuthenticationValues(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
    }

    [Serializable]
    public class AppSettings
    {
        public string AppIdRealtime;
        /// The relay's host (127.0.0.1).
        public string Server;
        /// The relay's port; CHESSMELEE_PHOTON_PORT or the command-line argument -photonPort override it.
        public int Port;
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool PublishUserId;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public class Player
    {
        internal Room room;

        internal Player(int actorNumber, string userId)
        {
            ActorNumber = actorNumber;
            UserId = userId;
            CustomProperties = new Hashtable();
        }

        public int ActorNumber { get; internal set; }
        public string UserId { get; internal set; }
        public bool IsInactive { get; internal set; }
        public Hashtable CustomProperties { get; internal set; }

        /// In a room the change goes through the relay and reaches every client (this one too)
        /// when the expected values still hold; outside a room the local player keeps it locally.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, object webFlags = null)
        {
            if (propertiesToSet == null)
                return false;
            if (room != null && room == PhotonNetwork.CurrentRoom && PhotonNetwork.InRoom)
                return PhotonNetwork.SendSetProperties(ActorNumber, propertiesToSet, expectedValues);
            if (this != PhotonNetwork.LocalPlayer)
                return false;
            PhotonNetwork.MergeProperties(CustomProperties, propertiesToSet);
            return true;
        }
    }

    public class RoomInfo
    {
        internal string name;
        internal int maxPlayers;
        internal bool isOpen = true;
        internal bool isVisible = true;
        internal readonly Hashtable customProperties = new Hashtable();

        public string Name
        {
            get { return name; }
        }

        public Hashtable CustomProperties
        {
            get { return customProperties; }
        }

        public int MaxPlayers
        {
            get { return maxPlayers; }
        }

        public bool IsOpen
        {
            get { return isOpen; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
        }

        public int PlayerCount
        {
            get { return CountPlayers(); }
        }

        /// <summary>
        /// Without the Room override, this stub always counts 0 players. Photon's RoomInfo instead
        /// reports the player count that the lobby's room list sent.
        /// </summary>
        internal virtual int CountPlayers()
        {
            return 0;
        }
    }

    public class Room : RoomInfo
    {
        internal int playerTtl;
        internal int emptyRoomTtl;
        internal bool publishUserId;
        internal string[] lobbyProperties = new string[0];
        internal string scene;
        internal int masterClientId;
        readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();

        /// Every actor of the room, inactive ones too, by actor number.
        public Dictionary<int, Player> Players
        {
            get { return _players; }
        }

        public new int MaxPlayers
        {
            get { return maxPlayers; }
            set { if (value != maxPlayers) { maxPlayers = value; SendFlag("MaxPlayers", value); } }
        }

        public new bool IsOpen
        {
            get { return isOpen; }
            set { if (value != isOpen) { isOpen = value; SendFlag("IsOpen", value); } }
        }

        public new bool IsVisible
        {
            get { return isVisible; }
            set { if (value != isVisible) { isVisible = value; SendFlag("IsVisible", value); } }
        }

        public int PlayerTtl
        {
            get { return playerTtl; }
            set { if (value != playerTtl) { playerTtl = value; SendFlag("PlayerTtl", value); } }
        }

        public int EmptyRoomTtl
        {
            get { return emptyRoomTtl; }
            set { if (value != emptyRoomTtl) { emptyRoomTtl = value; SendFlag("EmptyRoomTtl", value); } }
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
        {
            if (propertiesToSet == null || this != PhotonNetwork.CurrentRoom || !PhotonNetwork.InRoom)
                return false;
            return PhotonNetwork.SendSetProperties(0, propertiesToSet, expectedProperties);
        }

        internal override int CountPlayers()
        {
            return _players.Count;
        }

        void SendFlag(string key, object value)
        {
            if (this == PhotonNetwork.CurrentRoom && PhotonNetwork.InRoom)
                PhotonNetwork.SendRoomFlags(new Hashtable { [key] = value });
        }
    }

    public class LoadBalancingPeer : PhotonPeer
    {
    }

    public class LoadBalancingClient
    {
        readonly LoadBalancingPeer _peer = new LoadBalancingPeer();
        volatile bool _lossSimulated;

        public LoadBalancingPeer LoadBalancingPeer
        {
            get { return _peer; }
        }

        internal bool IsLossSimulated
        {
            get { return _lossSimulated; }
        }

        /// While on, nothing is sent or received, so the connection runs into a timeout
        /// (DisconnectCause.ClientTimeout) as a lost network would.
        public void SimulateConnectionLoss(bool simulateTimeout)
        {
            _lossSimulated = simulateTimeout;
        }
    }
}
