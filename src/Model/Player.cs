/*
 * WNPlayer is the live player, tied to its Session, its Map and its character config; the
 * remaining classes are the persistent account, player, version, skill and position records.
 */
using System.Collections.Generic;

namespace ET.Server
{
    public class WNPlayer : Entity
    {
        public Session Session;
        public long GameSessionActorId;
        public Character BasicProp;
        public int BornType;
        public int EnterState;
        public Map Map;
        public int Force;
        public bool ReadyFirst;
        public List<Struct.SkillInfo> ToJson4BattleServerSkillInfos;
    }

    // The types below are stored in the zone DB.
    public class UserInfo : Entity
    {
        public string Account;
        public string Password;
        public int Channel;
        public int SubChannel;
        public long DeviceID;
        /// <summary>
        /// UserType and BanType are ints, with matching GameUserType and BanType enums defined in
        /// Enums.
        /// </summary>
        public int UserType;
        public int BanType;
        public long BanBeginTime;
        public long BanEndTime;
        public string Ip;
        public long CreateTime;
    }

    public class PlayerInfo : Entity
    {
        public long UserId;
        public string Name;
        public int Sex;
        public int Pro;
        public int Level;
        public long Exp;
        public long Gold;
        public int PlayerType;
        public int LogicServerId;
    }

    public class VersionInfo : Entity
    {
        public long Version;
        public string Url;
    }

    public class PlayerSkillInfo : Entity
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<Struct.PlayerSkillBaseData> Skills;
    }

    /// <summary>
    /// Three position sets: current, history and born, each with map id, map instance id and x, y;
    /// current and history also keep a direction.
    /// </summary>
    public class PlayerMapInfo : Entity
    {
        public int mapId;
        public long mapInstanceId;
        public float x;
        public float y;
        public float direction;
        public int hp;
        public int mp;
        public int historyMapId;
        public long historyMapInstanceId;
        public float historyX;
        public float historyY;
        public float historyDirection;
        public int bornMapId;
        public long bornMapInstanceId;
        public float bornX;
        public float bornY;
        public bool ready;
    }
}
