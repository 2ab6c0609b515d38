using System.Collections.Generic;

namespace ET.Server
{
    public class Map : Entity
    {
        public int MapId;
        public MapConfig Prop;
        public int Type;
        public int LogicServerId;
        public string BattleServerId;
        public long createTime;
        public bool IsGameOver;
        public Dictionary<long, WNPlayer> Players = new Dictionary<long, WNPlayer>();
        // Template ids of dead bosses.
        public List<int> DeadUnits = new List<int>();
        // Keyed by a viewer's openId: unit template id, battle object id, likes so far.
        public Dictionary<string, int> UnitPlayers;
        public Dictionary<string, int> UnitObjIds;
        public Dictionary<string, int> UnitPlayerLikes;
    }
}
