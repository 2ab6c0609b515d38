/*
 * Creates a server Scene of a given type and attaches the components that type needs. Every scene
 * gets an unordered mailbox. The switch adds networking and game services per SceneType, and any
 * type it does not list gets only the mailbox.
 */
using System.Net;
using ET.Benchmark;

namespace ET.Server
{
	/// <summary>
	/// 服务端的Scene工程
	/// </summary>
	public static class SceneFactory
	{
		public static async ETTask<Scene> CreateServerScene(Entity parent, long id, long instanceId, int zone, string name, SceneType sceneType, StartSceneConfig startSceneConfig = null)
		{
            // Awaiting a completed task keeps the method async without actually waiting.
            await ETTask.CompletedTask;
			Scene scene = EntitySceneFactory.CreateScene(id, instanceId, zone, sceneType, name, parent);

			scene.AddComponent<MailBoxComponent, MailboxType>(MailboxType.UnOrderedMessage);
	
			// startSceneConfig defaults to null, but Process, ApiManager, LoginCenter, Game and
			// Benchmark read it, so callers must pass it for those types.
			switch (scene.SceneType)
			{
				case SceneType.Process:
					scene.AddComponent<RouterComponent, IPEndPoint, string>(startSceneConfig.OuterIPPort, startSceneConfig.StartProcessConfig.InnerIP);
					break;
				case SceneType.ApiManager:
					scene.AddComponent<HttpComponent, string>($"http://+:{startSceneConfig.OuterPort}/");
					break;
				case SceneType.LoginCenter:
					scene.AddComponent<NetServerComponent, IPEndPoint>(startSceneConfig.InnerIPOutPort);
					scene.AddComponent<UserSessionComponent>();
					break;
				case SceneType.Game:
					// Game scenes write process-wide static ids: GameServerId from the config,
					// which MapHelper uses in the battle server name, and a fresh random GUID. A
					// later Game scene overwrites both.
					ConstGame.GameServerId = startSceneConfig.Id; 	    
					ConstGame.GameServerUUID = System.Guid.NewGuid().ToString(); 	    
					scene.AddComponent<NetServerComponent, IPEndPoint>(startSceneConfig.InnerIPOutPort);
					scene.AddComponent<GameTokenInfoComponent>();
					scene.AddComponent<GamePlayerComponent>();
					scene.AddComponent<GameMapComponent>();
	                scene.AddComponent<BattleIceAgentComponent>(); 
					scene.AddComponent<ObjectWait>(); 
					break;
	
				case SceneType.Location:
					scene.AddComponent<LocationComponent>();
					break;
	
				case SceneType.Robot:
					scene.AddComponent<RobotManagerComponent>();
					break;
		        case SceneType.Benchmark: 
		            scene.AddComponent<BenchmarkServerComponent>(); 
		            scene.AddComponent<NetServerComponent, IPEndPoint>(startSceneConfig.OuterIPPort); 
		            break; 
		        case SceneType.BenchmarkWebsocketClient: 
		            scene.AddComponent<BenchmarkClientComponent>(); 
		            break;
			}
            return scene;
		}
	}
}
