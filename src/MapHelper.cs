/*
 * Moves players between map instances on this game server and creates those instances. The entry
 * paths EnterAreaByInstanceId, DispatchByInstanceId and BindPlayerDispatch resolve or create a
 * target Map and lead into ChangeArea. ChangeArea saves history on the old map, optionally checks
 * PK mode, records the spawn position and then calls PlayerEnterAreaServer. That method detaches
 * the player from the old map and adds it to the new one. Maps are looked up in the scene's
 * GameMapComponent by instance id, and CreateMap gives the local Map that same instance id as its
 * entity id, which later lookups and ChangeArea's Id comparison rely on.
 */
using System;
using Newtonsoft.Json.Linq;
using ET.Benchmark;
using Newtonsoft.Json;

namespace ET.Server
{
    public  static class MapHelper
    {
        /// <summary>
        /// The map is looked up only to get its MapId for AreaData; the instance id is what
        /// DispatchByInstanceId actually moves the player to.
        /// </summary>
        public  static void EnterAreaByInstanceId(WNPlayer player,long instanceId,float targetX,float targetY,bool forceChange)
        {
            var map = GameMapComponentSystem.Get(player.DomainScene().GetComponent<GameMapComponent>(),instanceId);
            AreaData areaData = new AreaData(map.MapId,instanceId);
            areaData.targetX = targetX;
            areaData.targetY = targetY;
            DispatchByInstanceId(player,areaData,forceChange);
        }
        public  static Map DispatchByInstanceId(WNPlayer player,AreaData areaData ,bool forceCreate)
        {
            // Returns null when the player is already in the target instance. Otherwise
            // ChangeArea's result is discarded and the map is fetched again by instance id, which
            // can be null.
            if(PlayerSystem.GetMapInstanceId(player) == areaData.instanceId){
                return null;
            }
            ChangeArea(player,areaData,forceCreate);
            var map = GameMapComponentSystem.Get(player.DomainScene().GetComponent<GameMapComponent>(),areaData.instanceId);
            return  map;
        }

        /// <summary>
        /// 玩家在本地直接切换场景     
        /// </summary>
        public static Map ChangeArea(WNPlayer player,AreaData areaData ,bool forceChange)
        {
            //在该服已绑定的地图
            Map oldMap = player.Map;
            if(oldMap != null)
            {
                // Re-entering the current instance returns the current map before any history is
                // synced.
                if(oldMap.Id == areaData.instanceId){ 
                    Log.Info($"changeArea1已在场景：{oldMap.Prop.Name}, playerId={PlayerSystem.GetId(player)}, playerName={PlayerSystem.GetName(player)}");
                    return oldMap;
                }
                // History is synced to the old map before the target is looked up, so this happens
                // even when the switch later returns null.
                MapSystem.SyncPlayerHistoryData(oldMap,player); 
            }
            Map map = GameMapComponentSystem.Get(player.DomainScene().GetComponent<GameMapComponent>(),areaData.instanceId);
            if(map == null)
            {
                Log.Debug("目标场景为空");
                return null;
            }

            if(forceChange == false)
            {
                // Non-forced changes first ask the manager from GetXmdsManager to refresh PK mode.
                // Any result other than ERR_Success aborts with null before spawn or state data is
                // touched.
                int resCode = PlayerSystem.GetXmdsManager(player).refreshPlayerPKMode(PlayerSystem.GetId(player).ToString().Trim(),true,0);  
                if(resCode != ErrorCode.ERR_Success){
                    Log.Warning($"refreshPlayerPKMode resCode={resCode}, playerId={PlayerSystem.GetId(player)}, 当前场景={player.GetComponent<PlayerTempDataComponent>().MapData.mapId}, 传送场景={areaData.areaId}");
                    return null;
                }
            }
            // Spawn position, area id, born type and enter state are all set before
            // PlayerEnterAreaServer, whose InitBornData step runs afterwards.
            player.GetComponent<PlayerTempDataComponent>().SyncBornData(areaData.targetX,areaData.targetY,areaData.areaId);
            player.BornType = (int)BornType.ChangeArea;
            player.EnterState = (int)PlayerEnterState.GoingToScene;

            // oldMap is reused here to hold the map just entered, or null if the instance lookup
            // fails.
            oldMap =  PlayerEnterAreaServer(player,areaData.instanceId);
            return oldMap;
        }


        public  static void PlayerEnterAreaServerInner(WNPlayer player, Map map)
        {          
            // Born data is initialised before the player is added to the map.
            PlayerSystem.InitBornData(player);      
            MapSystem.AddPlayer(map,player);
        }

        /// <summary>
        /// 玩家进入地图  
        /// </summary>
        public static Map PlayerEnterAreaServer(WNPlayer player,long instanceId)
        {
            Map map = GameMapComponentSystem.Get(player.DomainScene().GetComponent<GameMapComponent>(),instanceId);
            if(map != null)
            {
                var oldMap = player.Map;
                // The player leaves the previous map before joining the new one; a missing target
                // leaves the player where it was and only logs a warning.
                if(oldMap != null)
                {
                    MapSystem.RemovePlayer(oldMap,player,false);
                }
                PlayerEnterAreaServerInner(player,map);
            }

            if(map == null){
                Log.Warning($"playerEnterAreaServer场景不存在: playerId={PlayerSystem.GetId(player)}, instanceId={instanceId}");
            }

            return map;
        }

