/*
 * Drives the battle side of a bound player with made-up area events and checks the effects on the
 * game scene, the client and the battle log. AreaEvent tags each event with the player's instance
 * id before the fixture sends it. The tests then wait for the result in one of two ways: they poll
 * main-thread state with WaitUntil, or they wait for a battle log line. Each test that binds a
 * player disposes its game client at the end.
 */
using System.Net.Http;
using System.Threading.Tasks;
using ET;
using ET.Server;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class BattleTests
    {
        private readonly ServerFixture server;

        public BattleTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Splices an instanceId field in front of the serialized fields. For new { eventName =
        /// "gameOver" } and instance 55, the JSON {"eventName":"gameOver"} loses its opening brace
        /// and becomes {"instanceId":"55","eventName":"gameOver"}, with the id sent as a string.
        /// </summary>
        private void AreaEvent(PlayerClient player, object fields)
        {
            string json = JsonConvert.SerializeObject(fields);
            this.server.SendBattleEvent("areaEvent", $"{{\"instanceId\":\"{player.InstanceId}\",{json[1..]}");
        }

        [Fact]
        public void GameSceneHoldsTheBattleServerLink()
        {
            // The components are read inside OnMain so they are fetched on the server's main
            // thread rather than on the test thread.
            var (zoneManager, xmds, version, fastStream) = ServerFixture.OnMain(() =>
            {
                Scene game = ServerFixture.GetScene(SceneType.Game);
                BattleIceAgentComponent agent = game.GetComponent<BattleIceAgentComponent>();
                return (agent.IceZoneManager, agent.IceXmdsManager, agent.StrBattleServerVersion, game.GetComponent<FastStreamComponent>());
            });

            Assert.NotNull(zoneManager);
            Assert.NotNull(xmds);
            Assert.Equal("battle-stand-in 1.0", version);
            Assert.NotNull(fastStream);
        }

        [Fact]
        public void BindingCreatesTheZoneAndEnterMapEntersIt()
        {
            PlayerClient player = PlayerClient.Bind(PlayerClient.NewAccount());
            // Binding alone issues the zone creation. The log line carries the new instance id,
            // and the spaces on both sides keep it from matching a longer id.
            Assert.Contains($" {player.InstanceId} ", this.server.WaitBattleLog($"createZoneRequest {player.PlayerId} bs-3 10098"));

            G2C_EnterMap enter = player.Game.Call<G2C_EnterMap>(new C2G_EnterMap { InstanceId = player.InstanceId });

            Assert.Equal(player.InstanceId, enter.MapInstanceId);
            // Entering the map sends a player enter request, and its logged result must be 0.
            Assert.EndsWith("-> 0", this.server.WaitBattleLog($"playerEnterRequest {player.PlayerId} {player.InstanceId}"));
            player.Game.Dispose();
        }

        [Fact]
        public void BattleReportSendsTheTopThreeToTheMapsPlayer()
        {
            PlayerClient player = PlayerClient.Bind(PlayerClient.NewAccount());
            // Only force 1 entries are ranked. By damage they are 50 (template 101, the only one
            // with a player id), 30 (1002) and 10 (1001), so the force 2 entry's 999 and the
            // fourth-place 5 are left out.
            this.AreaEvent(player, new
            {
                eventName = "battleReport",
                data = new object[]
                {
                    new { ID = 1, PlayerUUID = "", TemplateId = 1001, Force = 1, TotalDamage = 10 },
                    new { ID = 2, PlayerUUID = "5", TemplateId = 101, Force = 1, TotalDamage = 50 },
                    new { ID = 3, PlayerUUID = "", TemplateId = 1002, Force = 1, TotalDamage = 30 },
                    new { ID = 4, PlayerUUID = "", TemplateId = 111, Force = 1, TotalDamage = 5 },
                    new { ID = 5, PlayerUUID = "", TemplateId = 121, Force = 2, TotalDamage = 999 },
                },
            });

            G2C_RankNotify notify = player.Game.Receive<G2C_RankNotify>();

            // The entry with a player id is named from its template number, and the others by
            // their template's name.
            Assert.Equal(new[] { "玩家-101", "Tower Lord", "Gate Guardian" }, notify.InfoList.ConvertAll(i => i.Name));
            Assert.Equal(new[] { 1, 2, 3 }, notify.InfoList.ConvertAll(i => i.Ranking));
            player.Game.Dispose();
        }

        [Fact]
        public void DeadBossMovesTheSpawnPoint()
        {
            PlayerClient player = PlayerClient.Bind(PlayerClient.NewAccount());
            Map map = player.Map;
            Assert.Equal("230;85", ServerFixture.OnMain(() => map.GetCurXY()));

            // A dead unit of template 1001 moves the position the map reports from 230;85 to
            // 150;85. The change is applied later, so the test polls for it.
            this.AreaEvent(player, new { eventName = "unitDead", unitType = 0, unitTemplateId = 1001, objId = 77 });

            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.GetCurXY()) == "150;85");
            player.Game.Dispose();
        }

        [Fact]
        public void GameOverMakesThePlayerLeaveAndTheZoneGo()
        {
            string account = PlayerClient.NewAccount();
            PlayerClient player = PlayerClient.Bind(account);
            player.Game.Call<G2C_EnterMap>(new C2G_EnterMap { InstanceId = player.InstanceId });

            this.AreaEvent(player, new { eventName = "gameOver" });

            // The gameOver event alone makes the server send both the leave request and the zone
            // destroy, each logged with result 0.
            Assert.EndsWith("-> 0", this.server.WaitBattleLog($"playerLeaveRequest {player.PlayerId} {player.InstanceId}"));
            Assert.EndsWith("-> 0", this.server.WaitBattleLog($"destroyZoneRequest {player.InstanceId}"));
            Map map = player.Map;
            Assert.True(ServerFixture.OnMain(() => map.IsGameOver && map.Players.Count == 0));
            player.Game.Dispose();

            // A new login can still bind the same character after its map has ended.
            PlayerClient again = PlayerClient.LoginGame(account);
            Assert.Equal(0, again.Game.Call<G2C_BindPlayer>(new C2G_BindPlayer { UserId = again.Login.UserId, PlayerId = player.PlayerId }).Error);
            again.Game.Dispose();
        }

        [Fact]
        public async Task DeadViewerUnitComesBackAfterTheDelay()
        {
            PlayerClient player = PlayerClient.Bind(PlayerClient.NewAccount());
            Map map = player.Map;
            using HttpClient http = new();
            // Adding a viewer over HTTP puts one unit on the map under the openId v, stored with
            // its object id and template.
            await http.PostAsync($"http://127.0.0.1:{ServerFixture.HttpPort}/addPlayer", new StringContent("{\"openId\":\"v\",\"roomId\":10098,\"serverId\":3}"));
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.UnitObjIds.Count) == 1);
            var (objId, template) = ServerFixture.OnMain(() => (map.UnitObjIds["v"], map.UnitPlayers["v"]));

            this.AreaEvent(player, new { eventName = "unitDead", unitType = 0, unitTemplateId = template, objId });

            // Killing that unit queues one relive entry. Once the entry fires, the viewer gets a
            // new object id but keeps its template, and the battle log shows a second addUnits for
            // the instance.
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.GetComponent<MapReliveTimeComponent>().ReliveDatas.Count) == 1);
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.UnitObjIds["v"]) != objId);
            Assert.Equal(template, ServerFixture.OnMain(() => map.UnitPlayers["v"]));
            Assert.Equal(2, this.server.CountBattleLog($"addUnits {player.InstanceId} "));
            player.Game.Dispose();
        }
    }
}
