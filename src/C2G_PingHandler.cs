/*
 * Answers a heartbeat ping. If the session has a HeartBeatComponent, its CurrentTime is refreshed
 * in client-clock seconds, and the reply carries the server time.
 */
using System;
namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_PingHandler : AMRpcHandler<C2G_Ping, G2C_Ping>
    {
        protected override async ETTask Run(Session session, C2G_Ping request, G2C_Ping response, Action reply)
        {
            if(session.GetComponent<HeartBeatComponent>() != null)
            {
                session.GetComponent<HeartBeatComponent>().CurrentTime = TimeHelper.ClientNowSeconds();
            }
            response.Time = TimeHelper.ServerNow();
            reply();
            await ETTask.CompletedTask;
        }
    }
}
