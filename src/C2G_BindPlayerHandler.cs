/*
 * Binds the session to one of its account's characters and logs that character into a map. A
 * placeholder PlayerInfo with a freshly generated id is built first. If the request has no
 * positive PlayerId, the first character cached in the session is used instead. A chosen id must
 * exist in the session's list and must not already be the bound one, and a different previously
 * bound player is disposed and removed from the scene. An existing player object is reattached,
 * otherwise one is created; then the id is bound, the player is dispatched to a map, the login
 * hooks run and the reply carries the map's identifiers.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_BindPlayerHandler : AMRpcHandler<C2G_BindPlayer, G2C_BindPlayer>
    {
        protected override async ETTask Run(Session session, C2G_BindPlayer request, G2C_BindPlayer response, Action reply)
        {
            if(string.IsNullOrEmpty(request.UserId.ToString().Trim()))
            {
                Log.Debug($"参数错误,账号id为空");
                response.Error = 200004;
                reply();
                return;
            }


            Scene scene = session.DomainScene();

            // This generated id and the placeholder fields below survive only when no character is
            // selected; otherwise playerInfo is replaced by the session's cached entry.
            long playerId = IdGenerater.Instance.GenerateUnitId(scene.DomainZone());
            PlayerInfo playerInfo = new PlayerInfo();
            playerInfo.Id = playerId;
            playerInfo.UserId = session.GetComponent<SessionPlayerComponent>().UserId;
            playerInfo.Name = "主播-" + playerId;
            playerInfo.Sex = 0;
            playerInfo.Pro = 1;
            playerInfo.Level = 1;
            playerInfo.Exp = 0;

            // 角色id不对时,获取第一个角色
            if(!(request.PlayerId > 0))
            {
                // Example: PlayerId=0 with a cached list [id 5, id 8] becomes PlayerId=5, while a
                // null or empty list leaves it at 0 and the whole selection block below is
                // skipped.
                var playerList = session.GetComponent<SessionPlayerComponent>().PlayerList;
                if(playerList != null && playerList.Count > 0)
                    request.PlayerId = playerList[0].Id;
            }
            if(request.PlayerId > 0)
            {
                // Both IsExist and Get must succeed, and either failing produces the same error
                // reply.
                var isExist = session.GetComponent<SessionPlayerComponent>().IsExist(request.PlayerId);
                if(!isExist)
                {
                    Log.Debug($"选角出错,没有选择的角色");
                    response.Error = 200017;
                    reply();
                    return;
                }

                playerInfo = session.GetComponent<SessionPlayerComponent>().Get(request.PlayerId);
                if(playerInfo == null)
                {
                    Log.Debug($"选角出错,没有选择的角色");
                    response.Error = 200017;
                    reply();
                    return;
                }

                // 相同账号登录，挤出之前的角色
                var bindPlayerId = session.GetComponent<SessionPlayerComponent>().PlayerId;
                // 有绑定角色
                if(bindPlayerId > 0)
                {
                    // 该角色已经绑定
                    if(bindPlayerId == request.PlayerId)
                    {
                        Log.Debug($"该角色已经绑定");
                        response.Error = 200016;
                        reply();
                        return;
                    }
                    // 解绑之前的玩家 
                    else
                    {
                        // The old player is disposed before it is removed from
                        // GamePlayerComponent; if the scene no longer holds it, nothing is
                        // disposed and binding simply continues.
                        var oldPlayer = scene.GetComponent<GamePlayerComponent>().Get(bindPlayerId);
                        if(oldPlayer != null)
                        {
                            oldPlayer.Dispose();
                            scene.GetComponent<GamePlayerComponent>().Remove(bindPlayerId);
                        }
                    }
                } 
            }


            
            // With no PlayerId left (the session has no characters) this looks up id 0, so a new
            // player is created.
            WNPlayer player =  scene.GetComponent<GamePlayerComponent>().Get(request.PlayerId);
            // A player the scene still holds only has its Session swapped and keeps its existing
            // state, instead of being rebuilt from playerInfo.
            if(player != null)
            {
                player.Session = session;
            }
            else
            {
                player = await PlayerFactory.CreatePlayer(session, playerInfo);
            }

            // When no character was selected, the newly created player's id is bound instead of 0.
            session.GetComponent<SessionPlayerComponent>().BindPlayerId(request.PlayerId > 0 ? request.PlayerId : player.GetId());
            var map = MapHelper.BindPlayerDispatch(player);
            var config = map.Prop;
            // Login hooks run only after a map has been chosen, and the map's login event receives
            // the same player.
            player.OnLogin();

            map.GetComponent<MapEventComponent>().OnPlayerLogin(player);
            // The proto built from the player is then overwritten with location fields taken from
            // the chosen map and its Prop config.
            response.Player = player.PlayerInfoToProto();
            response.Player.areaId = config.TemplateID;
            response.Player.instanceId = map.Id;
            response.Player.mapId = map.MapId;

            reply();
        }
    }
}
