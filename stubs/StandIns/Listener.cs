// Part of the stand-ins: the loopback listening loop that both of them serve their connections from.
using System.Net;
using System.Net.Sockets;

namespace StandIns
{
    public static class Listener
    {
        public static void Listen(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => serve(client));
                }
            });
        }
    }
}
