/*
 * Thin access to GamePlayerComponent.Players by player id: Get returns null for an unknown id, Add
 * replaces any player already under that id, and Remove ignores ids that are absent.
 */
namespace ET.Server
{
    [FriendOf(typeof(GamePlayerComponent))]
    public static class GamePlayerComponentSystem
    {
        public static WNPlayer Get(this GamePlayerComponent self, long playerId)
        {
            self.Players.TryGetValue(playerId, out WNPlayer player);
            return player;
        }

        public static void Add(this GamePlayerComponent self, long playerId, WNPlayer player)
        {
            self.Players[playerId] = player;
        }

        public static void Remove(this GamePlayerComponent self, long playerId)
        {
            self.Players.Remove(playerId);
        }
    }
}
