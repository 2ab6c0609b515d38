/*
 * Builds a WNPlayer for a new session. The player is added under the scene's GamePlayerComponent,
 * linked to the session, given its character config by Pro and a login state, and then gets its
 * data components.
 */
using ET.Benchmark;

namespace ET.Server
{
	public static class PlayerFactory
	{
		public static async ETTask<WNPlayer> CreatePlayer(Session session, PlayerInfo playerInfo)
		{
			//playerInfo.Id为logicserver的playerServerActorId
			WNPlayer player = session.DomainScene().GetComponent<GamePlayerComponent>().AddChild<WNPlayer, Session, PlayerInfo>(session,playerInfo);
			player.GameSessionActorId = session.InstanceId;
			player.Session = session;
			player.BasicProp = ConfigSingleton<CharacterCategory>.Instance.Get(playerInfo.Pro);
			player.BornType = (int)BornType.Login;
			player.EnterState = (int)PlayerEnterState.InConnecting;
			player.AddComponent<PlayerDataComponent,PlayerInfo,WNPlayer>(playerInfo,player);
			// The temp data, skill and money components are each added and their Init awaited in
			// turn, so the player is returned only after all three finish.
			await PlayerTempDataComponentSystem.Init(player.AddComponent<PlayerTempDataComponent, WNPlayer>(player));
			await PlayerSkillComponentSystem.Init(player.AddComponent<PlayerSkillComponent, WNPlayer>(player));
			await PlayerMoneyComponentSystem.Init(player.AddComponent<PlayerMoneyComponent, WNPlayer>(player));
			return player;
		}
	}
}
