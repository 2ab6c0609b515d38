/*
 * Forwards a client's battle trigger to the player's Xmds manager. It passes the player id as a
 * trimmed string along with the trigger id and the six values unchanged. Only the bound-player
 * check is done, and the reply is sent without waiting for any result.
 */
using System;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_TriggrBattleFunctionHandler : AMRpcHandler<C2G_TriggrBattleFunction, G2C_TriggrBattleFunction>
    {
        protected override async ETTask Run(Session session, C2G_TriggrBattleFunction request, G2C_TriggrBattleFunction response, Action reply)
        {
            WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
            if (player == null)
            {
                Log.Debug($"操作错误, player is null");
                response.Error = 200003;
                reply();
                return;
            }
            player.GetXmdsManager().triggrBattleFunction(player.GetId().ToString().Trim(), request.TriggerID, request.Value1, request.Value2, request.Value3, request.Value4, request.Value5, request.Value6);
            reply();
            await ETTask.CompletedTask;
        }
    }
}
