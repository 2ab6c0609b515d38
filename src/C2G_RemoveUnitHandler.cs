/*
 * Removes a unit from the bound player's current map using the id given in the request, after
 * checking that a player is bound and that the id is positive.
 */
using System;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_RemoveUnitHandler : AMRpcHandler<C2G_RemoveUnit, G2C_RemoveUnit>
    {
        protected override async ETTask Run(Session session, C2G_RemoveUnit request, G2C_RemoveUnit response, Action reply)
        {
            WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
            if (player == null)
            {
                Log.Debug($"操作错误, player is null");
                response.Error = 200003;
                reply();
                return;
            }
            if(request.UnitId <= 0)
            {
                Log.Debug($"参数错误...unitId={request.UnitId}");
                response.Error = 200004;
                reply();
                return;
            }
            await player.Map.RemovePointUnit(request.UnitId);
            reply();
        }
    }
}
