/*
 * Spawns a Friendly monster for a viewer in the room named by RoomId and picks its template at
 * random from four ids. It records the new object id and template id under the request's OpenId.
 * The unit is placed at the "x;y" position returned by GetCurXY.
 */
using System;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Game)]
    public class R2G_AddUnitsToMapHandler : AMActorHandler<Scene, R2G_AddUnitsToMap>
    {
        protected override async ETTask Run(Scene scene, R2G_AddUnitsToMap request)
        {
            // 随机出生的怪物
            int[] units = new int[]{101, 111, 121, 131};
            // Each of these ids ends in 1, which is the digit the level-up handler replaces with
            // the computed level.
            int templateId = RandomGenerator.RandomArray(units);

            Map map = scene.GetComponent<GameMapComponent>().GetMapByRoomId(request.RoomId);
            if (map == null)
            {
                Log.Debug("未找到房间...");
                return;
            }
            string[] pos = map.GetCurXY().Split(";");
            Struct.MonsterUnit unit = new Struct.MonsterUnit();
            unit.id = templateId;
            unit.force = (int)EForce.Friendly;
            unit.x = int.Parse(pos[0]);
            unit.y = int.Parse(pos[1]);
            unit.autoGuard = true;

            int objId = await map.AddUnits(unit, true);
            map.AddUnitObjId(request.OpenId, objId);
            map.AddUnitPlayer(request.OpenId, templateId);
        }
    }
}
