/*
 * Holds a player's PlayerMapInfo: the current position, history position, born position and the
 * ready flag that Map and PlayerSystem check. Init loads the record from the zone database by
 * player id, or creates a new one with a fixed default map id. The Sync methods copy a
 * battle-service snapshot, or born coordinates, into the record. Save writes the record back under
 * the player id.
 */
using System;
using BattleIce;
using MongoDB.Driver;
using Newtonsoft.Json;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(PlayerTempDataComponent))]
    public static class PlayerTempDataComponentSystem
    {
        public class PlayerTempDataComponentAwakeSystem : AwakeSystem<PlayerTempDataComponent, WNPlayer>
        {
            protected override void Awake(PlayerTempDataComponent self, WNPlayer player)
            {
                Log.Info("创建玩家临时数据组件...");
                self.Player = player;
            }
        }

        public class PlayerTempDataComponentDestroySystem : DestroySystem<PlayerTempDataComponent>
        {
            protected override void Destroy(PlayerTempDataComponent self)
            {
            }
        }
        public static async ETTask Init(this PlayerTempDataComponent self)
        {
            // Queries by player id and keeps the first match.
            var list = await DBManagerComponent.Instance.GetZoneDB(self.DomainZone()).Query<PlayerMapInfo>(p => p.Id == self.Player.GetId());
            if (list != null && list.Count > 0)
            {
                self.MapData = list[0];
            }
            
            // Any loaded record, or one already present in memory, is kept unchanged.
            if (self.MapData != null)
                return;
            self.MapData = new PlayerMapInfo();
            // A new record starts with only this fixed map id set; every other field keeps its
            // default.
            self.MapData.mapId = 10098;
        }
        
        // 保存玩家数据
        private static async ETTask Save(this PlayerTempDataComponent self)
        {
            // Nothing is saved if Init has not produced a record.
            if (self.MapData == null)
            {
                Log.Debug($"保存玩家临时数据组件数据, Data is null");
                return;
            }
            self.MapData.Id = self.Player.GetId();
            // Saved with the player id passed as the key, matching the Id stamped on the record
            // just above.
            await DBManagerComponent.Instance.GetZoneDB(self.DomainZone()).Save<PlayerMapInfo>(self.Player.GetId(), self.MapData);
        }

        // 临时同步创建区域数据
        public static void SyncBornData(this PlayerTempDataComponent self, float bornX, float bornY, int bornAreaId)
        {
            // Updates only the born coordinates and the born map id.
            self.MapData.bornX = bornX;
            self.MapData.bornY = bornY;
            self.MapData.bornMapId = bornAreaId;
        }

        // 临时同步当前区域数据
        public static void SyncNowData(this PlayerTempDataComponent self, int areaId, long instanceId, GetPlayerData data)
        {
            // Position, direction, hp and mp come from the snapshot; the map id and instance come
            // from the caller.
            self.MapData.x = data.x;
            self.MapData.y = data.y;
            self.MapData.direction = data.direction;
            self.MapData.hp = data.hp;
            self.MapData.mp = data.mp;
            self.MapData.mapId = areaId;
            self.MapData.mapInstanceId = instanceId;
        }

        // 临时同步当前历史区域数据
        public static void SyncHistoryData(this PlayerTempDataComponent self, MapConfig prop, long instanceId, GetPlayerData data)
        {
            // The history keeps position and direction but not hp or mp. The map id comes from the
            // config row.
            self.MapData.historyX = data.x;
            self.MapData.historyY = data.y;
            self.MapData.historyDirection = data.direction;
            self.MapData.historyMapId = prop.Id;
            self.MapData.historyMapInstanceId = instanceId;
        }
    }
}
