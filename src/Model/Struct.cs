/*
 * Plain data shapes: monster spawns and skill entries for the battle server, damage reports, saved
 * skill data and relive records.
 */
namespace Struct
{
    // Serialized to JSON for the battle server.
    public class MonsterUnit
    {
        public int id;
        public int force;
        public float x;
        public float y;
        public string flag;
        public bool autoGuard;
    }

    public class BattleReports
    {
        /// <summary>
        /// ID is a uint, unlike the int ids elsewhere.
        /// </summary>
        public uint ID;
        public string PlayerUUID;
        public int TemplateId;
        public string Name;
        public int Force;
        public int TotalDamage;

        /// <summary>
        /// A parameterless constructor leaves every field at its default.
        /// </summary>
        public BattleReports()
        {
        }

        public BattleReports(uint id, string playerUUID, int templateId, string name, int force, int totalDamage)
        {
            this.ID = id;
            this.PlayerUUID = playerUUID;
            this.TemplateId = templateId;
            this.Name = name;
            this.Force = force;
            this.TotalDamage = totalDamage;
        }
    }

    public class SkillInfo
    {
        public int id;
        public int level;
        public int type;
        public int skillTime;
        public int cdTime;
        public int flag;
        public bool autoLaunch;
    }

    public class PlayerSkillBaseData
    {
        public int id;
        public int level;
        public bool isLock;
        public int skillTime;

        public PlayerSkillBaseData()
        {
        }

        public PlayerSkillBaseData(int id, int level, bool isLock, int skillTime)
        {
            this.id = id;
            this.level = level;
            this.isLock = isLock;
            this.skillTime = skillTime;
        }

        /// <summary>
        /// True for an unlocked entry, the negation of isLock.
        /// </summary>
        public bool isUnlock()
        {
            return !this.isLock;
        }
    }

    public class UnitPlayerReliveData
    {
        // Unit template id.
        public int ID;
        public float x;
        public float y;
        /// <summary>
        /// Holds the Map entity itself, not an id.
        /// </summary>
        public ET.Server.Map Map;
        /// <summary>
        /// OpenId is the same kind of key as Map's per-viewer dictionaries.
        /// </summary>
        public string OpenId;
        // Server time in ms.
        public long ReliveTime;
    }
}
