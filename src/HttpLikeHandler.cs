/*
 * Handles an HTTP callback whose JSON body carries openId, roomId, serverId and likes. It forwards
 * them as an add-level message to the zone 1 game server whose config id matches serverId. An
 * empty body or an invalid value gets an error response. Otherwise a success response is written
 * even if no server matched.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;

namespace ET.Server
{
    [HttpHandler(SceneType.ApiManager, "/like")]
    public class HttpLikeHandler : IHttpHandler
    {
        public async ETTask Handle(Entity domain, HttpListenerContext context)
        {
            Log.Debug("收到http 点赞10次增加等级回调...");

            HttpDouyinApiCallbackResponse response = new HttpDouyinApiCallbackResponse();

            string bodyStr = await HttpHelper.GetBodyParameter(context);
            if (string.IsNullOrEmpty(bodyStr))
            {
                response.Error = 200004;
                response.Message = "参数错误";
                HttpHelper.Response(context, response);
                return;
            }

            JObject parameter = JObject.Parse(bodyStr);
            string openId = Convert.ToString(parameter.SelectToken("openId"));
            long roomId = Convert.ToInt64(parameter.SelectToken("roomId"));
            int serverId = Convert.ToInt32(parameter.SelectToken("serverId"));
            int likes = Convert.ToInt32(parameter.SelectToken("likes"));

            Log.Debug($"body参数: openid={openId}, roomId={roomId}, serverId={serverId}, likes={likes}");

            // roomId and serverId must be positive and likes may be zero but not negative. A
            // missing field reads as 0 or an empty string through Convert, so it fails here,
            // except a missing likes, which passes as 0.
            if (string.IsNullOrEmpty(openId) || roomId <= 0 || serverId <= 0 || likes < 0)
            {
                response.Error = 200004;
                response.Message = "参数错误";
                HttpHelper.Response(context, response);
                return;
            }

            var list = RealmGateAddressHelper.GetAllGame(1);
            // The break stops after the first matching config, so at most one server receives the
            // message.
            foreach (var config in list.Where(config => config != null && config.Id == serverId))
            {
                MessageHelper.SendActor(config.InstanceId, new R2G_AddLevel() { OpenId = openId, RoomId = roomId, Likes = likes });
                break;
            }

            HttpHelper.Response(context, response);

            await ETTask.CompletedTask;
        }
    }
}
