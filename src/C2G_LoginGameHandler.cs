/*
 * Accepts a client's game login by matching its token against the entries in the scene's
 * GameTokenInfoComponent, then prepares the session and returns the account's characters. The
 * token must map to exactly the request's UserId, and Get returns 0 for unknown or expired tokens.
 * Any mismatch therefore fails, replies and then disconnects. On success the session gets
 * heartbeat, player and mailbox components. Every non-null PlayerInfo stored for the user in the
 * zone DB is cached in SessionPlayerComponent and returned as a basic proto.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_LoginGameHandler : AMRpcHandler<C2G_LoginGame, G2C_LoginGame>
    {
        protected override async ETTask Run(Session session, C2G_LoginGame request, G2C_LoginGame response, Action reply)
        {
            if(SceneHelper.DomainScene(session).SceneType != SceneType.Game)
            {
                Log.Debug($"Game 请求的Scene错误...SceneType={SceneHelper.DomainScene(session).SceneType}");
                session.Dispose();
                return;
            }
            if(string.IsNullOrEmpty(request.Token.Trim()) || !(request.UserId > 0)
               || SceneHelper.DomainScene(session).GetComponent<GameTokenInfoComponent>().Get(request.Token) != request.UserId)
            {
                Log.Debug($"Game token 登陆超时");
                response.Error = 110309;
                response.Message = "Game token 登陆超时";
                reply();
                // Disconnect is started without awaiting, after the error reply has been queued.
                session.Disconnect().Coroutine();
                return ;
            }
            session.RemoveComponent<SessionAcceptTimeoutComponent>();

            session.AddComponent<HeartBeatComponent, Session>(session);
            // The UserId set here is what the create and bind handlers later copy into each
            // PlayerInfo.
            session.AddComponent<SessionPlayerComponent>().UserId = request.UserId;
            session.AddComponent<MailBoxComponent, MailboxType>(MailboxType.GateSession);

            // 取角色加载
            response.Players = new List<PlayerBasic>();
            List<PlayerInfo> playerDatas = await DBManagerComponent.Instance.GetZoneDB(session.DomainZone()).Query<PlayerInfo>(p => p.UserId == request.UserId);
            if(playerDatas != null && playerDatas.Count > 0)
            {
                // Null entries are skipped, and an empty query result still yields an empty,
                // non-null Players list.
                foreach(PlayerInfo playerInfo in playerDatas.Where(playerInfo => playerInfo != null))
                {
                    session.GetComponent<SessionPlayerComponent>().Add(playerInfo);
                    response.Players.Add(playerInfo.PlayerInfoToPlayerBasicProto());
                }
            }

            reply();
        }
    }
}
