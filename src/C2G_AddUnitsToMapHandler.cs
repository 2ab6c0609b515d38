/*
 * Handles a client request on the Game scene to spawn one monster unit into the requesting
 * player's current map and to record which account owns it. The session must already have a bound
 * player, and the request must carry a positive unit id and a force from 0 to 3. The unit is
 * placed either at a named flag or at explicit coordinates and added through MapSystem. Its object
 * id and template id are then stored under the player's data id as a string.
 */
using System;


namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_AddUnitsToMapHandler : AMRpcHandler<C2G_AddUnitsToMap, G2C_AddUnitsToMap>
    {
        protected override async ETTask Run(Session session, C2G_AddUnitsToMap request, G2C_AddUnitsToMap response, Action reply)
        {
            if(SceneHelper.DomainScene(session).SceneType != SceneType.Game)
            {
                Log.Debug($"Game 请求的Scene错误...SceneType={SceneHelper.DomainScene(session).SceneType}");
                session.Dispose();
                return;
            }
            session.RemoveComponent<SessionAcceptTimeoutComponent>();

            WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
            if (player == null)
            {
                Log.Debug($"操作错误, player is null");
                response.Error = 200003;
                reply();
                return;
            }
            // Any non-positive unit id or any force outside 0..3 gets an error reply, so for
            // example Force=4 never reaches the map.
            if(request.UnitId <= 0 || request.Force < 0 || request.Force > 3)
            {
                Log.Debug($"参数错误...unitId={request.UnitId}, force={request.Force}");
                response.Error = 200004;
                reply();
                return;
            }

            Struct.MonsterUnit unit = new Struct.MonsterUnit();
            unit.id = request.UnitId;
            unit.force = request.Force;

            // 传送点Flag
            if(!string.IsNullOrEmpty(request.Flag))
            {
                // A non-empty Flag takes precedence and leaves X and Y unset; coordinates are
                // copied only when Flag is null or empty.
                unit.flag = request.Flag;
            }
            else
            {
                unit.x = request.X;
                unit.y = request.Y;
            }
            unit.autoGuard = true;

            int objId = await MapSystem.AddUnits(player.Map, unit, true);
            // The object id returned by AddUnits and the requested template id are both keyed by
            // this string form of the player data id.
            var openId = player.GetComponent<PlayerDataComponent>().Data.Id.ToString();
            MapSystem.AddUnitObjId(player.Map, openId, objId);
            MapSystem.AddUnitPlayer(player.Map, openId, request.UnitId);
            reply();
        }
    }
}
