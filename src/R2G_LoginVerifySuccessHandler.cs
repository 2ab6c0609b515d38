/*
 * Stores the token and user id sent after login verification in the scene's
 * GameTokenInfoComponent, where the game login handler checks them before the timed removal.
 */
using System;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Game)]
    public class R2G_LoginVerifySuccessHandler : AMActorLocationHandler<Scene, R2G_LoginVerifySuccess>
    {
        protected override async ETTask Run(Scene scene, R2G_LoginVerifySuccess request)
        {
            scene.GetComponent<GameTokenInfoComponent>().Add(request.Token, request.UserId);
            await ETTask.CompletedTask;
        }
    }
}
