// A plain stand-in for the battle server, not the real one, for development and tests. It keeps
// zones, players and units in memory, logs every call on stdout, and sends each stdin line
// "<eventType> <json>" to the registered callbacks as eventNotify.
using System;
using System.Collections.Generic;
using BattleIce;
using Ice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Program : Ice.Application
{
    static readonly Dictionary<string, Dictionary<int, JToken>> zones = new();
    static readonly Dictionary<string, GetPlayerData> players = new();
    static readonly Dictionary<string, ZoneManagerCallbackPrx> callbacks = new();
    static int lastObjId;

    static int Main(string[] args)
    {
        return new Program().main(args, "../Config/ice.config");
    }

    static T Log<T>(T result, string call)
    {
        Console.WriteLine($"{call} -> {result}");
        return result;
    }

    public override int run(string[] args)
    {
        Communicator ic = communicator();
        ObjectPrx zoneManager = ic.propertyToProxy("zoneManager.Proxy");
        string endpoint = ic.getProperty("zoneManager.Proxy").Split(':', 2)[1];
        ObjectAdapter adapter = ic.createObjectAdapterWithEndpoints("BattleServer", endpoint);
        adapter.add(new ZoneManager(), zoneManager.ice_getIdentity());
        adapter.add(new XmdsManager(), ic.propertyToProxy("XmdsManager.Proxy").ice_getIdentity());
        adapter.activate();
        Console.WriteLine($"listening on {endpoint}");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(' ', 2);
            if (parts[0] == "")
            {
                continue;
            }
            List<ZoneManagerCallbackPrx> targets;
            lock (zones)
            {
                targets = new(callbacks.Values);
            }
            foreach (ZoneManagerCallbackPrx callback in targets)
            {
                try
                {
                    callback.eventNotify(parts[0], parts.Length > 1 ? parts[1] : "");
                    Console.WriteLine($"eventNotify {callback} {line}");
                }
                catch (Ice.Exception e)
                {
                    Console.WriteLine($"eventNotify {callback} failed: {e.Message}");
                }
            }
        }
        ic.waitForShutdown();
        return 0;
    }

    // All state is guarded by the zones lock, since calls arrive on several threads.
    class ZoneManager : ZoneManagerDisp_
    {
        public override int setCallback(Identity ident, string uuid, Current current__)
        {
            lock (zones)
            {
                callbacks[uuid] = ZoneManagerCallbackPrxHelper.uncheckedCast(current__.con.createProxy(ident));
            }
            return Log(0, $"setCallback {ident.name} {uuid}");
        }

        public override string registerGameServer(int serverId, int logicServerId, Current current__)
        {
            return Log("battle-stand-in 1.0", $"registerGameServer {serverId} {logicServerId}");
        }

        public override int createZoneRequest(string playerId, string serverId, int templateId, string instanceId, bool force, string data, Current current__)
        {
            lock (zones)
            {
                zones.TryAdd(instanceId, new());
            }
            return Log(0, $"createZoneRequest {playerId} {serverId} {templateId} {instanceId} {force}");
        }

        public override int destroyZoneRequest(string instanceId, Current current__)
        {
            lock (zones)
            {
                return Log(zones.Remove(instanceId) ? 0 : -1, $"destroyZoneRequest {instanceId}");
            }
        }

        public override int playerEnterRequest(string playerId, string instanceId, string json, Current current__)
        {
            JObject enter = JObject.Parse(json);
            JToken pos = enter["lastPos"];
            lock (zones)
            {
                if (!zones.ContainsKey(instanceId))
                {
                    return Log(-1, $"playerEnterRequest {playerId} {instanceId}");
                }
                players[playerId] = new GetPlayerData
                {
                    x = (float)pos["x"], y = (float)pos["y"], direction = (float)pos["direction"], hp = (int)enter["battleData"]["maxHP"],
                };
                return Log(0, $"playerEnterRequest {playerId} {instanceId}");
            }
        }

        public override int playerLeaveRequest(string playerId, string instanceId, bool keepObject, Current current__)
        {
            lock (zones)
            {
                return Log(players.Remove(playerId) ? 0 : -1, $"playerLeaveRequest {playerId} {instanceId} {keepObject}");
            }
        }
    }

    class XmdsManager : XmdsManagerDisp_
    {
        static int Player(string playerId, string call)
        {
            lock (zones)
            {
                return Log(players.ContainsKey(playerId) ? 0 : -1, call);
            }
        }

        public override string getPlayerData(string playerId, bool changeArea, Current current__)
        {
            lock (zones)
            {
                GetPlayerData data = players.GetValueOrDefault(playerId);
                return Log(data == null ? "" : JsonConvert.SerializeObject(data), $"getPlayerData {playerId} {changeArea}");
            }
        }

        public override int addUnits(string instanceId, string json, Current current__)
        {
            JArray list = JArray.Parse(json);
            string call = $"addUnits {instanceId} {list.ToString(Formatting.None)}";
            lock (zones)
            {
                if (!zones.TryGetValue(instanceId, out Dictionary<int, JToken> units))
                {
                    return Log(-1, call);
                }
                int first = list.Count == 0 ? 0 : lastObjId + 1;
                foreach (JToken unit in list)
                {
                    units[++lastObjId] = unit;
                }
                return Log(first, call);
            }
        }

        public override int removePointUnit(string instanceId, int objId, Current current__)
        {
            lock (zones)
            {
                bool removed = zones.TryGetValue(instanceId, out Dictionary<int, JToken> units) && units.Remove(objId);
                return Log(removed ? 0 : -1, $"removePointUnit {instanceId} {objId}");
            }
        }

        public override int triggrBattleFunction(string playerId, int triggerId, int v1, int v2, int v3, int v4, int v5, int v6, Current current__)
        {
            return Player(playerId, $"triggrBattleFunction {playerId} {triggerId} {v1} {v2} {v3} {v4} {v5} {v6}");
        }

        public override int refreshPlayerPKMode(string playerId, bool isAuto, int mode, Current current__)
        {
            // The game server sets the mode while it binds a player, before the player enters.
            return Log(0, $"refreshPlayerPKMode {playerId} {isAuto} {mode}");
        }

        public override int playerReady(string playerId, Current current__)
        {
            return Player(playerId, $"playerReady {playerId}");
        }

        public override int autoBattle(string instanceId, string playerId, bool autoBattle, Current current__)
        {
            return Player(playerId, $"autoBattle {instanceId} {playerId} {autoBattle}");
        }
    }
}
