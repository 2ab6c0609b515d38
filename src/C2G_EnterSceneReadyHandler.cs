/*
 * Handles the client's report that scene loading has finished. It signals a Wait_PlayerReady on
 * the scene's ObjectWait, then runs the player's own ready hook and its map's ready event.
 */
using System;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_EnterSceneReadyHandler : AMRpcHandler<C2G_EnterSceneReady, G2C_EnterSceneReady>
    {
        protected override async ETTask Run(Session session, C2G_EnterSceneReady request, G2C_EnterSceneReady response, Action reply)
        {
            Scene scene = session.DomainScene();
            // 通知场景进入的玩家 (单局游戏时, 当所有玩家都进入后开始游戏)
            scene.GetComponent<ObjectWait>().Notify(new Wait_PlayerReady());
            
            // The ready notice above is sent before this lookup, so it fires even for a session
            // with no bound player; only the hooks are skipped then.
            WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
            if (player != null)
            {
                player.OnReady();
            }
            
            if(player?.Map != null)
            {
                player.Map.GetComponent<MapEventComponent>().OnReady(player);
            }

            reply();
            await ETTask.CompletedTask;
        }
    }
}
