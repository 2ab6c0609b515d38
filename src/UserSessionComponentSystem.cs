/*
 * Keeps a map from user id to session instance id. Add inserts or overwrites, Get returns 0 for an
 * unknown user, Remove ignores unknown users, and destroying the component empties the map.
 */
namespace ET.Server
{
    [FriendOf(typeof(UserSessionComponent))]
    public static class UserSessionComponentSystem
    {
        public static long Get(this UserSessionComponent self, long userId)
        {
            if (!self.UserSession.TryGetValue(userId, out long instanceId))
            {
                return 0;
            }

            return instanceId;
        }

        public static void Add(this UserSessionComponent self, long userId, long instanceId)
        {
            if (self.UserSession.ContainsKey(userId))
            {
                // Adding for a user already present replaces the earlier instance id, so each user
                // maps to at most one session.
                self.UserSession[userId] = instanceId;

                return;
            }
            self.UserSession.Add(userId, instanceId);
        }

        public static void Remove(this UserSessionComponent self, long userId)
        {
            if (self.UserSession.ContainsKey(userId))
            {
                self.UserSession.Remove(userId);
            }
        }

        #region 管理器 默认组件

        public class UserSessionComponentDestroySystem : DestroySystem<UserSessionComponent>
        {
            protected override void Destroy(UserSessionComponent self)
            {
                self.UserSession.Clear();
            }
        }
        #endregion
    }
}
