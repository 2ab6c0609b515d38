/*
 * Extension methods that turn player data into network protos, converting numeric ids to strings.
 */
namespace ET.Server
{
	public static class PlayerHelper
	{
		//必须显示指定String，object容易被解释为method group 
		public static PlayerBasic PlayerInfoToPlayerBasicProto(this PlayerInfo playerInfo)
		{
		    // Copies only id, user id, name, level and experience from the PlayerInfo.
		    var proto = new PlayerBasic()
		    {         
		        id = playerInfo.Id.ToString(),
		        uid =  playerInfo.UserId.ToString(),
		        name =  playerInfo.Name,
		        level = playerInfo.Level,
		        exp = playerInfo.Exp,
		    };
		    return proto;    
		} 
		public static Player PlayerInfoToProto(this WNPlayer player)
		{
		    // Only identity, level, experience and gold come from the player; vip, hp, mp,
		    // fightPower, diamond and energy are fixed literals here.
		    var proto = new Player()
		    {
		        id = PlayerSystem.GetId(player).ToString(),
		        uid =  PlayerSystem.GetUserId(player).ToString(),
		        name =  PlayerSystem.GetName(player),
		        level = PlayerSystem.GetLevel(player),
		        exp = PlayerSystem.GetExp(player),//当前经验
		        vip = 0,//VIP等级
		        hp = 1000,//当前血量
		        mp = 0,//当前魔力
		        fightPower = 5,//战斗力
		        gold = PlayerSystem.GetGold(player),
		        diamond = 77,
		        energy = 0,
		    };
		    return proto;
		}

	}
}
