/*
 * Keeps a short-lived table from login token to user id for the Game scene. Add stores the pair
 * and starts a background timer that deletes the token 20000 ms later. Get returns 0 for a missing
 * token, and that 0 is what the login handler compares against the requested user id.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    [FriendOf(typeof(GameTokenInfoComponent))]
    public static class GameTokenInfoComponentSystem
    {
        public static void Add(this GameTokenInfoComponent self, string token, long userId)
        {
            self.tokenInfo.Add(token, userId);
            self.TimeoutRemoveKey(token).Coroutine();
        }

        public static long Get(this GameTokenInfoComponent self, string token)
        {
            long value = 0;
            self.tokenInfo.TryGetValue(token, out value);
            return value;
        }

        public static void Remove(this GameTokenInfoComponent self, string token)
        {
            self.tokenInfo.Remove(token);
        }

        private static async ETTask TimeoutRemoveKey(this GameTokenInfoComponent self, string token)
        {
            // The removal runs after the wait regardless of whether the token has been used or
            // removed in the meantime.
            await TimerComponent.Instance.WaitAsync(20000);
            self.tokenInfo.Remove(token);
        }
    }

}
