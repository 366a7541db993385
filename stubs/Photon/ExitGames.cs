// Stand-in for ExitGames.Client.Photon (Photon's client library): EventData, SendOptions,
// PhotonPeer and its NetworkSimulationSet (lag and loss that the test harness sets).
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
        public int Sender { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }

    /// Lag in milliseconds and loss in percent. A lost reliable message is sent again later, so
    /// loss shows as extra delay.
    public class NetworkSimulationSet
    {
        public int IncomingLag { get; set; }
        public int OutgoingLag { get; set; }
        public int IncomingLossPercentage { get; set; }
        public int OutgoingLossPercentage { get; set; }
    }

    public class PhotonPeer
    {
        readonly NetworkSimulationSet _simulation = new NetworkSimulationSet();

        public bool IsSimulationEnabled { get; set; }

        public NetworkSimulationSet NetworkSimulationSettings
        {
            get { return _simulation; }
        }
    }
}
