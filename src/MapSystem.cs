/*
 * Manages a map instance whose battle zone runs on a remote battle service, reached through the
 * zone and Xmds Ice proxies held by the domain scene's BattleIceAgentComponent. Awake reads the
 * creation options, loads the map config row and creates the unit dictionaries and child
 * components. A player moves through AddPlayer, which links player and map, then
 * PlayerEnterRequest, then PlayerLeaveRequest and RemovePlayer. The ready flag in the player's
 * PlayerTempDataComponent.MapData is shared with PlayerSystem: PlayerEnterRequest is skipped while
 * it is set and RemovePlayer clears it. The unit dictionaries map an openId to an object id or
 * template id, and no new values are stored once the game is over.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(Map))]
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class MapSystem
    {
        public class MapAwakeSystem : AwakeSystem<Map, JObject>
        {
            /// <summary>
            /// Expects "areaId" in opts. "logicServerId" is optional, and the map id selects the
            /// config row that supplies Prop and Type.
            /// </summary>
            protected override void Awake(Map self, JObject opts)
            {
                self.createTime = TimeHelper.ServerNow();

                Log.Debug("create area opts:" + JsonConvert.SerializeObject(opts, Formatting.Indented));
                // A missing "logicServerId" token yields 0 instead of being converted.
                self.LogicServerId = opts.SelectToken("logicServerId") == null ? 0 : Convert.ToInt32(opts.SelectToken("logicServerId"));
                self.MapId = Convert.ToInt32(opts.SelectToken("areaId"));
                self.Prop = MapConfigCategory.Instance.Get(self.MapId);
                self.Type = self.Prop.Type;
                // The three dictionaries are keyed by openId strings and start empty for each new
                // map.
                self.UnitPlayers = new Dictionary<string, int>();
                self.UnitObjIds = new Dictionary<string, int>();
                self.UnitPlayerLikes = new Dictionary<string, int>();
                self.AddComponent<MapEventComponent>();
                self.AddComponent<MapReliveTimeComponent>();
                self.AddComponent<MapRankComponent>();
            }
        }

        public class MapDestroySystem : DestroySystem<Map>
        {
            protected override void Destroy(Map self)
            {
            }
        }

        /// <summary>
        /// Each call fetches the agent component from the domain scene again; the proxy is not
        /// cached on the map.
        /// </summary>
        public static BattleIce.ZoneManagerPrx GetZoneManager(this Map self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceZoneManager;
        }

        public static BattleIce.XmdsManagerPrx GetXmdsManager(this Map self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceXmdsManager;
        }

        /// <summary>
        /// The player id is sent as a trimmed string. An empty or null reply becomes null, and any
        /// other reply is deserialized as JSON.
        /// </summary>
        public static BattleIce.GetPlayerData GetPlayerData(this Map self, long playerId)
        {
            string data = self.GetXmdsManager().getPlayerData(playerId.ToString().Trim(), true);
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BattleIce.GetPlayerData>(data);
        }

        /// <summary>
        /// Copies one snapshot from the battle service into both the current and the history map
        /// data. It does nothing when the service returns no data.
        /// </summary>
        public static void SyncPlayerHistoryData(this Map self, WNPlayer player)
        {
            BattleIce.GetPlayerData data = self.GetPlayerData(player.GetId());
            if (data == null)
            {
                return;
            }

            // Current data is keyed by MapId and history data by Prop.Id, which is the config row
            // that Awake fetched with that same MapId.
            PlayerTempDataComponentSystem.SyncNowData(player.GetComponent<PlayerTempDataComponent>(), self.MapId, self.InstanceId, data);
            PlayerTempDataComponentSystem.SyncHistoryData(player.GetComponent<PlayerTempDataComponent>(), self.Prop, self.InstanceId, data);
        }

        /// <summary>
        /// Needs player.Session, because the log reads its remote address.
        /// </summary>
        public static void AddPlayer(this Map self, WNPlayer player)
        {
            Log.Info($"addPlayer: playerId={player.GetId()}, mapId={self.MapId}, ip={player.Session.RemoteAddress}");
            self.SetForce(player);
            // TryAdd keeps an existing entry for the same id, but player.Map is still pointed at
            // this map afterward.
            self.Players.TryAdd(player.GetId(), player);
            player.Map = self;
        }

        public static WNPlayer GetPlayer(this Map self, long playerId)
        {
            // When the id is absent, TryGetValue leaves target at its default, so the method
            // returns null.
            self.Players.TryGetValue(playerId, out WNPlayer target);
            return target;
        }

        // 设置玩家阵营
        public static void SetForce(this Map self, WNPlayer player)
        {
            // Every player gets force 2; nothing on the player changes this value.
            player.Force = 2;
        }

        // 玩家离开地图玩法
        public static void RemovePlayer(this Map self, WNPlayer player, bool keepObject)
        {
            Log.Info($"removePlayer: playerId={player.GetId()}, mapId={self.MapId}, ip={player.Session.RemoteAddress}");
            // The entry is removed only if the id is present, so removing a player twice is
            // harmless.
            WNPlayer target = self.GetPlayer(player.GetId());
            if (target != null)
            {
                self.Players.Remove(player.GetId());
            }

            // Clears ready even when the player was not in Players, so a later PlayerEnterRequest
            // is not skipped.
            player.GetComponent<PlayerTempDataComponent>().MapData.ready = false;
        }

        // 玩家请求进入地图玩法
        public static void PlayerEnterRequest(this Map self, WNPlayer player)
        {
            // 跳过已经进入的错误状态
            bool ready = player.GetComponent<PlayerTempDataComponent>().MapData.ready;
            // While ready is set the player already counts as inside, so a repeated enter request
            // is logged and dropped.
            if (ready)
            {
                Log.Info($"PlayerEnterRequest: playerId={player.GetId()}, ready={ready}");
                return;
            }

            try
            {
                string pid = player.GetId().ToString().Trim();
                // The zone is addressed by the entity Id, not by MapId. The payload is the JSON
                // from ToJSON4EnterScene.
                self.GetZoneManager().playerEnterRequest(pid, self.Id.ToString().Trim(), player.ToJSON4EnterScene(self));
            }
            catch (Exception e)
            {
                // A remote failure is only logged; the caller cannot tell whether the enter
                // request reached the zone.
                Log.Warning($"playerEnterRequest: playerName={player.GetName()}, instanceId={self.Id}, mapName={self.Prop.Name}, serverID={self.BattleServerId}, e={e}");
            }
        }

        // 玩家请求离开地图玩法
        public static void PlayerLeaveRequest(this Map self, WNPlayer player, bool keepObject)
        {
            try
            {
                string pid = player.GetId().ToString().Trim();
                // keepObject is passed through to the zone manager unchanged.
                self.GetZoneManager().playerLeaveRequest(pid, self.Id.ToString().Trim(), keepObject);
            }
            catch (Exception e)
            {
                Log.Warning($"playerLeaveRequest: catch - {e}");
            }

            // This log line runs whether or not the remote call threw.
            Log.Debug($"playerLeaveRequest--------------------{player.GetName()} - {self.InstanceId} - {self.Prop.Name}");
        }

        // 绑定玩法服务
        public static void BindBattleServer(this Map self, WNPlayer player, string serverId)
        {
            self.BattleServerId = serverId;
        }

        // 添加怪物单位
        public static async ETTask<int> AddUnits(this Map self, List<Struct.MonsterUnit> data, bool needReturn)
        {
            // An empty list returns 0 and makes no remote call.
            if (data.Count <= 0)
                return 0;
            int addUnitsResult = 0;
            if (needReturn)
            {
                // The list is sent as indented JSON. Only in this branch is the remote result
                // returned to the caller.
                addUnitsResult = self.GetXmdsManager().addUnits(self.Id.ToString().Trim(), JsonConvert.SerializeObject(data, Formatting.Indented));
                Log.Info($"addUnits needReturn : mapId={self.MapId}, instanceId={self.Id.ToString().Trim()}, data={data}, add units result={addUnitsResult}");
            }
            else
            {
                // Without needReturn the remote result is logged and the method returns 0.
                int objId = self.GetXmdsManager().addUnits(self.Id.ToString().Trim(), JsonConvert.SerializeObject(data, Formatting.Indented));
                Log.Info($"addUnits: mapId={self.MapId}, instanceId={self.Id.ToString().Trim()}, objId={objId}");
            }

            // The work above is synchronous; this await only lets the method be async.
            await ETTask.CompletedTask;
            return addUnitsResult;
        }

        /// <summary>
        /// Wraps a single unit in a one-element list and reuses the list overload, including its
        /// rules for empty input and return values.
        /// </summary>
        public static async ETTask<int> AddUnits(this Map self, Struct.MonsterUnit data, bool needReturn)
        {
            List<Struct.MonsterUnit> listData = new List<Struct.MonsterUnit>();
            listData.Add(data);
            return await self.AddUnits(listData, needReturn);
        }

        public static async ETTask RemovePointUnit(this Map self, int objectId)
        {
            self.GetXmdsManager().removePointUnit(self.Id.ToString().Trim(), objectId);
            await ETTask.CompletedTask;
        }

        /// <summary>
        /// Only the type varies. qty, itemType, hp and mp are fixed, and the object is serialized
        /// as indented JSON.
        /// </summary>
        public static string ReliveData(this Map self, ReliveType type)
        {
            JObject reliveData = new JObject();
            reliveData.Add("type", (int)type);
            reliveData.Add("qty", 0);
            reliveData.Add("itemType", "diamond");
            reliveData.Add("hp", 8);
            reliveData.Add("mp", 0);

            return JsonConvert.SerializeObject(reliveData, Formatting.Indented);
        }

        public static bool IsGameOver(this Map self)
        {
            return self.IsGameOver;
        }

        public static void AddUnitObjId(this Map self, string openId, int objId)
        {
            // Object ids of zero or less, and any update after game over, are dropped without
            // notice.
            if (objId <= 0 || self.IsGameOver())
                return;

            // A repeated openId overwrites the old id. For example, adding ("a", 5) and then ("a",
            // 9) leaves 9.
            if (!self.UnitObjIds.TryAdd(openId, objId))
            {
                self.UnitObjIds[openId] = objId;
            }
        }

        public static int GetUnitObjId(this Map self, string openId)
        {
            // Returns 0 for an unknown openId. Since stored ids are always above 0, 0 means
            // "none".
            if (self.UnitObjIds.TryGetValue(openId, out int id))
            {
                return id;
            }

            return 0;
        }

        public static void AddUnitPlayer(this Map self, string openId, int templateId)
        {
            // Same rules as AddUnitObjId: template ids of zero or less, and any update after game
            // over, are ignored.
            if (templateId <= 0 || self.IsGameOver())
                return;

            // A repeated openId replaces the stored template id.
            if (!self.UnitPlayers.TryAdd(openId, templateId))
            {
                self.UnitPlayers[openId] = templateId;
            }
        }

        public static int GetUnitTemplateId(this Map self, string openId)
        {
            // Returns 0 when no template id is recorded for the openId.
            if (self.UnitPlayers.TryGetValue(openId, out int id))
            {
                return id;
            }

            return 0;
        }

        // 获取当前坐标点
        public static string GetCurXY(this Map self)
        {
            // Picks an "x;y" string from the set of dead unit ids. An empty set gives "230;85",
            // {1001} gives "150;85" and {1001,1002} gives "70;85". Any other count or combination,
            // such as {1002} or three ids, falls back to "230;85".
            switch (self.DeadUnits.Count)
            {
                case 0:
                    return "230;85";
                case 1:
                {
                    if (self.DeadUnits.Contains(1001))
                        return "150;85";
                    break;
                }
                case 2:
                {
                    if (self.DeadUnits.Contains(1001) && self.DeadUnits.Contains(1002))
                        return "70;85";
                    break;
                }
            }

            return "230;85";
        }
    }
}
