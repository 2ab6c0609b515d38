/*
 * Starts the server processes configured for this machine and tracks them. Awake sets the static
 * Instance and Destroy clears it. Start compares each process config's inner IP with the local
 * addresses, launches each match with the createScenes value, and stores the resulting Process
 * under the config id.
 */
using System.Diagnostics;

namespace ET.Server
{
    [FriendOf(typeof(WatcherComponent))]
    public static class WatcherComponentSystem
    {
        #region 管理器 默认组件

        public class WatcherComponentAwakeSystem : AwakeSystem<WatcherComponent>
        {
            protected override void Awake(WatcherComponent self)
            {
                WatcherComponent.Instance = self;
            }
        }
        
        public class WatcherComponentDestroySystem : DestroySystem<WatcherComponent>
        {
            protected override void Destroy(WatcherComponent self)
            {
                WatcherComponent.Instance = null;
            }
        }
        #endregion
        
        public static void Start(this WatcherComponent self, int createScenes = 0)
        {
            // The local addresses are read once and reused for every config comparison.
            string[] selfAddresses = NetworkHelper.GetAddressIPs();
            
            var processConfigs = StartProcessConfigCategory.Instance.GetAll();
            foreach (StartProcessConfig startProcessConfig in processConfigs.Values)
            {
                if (!WatcherHelper.IsThisMachine(startProcessConfig.InnerIP, selfAddresses))
                {
                    continue;
                }

                Process process = WatcherHelper.StartProcess(startProcessConfig.Id, createScenes);
                self.Processes.Add(startProcessConfig.Id, process);
            }
        }
    }
}
