/*
 * Listens on an outer endpoint. For each client it reads one header frame naming a target, checks
 * the target against the configured inner IP, connects, and copies bytes both ways until either
 * side stops. Each connection runs in its own coroutine, and failures are logged rather than
 * raised.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ET
{
    /// <summary>
    /// TCP relay for clients: the first frame (4-byte little-endian length, then UTF-8 text) names
    /// the target "ip:port", which must be on the router's inner IP; then bytes pass both ways.
    /// </summary>
    public class RouterComponent : Entity
    {
        public Socket Listener;
        public string InnerIP;
    }

    [FriendOf(typeof(RouterComponent))]
    public static class RouterComponentSystem
    {
        public class RouterComponentAwakeSystem : AwakeSystem<RouterComponent, IPEndPoint, string>
        {
            protected override void Awake(RouterComponent self, IPEndPoint outerAddress, string innerIP)
            {
                self.InnerIP = innerIP;
                self.Listener = NetServerComponentSystem.Listen(outerAddress);
                self.Accept().Coroutine();
            }
        }

        public class RouterComponentDestroySystem : DestroySystem<RouterComponent>
        {
            protected override void Destroy(RouterComponent self)
            {
                self.Listener.Close();
            }
        }

        private static async ETTask Accept(this RouterComponent self)
        {
            while (!self.IsDisposed)
            {
                Socket client = await self.Listener.AcceptAsync();
                self.Relay(client).Coroutine();
            }
        }

        private static async ETTask Relay(this RouterComponent self, Socket client)
        {
            using NetworkStream clientStream = new(client, true);
            try
            {
                byte[] length = new byte[4];
                await clientStream.ReadExactlyAsync(length);
                // A stream that ends before the header's declared byte count is read makes
                // ReadExactlyAsync throw into the catch below.
                byte[] text = new byte[BitConverter.ToInt32(length)];
                await clientStream.ReadExactlyAsync(text);
                IPEndPoint target = IPEndPoint.Parse(Encoding.UTF8.GetString(text));
                // Compared as text: the parsed address's string form must equal InnerIP exactly.
                // On refusal the return disposes the client stream, which owns the socket.
                if (target.Address.ToString() != self.InnerIP)
                {
                    Log.Warning($"router refused target {target} from {client.RemoteEndPoint}");
                    return;
                }
                using TcpClient server = new();
                await server.ConnectAsync(target);
                NetworkStream serverStream = server.GetStream();
                // WhenAny ends the relay once either direction completes or faults; leaving the
                // scope then disposes both connections, which cuts the other direction too.
                await Task.WhenAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
            }
            catch (Exception e)
            {
                Log.Debug($"router relay closed: {e.Message}");
            }
        }
    }
}
