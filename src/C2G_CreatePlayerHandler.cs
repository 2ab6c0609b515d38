/*
 * Creates a new character for the logged-in account on the Game scene. If a SessionLockComponent
 * is already on the session, overlapping create requests are rejected. Otherwise one is added, and
 * the using declaration disposes it when Run ends. The request then has to pass the scene, name,
 * profession and sex checks, and the profession must be configured in CharacterCategory. A
 * PlayerInfo with a fresh id and the config's initial level is saved to the zone DB under a
 * coroutine lock. A player object is then built, and the info is added to the session's character
 * list so that a later bind can select it.
 */
using System;

namespace ET.Server
{
    [MessageHandler(SceneType.Game)]
    public class C2G_CreatePlayerHandler : AMRpcHandler<C2G_CreatePlayer, G2C_CreatePlayer>
    {
        protected override async ETTask Run(Session session, C2G_CreatePlayer request, G2C_CreatePlayer response, Action reply)
        {
            // 添加锁防止短时间内连续请求创建角色
            SessionLockComponent lockComponent = session.GetComponent<SessionLockComponent>();
            // A second request that arrives while the first is still awaiting DB work finds the
            // lock and fails at once instead of queuing.
            if(lockComponent != null)
            {
                response.Error = 200006;
                reply();
                return;
            }
            using SessionLockComponent sessionLock = session.AddComponent<SessionLockComponent>();

            if(SceneHelper.DomainScene(session).SceneType != SceneType.Game)
            {
                Log.Debug($"Game 请求的Scene错误...SceneType={SceneHelper.DomainScene(session).SceneType}");
                session.Dispose();
                return;
            }

            // A name made only of whitespace counts as empty, but the untrimmed name is what gets
            // stored.
            if(string.IsNullOrEmpty(request.Name.Trim()))
            {
                Log.Debug($"请输入角色名");
                response.Error = 200012;
                reply();
                return;
            }
            // Only professions 0 through 5 pass, and the value must also have a CharacterCategory
            // entry below.
            if(request.Pro < 0 || request.Pro > 5)
            {
                Log.Debug($"该职业有误");
                response.Error = 200013;
                reply();
                return;
            }
            if(!(request.Sex == 0 || request.Sex == 1))
            {
                Log.Debug($"该性别有误");
                response.Error = 200014;
                reply();
                return;
            }
            var config = CharacterCategory.Instance.Get(request.Pro);
            if(config == null)
            {
                Log.Debug($"该职业未配置, pro={request.Pro}");
                response.Error = 200013;
                reply();
                return;
            }

            Scene scene = session.DomainScene();
            long playerId = IdGenerater.Instance.GenerateUnitId(scene.DomainZone());
            PlayerInfo playerInfo;
            // The coroutine lock is keyed by the hash code of the new id's string, so it only
            // serializes work on that same generated id.
            using(await CoroutineLockComponent.Instance.Wait(9, playerId.ToString().Trim().GetHashCode()))
            {
                playerInfo = new PlayerInfo();
                playerInfo.Id = playerId;
                playerInfo.UserId = session.GetComponent<SessionPlayerComponent>().UserId;
                playerInfo.Name = request.Name;
                playerInfo.Sex = request.Sex;
                playerInfo.Pro = request.Pro;
                playerInfo.Level = config.initLevel;
                playerInfo.Exp = 0;
                await DBManagerComponent.Instance.GetZoneDB(session.DomainZone()).Save<PlayerInfo>(playerInfo);
            }

            WNPlayer player = await PlayerFactory.CreatePlayer(session, playerInfo);

            // Adding to the session list lets the bind handler's IsExist and Get find the new
            // character without another DB query.
            session.GetComponent<SessionPlayerComponent>().Add(playerInfo);
            Log.Info($"创建角色, playerId={playerInfo.Id}, name={playerInfo.Name}, userId={playerInfo.UserId}");
            response.Player = player.PlayerInfoToProto();
            reply();
        }
    }
}
