/*
 * Rows for the character, monster, map and skill tables, each paired with a ConfigCategory
 * subclass that names its row type; every row has an int Id.
 */
using System.Collections.Generic;

namespace ET.Server
{
    /// <summary>
    /// A pair of ints whose meaning depends on the list holding it, as in Character.InitSkillList.
    /// </summary>
    public class IntIntData
    {
        public int value1;
        public int value2;
    }

    // Id is the profession; InitSkillList holds (skill id, level).
    public class Character : IConfig
    {
        public int Id { get; set; }
        public int initLevel { get; set; }
        /// <summary>
        /// Starts as an empty list, so a row that leaves it unset grants no initial skills instead
        /// of holding null.
        /// </summary>
        public List<IntIntData> InitSkillList { get; set; } = new List<IntIntData>();
    }

    /// <summary>
    /// Each category class is empty; its loading and lookup come from ConfigCategory.
    /// </summary>
    public class CharacterCategory : ConfigCategory<CharacterCategory, Character>
    {
    }

    public class Monster : IConfig
    {
        public int Id { get; set; }
        public string Name { get; set; }
        // 4 is a boss.
        public int Atype { get; set; }
    }

    public class MonsterCategory : ConfigCategory<MonsterCategory, Monster>
    {
    }

    public class MapConfig : IConfig
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int TemplateID { get; set; }
        public int MonsterHard { get; set; }
        public int ignorePkRule { get; set; }
        public int AutoFight { get; set; }
        public int AreaType { get; set; }
        public int RideMount { get; set; }
        public int killInterval { get; set; }
        public int killFullNum { get; set; }
        public int killFullCollSec { get; set; }
    }

    public class MapConfigCategory : ConfigCategory<MapConfigCategory, MapConfig>
    {
    }

    public class SkillConfig : IConfig
    {
        public int Id { get; set; }
        public int ProId { get; set; }
        public int SkillType { get; set; }
    }

    public class SkillConfigCategory : ConfigCategory<SkillConfigCategory, SkillConfig>
    {
    }
}
