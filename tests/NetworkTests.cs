/*
 * Checks behaviour at the connection level: ping replies, the idle close of a session that never
 * logs in, and how the router forwards or refuses a client depending on the target address given
 * to Client.
 */
using System.Threading;
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class NetworkTests
    {
        [Fact]
        public void PingAnswersTheServerTime()
        {
            using Client client = new(ServerFixture.GamePort);
            long before = TimeHelper.ServerNow();
            G2C_Ping ping = client.Call<G2C_Ping>(new C2G_Ping());

            Assert.Equal(0, ping.Error);
            // The reply time must fall between the server times taken just before and just after
            // the call.
            Assert.InRange(ping.Time, before, TimeHelper.ServerNow());
        }

        [Fact]
        public void SessionThatNeverLogsInIsClosedAfterFiveSeconds()
        {
            using Client client = new(ServerFixture.RealmPort);
            // The session is still open at four seconds and closed by seven, so the idle limit
            // lies in between.
            Thread.Sleep(4000);
            Assert.False(client.Closed);

            ServerFixture.WaitUntil(() => client.Closed, 3000);
        }

        [Fact]
        public void RouterRelaysToTheLoginCenter()
        {
            using Client client = new(ServerFixture.RouterPort, $"127.0.0.1:{ServerFixture.RealmPort}");
            R2C_Login login = client.Call<R2C_Login>(new C2R_Login { Account = PlayerClient.NewAccount(), Password = "secret" });

            Assert.Equal(0, login.Error);
            Assert.Contains($"127.0.0.1:{ServerFixture.GamePort}", login.Address);
        }

        [Fact]
        public void RouterRefusesATargetOffItsInnerIP()
        {
            using Client client = new(ServerFixture.RouterPort, $"127.0.0.2:{ServerFixture.RealmPort}");

            ServerFixture.WaitUntil(() => client.Closed, 3000);
        }
    }
}
