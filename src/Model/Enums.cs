/*
 * Game enums plus a few shared values: birth and entry states, map, force, relive, skill, user,
 * ban and robot case kinds, the game server's id, area targets and a wait marker type.
 */
namespace ET.Server
{
    public enum BornType
    {
        Login = 0,
        /// <summary>
        /// There is no value 1 in this enum.
        /// </summary>
        ChangeArea = 2,
    }

    public enum PlayerEnterState
    {
        InConnecting = 0,
        GoingToScene = 1,
        InScene = 2,
    }

    public enum MapType
    {
        MT_NORMAL = 0,
        MT_ZONE = 1,
        MT_DUNGEON = 2,
    }

    public enum EForce
    {
        Neutral = 0,
        Friendly = 1,
        Enemy = 2,
    }

    public enum ReliveType
    {
        InPlace = 0,
        AtBornPoint = 1,
    }

    public enum SkillType
    {
        NORMAL = 1,
        ACTIVE = 2,
        BUFF = 3,
        PASSIVE = 4,
    }

    public enum GameUserType
    {
        Normal = 0,
        Gm = 1,
    }

    public enum BanType
    {
        None = 0,
        Limited = 1,
        Forever = 2,
    }

    public enum RobotCaseType
    {
        FirstCase = 1,
    }

    public static class ConstGame
    {
        // Set when the Game scene is created.
        public static int GameServerId;
        public static string GameServerUUID;
    }

    public class AreaData
    {
        public int areaId;
        public long instanceId;
        public float targetX;
        public float targetY;

        /// <summary>
        /// targetX and targetY are not set here and start at 0.
        /// </summary>
        public AreaData(int areaId, long instanceId)
        {
            this.areaId = areaId;
            this.instanceId = instanceId;
        }
    }

    /// <summary>
    /// Carries no data; with ObjectWait only its type matters, as the key Wait and Notify share.
    /// </summary>
    public struct Wait_PlayerReady
    {
    }
}
