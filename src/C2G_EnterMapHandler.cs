/*
 * Lets a bound player enter the map already stored on player.Map. The request's InstanceId is
 * optional: zero skips the match check, while a positive value must equal the current map's Id.
 * After the checks the map's enter request and entered event run, and the reply returns the map's
 * instance id.
 */
using System;
using System.Numerics;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_EnterMapHandler : AMRpcHandler<C2G_EnterMap, G2C_EnterMap>
    {
        protected override async ETTask Run(Session session, C2G_EnterMap request, G2C_EnterMap response, Action reply)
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

            Log.Info($"玩家请求进入场景: playerId={player.GetId()}, instanceId={request.InstanceId}");
            
            Map map = player.Map;
            // This mismatch check needs map != null, so a missing map with InstanceId>0 still
            // falls through to the missing-map error below.
            if(request.InstanceId > 0 && map != null && map.Id != request.InstanceId)
            {
                Log.Debug($"连续切图吗? playerId={player.GetId()}, name={player.GetName()}, mapId={map.MapId}, map.InstanceId={map.Id}, request.InstanceId={request.InstanceId}");
                response.Error = 200018;
                reply();
                return;
            }

            if (map == null)
            {
                Log.Debug($"进入场景出错, 场景不存在...playerId={player.GetId()}, instanceId={request.InstanceId}");
                response.Error = 200019;
                reply();
                return;
            }
            
            // The entered event fires only after PlayerEnterRequest, and the reply reads
            // player.Map again afterwards rather than the local map.
            map.PlayerEnterRequest(player);

            map.GetComponent<MapEventComponent>().OnPlayerEntered(player);

            response.MapInstanceId = player.Map.Id;
            reply();
            await ETTask.CompletedTask;
        }
    }
}
