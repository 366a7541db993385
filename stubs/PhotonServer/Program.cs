// Stand-in for the Photon cloud: starts the relay on 127.0.0.1 at the port given on the
// command line (`dotnet run --project stubs/PhotonServer -- PORT`; 0 picks a free port) and
// prints a ready line with the port once it listens.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PhotonServer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            int port = 5055;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: PhotonServer PORT");
                return 2;
            }

            var relay = new Relay();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("PhotonServer ready on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            new Thread(relay.TickLoop) { IsBackground = true, Name = "relay-tick" }.Start();
            while (true)
                relay.Accept(listener.AcceptTcpClient());
        }
    }
}
