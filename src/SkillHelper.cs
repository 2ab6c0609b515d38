/*
 * Skill helpers: IsPassive compares a config's SkillType with SkillType.PASSIVE. NewSkillInfo
 * copies id, level and skillTime from saved base data, takes the type from SkillConfigCategory and
 * starts the cooldown at zero.
 */
namespace ET.Server{
    public static class SkillHelper{
    public const int SkillType_4_PassiveSkill = 4;
    public static bool IsPassive(SkillConfig prop){
	    	return prop.SkillType == (int)SkillType.PASSIVE;
	    }  
    public static Struct.SkillInfo NewSkillInfo(Struct.PlayerSkillBaseData baseSkill)
    {
            Struct.SkillInfo skill = new Struct.SkillInfo();
            var prop = ConfigSingleton<SkillConfigCategory>.Instance.Get(baseSkill.id);
            skill.type = prop.SkillType;
            skill.id = baseSkill.id;
            skill.level = baseSkill.level;
            skill.skillTime = baseSkill.skillTime;
            skill.cdTime = 0;
            return skill;
    }
    }
}
