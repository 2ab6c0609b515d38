/*
 * Plays one account through the whole client path, from realm login to leaving the map, and
 * asserts each refusal code on the way. A second test checks how binding without a character id
 * picks a character and reuses it. Replies are checked directly. Effects on the battle side are
 * checked through lines in the fixture's battle log, which is why the fixture is kept.
 */
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's jobs in the order a client plays them, with the refusals on the way.
    /// </summary>
    [Collection("server")]
    public class GameFlowTests
    {
        private readonly ServerFixture server;

        public GameFlowTests(ServerFixture server) => this.server = server;

        [Fact]
        public void ClientPlaysFromLoginToLeaving()
        {
            string account = PlayerClient.NewAccount();
            // An empty password is refused with 200007 before the real login.
            Assert.Equal(200007, PlayerClient.RealmLogin(account, "").Error);
            R2C_Login login = PlayerClient.RealmLogin(account);
            Assert.Equal(0, login.Error);
            Assert.False(string.IsNullOrEmpty(login.Token));
            // The token must differ from the user id as text.
            Assert.NotEqual(login.UserId.ToString(), login.Token);
            Assert.Equal(new[] { $"127.0.0.1:{ServerFixture.GamePort}" }, login.Address);

            using (Client stranger = new(ServerFixture.GamePort))
            {
                // A wrong token for a real user id is refused with 110309. This throwaway
                // connection is closed before the real one opens.
                Assert.Equal(110309, stranger.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "nobody", UserId = login.UserId }).Error);
            }

            Client game = new(ServerFixture.GamePort);
            Assert.Equal(0, game.Call<G2C_LoginGame>(new C2G_LoginGame { Token = login.Token, UserId = login.UserId }).Error);
            // A blank name is refused with 200012 and Pro 4 with 200013. A second character on the
            // same account is then allowed.
            Assert.Equal(200012, game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = " ", Sex = 0, Pro = 1 }).Error);
            Assert.Equal(200013, game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = "x", Sex = 0, Pro = 4 }).Error);
            G2C_CreatePlayer created = game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = "first", Sex = 0, Pro = 1 });
            Assert.Equal(0, created.Error);
            Assert.Equal(0, game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = "second", Sex = 1, Pro = 3 }).Error);

            long playerId = long.Parse(created.Player.id);
            G2C_BindPlayer bound = game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = login.UserId, PlayerId = playerId });
            Assert.Equal(0, bound.Error);
            Assert.Equal(10098, bound.Player.mapId);
            long instanceId = bound.Player.instanceId;
            Assert.True(instanceId > 0);

            Assert.Equal(instanceId, game.Call<G2C_EnterMap>(new C2G_EnterMap { InstanceId = instanceId }).MapInstanceId);
            Assert.Equal(0, game.Call<G2C_EnterSceneReady>(new C2G_EnterSceneReady()).Error);
            // Readiness reaches the battle side as a playerReady call followed by autoBattle set
            // to True.
            this.server.WaitBattleLog($"playerReady {playerId}");
            this.server.WaitBattleLog($"autoBattle {instanceId} {playerId} True");

            // Force 4 is refused with 200004.
            Assert.Equal(200004, game.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 101, Force = 4 }).Error);
            Assert.Equal(0, game.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 101, Force = 1, X = 10, Y = 20 }).Error);
            string added = this.server.WaitBattleLog($"addUnits {instanceId} ");
            // The battle log line for the added units ends with the new object id, which the
            // remove call then uses.
            int objId = int.Parse(added[(added.LastIndexOf(' ') + 1)..]);

            Assert.Equal(0, game.Call<G2C_RemoveUnit>(new C2G_RemoveUnit { UnitId = objId }).Error);
            Assert.EndsWith("-> 0", this.server.WaitBattleLog($"removePointUnit {instanceId} {objId}"));
            Assert.Equal(0, game.Call<G2C_TriggrBattleFunction>(new C2G_TriggrBattleFunction { TriggerID = 7, Value1 = 1, Value6 = 6 }).Error);
            // The logged trigger call lists the trigger id and then Value1 to Value6, with the
            // unset values as 0.
            this.server.WaitBattleLog($"triggrBattleFunction {playerId} 7 1 0 0 0 0 6");

            // Closing the client alone makes the server leave the map and destroy the zone.
            game.Dispose();
            this.server.WaitBattleLog($"playerLeaveRequest {playerId} {instanceId}");
            this.server.WaitBattleLog($"destroyZoneRequest {instanceId}");
        }

        [Fact]
        public void BindWithoutACharacterIdTakesTheFirstCharacterOver()
        {
            string account = PlayerClient.NewAccount();
            PlayerClient first = PlayerClient.Bind(account);
            GamePlayerComponent players = ServerFixture.OnMain(() => ServerFixture.GetScene(SceneType.Game).GetComponent<GamePlayerComponent>());
            long second = long.Parse(first.Game.Call<G2C_CreatePlayer>(new C2G_CreatePlayer { Name = "second", Sex = 1, Pro = 1 }).Player.id);
            Assert.Equal(0, first.Game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = first.Login.UserId, PlayerId = second }).Error);

            // Binding with no PlayerId binds the first character again and drops the second from
            // the online players.
            G2C_BindPlayer bound = first.Game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = first.Login.UserId });
            Assert.Equal(first.PlayerId.ToString(), bound.Player.id);
            Assert.Null(ServerFixture.OnMain(() => players.Get(second)));

            WNPlayer online = ServerFixture.OnMain(() => players.Get(first.PlayerId));
            Session firstSession = ServerFixture.OnMain(() => online.Session);
            PlayerClient again = PlayerClient.LoginGame(account);
            Assert.Equal(0, again.Game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = again.Login.UserId }).Error);
            // A second login that binds without an id reuses the same online player object rather
            // than making a new one.
            Assert.Same(online, ServerFixture.OnMain(() => players.Get(first.PlayerId)));

            first.Game.Dispose();
            // Closing the first client disposes its old session but not the player, which now
            // belongs to the second login.
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => firstSession.IsDisposed));
            Assert.False(ServerFixture.OnMain(() => online.IsDisposed));
            again.Game.Dispose();
        }
    }
}
