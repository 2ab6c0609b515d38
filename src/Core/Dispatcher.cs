/*
 * Routes network and actor messages to handler classes and tracks actor calls that are waiting for
 * replies. At Awake, each dispatcher asks HandlerRegistry to create every type carrying its
 * attribute and to index it by message type, together with the scene type named in the attribute.
 * Dispatch then picks the handlers for the message's runtime type and the receiving scene's type.
 * ActorMessageSenderComponent sends to the local or a remote process according to the process part
 * of the actor id. It matches responses to pending calls by RpcId, and a timer completes each call
 * with a timeout error if no response came first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ET
{
    public class MessageHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public MessageHandlerAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public class ActorMessageHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public ActorMessageHandlerAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public interface IMHandler
    {
        ETTask Handle(Session session, object message);
        Type GetMessageType();
    }

    public abstract class AMRpcHandler<Request, Response> : IMHandler where Request : class, IRequest where Response : class, IResponse, new()
    {
        /// <summary>
        /// Run fills in the response and calls reply when it is ready, which may be after several
        /// awaits.
        /// </summary>
        protected abstract ETTask Run(Session session, Request request, Response response, Action reply);

        public async ETTask Handle(Session session, object message)
        {
            Request request = (Request)message;
            Response response = new();
            // Saved so Reply can tell whether the session is still the same live one; a disposed
            // session has InstanceId 0, so its response is dropped instead of sent.
            long instanceId = session.InstanceId;
            void Reply()
            {
                // RpcId is copied at reply time so the client can match this response to its
                // request.
                response.RpcId = request.RpcId;
                if (session.InstanceId == instanceId)
                {
                    session.Send(response);
                }
            }

            try
            {
                await this.Run(session, request, response, Reply);
            }
            catch (Exception e)
            {
                Log.Error(e);
                // On an exception, the same response object goes back with ERR_RpcFail and the
                // exception text, so the client's call still completes.
                response.Error = ErrorCode.ERR_RpcFail;
                response.Message = e.ToString();
                Reply();
            }
        }

        public Type GetMessageType() => typeof(Request);
    }

    public interface IMActorHandler
    {
        ETTask Handle(Entity entity, object actorMessage, Action<IActorResponse> reply);
        Type GetRequestType();
        Type GetResponseType();
    }

    public abstract class AMActorHandler<E, Message> : IMActorHandler where E : Entity where Message : class, IActorMessage
    {
        protected abstract ETTask Run(E entity, Message message);

        public async ETTask Handle(Entity entity, object actorMessage, Action<IActorResponse> reply)
        {
            // Handles one-way messages: Run gets only the entity and the message.
            await this.Run((E)entity, (Message)actorMessage);
        }

        public Type GetRequestType() => typeof(Message);

        public Type GetResponseType() => typeof(ActorResponse);
    }

    /// <summary>
    /// Handlers of one attribute kind by message type, each for one scene type.
    /// </summary>
    public static class HandlerRegistry
    {
        public static Dictionary<Type, List<(SceneType, T)>> Load<T, A>(Func<A, SceneType> sceneType, Func<T, Type> messageType) where A : BaseAttribute
        {
            Dictionary<Type, List<(SceneType, T)>> handlers = new();
            // EventSystem.GetTypes gives the types that carry A, and each gets exactly one
            // instance through its parameterless constructor.
            foreach (Type type in EventSystem.Instance.GetTypes(typeof(A)))
            {
                T handler = (T)Activator.CreateInstance(type);
                if (!handlers.TryGetValue(messageType(handler), out var list))
                {
                    // Several handlers may share a message type, for different scene types or for
                    // the same one.
                    handlers[messageType(handler)] = list = new List<(SceneType, T)>();
                }
                // The scene type is read from the handler type's own attribute of kind A.
                list.Add((sceneType(type.GetCustomAttribute<A>()), handler));
            }
            return handlers;
        }

        public static IEnumerable<T> Get<T>(Dictionary<Type, List<(SceneType, T)>> handlers, Type messageType, SceneType sceneType)
        {
            // Matching uses the exact runtime type, so a handler registered for a base type does
            // not receive a subclass; a message with handlers for two scene types gets only the
            // one matching the receiving scene.
            List<T> found = handlers.GetValueOrDefault(messageType)?.Where(h => h.Item1 == sceneType).Select(h => h.Item2).ToList() ?? new List<T>();
            if (found.Count == 0)
            {
                // An empty result is logged but still returned, so the caller's loop simply runs
                // zero times.
                Log.Error($"no handler: {messageType.Name} in {sceneType}");
            }
            return found;
        }
    }

    public class MessageDispatcherComponent : Entity
    {
        public static MessageDispatcherComponent Instance { get; set; }

        public Dictionary<Type, List<(SceneType, IMHandler)>> Handlers;
    }

    [FriendOf(typeof(MessageDispatcherComponent))]
    public static class MessageDispatcherComponentSystem
    {
        public class MessageDispatcherComponentAwakeSystem : AwakeSystem<MessageDispatcherComponent>
        {
            protected override void Awake(MessageDispatcherComponent self)
            {
                MessageDispatcherComponent.Instance = self;
                // Keyed by each handler's Request type.
                self.Handlers = HandlerRegistry.Load<IMHandler, MessageHandlerAttribute>(a => a.SceneType, h => h.GetMessageType());
            }
        }

        public static void Handle(this MessageDispatcherComponent self, Session session, object message)
        {
            // Handlers are started without being awaited: each runs up to its first incomplete
            // await before the next one starts, and its errors are logged through Coroutine.
            foreach (IMHandler handler in HandlerRegistry.Get(self.Handlers, message.GetType(), session.DomainScene().SceneType))
            {
                handler.Handle(session, message).Coroutine();
            }
        }
    }

    public class ActorMessageDispatcherComponent : Entity
    {
        public static ActorMessageDispatcherComponent Instance { get; set; }

        public Dictionary<Type, List<(SceneType, IMActorHandler)>> Handlers;
    }

    [FriendOf(typeof(ActorMessageDispatcherComponent))]
    public static class ActorMessageDispatcherComponentSystem
    {
        public class ActorMessageDispatcherComponentAwakeSystem : AwakeSystem<ActorMessageDispatcherComponent>
        {
            protected override void Awake(ActorMessageDispatcherComponent self)
            {
                ActorMessageDispatcherComponent.Instance = self;
                // Keyed by each handler's request message type.
                self.Handlers = HandlerRegistry.Load<IMActorHandler, ActorMessageHandlerAttribute>(a => a.SceneType, h => h.GetRequestType());
            }
        }

        public static async ETTask Handle(this ActorMessageDispatcherComponent self, Entity actor, object message, Action<IActorResponse> reply)
        {
            foreach (IMActorHandler handler in HandlerRegistry.Get(self.Handlers, message.GetType(), actor.DomainScene().SceneType))
            {
                // Actor handlers are awaited in turn, so the second starts only after the first
                // has finished.
                await handler.Handle(actor, message, reply);
            }
        }

        public static ETTask Handle(this ActorMessageDispatcherComponent self, Entity actor, object message)
        {
            // For messages that need no reply, a null callback is passed on to each handler.
            return self.Handle(actor, message, null);
        }
    }

    public enum MailboxType
    {
        OrderedMessage,
        UnOrderedMessage,
        GateSession,
    }

    public class MailBoxComponent : Entity
    {
        public MailboxType MailboxType;
    }

    [FriendOf(typeof(MailBoxComponent))]
    public static class MailBoxComponentSystem
    {
        public class MailBoxComponentAwakeSystem : AwakeSystem<MailBoxComponent, MailboxType>
        {
            protected override void Awake(MailBoxComponent self, MailboxType mailboxType)
            {
                self.MailboxType = mailboxType;
            }
        }
    }

    public class ActorMessageSenderComponent : Entity
    {
        public static ActorMessageSenderComponent Instance { get; set; }

        /// <summary>
        /// Holds the last RpcId handed out.
        /// </summary>
        public int RpcId;
        /// <summary>
        /// Pending calls by RpcId; an entry leaves on its response or on its timeout, whichever
        /// comes first.
        /// </summary>
        public Dictionary<int, ETTask<IActorResponse>> Requests = new();
    }

    [FriendOf(typeof(ActorMessageSenderComponent))]
    public static class ActorMessageSenderComponentSystem
    {
        public const long CallTimeout = 40 * 1000;

        public class ActorMessageSenderComponentAwakeSystem : AwakeSystem<ActorMessageSenderComponent>
        {
            protected override void Awake(ActorMessageSenderComponent self)
            {
                ActorMessageSenderComponent.Instance = self;
            }
        }

        /// <summary>
        /// To another process the actor id goes with this process in place of the target's, so the
        /// receiver knows where to reply.
        /// </summary>
        public static void Send(this ActorMessageSenderComponent self, long actorId, IMessage message)
        {
            InstanceIdStruct instanceIdStruct = new(actorId);
            // For an actor in this process, the message is delivered in place through
            // NetInnerComponent.HandleMessage with the actor id unchanged.
            if (instanceIdStruct.Process == Options.Instance.Process)
            {
                NetInnerComponent.Instance.HandleMessage(actorId, message);
                return;
            }
            int process = instanceIdStruct.Process;
            // Only the Process field is replaced: an actor in process 3 messaged from process 1
            // goes over the connection to process 3 with Process set to 1 and the rest of the id
            // kept.
            instanceIdStruct.Process = Options.Instance.Process;
            NetInnerComponent.Instance.Get(process).Send(instanceIdStruct.ToLong(), message);
        }

        public static async ETTask<IActorResponse> Call(this ActorMessageSenderComponent self, long actorId, IActorRequest request)
        {
            // Pre-increment: with RpcId at 5, this call gets 6, and the first call ever gets 1.
            request.RpcId = ++self.RpcId;
            ETTask<IActorResponse> task = ETTask<IActorResponse>.Create();
            // The task is registered before sending, so a response handled in the same turn still
            // finds it.
            self.Requests.Add(request.RpcId, task);
            self.Send(actorId, request);
            // The timer starts after Send and nothing in this code cancels it; when it fires after
            // a reply has arrived, RunMessage finds no entry and does nothing.
            self.Timeout(request).Coroutine();
            return await task;
        }

        private static async ETTask Timeout(this ActorMessageSenderComponent self, IActorRequest request)
        {
            await TimerComponent.Instance.WaitAsync(CallTimeout);
            // RunMessage does not read its actorId argument, so 0 is passed.
            self.RunMessage(0, request.CreateResponse(ErrorCode.ERR_ActorTimeout));
        }

        public static void RunMessage(this ActorMessageSenderComponent self, long actorId, IActorResponse response)
        {
            // Removing the entry before completing it gives each call a single result, because
            // whichever of response and timeout arrives second finds nothing.
            if (self.Requests.Remove(response.RpcId, out ETTask<IActorResponse> task))
            {
                task.SetResult(response);
            }
        }
    }
}
