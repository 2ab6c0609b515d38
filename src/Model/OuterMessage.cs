/*
 * Client-facing messages. Requests and their replies take consecutive ids from 10001, the request
 * odd and its reply the next even id. Replies derive from AResponse and so carry RpcId, an error
 * code and text. G2C_RankNotify, 10021, is the one push message with no request. The set covers
 * login, player listing, creation and binding, map entry and readiness, ping, unit add and remove,
 * battle triggers and rank updates.
 */
using System.Collections.Generic;

namespace ET.Server
{
    /// <summary>
    /// RpcId is shared with AResponse so a reply can be paired with the request that carries the
    /// same value.
    /// </summary>
    public abstract class ARequest : IRequest
    {
        public int RpcId { get; set; }
    }

    public abstract class AResponse : IResponse
    {
        public int RpcId { get; set; }
        /// <summary>
        /// Defaults to 0, the value of ErrorCode.ERR_Success.
        /// </summary>
        public int Error { get; set; }
        public string Message { get; set; }
    }

    [Message(10001)]
    public class C2R_Login : ARequest
    {
        public string Account { get; set; }
        public string Password { get; set; }
    }

    [Message(10002)]
    public class R2C_Login : AResponse
    {
        public List<string> Address { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// The same Token and UserId pair appears in C2G_LoginGame and R2G_LoginVerifySuccess.
        /// </summary>
        public long UserId { get; set; }
    }

    [Message(10003)]
    public class C2G_LoginGame : ARequest
    {
        public string Token { get; set; }
        public long UserId { get; set; }
    }

    [Message(10004)]
    public class G2C_LoginGame : AResponse
    {
        public List<PlayerBasic> Players { get; set; }
    }

    [Message(10005)]
    public class C2G_CreatePlayer : ARequest
    {
        public string Name { get; set; }
        public int Sex { get; set; }
        public int Pro { get; set; }
    }

    /// <summary>
    /// Both this reply and G2C_BindPlayer return the full Player shape, not PlayerBasic.
    /// </summary>
    [Message(10006)]
    public class G2C_CreatePlayer : AResponse
    {
        public Player Player { get; set; }
    }

    [Message(10007)]
    public class C2G_BindPlayer : ARequest
    {
        public long UserId { get; set; }
        public long PlayerId { get; set; }
    }

    [Message(10008)]
    public class G2C_BindPlayer : AResponse
    {
        public Player Player { get; set; }
    }

    [Message(10009)]
    public class C2G_EnterMap : ARequest
    {
        public long InstanceId { get; set; }
    }

    [Message(10010)]
    public class G2C_EnterMap : AResponse
    {
        public long MapInstanceId { get; set; }
    }

    /// <summary>
    /// This request and its reply carry no fields beyond those of their base types.
    /// </summary>
    [Message(10011)]
    public class C2G_EnterSceneReady : ARequest
    {
    }

    [Message(10012)]
    public class G2C_EnterSceneReady : AResponse
    {
    }

    /// <summary>
    /// Carries no fields; the reply adds a Time value.
    /// </summary>
    [Message(10013)]
    public class C2G_Ping : ARequest
    {
    }

    [Message(10014)]
    public class G2C_Ping : AResponse
    {
        public long Time { get; set; }
    }

    [Message(10015)]
    public class C2G_AddUnitsToMap : ARequest
    {
        public int UnitId { get; set; }
        public int Force { get; set; }
        // Name of a spawn point; when empty, X and Y are used.
        public string Flag { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    [Message(10016)]
    public class G2C_AddUnitsToMap : AResponse
    {
    }

    [Message(10017)]
    public class C2G_RemoveUnit : ARequest
    {
        public int UnitId { get; set; }
    }

    [Message(10018)]
    public class G2C_RemoveUnit : AResponse
    {
    }

    [Message(10019)]
    public class C2G_TriggrBattleFunction : ARequest
    {
        /// <summary>
        /// Takes a trigger id and six untyped int values.
        /// </summary>
        public int TriggerID { get; set; }
        public int Value1 { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
        public int Value4 { get; set; }
        public int Value5 { get; set; }
        public int Value6 { get; set; }
    }

    [Message(10020)]
    public class G2C_TriggrBattleFunction : AResponse
    {
    }

    [Message(10021)]
    public class G2C_RankNotify : IMessage
    {
        /// <summary>
        /// Each entry pairs a name with its rank position.
        /// </summary>
        public List<RankInfo> InfoList { get; set; }
    }

    public class PlayerBasic
    {
        /// <summary>
        /// Ids here are strings, while PlayerInfo.UserId and the request ids are longs.
        /// </summary>
        public string id { get; set; }
        public string uid { get; set; }
        public string name { get; set; }
        public int level { get; set; }
        public long exp { get; set; }
    }

    /// <summary>
    /// Carries the PlayerBasic fields plus stats, currency and area, instance and map ids.
    /// </summary>
    public class Player
    {
        public string id { get; set; }
        public string uid { get; set; }
        public string name { get; set; }
        public int level { get; set; }
        public long exp { get; set; }
        public int vip { get; set; }
        public int hp { get; set; }
        public int mp { get; set; }
        public int fightPower { get; set; }
        public long gold { get; set; }
        public int diamond { get; set; }
        public int energy { get; set; }
        public int areaId { get; set; }
        public long instanceId { get; set; }
        public int mapId { get; set; }
    }

    public class RankInfo
    {
        public string Name { get; set; }
        public int Ranking { get; set; }
    }
}
