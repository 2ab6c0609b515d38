// A small replacement for the ZeroC Ice runtime (only the members this server calls), for
// development and tests: the battle server's interfaces, as proxies for callers and abstract
// servants for implementers.
using Ice;

namespace BattleIce
{
    public class GetPlayerData
    {
        public float x, y, direction;
        public int hp, mp;
    }

    public class ZoneManagerPrx : ObjectPrx
    {
        public int setCallback(Identity ident, string uuid) => Invoke<int>("setCallback", ident, uuid);

        public string registerGameServer(int serverId, int logicServerId) => Invoke<string>("registerGameServer", serverId, logicServerId);

        public int createZoneRequest(string playerId, string serverId, int templateId, string instanceId, bool force, string data) =>
            Invoke<int>("createZoneRequest", playerId, serverId, templateId, instanceId, force, data);

        public int destroyZoneRequest(string instanceId) => Invoke<int>("destroyZoneRequest", instanceId);

        public int playerEnterRequest(string playerId, string instanceId, string json) => Invoke<int>("playerEnterRequest", playerId, instanceId, json);

        public int playerLeaveRequest(string playerId, string instanceId, bool keepObject) =>
            Invoke<int>("playerLeaveRequest", playerId, instanceId, keepObject);
    }

    public class XmdsManagerPrx : ObjectPrx
    {
        public string getPlayerData(string playerId, bool changeArea) => Invoke<string>("getPlayerData", playerId, changeArea);

        public int addUnits(string instanceId, string json) => Invoke<int>("addUnits", instanceId, json);

        public int removePointUnit(string instanceId, int objId) => Invoke<int>("removePointUnit", instanceId, objId);

        public int triggrBattleFunction(string playerId, int triggerId, int v1, int v2, int v3, int v4, int v5, int v6) =>
            Invoke<int>("triggrBattleFunction", playerId, triggerId, v1, v2, v3, v4, v5, v6);

        public int refreshPlayerPKMode(string playerId, bool isAuto, int mode) => Invoke<int>("refreshPlayerPKMode", playerId, isAuto, mode);

        public int playerReady(string playerId) => Invoke<int>("playerReady", playerId);

        public int autoBattle(string instanceId, string playerId, bool autoBattle) => Invoke<int>("autoBattle", instanceId, playerId, autoBattle);
    }

    public class ZoneManagerCallbackPrx : ObjectPrx
    {
        public void eventNotify(string eventType, string msg) => Invoke<object>("eventNotify", eventType, msg);
    }

    public static class ZoneManagerPrxHelper
    {
        /// <summary>
        /// Here checkedCast only pings the object, so any identity that exists passes, and the
        /// XmdsManager helper below does the same. Ice's checkedCast also asks the object, through
        /// ice_isA, whether it implements the interface, and gives null when it does not.
        /// </summary>
        public static ZoneManagerPrx checkedCast(ObjectPrx proxy) => ObjectPrx.CheckedCast<ZoneManagerPrx>(proxy);
    }

    public static class XmdsManagerPrxHelper
    {
        public static XmdsManagerPrx checkedCast(ObjectPrx proxy) => ObjectPrx.CheckedCast<XmdsManagerPrx>(proxy);
    }

    public static class ZoneManagerCallbackPrxHelper
    {
        public static ZoneManagerCallbackPrx uncheckedCast(ObjectPrx proxy) => ObjectPrx.UncheckedCast<ZoneManagerCallbackPrx>(proxy);
    }

    public abstract class ZoneManagerDisp_ : Ice.Object
    {
        public abstract int setCallback(Identity ident, string uuid, Current current__);

        public abstract string registerGameServer(int serverId, int logicServerId, Current current__);

        public abstract int createZoneRequest(string playerId, string serverId, int templateId, string instanceId, bool force, string data, Current current__);

        public abstract int destroyZoneRequest(string instanceId, Current current__);

        public abstract int playerEnterRequest(string playerId, string instanceId, string json, Current current__);

        public abstract int playerLeaveRequest(string playerId, string instanceId, bool keepObject, Current current__);
    }

    public abstract class XmdsManagerDisp_ : Ice.Object
    {
        public abstract string getPlayerData(string playerId, bool changeArea, Current current__);

        public abstract int addUnits(string instanceId, string json, Current current__);

        public abstract int removePointUnit(string instanceId, int objId, Current current__);

        public abstract int triggrBattleFunction(string playerId, int triggerId, int v1, int v2, int v3, int v4, int v5, int v6, Current current__);

        public abstract int refreshPlayerPKMode(string playerId, bool isAuto, int mode, Current current__);

        public abstract int playerReady(string playerId, Current current__);

        public abstract int autoBattle(string instanceId, string playerId, bool autoBattle, Current current__);
    }

    public abstract class ZoneManagerCallbackDisp_ : Ice.Object
    {
        public abstract void eventNotify(string eventType, string msg, Current current__);
    }
}
