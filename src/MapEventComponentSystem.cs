/*
 * Reacts to events for a map. The awake and destroy systems only log, several hooks have empty
 * bodies, and the rest parse JSON messages into map state. OnUnitDead records, once per id, the
 * template id of each dead monster whose config has Atype 4. OnGameOver flags the map, syncs and
 * removes every non-null player and clears each player's Map. OnBattleReport deserializes the
 * report list from the message's data field and keeps only Friendly-force entries. It gives each
 * entry a display name and passes the list to MapRankComponent to update the ranking.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    [FriendOf(typeof(MapEventComponent))]
    [FriendOf(typeof(Map))]
    public static class MapEventComponentSystem
    {
        public class MapEventComponentAwakeSystem : AwakeSystem<MapEventComponent>
        {
            protected override void Awake(MapEventComponent self)
            {
                Log.Info("创建事件组件...");
            }
        }

        public class MapEventComponentDestroySystem : DestroySystem<MapEventComponent>
        {
            protected override void Destroy(MapEventComponent self)
            {
                Log.Info("销毁事件组件...");
            }
        }

        /// <summary>
        /// 当玩家切场景加载完成
        /// </summary>
        public static void OnReady(this MapEventComponent self, WNPlayer player)
        {

        }

        /// <summary>
        /// 当玩家进入游戏
        /// </summary>
        public static void OnPlayerLogin(this MapEventComponent self, WNPlayer player)
        {

        }

        /// <summary>
        /// 当玩家进入场景
        /// </summary>
        public static void OnPlayerEntered(this MapEventComponent self, WNPlayer player)
        {
            
        }

        /// <summary>
        /// 当单位死亡
        /// </summary>
        public static void OnUnitDead(this MapEventComponent self, Map map, JObject msg)
        {
            // A missing unitType token is null, which Convert.ToInt32 turns into 0; only case 0 is
            // handled, and every other value passes through the switch with no effect.
            int unitType = Convert.ToInt32(msg.SelectToken("unitType"));
            switch(unitType)
            {
                case 0: // 怪物
                    int unitTemplateId = Convert.ToInt32(msg.SelectToken("unitTemplateId"));
                    Monster monsterConfig = MonsterCategory.Instance.Get(unitTemplateId);
                    // A missing monster config is logged as an error and the event is dropped.
                    if(monsterConfig == null)
                    {
                        Log.Error($"单位死亡...找不到怪物配置 : unitTemplateId={unitTemplateId}, MapId={map.MapId}, data={msg}");
                        return;
                    }
                    // 死亡boss删除, 用于关闭boss程序
                    if(monsterConfig.Atype == 4)
                    {
                        // The Contains check keeps DeadUnits free of duplicates, so two deaths
                        // with the same template id leave a single entry.
                        if(!map.DeadUnits.Contains(unitTemplateId))
                        {
                            map.DeadUnits.Add(unitTemplateId);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 处理c++抛出的事件消息
        /// </summary>
        public static void OnMessageEvent(this MapEventComponent self, JObject msg)
        {
        }

        /// <summary>
        /// 副本战斗结束
        /// </summary>
        public static void OnGameOver(this MapEventComponent self, Map map)
        {
            // IsGameOver is set before the empty check, so a map with no players is still marked
            // as over.
            map.IsGameOver = true;
            if(map?.Players == null || !(map.Players.Count > 0))
            {
                return;
            }

            foreach(WNPlayer player in map.Players.Values.Where(player => player != null))
            {
                // For each player, history is synced before the leave and removal calls;
                // destroyZoneRequest is issued once per player, each time with the same map id.
                map.SyncPlayerHistoryData(player);  // 副本战斗结束后，同步战斗数据到DB
                map.PlayerLeaveRequest(player, false);
                map.RemovePlayer(player, false);
                map.GetZoneManager().destroyZoneRequest(map.Id.ToString());
                player.Map = null;
            }
        }

        /// <summary>
        /// 拾取道具
        /// </summary>
        public static void OnPickItem(this MapEventComponent self, JObject msg)
        {
        }

        /// <summary>
        /// 杀死boss
        /// </summary>
        public static void OnKillBoss(this MapEventComponent self, JObject msg)
        {
        }

        /// <summary>
        /// 战报伤害统计榜
        /// </summary>
        public static void OnBattleReport(this MapEventComponent self, Map map, JObject msg)
        {
            // A missing data token gives an empty string through Convert.ToString, which ends the
            // handler.
            string battleReports = Convert.ToString(msg.SelectToken("data"));
            if(string.IsNullOrEmpty(battleReports))
            {
                return;
            }

            List<Struct.BattleReports> brList = new List<Struct.BattleReports>();
            List<Struct.BattleReports> dataList = JsonConvert.DeserializeObject<List<Struct.BattleReports>>(battleReports);
            if(dataList == null || !(dataList.Count > 0))
            {
                return;
            }

            // 计算战报
            foreach(var br in dataList)
            {
                // 只获取玩家
                if(br.Force != (int)EForce.Friendly)
                {
                    continue;
                }
                uint  battleReportId = br.ID; // 战报内容ID
                // An empty PlayerUUID marks a non-player and becomes 0; a non-numeric value makes
                // Convert.ToInt64 throw.
                long  playerUUId = string.IsNullOrEmpty(br.PlayerUUID) ? 0 : Convert.ToInt64(br.PlayerUUID);  // 玩家ID
                int   templateId = br.TemplateId; // 模板ID/怪物ID
                int   force = br.Force; // 阵营
                int   totalDamage = br.TotalDamage; // 造成总伤害
                
                string name = "";
                // Players are named from their template id, for example TemplateId 101 gives
                // "玩家-101"; non-players take the monster config name, and an unknown or
                // non-positive template id leaves the name empty.
                if(playerUUId > 0)
                {
                    name = "玩家-" + templateId;
                }
                else
                {
                    if(templateId > 0)
                    {
                        Monster mConfig = MonsterCategory.Instance.Get(templateId);
                        if(mConfig != null)
                        {
                            name = mConfig.Name;
                        }
                    }
                }
                // The record keeps the original PlayerUUID string, not the parsed number.
                brList.Add(new Struct.BattleReports(battleReportId, br.PlayerUUID, templateId, name, force, totalDamage));
            }

            // Even when filtering leaves brList empty, UpdateRank still runs and re-sorts the
            // existing ranking.
            map.GetComponent<MapRankComponent>().UpdateRank(brList, map);
        }
    }
}
