/*
 * Maintains a per-map damage ranking and pushes its top three to the map's players only when it
 * changes. UpdateRank merges incoming reports into RankList by report ID, then Sort orders a copy
 * by damage and builds RankInfo entries for rankings 1 to 3. IsEqual compares that result with the
 * last list sent. If they differ in count, name or ranking, the new list is saved as
 * LastInfoListProto and a G2C_RankNotify goes to every player in the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ET.Server
{
    [FriendOf(typeof(MapRankComponent))]
    [FriendOf(typeof(Map))]
    public static class MapRankComponentSystem
    {
        public class MapRankComponentAwakeSystem: AwakeSystem<MapRankComponent>
        {
            protected override void Awake(MapRankComponent self)
            {
                Log.Info($"创建场景贡献榜组件");
            }
        }
        
        public class MapRankComponentDestroySystem: DestroySystem<MapRankComponent>
        {
            protected override void Destroy(MapRankComponent self)
            {
                Log.Debug($"销毁场景贡献榜组件");
            }
        }

        /// <summary>
        /// 更新data列表
        /// </summary>
        public static void UpdateRank(this MapRankComponent self, List<Struct.BattleReports> dataList, Map map)
        {
            foreach(Struct.BattleReports data in dataList)
            {
                bool hasData = false;
                // Each stored entry with a matching ID has its damage replaced, not added to, and
                // an unseen ID is appended; report ID 7 sent twice therefore updates one entry.
                foreach(Struct.BattleReports battleReports in self.RankList.Where(br => data.ID == br.ID))
                {
                    hasData = true;
                    battleReports.TotalDamage = data.TotalDamage;
                }

                if(!hasData)
                {
                    self.RankList.Add(data);
                }
            }

            self.Sort(map);
        }

        /// <summary>
        /// 计算排序
        /// </summary>
        private static void Sort(this MapRankComponent self, Map map)
        {
            List<Struct.BattleReports> _dataList = new List<Struct.BattleReports>();
            // Sorting a copy leaves RankList itself in insertion order.
            self.RankList.ForEach(br => _dataList.Add(br));
            if(_dataList != null && _dataList.Count > 0)
            {
                // The comparer puts r2 before r1, which gives descending damage: totals 50, 200
                // and 120 sort as 200, 120, 50.
                _dataList.Sort((r1, r2) => r2.TotalDamage.CompareTo(r1.TotalDamage));
            }

            int ranking = 1;
            List<RankInfo> serverRankInfoList = new List<RankInfo>();
            // The Where filter reads ranking, which the loop body increments, so only the first
            // three sorted entries pass; five reports give rankings 1, 2 and 3.
            foreach(Struct.BattleReports battleReports in _dataList.Where(battleReports => ranking <= 3))
            {
                RankInfo info = new RankInfo();
                info.Name = battleReports.Name;
                info.Ranking = ranking;
                serverRankInfoList.Add(info);
                ranking++;
            }

            // Only names and rankings are compared, so a damage change that keeps the same top
            // three in the same order sends nothing.
            bool isEqual = self.IsEqual(serverRankInfoList);
            if(isEqual)
            {
                return;
            }
            else
            {
                self.LastInfoListProto = serverRankInfoList;
                foreach(WNPlayer player in map.Players.Values)
                {
                    MessageHelper.SendToClient(player, new G2C_RankNotify(){ InfoList = serverRankInfoList });
                }
            }
        }

        /// <summary>
        /// 判断排行版数据是否相等
        /// </summary>
        private static bool IsEqual(this MapRankComponent self, List<RankInfo> infoList)
        {
            // Any change in count, for example going from two entries to three, counts as a
            // difference.
            if(!(self.LastInfoListProto.Count == infoList.Count))
                return false;

            for(int i=0;i<infoList.Count;i++)
            {
                RankInfo infoProto = infoList[i];
                RankInfo lastInfoProto = self.LastInfoListProto[i];
                // Positions where either side is null are skipped and treated as equal.
                if(infoProto != null && lastInfoProto != null)
                {
                    if(!infoProto.Name.Trim().Equals(lastInfoProto.Name.Trim()) || !(infoProto.Ranking == lastInfoProto.Ranking))
                        return false;
                }
            }
            return true;
        }
    }
}
