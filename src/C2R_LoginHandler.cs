/*
 * Handles a client login on the login center scene. It first rejects requests that arrive on
 * another scene or while an earlier login holds the session lock. It then looks up the trimmed
 * account in the zone database and, if there is none, creates and saves a new account with a
 * hashed password. Next it checks the password and the ban state, pushes a random token to every
 * game server returned for the zone, and replies with the token, the user id and those servers'
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace ET.Server
{
    [MessageHandler(SceneType.LoginCenter)]
    public class C2R_LoginHandler : AMRpcHandler<C2R_Login, R2C_Login>
    {
        protected override async ETTask Run(Session session, C2R_Login request, R2C_Login response, Action reply)
        {
            // A request on any other scene type gets no reply, and its session is disposed.
            if (session.DomainScene().SceneType != SceneType.LoginCenter)
            {
                Log.Debug($"请求的Scene错误...SceneType={session.DomainScene().SceneType}");
                session.Dispose();
                return;
            }

            session.RemoveComponent<SessionAcceptTimeoutComponent>();

            // A lock component already on the session means an earlier login is still running. The
            // using declaration below disposes this request's lock when the method returns, on
            // every path.
            if (session.GetComponent<SessionLockComponent>() != null)
            {
                response.Error = 200006;
                reply();
                return;
            }

            using SessionLockComponent sessionLock = session.AddComponent<SessionLockComponent>();

            if (string.IsNullOrEmpty(request.Account) || string.IsNullOrEmpty(request.Password))
            {
                Log.Debug($"用户名或密码为空");
                response.Error = 200007;
                reply();
                return;
            }

            UserInfo userInfo;
            // The lock key is the hash of the trimmed account, so two requests for one account
            // cannot both miss the query and each save a record. Accounts whose hashes collide
            // also wait on each other.
            using (await CoroutineLockComponent.Instance.Wait(8, request.Account.Trim().GetHashCode()))
            {
                // When several records share the account, only the first match is used.
                List<UserInfo> list = await DBManagerComponent.Instance.GetZoneDB(session.DomainZone()).Query<UserInfo>(d => d.Account.Equals(request.Account.Trim()));
                if (list != null && list.Count > 0)
                {
                    userInfo = list[0];
                }
                else
                {
                    userInfo = new UserInfo();
                    userInfo.Id = IdGenerater.Instance.GenerateId();
                    userInfo.Account = request.Account.Trim();
                    // A new account stores the hash of the trimmed password, so the Verify check
                    // below passes for the request that created it.
                    userInfo.Password = PasswordHelper.Hash(request.Password.Trim());
                    userInfo.Channel = 0;
                    userInfo.SubChannel = 0;
                    userInfo.DeviceID = 0;
                    userInfo.UserType = (int)GameUserType.Normal;
                    userInfo.BanType = (int)BanType.None;
                    userInfo.BanBeginTime = 0;
                    userInfo.BanEndTime = 0;
                    userInfo.Ip = session.RemoteAddress.Address.ToString();
                    userInfo.CreateTime = TimeHelper.ServerNow();
                    await DBManagerComponent.Instance.GetZoneDB(session.DomainZone()).Save(userInfo);
                }
            }

            if (userInfo == null)
            {
                Log.Debug($"登陆错误");
                response.Error = 200005;
                reply();
                userInfo?.Dispose();
                return;
            }

            // Both the account and the password are compared after trimming, which matches how
            // they were stored on creation.
            if (!userInfo.Account.Equals(request.Account.Trim()) || !PasswordHelper.Verify(request.Password.Trim(), userInfo.Password))
            {
                Log.Debug($"用户名或密码错误");
                response.Error = 200009;
                reply();
                userInfo?.Dispose();
                return;
            }

            if (userInfo.BanType == (int)BanType.Forever)
            {
                Log.Debug($"已被永久封禁");
                response.Error = 200010;
                reply();
                userInfo?.Dispose();
                return;
            }

            // A limited ban rejects the login whatever the current time is; the begin and end
            // times are only logged.
            if (userInfo.BanType == (int)BanType.Limited)
            {
                Log.Debug($"已被限时封禁, startTime={TimeHelper.FormatTime(userInfo.BanBeginTime, "yyyy-MM-dd HH:mm:ss")}, endTime={TimeHelper.FormatTime(userInfo.BanEndTime, "yyyy-MM-dd HH:mm:ss")}");
                response.Error = 200011;
                reply();
                userInfo?.Dispose();
                return;
            }

            session.AddChild(userInfo);

            // Sixteen random bytes encode to a 32-character hex token.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

            // Each game server gets the token and user id before reply is called, and its address
            // is added to the response in the same loop.
            var gameList = RealmGateAddressHelper.GetAllGame(session.DomainZone());
            if (gameList != null && gameList.Count > 0)
            {
                response.Address = new List<string>();
                foreach (var config in gameList)
                {
                    response.Address.Add(config.InnerIPOutPort.ToString());
                    MessageHelper.SendActor(config.InstanceId, new R2G_LoginVerifySuccess() { Token = token, UserId = userInfo.Id });
                }
            }

            response.Token = token;

            response.UserId = userInfo.Id;

            reply();

            userInfo?.Dispose();
        }
    }
}
