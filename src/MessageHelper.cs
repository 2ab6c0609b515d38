/*
 * SendActor routes through the process-wide ActorMessageSenderComponent by actor id; SendToClient
 * writes straight to the player's Session.
 */
namespace ET.Server
{
    public static class MessageHelper
    {
        public static void SendActor(long actorId, IMessage message)
        {
            ActorMessageSenderComponent.Instance.Send(actorId, message);
        }

        public static void SendToClient(WNPlayer player, IMessage message)
        {
            player.Session.Send(message);
        }
    }
}
