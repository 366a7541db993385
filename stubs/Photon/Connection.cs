// Stand-in for Photon's client transport (no Photon source): one TCP connection to the relay
// on 127.0.0.1. A network thread reads frames into a queue that the frame loop drains; pings
// keep the link alive and sample the server clock; the peer's simulated lag and loss delay
// messages (a lost reliable message arrives late), and simulated connection loss drops all.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Wire
{
    internal sealed class Connection
    {
        internal struct Incoming
        {
            public double ReleaseAt;
            public object[] Message;
            /// Set when the link ended: the DisconnectCause name.
            public string Cause;
        }

        const double ResendDelaySeconds = 0.1;
        const int MaxSendAttempts = 6;
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        readonly LoadBalancingClient _client;
        readonly string _host;
        readonly int _port;
        readonly object[] _hello;
        readonly object _writeLock = new object();
        readonly object _stateLock = new object();
        readonly ConcurrentQueue<Incoming> _incoming = new ConcurrentQueue<Incoming>();
        readonly List<KeyValuePair<double, byte[]>> _delayedOut = new List<KeyValuePair<double, byte[]>>();
        readonly Random _random = new Random();
        TcpClient _tcp;
        NetworkStream _stream;
        Timer _pingTimer;
        volatile bool _closed;
        double _lastReceive;
        double _lastIncomingRelease;
        double _lastOutgoingDue;
        double _helloSentAt;

        public Connection(LoadBalancingClient client, string host, int port, object[] hello)
        {
            _client = client;
            _host = host;
            _port = port;
            _hello = hello;
            _lastReceive = Now;
        }

        public static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        /// Seconds since anything arrived.
        public double Silence
        {
            get { lock (_stateLock) return Now - _lastReceive; }
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "photon-receive" }.Start();
        }

        public bool TryDequeue(double now, out Incoming item)
        {
            if (_incoming.TryPeek(out item) && item.ReleaseAt <= now)
                return _incoming.TryDequeue(out item);
            return false;
        }

        public void Send(object[] message)
        {
            byte[] frame = Frames.Encode(message);
            if (_closed || _client.IsLossSimulated)
                return;
            PhotonPeer peer = _client.LoadBalancingPeer;
            NetworkSimulationSetCopy sim = Simulation();
            if (!peer.IsSimulationEnabled || (sim.OutLag <= 0 && sim.OutLoss <= 0))
            {
                Flush(Now);
                if (_delayedOut.Count == 0)
                {
                    Write(frame);
                    return;
                }
            }
            double delay;
            if (!SimulatedDelay(sim.OutLag, sim.OutLoss, out delay))
                return;
            double due = Math.Max(_lastOutgoingDue, Now + delay);
            _lastOutgoingDue = due;
            _delayedOut.Add(new KeyValuePair<double, byte[]>(due, frame));
        }

        /// Writes the delayed outgoing frames whose time has come.
        public void Flush(double now)
        {
            while (_delayedOut.Count > 0 && _delayedOut[0].Key <= now)
            {
                byte[] frame = _delayedOut[0].Value;
                _delayedOut.RemoveAt(0);
                if (!_client.IsLossSimulated)
                    Write(frame);
            }
        }

        public void Close()
        {
            _closed = true;
            if (_pingTimer != null)
                _pingTimer.Dispose();
            try { if (_tcp != null) _tcp.Close(); } catch (Exception) { }
        }

        void Run()
        {
            string cause = "DisconnectByServerReasonUnknown";
            try
            {
                _tcp = new TcpClient();
                _tcp.NoDelay = true;
                // This is a blocking TCP connect to the host and port the caller gives. Photon's
                // own client library also looks up a name server and can use UDP, but there is no
                // such step here.
                _tcp.Connect(_host, _port);
                _stream = _tcp.GetStream();
            }
            catch (Exception)
            {
                if (!_closed)
                    _incoming.Enqueue(new Incoming { ReleaseAt = 0, Cause = "ExceptionOnConnect" });
                return;
            }
            if (_closed)
            {
                Close();
                return;
            }

            try
            {
                lock (_stateLock)
                    _lastReceive = Now;
                _helloSentAt = Now;
                Write(Frames.Encode(_hello));
                _pingTimer = new Timer(_ => Ping(), null, 1000, 1000);
                while (true)
                {
                    object[] message = Frames.Read(_stream);
                    if (message == null)
                        break;
                    if (_client.IsLossSimulated)
                        continue;
                    double now = Now;
                    lock (_stateLock)
                        _lastReceive = now;
                    byte code = (byte)message[0];
                    if (code == Msg.Pong)
                    {
                        Photon.Pun.PhotonNetwork.SampleServerTime((double)message[1], (double)message[2], now);
                        continue;
                    }
                    if (code == Msg.Welcome)
                        Photon.Pun.PhotonNetwork.SampleServerTime(_helloSentAt, (double)message[2], now);

                    double release = now;
                    NetworkSimulationSetCopy sim = Simulation();
                    if (_client.LoadBalancingPeer.IsSimulationEnabled)
                    {
                        double delay;
                        if (!SimulatedDelay(sim.InLag, sim.InLoss, out delay))
                            continue;
                        release = Math.Max(_lastIncomingRelease, now + delay);
                    }
                    _lastIncomingRelease = release;
                    _incoming.Enqueue(new Incoming { ReleaseAt = release, Message = message });
                }
            }
            catch (Exception)
            {
                cause = "ReceiveException";
            }
            // Under simulated loss the end goes unseen; the client's timeout reports it.
            if (!_closed && !_client.IsLossSimulated)
                _incoming.Enqueue(new Incoming { ReleaseAt = 0, Cause = cause });
        }

        void Ping()
        {
            if (_closed || _client.IsLossSimulated)
                return;
            Write(Frames.Encode(new object[] { Msg.Ping, Now }));
        }

        void Write(byte[] frame)
        {
            try
            {
                lock (_writeLock)
                    _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                // A broken link shows on the receiving side.
            }
        }

        struct NetworkSimulationSetCopy
        {
            public int InLag;
            public int OutLag;
            public int InLoss;
            public int OutLoss;
        }

        NetworkSimulationSetCopy Simulation()
        {
            ExitGames.Client.Photon.NetworkSimulationSet s = _client.LoadBalancingPeer.NetworkSimulationSettings;
            return new NetworkSimulationSetCopy
            {
                InLag = s.IncomingLag,
                OutLag = s.OutgoingLag,
                InLoss = s.IncomingLossPercentage,
                OutLoss = s.OutgoingLossPercentage,
            };
        }

        /// The delay of one reliable message: the lag plus a resend for each loss; false when
        /// every attempt was lost.
        bool SimulatedDelay(int lagMs, int lossPercent, out double delay)
        {
            delay = Math.Max(0, lagMs) / 1000.0;
            lock (_random)
            {
                for (int attempt = 0; attempt < MaxSendAttempts; attempt++)
                {
                    if (_random.Next(100) >= lossPercent)
                        return true;
                    delay += ResendDelaySeconds;
                }
            }
            return false;
        }
    }
}
