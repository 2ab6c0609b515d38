/*
 * Attaches a money component to a WNPlayer and keeps the player reference set at awake. Init and
 * Save are awaitable and complete immediately without reading or writing any data.
 */
using System;

namespace ET.Server
{
    [FriendOf(typeof(PlayerMoneyComponent))]
    public static class PlayerMoneyComponentSystem
    {
        public class PlayerMoneyComponentAwakeSystem: AwakeSystem<PlayerMoneyComponent, WNPlayer>
        {
            protected override void Awake(PlayerMoneyComponent self, WNPlayer player)
            {
                Log.Info($"创建玩家货币组件...");
                self.Player = player;
            }
        }
        
        public class PlayerMoneyComponentDestroySystem: DestroySystem<PlayerMoneyComponent>
        {
            protected override void Destroy(PlayerMoneyComponent self)
            {
            }
        }
        // 实时同步玩家客户端
        public static async ETTask Init(this PlayerMoneyComponent self)
        {
            // Returns a completed task, so awaiting it does not yield.
            await ETTask.CompletedTask;
        }

        // 保存玩家数据
        public static async ETTask Save(this PlayerMoneyComponent self)
        {
            // Completes at once; nothing is written.
            await ETTask.CompletedTask;
        }


    }
}
