/*
 * Keeps a player's PlayerInfo record together with its owning WNPlayer, both set at awake. Save
 * writes the record to the player's zone database, stamping it with the player id first.
 */
using System;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(PlayerDataComponent))]
    public static class PlayerDataComponentSystem
    {
        public class PlayerDataComponentAwakeSystem: AwakeSystem<PlayerDataComponent, PlayerInfo, WNPlayer>
        {
            protected override void Awake(PlayerDataComponent self, PlayerInfo info, WNPlayer player)
            {
                Log.Info($"创建玩家基础数据组件...");
                self.Player = player;
                self.Data = info;
            }
        }

        public class PlayerDataComponentDestroySystem: DestroySystem<PlayerDataComponent>
        {
            protected override void Destroy(PlayerDataComponent self)
            {
            }
        }

        public static async ETTask Save(this PlayerDataComponent self)
        {
            // With no Data loaded, Save does nothing and no database call is made.
            if (self.Data != null)
            {
                self.Data.Id = self.Player.GetId();
                // Saves through the zone database chosen by this entity's domain zone.
                await DBManagerComponent.Instance.GetZoneDB(self.DomainZone()).Save<PlayerInfo>(self.Data);
            }
        }
    }
}
