using System.Collections.Generic;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(SessionPlayerComponent))]
    [FriendOf(typeof(Map))]
    public static class SessionPlayerComponentSystem
    {
        public class SessionPlayerComponentAwakeSystem: AwakeSystem<SessionPlayerComponent>
        {
            protected override void Awake(SessionPlayerComponent self)
            {
                Log.Info($"创建session玩家绑定组件...");
                self.PlayerId = 0;
                self.PlayerList = new List<PlayerInfo>();
            }
        }

        public class SessionPlayerComponentDestroySystem: DestroySystem<SessionPlayerComponent>
        {
            /// <summary>
            /// Cleans up when the connection drops: clears ready, saves position history, leaves
            /// the zone and destroys it once empty, unregisters the player and disposes it.
            /// </summary>
            protected override void Destroy(SessionPlayerComponent self)
            {
                // 如果该链接所绑的玩家在线并处于游戏状态
                WNPlayer player = self.GetMyPlayer();
                // A player that another session of the account took over stays with that session.
                if (player == null || player.Session != self.Parent)
                {
                    return;
                }
                Log.Info($"玩家断线了, playerId={self.PlayerId}, name={player.GetName()}");
                
                // Cleared first so a later reconnect will send a fresh enter request.
                player.GetComponent<PlayerTempDataComponent>().MapData.ready = false;
                Map map = player.Map;
                if (map != null)
                {
                    // History must be read from the battle server before the leave request removes
                    // the player there.
                    map.SyncPlayerHistoryData(player);
                    map.PlayerLeaveRequest(player, false);
                    map.RemovePlayer(player, false);

                    // The zone is destroyed by Id once no player is left in it.
                    if (map.Players.Count == 0)
                        map.GetZoneManager().destroyZoneRequest(map.Id.ToString());
                }

                // Also runs when the player has no map, so the entity never outlives its session.
                self.DomainScene().GetComponent<GamePlayerComponent>().Remove(player.GetId());
                player.Dispose();
            }
        }

        // 绑定玩家
        public static void BindPlayerId(this SessionPlayerComponent self, long playerId)
        {
            Log.Debug($"session玩家绑定组件 绑定玩家id={playerId}");
            self.PlayerId = playerId;
        }

        // 根据玩家id检查是否有玩家
        public static bool IsExist(this SessionPlayerComponent self, long playerId)
        {
            // Null entries in the list are skipped.
            return self.PlayerList.Exists(info => info != null && info.Id == playerId);
        }

        // 根据玩家id获取角色基础数据
        public static PlayerInfo Get(this SessionPlayerComponent self, long playerId)
        {
            return self.PlayerList.Find(info => info != null && info.Id == playerId);
        }

        // 添加角色数据
        public static void Add(this SessionPlayerComponent self, PlayerInfo info)
        {
            // Null entries are ignored; duplicate ids are not checked, and Get returns the first
            // match.
            if (info == null)
            {
                return;
            }

            self.PlayerList.Add(info);
        }

        // 根据玩家id获取玩家，仅限IM/GAME服使用
        public static WNPlayer GetMyPlayer(this SessionPlayerComponent self)
        {
            return self.DomainScene().GetComponent<GamePlayerComponent>().Get(self.PlayerId);
        }
    }
}