        //玩家首次上线，绑定地图，玩家要回到上次退出的地图 传送到达玩家保存的地图节点
        public static Map BindPlayerDispatch(WNPlayer player)
        {
            Map map = null;    
            PlayerMapInfo bornInfo = player.GetComponent<PlayerTempDataComponent>().MapData;//值对象  
            // Without a config entry the saved instance is not looked up, and CreateMap will then
            // find no config either and return null.
            MapConfig mapProp = ConfigSingleton<MapConfigCategory>.Instance.Get(bornInfo.mapId);         
            if(mapProp != null){
                map= GameMapComponentSystem.Get(player.DomainScene().GetComponent<GameMapComponent>(),bornInfo.mapInstanceId);
            }

            if(map == null)
            {
                // When the saved instance is not on this server, a non-forced new instance is
                // requested for the saved map id.
                JObject areaData = new JObject();
                areaData.Add("id",PlayerSystem.GetId(player));
                areaData.Add("logicServerId",PlayerSystem.GetLogicServerId(player));
                areaData.Add("areaId",bornInfo.mapId);
                map = CreateMap(player,areaData,false);
            }

            if(map != null){
                // The found or created map is entered through a non-forced ChangeArea, so the PK
                // mode check also applies on login.
                ChangeArea(player,new AreaData(map.MapId,map.Id),false);
            }
            return map;
        }

        public  static Map CreateMap(WNPlayer player,JObject jObject,bool forceCreate)
        {
            Log.Debug("createArea areaData:" + JsonConvert.SerializeObject(jObject,Formatting.Indented));
            // An unknown areaId makes the method return null before any zone request is sent.
            int areaId = Convert.ToInt32(jObject.SelectToken("areaId"));
            var mapProp = ConfigSingleton<MapConfigCategory>.Instance.Get(areaId);
            if(mapProp == null){
                return null;
            }

            // Flags derive from config: usespaceDiv only for MT_ZONE maps, calPKValue when
            // ignorePkRule is 0, canRiding when RideMount is 1; for example, RideMount 2 gives
            // canRiding false.
            bool usespaceDiv = mapProp.Type == (int)MapType.MT_ZONE;
            
            JObject areaProp = new JObject();
            areaProp.Add("monsterHard",mapProp.MonsterHard);
            areaProp.Add("calPKValue",mapProp.ignorePkRule == 0);    
            areaProp.Add("allowAutoGuard",mapProp.AutoFight);
            areaProp.Add("usespaceDiv",usespaceDiv);
            areaProp.Add("sceneType",mapProp.Type);
            areaProp.Add("areaType",mapProp.AreaType);
            areaProp.Add("canRiding",mapProp.RideMount == 1);
            areaProp.Add("killInterval",mapProp.killInterval);
            areaProp.Add("killFullNum",mapProp.killFullNum);
            areaProp.Add("killFullCollSec",mapProp.killFullCollSec);
            areaProp.Add("averageLevel",0);
            // The JSON is serialised before instanceId and areaId are added, so the zone request
            // lacks them while the local map data includes them.
            string createData = JsonConvert.SerializeObject(areaProp,Formatting.Indented);

            // One generated instance id is shared by the remote zone request and the local Map
            // entity.
            long instanceId = IdGenerater.Instance.GenerateInstanceId();      
            Log.Info($"createArea instanceId:{instanceId}, templateId:{mapProp.TemplateID}, bs:{PlayerSystem.GetZoneManager(player)}");
            // The battle server name is "bs-" plus ConstGame.GameServerId, which is set when the
            // Game scene is created; id 5 gives bs-5.
            int resCode = PlayerSystem.GetZoneManager(player).createZoneRequest(PlayerSystem.GetId(player).ToString(),"bs-"+ConstGame.GameServerId,mapProp.TemplateID,instanceId.ToString(),forceCreate,createData);     
            if (resCode == ErrorCode.ERR_Success)
            {
                areaProp.Add("instanceId",instanceId);
                areaProp.Add("areaId",areaId);

                Map map = CreateLocalMap(player,mapProp,areaProp,instanceId,areaId,"bs-"+ConstGame.GameServerId.ToString());
                return map;
            }
                
            // On a failed request no local map is created.
            Log.Warning($"createZoneRequest resCode={resCode}, mapID={mapProp.Id}, playerId={PlayerSystem.GetId(player)}");
            return null;
        }

        public  static Map CreateLocalMap(WNPlayer player,MapConfig prop,JObject data,long instanceId,int mapId,string bsServerId)
        {
            var domainScene = player.DomainScene();
            // The entity id is the instance id, so lookups through GameMapComponentSystem.Get and
            // comparisons against map.Id line up.
            var map = domainScene.GetComponent<GameMapComponent>().AddChildWithId<Map, JObject>(instanceId, data);
            if(map != null){
                Log.Info($"创建Area场景:{map.MapId}, instanceId:{instanceId}, srvId:{map.LogicServerId}");  
                // A created map is bound to the battle server and then registered in
                // GameMapComponent.
                MapSystem.BindBattleServer(map,player,bsServerId);
                GameMapComponentSystem.Add(domainScene.GetComponent<GameMapComponent>(),map,10098L);
            }else{
                Log.Error($"createZone:{mapId} fail! there is no area type of this,type:{prop.Type}");
            }
            return map;
        }

    }
}
