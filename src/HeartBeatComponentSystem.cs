/*
 * Disconnects a session whose heartbeat has gone stale. Awake sets a 5-second check interval and a
 * 3-second timeout. Update checks at most once per interval and never before CurrentTime is set.
 */
namespace ET.Server
{
    [FriendOf(typeof(HeartBeatComponent))]
    public static class HeartBeatComponentSystem
    {
        public class HeartBeatComponentAwakeSystem : AwakeSystem<HeartBeatComponent, Session>
        {
            protected override void Awake(HeartBeatComponent self, Session session)
            {
                self.Session = session;
                self.UpdateInterval = 5;
                self.OutInterval = 3;
                self.RecordDeltaTime = 0;
                self.CurrentTime = 0;
            }
        }
        public class HeartBeatComponentUpdateSystem : UpdateSystem<HeartBeatComponent>
        {
            protected override void Update(HeartBeatComponent self)
            {
                // Both times are in seconds. RecordDeltaTime starts at 0, so the first check runs
                // as soon as CurrentTime becomes non-zero.
                if (TimeHelper.ClientNowSeconds() - self.RecordDeltaTime <= self.UpdateInterval || self.CurrentTime == 0)
                    return;
                
                self.RecordDeltaTime = TimeHelper.ClientNowSeconds();
                // Example: last check at 100, now 106, passes the 5-second gate. With CurrentTime
                // 102, the gap is 106 - 102 = 4, which exceeds 3, so the session is disconnected.
                if (TimeHelper.ClientNowSeconds() - self.CurrentTime > self.OutInterval)
                {
                    Log.Debug($"移除Session Parent.Id = {self.Parent.Id}");
                    DisconnectHelper.Disconnect(self.Session).Coroutine();
                }
            }
        }
    }
}
