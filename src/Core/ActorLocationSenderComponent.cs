/*
 * Sends actor messages to an entity known only by its id. A per-id ActorLocationSender child holds
 * the actor instance id looked up in the Location scene's LocationComponent, along with its last
 * use time. Send and Call both refresh that lookup on every use through GetSender and then hand
 * off to ActorMessageSenderComponent. Check disposes senders that have been idle for longer than
 * SenderTimeout.
 */
using System.Collections.Generic;
using System.Linq;

namespace ET
{
    public class ActorLocationSender : Entity
    {
        public long ActorId;
        public long LastSendOrRecvTime;
        public int Error;
    }

    public class ActorLocationSenderComponent : Entity
    {
        public static ActorLocationSenderComponent Instance { get; set; }

        public long CheckTimer;
    }

    /// <summary>
    /// Sends to an entity by its id: the Location scene's LocationComponent gives the instance id.
    /// </summary>
    [FriendOf(typeof(ActorLocationSender))]
    public static class ActorLocationSenderComponentSystem
    {
        /// <summary>
        /// One minute in milliseconds; a sender last used at 100000 is disposed by the first Check
        /// run after 160000.
        /// </summary>
        public const long SenderTimeout = 60 * 1000;

        public static void Check(this ActorLocationSenderComponent self)
        {
            long now = TimeHelper.ServerNow();
            // ToArray copies the children first, because Dispose removes each sender from Children
            // while the loop is still running.
            foreach (ActorLocationSender sender in self.Children.Values.OfType<ActorLocationSender>().ToArray())
            {
                if (now - sender.LastSendOrRecvTime > SenderTimeout)
                {
                    sender.Dispose();
                }
            }
        }

        private static ActorLocationSender GetSender(this ActorLocationSenderComponent self, long id)
        {
            // Reuses the existing child for this id or creates one, so each id has at most one
            // sender.
            ActorLocationSender sender = self.GetChild<ActorLocationSender>(id) ?? self.AddChildWithId<ActorLocationSender>(id);
            sender.LastSendOrRecvTime = TimeHelper.ServerNow();
            StartSceneConfig config = StartSceneConfigCategory.Instance.LocationConfig;
            // A missing LocationConfig and a Location scene absent from Root both leave ActorId at
            // 0, the same result as an id absent from Locations.
            Entity location = config == null ? null : Root.Instance.Get(config.InstanceId);
            sender.ActorId = location?.GetComponent<LocationComponent>()?.Get(id) ?? 0;
            return sender;
        }

        public static void Send(this ActorLocationSenderComponent self, long entityId, IActorRequest message)
        {
            ActorLocationSender sender = self.GetSender(entityId);
            if (sender.ActorId == 0)
            {
                // A one-way message with no known location is logged and dropped; nothing is kept
                // for a retry.
                Log.Warning($"actor location not found: {entityId} {message.GetType().Name}");
                return;
            }
            ActorMessageSenderComponent.Instance.Send(sender.ActorId, message);
        }

        public static async ETTask<IActorResponse> Call(this ActorLocationSenderComponent self, long entityId, IActorRequest request)
        {
            ActorLocationSender sender = self.GetSender(entityId);
            if (sender.ActorId == 0)
            {
                // Instead of sending, Call answers with an ERR_NotFoundActor response, so the
                // awaiting caller still gets a result.
                return request.CreateResponse(ErrorCode.ERR_NotFoundActor);
            }
            return await ActorMessageSenderComponent.Instance.Call(sender.ActorId, request);
        }
    }

    public class LocationComponent : Entity
    {
        public Dictionary<long, long> Locations = new();
    }

    [FriendOf(typeof(LocationComponent))]
    public static class LocationComponentSystem
    {
        public static long Get(this LocationComponent self, long key)
        {
            // An absent key leaves instanceId at 0, which the senders above treat as not found.
            self.Locations.TryGetValue(key, out long instanceId);
            return instanceId;
        }
    }
}
