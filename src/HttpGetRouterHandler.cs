/*
 * Answers an HTTP request with two address lists read from the start scene config. Realms appear
 * as their inner-IP-with-outer-port value, and routers as outer IP and outer port. Nothing in the
 * request is read, and a list stays empty when there are no such configs.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ET.Server
{
    [HttpHandler(SceneType.ApiManager, "/get_router")]
    public class HttpGetRouterHandler : IHttpHandler
    {
        public async ETTask Handle(Entity domain, HttpListenerContext context)
        {
            HttpGetRouterResponse response = new HttpGetRouterResponse();
            response.Realms = new List<string>();
            response.Routers = new List<string>();

            foreach (var rConfig in StartSceneConfigCategory.Instance.Realms)
            {
                response.Realms.Add(rConfig.InnerIPOutPort.ToString());
            }

            foreach (var rConfig in StartSceneConfigCategory.Instance.Routers)
            {
                response.Routers.Add($"{rConfig.StartProcessConfig.OuterIP}:{rConfig.OuterPort}");
            }

            HttpHelper.Response(context, response);

            await ETTask.CompletedTask;
        }
    }
}
