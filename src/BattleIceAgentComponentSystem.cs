/*
 * Brings up an Ice client for the battle server on a dedicated thread, so the blocking Ice calls
 * and the final wait never stall the main loop. Awake publishes the component as the static
 * Instance and then starts the thread, which runs IceApp with the config file. run resolves the
 * zone manager proxy and registers a callback object on its connection, then resolves the Xmds
 * proxy, storing each on Instance. After both succeed it posts creation of FastStreamComponent
 * back to the main thread and blocks until the communicator shuts down. Destroy disposes the
 * communicator, ending that wait and the thread.
 */
using Ice;
using System;
using System.Threading;
using BattleIce;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class BattleIceAgentComponentSystem
    {
        public class BattleIceAgentComponentAwakeSystem : AwakeSystem<BattleIceAgentComponent>
        {
            protected override void Awake(BattleIceAgentComponent self)
            {
                // Set before the thread starts because run reads Instance to store the proxies and
                // to reach the domain scene.
                BattleIceAgentComponent.Instance = self;
                Thread t = new(() =>
                {
                    IceApp a = new IceApp();

                    // The exit code from run is discarded, so failures 1 to 5 show only in the
                    // log. The thread stays here until run returns.
                    _ = a.main(Array.Empty<string>(), "../Config/ice.config");
                });

                t.Start();
            }
        }

        public class BattleIceAgentComponentDestroySystem : DestroySystem<BattleIceAgentComponent>
        {
            protected override void Destroy(BattleIceAgentComponent self)
            {
                Log.Info("Ice component destroyed");
                // The null-conditional skips disposal when no communicator was ever created.
                Ice.Application.communicator()?.Dispose();
            }
        }

        [ObjectSystem]
        [FriendOf(typeof(BattleIceAgentComponent))]
        private class IceApp : Ice.Application
        {
            public override int run(string[] args)
            {
                try
                {
                    // checkedCast contacts the server to confirm the interface and yields null if
                    // the object lacks it. Network or lookup failures throw and land in the
                    // Ice.Exception handler below.
                    ZoneManagerPrx zoneManager = ZoneManagerPrxHelper.checkedCast(Ice.Application.communicator().propertyToProxy("zoneManager.Proxy"));
                    if (zoneManager == null)
                    {
                        Log.Error("not found ice proxy: zoneManager");
                        return 1;
                    }

                    // 15 * 1000 gives 15000 ms per call. ice_invocationTimeout returns a new proxy
                    // rather than changing this one, so the result is cast back and reassigned.
                    zoneManager = (ZoneManagerPrx)zoneManager.ice_invocationTimeout(15 * 1000);
                    BattleIceAgentComponent.Instance.IceZoneManager = zoneManager;
                    Log.Debug("got zoneManager.Proxy");

                    // 回调适配器
                    ObjectAdapter iceAdapter = Ice.Application.communicator().createObjectAdapter("");

                    // 创建一个ZoneManagerCallback实例，加入到适配器Adapter
                    ObjectPrx obj = iceAdapter.add(new ZoneManagerCallback(),
                        Ice.Application.communicator().stringToIdentity("bs-" + ConstGame.GameServerId));
                    // Activated before setCallback, so the server can call eventNotify as soon as
                    // the identity is registered.
                    iceAdapter.activate();

                    // Binds the adapter to the connection that checkedCast already opened. This
                    // lets the zone manager invoke the callback back over that same connection,
                    // with no listening endpoint of its own, since the adapter was created with an
                    // empty name.
                    zoneManager.ice_getCachedConnection().setAdapter(iceAdapter);

                    int ret = zoneManager.setCallback(obj.ice_getIdentity(), ConstGame.GameServerUUID);
                    // Any negative result aborts with code 2, before the server is registered and
                    // before the Xmds proxy is resolved.
                    if (ret < 0)
                    {
                        Log.Error($"战斗服连接异常: {ret}");
                        return 2;
                    }

                    // GameServerId is passed as both arguments, and the returned string is kept as
                    // the battle server version.
                    string ver = zoneManager.registerGameServer(ConstGame.GameServerId, ConstGame.GameServerId);
                    BattleIceAgentComponent.Instance.StrBattleServerVersion = ver;
                    Log.Info("Battle Server version:  " + ver);
                }
                catch (Ice.Exception ex)
                {
                    Log.Error("BattleIceAgentComponent ZoneManagerPrx Exception." + ex.Message);
                    return 3;
                }

                try
                {
                    // xmds代理
                    XmdsManagerPrx xmds = XmdsManagerPrxHelper.checkedCast(Ice.Application.communicator().propertyToProxy("XmdsManager.Proxy"));
                    // By this point the zone manager proxy is already stored. A failure here, with
                    // code 4 or 5, leaves it set, but FastStreamComponent is never added.
                    if (xmds == null)
                    {
                        Log.Error("not found ice proxy: XmdsManager");
                        return 4;
                    }
                    Log.Debug("got XmdsManager.Proxy");

                    xmds = (XmdsManagerPrx)xmds.ice_invocationTimeout(15 * 1000);
                    BattleIceAgentComponent.Instance.IceXmdsManager = xmds;
                }
                catch (Ice.Exception ex)
                {
                    Log.Error("BattleIceAgentComponent XmdsManagerPrx Exception." + ex.Message);
                    return 5;
                }

                // Added on the main thread only after both proxies are stored, so FastStreamComponent
                // never starts without them.
                ThreadSynchronizationContext.Instance.Post(() => BattleIceAgentComponent.Instance.DomainScene().AddComponent<FastStreamComponent>());

                // 等待通信器关闭
                Ice.Application.communicator().waitForShutdown();

                // Reached only after shutdown, through Destroy's dispose or any other shutdown of
                // the communicator.
                Log.Info("ice thread end");
                return 0; // 默认值Ice.Application.EXIT_SUCCESS
            }
        }

        [ObjectSystem]
        private class ZoneManagerCallback : ZoneManagerCallbackDisp_
        {
            /// <summary>
            /// Runs on an Ice dispatch thread, not the main thread. Event types not listed here are
            /// silently ignored, and a msg that is not valid JSON makes JObject.Parse throw inside
            /// the dispatch.
            /// </summary>
            public override void eventNotify(string eventType, string msg, Current current__)
            {
                switch (eventType)
                {
                    // areaEvent and zoneEvent share one handler.
                    case "areaEvent":
                    case "zoneEvent":
                        BattleServerEventHelper.AreaBattleServerEvent(JObject.Parse(msg));
                        break;
                    case "playerEvent":
                        BattleServerEventHelper.PlayerBattleServerEvent(JObject.Parse(msg));
                        break;
                    case "taskEvent":
                        BattleServerEventHelper.TaskBattleServerEvent(JObject.Parse(msg));
                        break;
                    //地图主动通知类
                    case "mapNotify":
                        BattleServerEventHelper.MapNotifyEvent(JObject.Parse(msg));
                        break;
                }
            }
        }
    }
}
