/*
 * Turns JSON event messages from the battle server into calls on the matching map's
 * MapEventComponent. Each public entry point wraps its work in Post, which queues it on
 * ThreadSynchronizationContext so it runs later inside the main loop and logs any exception
 * together with the message. Area and map-notify events find their map through GetMap by the
 * message's instanceId, while player events find the player by playerId and use that player's map.
 * A unitDead event also queues a delayed relive entry on the map's MapReliveTimeComponent.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    /// <summary>
    /// Battle server events arrive on an Ice thread; each is handled on the main thread.
    /// </summary>
    [FriendOf(typeof(Map))]
    [FriendOf(typeof(MapReliveTimeComponent))]
    public static class BattleServerEventHelper
    {
        /// <summary>
        /// Milliseconds added to TimeHelper.ServerNow() for the relive entry's ReliveTime; for
        /// example, a death seen at server time 100000 gives ReliveTime 103000.
        /// </summary>
        public const long ReliveDelay = 3000;

        public static void AreaBattleServerEvent(JObject msg)
        {
            Post(msg, () =>
            {
                Map map = GetMap(msg);
                if (map == null)
                {
                    return;
                }
                MapEventComponent events = map.GetComponent<MapEventComponent>();
                // A missing eventName token converts to an empty string, so it falls to the
                // default branch like any unlisted name and reaches OnMessageEvent.
                switch (Convert.ToString(msg.SelectToken("eventName")))
                {
                    case "unitDead":
                        events.OnUnitDead(map, msg);
                        // QueueRelive runs after OnUnitDead has seen the event; a missing objId
                        // token converts to 0 and is skipped there.
                        QueueRelive(map, Convert.ToInt32(msg.SelectToken("objId")));
                        break;
                    case "gameOver":
                        events.OnGameOver(map);
                        break;
                    case "battleReport":
                        events.OnBattleReport(map, msg);
                        break;
                    default:
                        events.OnMessageEvent(msg);
                        break;
                }
            });
        }

        public static void PlayerBattleServerEvent(JObject msg)
        {
            Post(msg, () =>
            {
                long playerId = Convert.ToInt64(msg.SelectToken("playerId"));
                // The ?. chain gives null when BattleIceAgentComponent.Instance is not set or the
                // lookup finds no player, and both cases end at the debug log below.
                WNPlayer player = BattleIceAgentComponent.Instance?.DomainScene().GetComponent<GamePlayerComponent>().Get(playerId);
                MapEventComponent events = player?.Map?.GetComponent<MapEventComponent>();
                if (events == null)
                {
                    Log.Debug($"battle server player event: player {playerId} or its map not found");
                    return;
                }
                // Only pickItem and killBoss are acted on; any other player event name is dropped
                // without a log.
                switch (Convert.ToString(msg.SelectToken("eventName")))
                {
                    case "pickItem":
                        events.OnPickItem(msg);
                        break;
                    case "killBoss":
                        events.OnKillBoss(msg);
                        break;
                }
            });
        }

        public static void TaskBattleServerEvent(JObject msg)
        {
            // Task events are only logged, as compact single-line JSON.
            Post(msg, () => Log.Info($"battle server task event: {msg.ToString(Newtonsoft.Json.Formatting.None)}"));
        }

        public static void MapNotifyEvent(JObject msg)
        {
            // When GetMap finds no map, the ?. turns the whole call into a no-op after GetMap's
            // debug log.
            Post(msg, () => GetMap(msg)?.GetComponent<MapEventComponent>().OnMessageEvent(msg));
        }

        private static void Post(JObject msg, Action action)
        {
            // Nothing runs now; the lambda waits in the queue until
            // ThreadSynchronizationContext.Update drains it on the main thread.
            ThreadSynchronizationContext.Instance.Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // Catching here puts the raw message in the log next to the exception, which
                    // Update's own catch would not show.
                    Log.Error($"battle server event {msg}\n{e}");
                }
            });
        }

        private static Map GetMap(JObject msg)
        {
            // A missing instanceId converts to 0 and is then looked up like any other id.
            long instanceId = Convert.ToInt64(msg.SelectToken("instanceId"));
            Map map = BattleIceAgentComponent.Instance?.DomainScene().GetComponent<GameMapComponent>().Get(instanceId);
            if (map == null)
            {
                Log.Debug($"battle server event: map {instanceId} not found");
            }
            return map;
        }

        // A dead viewer unit comes back after ReliveDelay at the map's current point.
        private static void QueueRelive(Map map, int objId)
        {
            // An objId of 0 or below, including a missing token, means there is no unit to revive.
            if (objId <= 0)
            {
                return;
            }
            // This is a reverse lookup: UnitObjIds maps openId to objId, so the first entry whose
            // value matches gives the openId; with no match, FirstOrDefault returns the default
            // pair, whose string Key is null.
            string openId = map.UnitObjIds.FirstOrDefault(kv => kv.Value == objId).Key;
            if (openId == null)
            {
                return;
            }
            // Expects "x;y" text, so "12.5;30" gives x 12.5 and y 30; any other shape makes the
            // parse or the index throw, which Post catches and logs.
            string[] pos = map.GetCurXY().Split(';');
            map.GetComponent<MapReliveTimeComponent>().ReliveDatas.Add(new Struct.UnitPlayerReliveData
            {
                ID = map.GetUnitTemplateId(openId),
                x = float.Parse(pos[0]),
                y = float.Parse(pos[1]),
                Map = map,
                OpenId = openId,
                ReliveTime = TimeHelper.ServerNow() + ReliveDelay,
            });
        }
    }
}
