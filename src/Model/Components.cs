/*
 * Entity components that hold server state and no behaviour of their own. They cover per-player
 * data and map holders that point back to their WNPlayer, and session and heartbeat state. They
 * also cover process-wide player and map registries, map ranking and relive lists, and holders for
 * BattleIce handles and watched processes.
 */
using System.Collections.Generic;

namespace ET.Server
{
    public class PlayerDataComponent : Entity
    {
        public WNPlayer Player;
        public PlayerInfo Data;
    }

    public class PlayerTempDataComponent : Entity
    {
        public WNPlayer Player;
        public PlayerMapInfo MapData;
    }

    public class PlayerSkillComponent : Entity
    {
        public WNPlayer Player;
        public PlayerSkillInfo Data;
    }

    public class PlayerMoneyComponent : Entity
    {
        public WNPlayer Player;
    }

    public class SessionPlayerComponent : Entity
    {
        public long UserId;
        public long PlayerId;
        /// <summary>
        /// Holds PlayerInfo records, the same type as PlayerDataComponent.Data.
        /// </summary>
        public List<PlayerInfo> PlayerList;
    }

    public class SessionLockComponent : Entity
    {
    }

    // Times are in seconds.
    public class HeartBeatComponent : Entity
    {
        public Session Session;
        public long UpdateInterval;
        public long OutInterval;
        public long RecordDeltaTime;
        public long CurrentTime;
    }

    public class GameTokenInfoComponent : Entity
    {
        public Dictionary<string, long> tokenInfo = new Dictionary<string, long>();
    }

    public class GamePlayerComponent : Entity
    {
        /// <summary>
        /// Keyed by player id; GamePlayerComponentSystem reads and writes it.
        /// </summary>
        public Dictionary<long, WNPlayer> Players = new Dictionary<long, WNPlayer>();
    }

    public class GameMapComponent : Entity
    {
        public Dictionary<long, Map> Maps = new Dictionary<long, Map>();
        /// <summary>
        /// Holds the same Map objects as Maps, keyed by room id instead of by the map entity's Id.
        /// </summary>
        public Dictionary<long, Map> RoomMaps = new Dictionary<long, Map>();
    }

    public class MapEventComponent : Entity
    {
    }

    public class MapRankComponent : Entity
    {
        public List<Struct.BattleReports> RankList = new List<Struct.BattleReports>();
        public List<RankInfo> LastInfoListProto = new List<RankInfo>();
    }

    public class MapReliveTimeComponent : Entity
    {
        /// <summary>
        /// Has no initializer, so it stays null until something assigns it.
        /// </summary>
        public List<Struct.UnitPlayerReliveData> ReliveDatas;
    }

    public class UserSessionComponent : Entity
    {
        public Dictionary<long, long> UserSession = new Dictionary<long, long>();
    }

    public class BattleIceAgentComponent : Entity
    {
        /// <summary>
        /// A plain static field, null until assigned.
        /// </summary>
        public static BattleIceAgentComponent Instance;
        public BattleIce.ZoneManagerPrx IceZoneManager;
        public BattleIce.XmdsManagerPrx IceXmdsManager;
        public string StrBattleServerVersion;
    }

    public class FastStreamComponent : Entity
    {
    }

    public class WatcherComponent : Entity
    {
        public static WatcherComponent Instance;
        /// <summary>
        /// Keyed by an int per watched process; it starts empty.
        /// </summary>
        public Dictionary<int, System.Diagnostics.Process> Processes = new Dictionary<int, System.Diagnostics.Process>();
    }

    public class RobotManagerComponent : Entity
    {
    }

    public class RobotCase : Entity
    {
    }

    public abstract class ARobotCase
    {
        /// <summary>
        /// Each robot case subclass supplies its steps as Run over a RobotCase entity.
        /// </summary>
        protected abstract ETTask Run(RobotCase robotCase);
    }
}
