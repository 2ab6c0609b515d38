/*
 * Loads a player's skill record from the zone database, or seeds a new one from the character
 * config of the player's profession. From that record it builds the skill list for the battle
 * server. Init stores the result on the player's ToJson4BattleServerSkillInfos. The list holds the
 * unlocked, configured, non-passive skills from the record, followed by every passive skill
 * configured for the player's profession at level 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(PlayerSkillComponent))]
    public static class PlayerSkillComponentSystem
    {
        public class PlayerSkillComponentAwakeSystem: AwakeSystem<PlayerSkillComponent, WNPlayer>
        {
            protected override void Awake(PlayerSkillComponent self, WNPlayer player)
            {
                Log.Info($"创建玩家技能组件...");
                self.Player = player;
            }
        }
        
        public class PlayerSkillComponentDestroySystem: DestroySystem<PlayerSkillComponent>
        {
            protected override void Destroy(PlayerSkillComponent self)
            {
            }
        }
        
        public static async ETTask Init(this PlayerSkillComponent self)
        {
            // Queries by player id and uses the first match if several are returned.
            var list = await DBManagerComponent.Instance.GetZoneDB(self.DomainZone()).Query<PlayerSkillInfo>(p => p.Id == self.Player.GetId());
            if (list != null && list.Count > 0)
            {
                self.Data = list[0];
            }

            // A stored record with at least one skill is kept as is; only the battle server skill
            // list is built from it.
            if (self.Data?.Skills?.Count > 0)
            {
                self.Player.ToJson4BattleServerSkillInfos = self.ToJson4BattleServer();
                return;
            }
            
            // A missing record, or one with null or empty Skills, is replaced in memory by a fresh
            // record.
            self.Data = new PlayerSkillInfo();
            self.Data.Skills = new List<PlayerSkillBaseData>();
            // A null config, or an empty InitSkillList, leaves the new record with no skills; only
            // configured passives will then be sent.
            Character config = CharacterCategory.Instance.Get(self.Player.GetPro());
            if (config != null && config.InitSkillList.Count > 0)
            {
                foreach (var intIntData in config.InitSkillList.Where(p => p != null))
                {
                    // Each non-null pair becomes one skill built from its two values, with the
                    // remaining constructor arguments false and 0.
                    self.Data.Skills.Add(new PlayerSkillBaseData(intIntData.value1, intIntData.value2, false, 0));
                }
            }

            self.Player.ToJson4BattleServerSkillInfos = self.ToJson4BattleServer();
        }

        // 保存玩家数据
        private static async ETTask Save(this PlayerSkillComponent self)
        {
            // Nothing is saved when no record was loaded or created.
            if (self.Data == null)
            {
                Log.Debug($"保存玩家技能组件数据, Data is null");
                return;
            }
            // Stamping the player id keeps the saved record findable by the id query in Init.
            self.Data.Id = self.Player.GetId();
            await DBManagerComponent.Instance.GetZoneDB(self.DomainZone()).Save<PlayerSkillInfo>(self.Data);
        }
        
        /// <summary>
        /// Built from configuration alone, independent of the player's record. Every passive of the
        /// player's profession is included at level 1 with zero skill and cooldown times.
        /// </summary>
        private static IEnumerable<Struct.SkillInfo> GetPassiveSkillInfoBS(this PlayerSkillComponent self)
        {
            List<Struct.SkillInfo> skillInfos = new List<Struct.SkillInfo>();
            foreach (var s in SkillConfigCategory.Instance.GetAll().Values.Where(prop => prop != null))
            {
                // Configs for other professions are skipped.
                if (self.Player.GetPro() != s.ProId) continue;
                if (s.SkillType != SkillHelper.SkillType_4_PassiveSkill) continue;
                
                var skillInfo = new Struct.SkillInfo();
                skillInfo.type = s.SkillType;
                skillInfo.id = s.Id;
                skillInfo.level = 1;
                skillInfo.skillTime = 0;
                skillInfo.cdTime = 0;
                skillInfos.Add(skillInfo);
            }
            
            return skillInfos;
        }

        /// <summary>
        /// Requires Data with a non-null Skills list, which Init always leaves in place.
        /// </summary>
        public static List<Struct.SkillInfo> ToJson4BattleServer(this PlayerSkillComponent self)
        {
            List<Struct.SkillInfo> skillInfos = new List<Struct.SkillInfo>();
            foreach (PlayerSkillBaseData skill in self.Data.Skills.Where(skill => skill != null))
            {
                // Locked skills are never sent.
                if (!skill.isUnlock()) continue;
                
                // Record entries with no config row are dropped instead of failing.
                var skillConfig = SkillConfigCategory.Instance.Get(skill.id);
                if (skillConfig == null)
                    continue;

                // 被动技能特殊处理
                if (SkillHelper.IsPassive(skillConfig))
                    continue;

                
                skillInfos.Add(SkillHelper.NewSkillInfo(skill));
            }

            // Passive skills reach the battle server only through this config-driven list.
            skillInfos.AddRange(self.GetPassiveSkillInfoBS());

            return skillInfos;
        }
    }
}
