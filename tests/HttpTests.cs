/*
 * Calls the server's HTTP endpoints through one shared HttpClient and checks their JSON replies,
 * status codes, and effects on the game and the database. The viewer test binds a player first so
 * that the map the viewer's unit joins exists.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ET;
using ET.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class HttpTests
    {
        private static readonly HttpClient http = new() { BaseAddress = new Uri($"http://127.0.0.1:{ServerFixture.HttpPort}") };
        private readonly ServerFixture server;

        public HttpTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Posts the body as JSON text and parses the reply as a JSON object. The status code is
        /// not checked, so a reply that is not JSON throws in Parse.
        /// </summary>
        private static async Task<JObject> Post(string path, object body)
        {
            HttpResponseMessage response = await http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body)));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GetRouterListsLoginCenterAndRouterAddresses()
        {
            JObject router = JObject.Parse(await http.GetStringAsync("/get_router"));

            Assert.Equal(new[] { "127.0.0.1:10302" }, router["Realms"].ToObject<string[]>());
            Assert.Equal(new[] { "127.0.0.1:10300" }, router["Routers"].ToObject<string[]>());
        }

        [Fact]
        public async Task UnknownPathAnswers404()
        {
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing")).StatusCode);
        }

        [Fact]
        public async Task GetVersionAnswersTheVersionItStoredTheFirstTime()
        {
            // The first request stores the version data, and the second must give the same reply.
            // A single VersionInfo row with a positive version in zone database 1 shows it was
            // saved once.
            JObject first = JObject.Parse(await http.GetStringAsync("/get_version"));
            JObject second = JObject.Parse(await http.GetStringAsync("/get_version"));

            Assert.Equal(100, (long)first["Version"]);
            Assert.StartsWith("https://", (string)first["Url"]);
            Assert.Equal(first.ToString(), second.ToString());
            Assert.Single(ServerFixture.OnMainAsync(async () => await DBManagerComponent.Instance.GetZoneDB(1).Query<VersionInfo>(v => v.Version > 0)));
        }

        [Fact]
        public async Task AddPlayerSpawnsTheViewersUnitAndLikeLevelsItOneUp()
        {
            PlayerClient player = PlayerClient.Bind(PlayerClient.NewAccount());
            Map map = player.Map;

            Assert.Equal(0, (int)(await Post("/addPlayer", new { openId = "viewer", roomId = 10098, serverId = 3 }))["Error"]);
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.UnitObjIds.Count) == 1);
            var (objId, template) = ServerFixture.OnMain(() => (map.UnitObjIds["viewer"], map.UnitPlayers["viewer"]));
            // The viewer's unit gets one of four templates and is sent to the battle side once.
            Assert.Contains(template, new[] { 101, 111, 121, 131 });
            Assert.Equal(1, this.server.CountBattleLog($"addUnits {player.InstanceId} "));

            // Ten likes move the unit up one template and remove the old unit by its object id.
            Assert.Equal(0, (int)(await Post("/like", new { openId = "viewer", roomId = 10098, serverId = 3, likes = 10 }))["Error"]);
            ServerFixture.WaitUntil(() => ServerFixture.OnMain(() => map.GetUnitTemplateId("viewer")) == template + 1);
            this.server.WaitBattleLog($"removePointUnit {player.InstanceId} {objId}");
            player.Game.Dispose();
        }

        [Fact]
        public async Task BodyWithoutOpenIdAnswers200004()
        {
            // Both endpoints refuse a body without openId with 200004.
            Assert.Equal(200004, (int)(await Post("/addPlayer", new { roomId = 10098, serverId = 3 }))["Error"]);
            Assert.Equal(200004, (int)(await Post("/like", new { roomId = 10098, serverId = 3, likes = 10 }))["Error"]);
        }
    }
}
