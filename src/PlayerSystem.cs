/*
 * Provides WNPlayer accessors that read PlayerInfo fields from the attached PlayerDataComponent,
 * plus the player's way to the battle service's Ice proxies. It also holds the scene-entry
 * lifecycle. OnLogin registers the player in the domain scene's GamePlayerComponent and sets
 * ReadyFirst. OnReady runs OnEndEnterScene, which sets the shared ready flag and notifies the
 * battle service once per entry. ToJSON4EnterScene builds the payload that Map.PlayerEnterRequest
 * sends, and InitBornData picks the current map position from history or born data.
 */
using System;
using System.Collections.Generic;
using BattleIce;
using Newtonsoft.Json;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof(WNPlayer))]
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class PlayerSystem
    {
        /// <summary>
        /// These accessors all assume a PlayerDataComponent with non-null Data is attached.
        /// </summary>
        public static long GetId(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Id;
        }

        public static int GetPlayerType(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.PlayerType;
        }

        public static long GetUserId(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.UserId;
        }

        public static string GetName(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Name;
        }

        public static int GetSex(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Sex;
        }

        public static int GetPro(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Pro;
        }

        public static long GetExp(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Exp;
        }

        public static int GetLevel(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Level;
        }

        public static long GetGold(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Gold;
        }

        /// <summary>
        /// Needs Map to be set, as AddPlayer does. It returns the entity InstanceId, not MapId.
        /// </summary>
        public static long GetMapInstanceId(this WNPlayer self)
        {
            return self.Map.InstanceId;
        }

        public static int GetLogicServerId(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.LogicServerId;
        }

        /// <summary>
        /// Same lookup as the Map extension with this name, so player and map reach the same proxy.
        /// </summary>
        public static ZoneManagerPrx GetZoneManager(this WNPlayer self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceZoneManager;
        }

        public static XmdsManagerPrx GetXmdsManager(this WNPlayer self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceXmdsManager;
        }

        public class PlayerAwakeSystem: AwakeSystem<WNPlayer, Session, PlayerInfo>
        {
            protected override void Awake(WNPlayer self, Session session, PlayerInfo playerInfo)
            {
                Log.Info($"创建玩家实体...");
            }
        }

        public class PlayerDestroySystem: DestroySystem<WNPlayer>
        {
            protected override void Destroy(WNPlayer self)
            {
                Log.Info($"销毁玩家实体...");
            }
        }

        /// <summary>
        /// Born type Login restores the history position and ChangeArea uses the born position; any
        /// other value leaves the current map data unchanged.
        /// </summary>
        public static void InitBornData(this WNPlayer self)
        {
            switch (self.BornType)
            {
                case (int)BornType.Login:
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapId = self.GetComponent<PlayerTempDataComponent>().MapData.historyMapId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapInstanceId = self.GetComponent<PlayerTempDataComponent>().MapData.historyMapInstanceId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.x = self.GetComponent<PlayerTempDataComponent>().MapData.historyX;
                    self.GetComponent<PlayerTempDataComponent>().MapData.y = self.GetComponent<PlayerTempDataComponent>().MapData.historyY;
                    break;
                case (int)BornType.ChangeArea:
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapId = self.GetComponent<PlayerTempDataComponent>().MapData.bornMapId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapInstanceId = self.GetComponent<PlayerTempDataComponent>().MapData.bornMapInstanceId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.x = self.GetComponent<PlayerTempDataComponent>().MapData.bornX;
                    self.GetComponent<PlayerTempDataComponent>().MapData.y = self.GetComponent<PlayerTempDataComponent>().MapData.bornY;
                    break;
            }
        }

        // 玩家玩法加载完成
        public static void OnReady(this WNPlayer self)
        {
            // Runs before ReadyFirst is cleared, so the first ready and later ones follow the same
            // entry path.
            self.OnEndEnterScene();
            if (self.ReadyFirst)
            {
                self.ReadyFirst = false;
            }
        }

        public static void OnLogin(this WNPlayer self)
        {
            // ReadyFirst stays true from login until the first OnReady.
            self.ReadyFirst = true;
            // Registered under the player id, which is how SessionPlayerComponent.GetMyPlayer
            // finds the player again.
            self.DomainScene().GetComponent<GamePlayerComponent>().Add(self.GetId(), self);
        }
        
        public static void OnEndEnterScene(this WNPlayer self)
        {
            bool ready = self.GetComponent<PlayerTempDataComponent>().MapData.ready;
            // A second call while ready is set is logged and skipped, so the battle-service calls
            // below happen once until RemovePlayer clears the flag.
            if (ready)
            {
                Log.Warning($"$OnEndEnterScene跳过 : playerId={self.GetId()}, 玩家场景:{self.Map?.MapId ?? -1}, 进入场景：{self.Map?.MapId ?? -1}");
                return;
            }

            // Set before the remote calls, so the flag stays set even if one of them throws.
            self.GetComponent<PlayerTempDataComponent>().MapData.ready = true;

            self.GetXmdsManager().playerReady(self.GetId().ToString().Trim());

            // 这里需要处理一下正在自动战斗中的玩家
            self.GetXmdsManager().refreshPlayerPKMode(self.GetId().ToString().Trim(), false, 6);
            // Needs Map to be set; the zone is addressed by the map entity's Id.
            self.GetXmdsManager().autoBattle(self.Map.Id.ToString().Trim(), self.GetId().ToString().Trim(), true);
        }

        /// <summary>
        /// Only name, pro, level, sex and the player id come from the player; every other value in
        /// the payload is fixed here.
        /// </summary>
        public static string ToJSON4EnterScene(this WNPlayer self, Map map)
        {
            var enterSceneData = new
            {
                // param
                battleData = new { maxHP = 8888, moveSpeed = 0.6, attack = 20, defence = 100, level = 5 }, // 从设定中取得
                cheatDatas = new { },
                skillInfos = new List<SkillInfo>()
                {
                    // 这里需要走特殊通道，保证这些施放技能能相应
                    new SkillInfo()
                    {
                        id = 510200,
                        level = 1,
                        type = 1,
                        skillTime = 0,
                        cdTime = 0,
                        flag = 0,
                        autoLaunch = false,
                    },
                },
                advAttrs = new { },
                buffs = new { },
                hookBuff = false,
                equipSkillInfo = new { },
                player = new
                {
                    name = self.GetName(),
                    vip = 0,
                    force = 1,
                    pro = self.GetPro(),
                    serverId = ConstGame.GameServerId,
                    upLevel = 0,
                    level = self.GetLevel(),
                    guildId = 0,
                    camp = 1,
                    pkValue = 0,
                    logicServerId = ConstGame.GameServerId,
                    sex = self.GetSex(),
                    playerId = self.GetId().ToString(),
                    titleId = 0,
                },
                world = "bs-" + ConstGame.GameServerId, // landLineId
                uiId = self.GetId().ToString(), // playerId
                pjId = 1, // 玩家
                npcHook = false, // npc是否自动挂机
                lastPos = new { x = 230, y = 100, direction = (float) Math.PI / 2, areaId = 666, posId = 0 }, // 玩家上次的坐标
                tester = new { godMode = 0, oneHitKill = 0, damageRate = 1 }, // 测试数据
                state = 0, // pk状态
                autoBattle = new { mode = 3 }, // 自动战斗模式
            };

            // Uses System.Text.Json. IncludeFields makes it also write public fields, which it
            // skips by default, so SkillInfo members declared as fields appear in the JSON.
            string strInfo = System.Text.Json.JsonSerializer.Serialize(enterSceneData, new System.Text.Json.JsonSerializerOptions()
            {
                IncludeFields = true
            });
            Log.Debug(self.GetName() + ", enterSceneData:" + strInfo);
            return strInfo;
        }
    }
}
