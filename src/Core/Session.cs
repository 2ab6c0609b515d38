/*
 * TCP sessions and the components that create them. A session reads length-prefixed frames in a
 * loop, decodes each one and publishes it as a read event on the root scene. It sends encoded
 * frames synchronously and matches replies to calls by RpcId. Listeners turn each accepted socket
 * into a session child; client sessions get a component that closes them after 5 s, and
 * NetInnerComponent keeps one dialled session per other process. Read, Accept and CloseLater
 * capture InstanceId first and act only while it is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ET
{
    public class Session : Entity
    {
        public IPEndPoint RemoteAddress;
        public Socket Socket;
        // Inner sessions link processes and carry an actor id in each frame.
        public bool Inner;
        /// <summary>
        /// Last id handed out by Call, so the first call uses 1.
        /// </summary>
        public int RpcId;
        /// <summary>
        /// Pending calls by RpcId; OnResponse removes one when its reply arrives and Destroy
        /// empties the map on dispose.
        /// </summary>
        public Dictionary<int, ETTask<IResponse>> Requests = new();
    }

    [FriendOf(typeof(Session))]
    public static class SessionSystem
    {
        public class SessionAwakeSystem : AwakeSystem<Session, Socket, bool>
        {
            protected override void Awake(Session self, Socket socket, bool inner)
            {
                self.Socket = socket;
                self.Inner = inner;
                self.RemoteAddress = (IPEndPoint)socket.RemoteEndPoint;
                if (!inner)
                {
                    // Only client sessions get the close timer; inner sessions stay open.
                    self.AddComponent<SessionAcceptTimeoutComponent>();
                }
                self.Read().Coroutine();
            }
        }

        public class SessionDestroySystem : DestroySystem<Session>
        {
            protected override void Destroy(Session self)
            {
                self.Socket.Close();
                foreach (ETTask<IResponse> task in self.Requests.Values)
                {
                    // Each waiting Call then throws instead of waiting forever.
                    task.SetException(new Exception($"session disposed: {self.RemoteAddress}"));
                }
                self.Requests.Clear();
            }
        }

        private static async ETTask Read(this Session self)
        {
            long instanceId = self.InstanceId;
            NetworkStream stream = new(self.Socket);
            byte[] length = new byte[4];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(length);
                    // The prefix is the body length Encode wrote, e.g. 12 for an outer frame with
                    // 10 bytes of JSON.
                    byte[] body = new byte[BitConverter.ToInt32(length)];
                    await stream.ReadExactlyAsync(body);
                    // If the session was disposed during the read, the frame is dropped and the
                    // loop ends without disposing again.
                    if (self.InstanceId != instanceId)
                    {
                        return;
                    }
                    (long actorId, object message) = MessageSerializer.Decode(body, self.Inner);
                    // Inner frames pass on only the actor id; client frames pass the session so
                    // handlers can reply on it.
                    if (self.Inner)
                    {
                        EventSystem.Instance.Publish(Root.Instance.Scene, new NetInnerComponentOnRead { ActorId = actorId, Message = message });
                    }
                    else
                    {
                        EventSystem.Instance.Publish(Root.Instance.Scene, new NetServerComponentOnRead { Session = self, Message = message });
                    }
                }
            }
            catch (Exception e)
            {
                // Remote close, early end of stream, unknown opcode or bad JSON all end the loop
                // here and are logged at debug level only.
                Log.Debug($"session closed: {self.RemoteAddress} {e.Message}");
            }
            if (self.InstanceId == instanceId)
            {
                self.Dispose();
            }
        }

        public static void Send(this Session self, IMessage message)
        {
            // Actor id 0, which Encode drops on client sessions and writes as 0 on inner ones.
            self.Send(0, message);
        }

        public static void Send(this Session self, long actorId, IMessage message)
        {
            // Sends on a disposed session are dropped without error.
            if (self.IsDisposed)
            {
                return;
            }
            try
            {
                self.Socket.Send(MessageSerializer.Encode(actorId, message, self.Inner));
            }
            catch (Exception e)
            {
                Log.Debug($"session send failed: {self.RemoteAddress} {e.Message}");
                // Disposing on failure also fails every pending Call through Destroy.
                self.Dispose();
            }
        }

        public static void OnResponse(this Session self, IResponse response)
        {
            // A reply whose RpcId is unknown or already answered is ignored.
            if (self.Requests.Remove(response.RpcId, out ETTask<IResponse> task))
            {
                task.SetResult(response);
            }
        }

        public static async ETTask<IResponse> Call(this Session self, IRequest request)
        {
            request.RpcId = ++self.RpcId;
            ETTask<IResponse> task = ETTask<IResponse>.Create();
            // Registered before sending so that the reply can be matched; if Send fails, the
            // dispose sets this task's exception and the await below throws.
            self.Requests.Add(request.RpcId, task);
            self.Send(request);
            return await task;
        }
    }

    public class NetServerComponent : Entity
    {
        public Socket Listener;
    }

    [FriendOf(typeof(NetServerComponent))]
    public static class NetServerComponentSystem
    {
        public class NetServerComponentAwakeSystem : AwakeSystem<NetServerComponent, IPEndPoint>
        {
            protected override void Awake(NetServerComponent self, IPEndPoint address)
            {
                self.Listener = Listen(address);
                self.Accept(false).Coroutine();
            }
        }

        public class NetServerComponentDestroySystem : DestroySystem<NetServerComponent>
        {
            protected override void Destroy(NetServerComponent self)
            {
                self.Listener.Close();
            }
        }

        public static Socket Listen(IPEndPoint address)
        {
            Socket listener = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(address);
            listener.Listen();
            Log.Info($"listening on {address}");
            return listener;
        }

        /// <summary>
        /// Each connection becomes a session child of the listening entity; a client session is
        /// closed after 5 s unless a handler removes its SessionAcceptTimeoutComponent.
        /// </summary>
        public static async ETTask Accept(this Entity self, Socket listener, bool inner)
        {
            long instanceId = self.InstanceId;
            while (true)
            {
                Socket socket = await listener.AcceptAsync();
                // If the listening entity was disposed while waiting, the new socket is closed and
                // the loop stops.
                if (self.InstanceId != instanceId)
                {
                    socket.Close();
                    return;
                }
                self.AddChild<Session, Socket, bool>(socket, inner);
            }
        }

        private static ETTask Accept(this NetServerComponent self, bool inner) => self.Accept(self.Listener, inner);
    }

    public class SessionAcceptTimeoutComponent : Entity
    {
    }

    public static class SessionAcceptTimeoutComponentSystem
    {
        public class SessionAcceptTimeoutComponentAwakeSystem : AwakeSystem<SessionAcceptTimeoutComponent>
        {
            protected override void Awake(SessionAcceptTimeoutComponent self)
            {
                self.CloseLater().Coroutine();
            }
        }

        private static async ETTask CloseLater(this SessionAcceptTimeoutComponent self)
        {
            long instanceId = self.InstanceId;
            await TimerComponent.Instance.WaitAsync(5000);
            if (self.InstanceId == instanceId)
            {
                // Parent is the session the component was added to.
                self.Parent.Dispose();
            }
        }
    }

    public class NetInnerComponent : Entity
    {
        public static NetInnerComponent Instance { get; set; }

        public Socket Listener;
        public Dictionary<int, Session> Sessions = new();
    }

    [FriendOf(typeof(NetInnerComponent))]
    public static class NetInnerComponentSystem
    {
        public class NetInnerComponentAwakeSystem : AwakeSystem<NetInnerComponent>
        {
            protected override void Awake(NetInnerComponent self)
            {
                // Set here and cleared in Destroy, so it is non-null only while a component is
                // alive.
                NetInnerComponent.Instance = self;
                // Listens on the InnerIP and InnerPort configured for this process's own number.
                StartProcessConfig config = StartProcessConfigCategory.Instance.Get(Options.Instance.Process);
                self.Listener = NetServerComponentSystem.Listen(new IPEndPoint(IPAddress.Parse(config.InnerIP), config.InnerPort));
                self.Accept(self.Listener, true).Coroutine();
            }
        }

        public class NetInnerComponentDestroySystem : DestroySystem<NetInnerComponent>
        {
            protected override void Destroy(NetInnerComponent self)
            {
                NetInnerComponent.Instance = null;
                self.Listener.Close();
            }
        }

        /// <summary>
        /// The session to another process, connected on first use.
        /// </summary>
        public static Session Get(this NetInnerComponent self, int process)
        {
            // A cached session is reused until it is disposed; after that, a freshly dialled one
            // replaces it in the map.
            if (self.Sessions.TryGetValue(process, out Session session) && !session.IsDisposed)
            {
                return session;
            }
            StartProcessConfig config = StartProcessConfigCategory.Instance.Get(process);
            Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
            // Connects synchronously, blocking the caller; if it fails, the exception reaches the
            // caller and nothing is cached.
            socket.Connect(IPAddress.Parse(config.InnerIP), config.InnerPort);
            // Only sessions dialled here go into Sessions; sessions accepted by the inner listener
            // are not cached.
            session = self.AddChild<Session, Socket, bool>(socket, true);
            self.Sessions[process] = session;
            return session;
        }

        public static void HandleMessage(this NetInnerComponent self, long actorId, object message)
        {
            // Publishes the same event that an inner session's Read loop does.
            EventSystem.Instance.Publish(Root.Instance.Scene, new NetInnerComponentOnRead { ActorId = actorId, Message = message });
        }
    }
}
