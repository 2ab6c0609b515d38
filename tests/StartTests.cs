/*
 * Checks that starting the server as process 1 creates every configured scene of that process,
 * each with a mailbox and the components its scene type needs.
 */
using System.Linq;
using ET;
using ET.Server;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class StartTests
    {
        [Fact]
        public void EachSceneOfTheProcessIsCreatedWithItsComponents()
        {
            // Runs on the main thread and turns each config into a tuple of flags, so the live
            // scene objects are only inspected there.
            var scenes = ServerFixture.OnMain(() => StartSceneConfigCategory.Instance.GetByProcess(1).Select(config =>
            {
                Scene scene = Root.Instance.Get(config.InstanceId) as Scene;
                // When the scene is missing, scene?.SceneType is null, matches the discard arm and
                // gives false instead of throwing.
                return (config, scene, mailbox: scene?.GetComponent<MailBoxComponent>() != null, components: scene?.SceneType switch
                {
                    SceneType.Process => scene.GetComponent<RouterComponent>() != null,
                    SceneType.LoginCenter => scene.GetComponent<NetServerComponent>() != null && scene.GetComponent<UserSessionComponent>() != null,
                    SceneType.Game => scene.GetComponent<NetServerComponent>() != null && scene.GetComponent<GameTokenInfoComponent>() != null
                            && scene.GetComponent<GamePlayerComponent>() != null && scene.GetComponent<GameMapComponent>() != null
                            && scene.GetComponent<BattleIceAgentComponent>() != null && scene.GetComponent<ObjectWait>() != null,
                    SceneType.ApiManager => scene.GetComponent<HttpComponent>() != null,
                    SceneType.Location => scene.GetComponent<LocationComponent>() != null,
                    _ => false,
                });
            }).ToList());

            // Process 1 is expected to have exactly five scene configs.
            Assert.Equal(5, scenes.Count);
            foreach (var (config, scene, mailbox, components) in scenes)
            {
                Assert.NotNull(scene);
                Assert.Equal(config.Type, scene.SceneType);
                Assert.Equal(config.Zone, scene.Zone);
                // The config name labels the failing scene in the assertion message.
                Assert.True(mailbox && components, config.Name);
            }
        }
    }
}
