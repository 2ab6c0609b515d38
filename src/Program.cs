/*
 * Start sets up the process on the calling thread. It installs the synchronization context,
 * options, event system, serializer and configs, then a root Process scene with its components,
 * then every scene configured for this process. A Watcher process stops after starting
 * WatcherComponent and keeps only the timer. Main then loops forever, sleeping about a millisecond
 * before each Update.
 */
using System;
using System.Threading;

namespace ET.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
            while (true)
            {
                Thread.Sleep(1);
                Update();
            }
        }

        /// <summary>
        /// Builds the process on the calling thread, which from then on must run Update: all entity
        /// code runs there, and other threads post their results to it.
        /// </summary>
        public static void Start(string[] args)
        {
            // Set first, so continuations of awaits started during setup come back to this thread
            // through Update.
            SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);
            Options.Instance = Options.Parse(args);
            // Must exist before any component is added: TimerComponent's Awake asks
            // EventSystem.Instance for its handler types.
            EventSystem.Instance = new EventSystem(typeof(Program).Assembly);
            MessageSerializer.Init();
            ConfigLoader.Load(typeof(Program).Assembly);

            Root.Instance = new Root();
            Scene root = EntitySceneFactory.CreateScene(Options.Instance.Process, IdGenerater.Instance.GenerateInstanceId(), 0, SceneType.Process, "Process", null);
            Root.Instance.Scene = root;
            // Added before the Watcher branch, so both kinds of process have timers.
            root.AddComponent<TimerComponent>();

            if (Options.Instance.AppType == AppType.Watcher)
            {
                root.AddComponent<WatcherComponent>().Start(Options.Instance.CreateScenes);
                return;
            }

            // Its Awake sets the static instance that CoroutineLock.Dispose calls into.
            root.AddComponent<CoroutineLockComponent>();
            root.AddComponent<MessageDispatcherComponent>();
            root.AddComponent<ActorMessageDispatcherComponent>();
            root.AddComponent<ActorMessageSenderComponent>();
            root.AddComponent<ActorLocationSenderComponent>();
            root.AddComponent<NetInnerComponent>();
            root.AddComponent<DBManagerComponent>();

            foreach (StartSceneConfig config in StartSceneConfigCategory.Instance.GetByProcess(Options.Instance.Process))
            {
                SceneFactory.CreateServerScene(root, config.Id, config.InstanceId, config.Zone, config.Name, config.Type, config).GetResult();
            }
        }

        public static void Update()
        {
            // Posted continuations run before the update systems, such as TimerComponent's, in
            // each tick.
            ThreadSynchronizationContext.Instance.Update();
            EventSystem.Instance.Update();
        }
    }
}
