// Stand-in for Photon.Pun's components: MonoBehaviourPunCallbacks (registers itself for the
// callbacks while enabled), PhotonView (the id of a networked object and its creator),
// ServerSettings (the PhotonServerSettings resource) and the hidden PhotonHandler that runs the
// client from the frame loop.
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
        }

        public virtual void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps)
        {
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public int CreatorActorNr { get; internal set; }
    }

    public class ServerSettings : ScriptableObject
    {
        public AppSettings AppSettings;
    }

    /// Lives on a hidden object that survives scene loads: sends, receives and dispatches the
    /// callbacks once a frame on the main thread.
    internal sealed class PhotonHandler : MonoBehaviour
    {
        void Update()
        {
            PhotonNetwork.Service();
        }

        void OnApplicationQuit()
        {
            PhotonNetwork.CloseOnQuit();
        }
    }
}
