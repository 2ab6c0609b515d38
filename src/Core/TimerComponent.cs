/*
 * Schedules timed work and serializes async access for entity code. TimerComponent keeps
 * TimerAction entries under increasing ids, and its Update fires each due entry. It completes and
 * drops WaitAsync entries, and it reschedules repeating ones through the ATimer registered for
 * their type. CoroutineLockComponent lets one holder per (type, key) run and queues the rest in
 * order. ObjectWait parks callers until Notify passes an object of their type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ET
{
    public static class TimerInvokeType
    {
        public const int ActorLocationSenderChecker = 1;
    }

    public class TimerAction
    {
        public long Time;
        public long Interval;
        public int Type;
        public object Args;
        /// <summary>
        /// Set only by WaitAsync; Update then completes it and drops the entry instead of calling a
        /// handler.
        /// </summary>
        public ETTask Task;
    }

    public class TimerComponent : Entity
    {
        public static TimerComponent Instance { get; set; }

        public Dictionary<long, TimerAction> Timers = new();
        public Dictionary<long, ATimer> Handlers = new();
        /// <summary>
        /// Ids are pre-incremented, so the first is 1, and 0, which Remove writes back, never names
        /// a timer.
        /// </summary>
        public long IdValue;
    }

    [FriendOf(typeof(TimerComponent))]
    public static class TimerComponentSystem
    {
        public class TimerComponentAwakeSystem : AwakeSystem<TimerComponent>
        {
            protected override void Awake(TimerComponent self)
            {
                TimerComponent.Instance = self;
                foreach (Type type in EventSystem.Instance.GetTypes(typeof(InvokeAttribute)).Where(t => typeof(ATimer).IsAssignableFrom(t)))
                {
                    // Each ATimer type needs a parameterless constructor; of two types sharing an
                    // invoke type, the later one found wins.
                    self.Handlers[type.GetCustomAttribute<InvokeAttribute>().Type] = (ATimer)Activator.CreateInstance(type);
                }
            }
        }

        public class TimerComponentDestroySystem : DestroySystem<TimerComponent>
        {
            protected override void Destroy(TimerComponent self)
            {
                TimerComponent.Instance = null;
            }
        }

        public class TimerComponentUpdateSystem : UpdateSystem<TimerComponent>
        {
            protected override void Update(TimerComponent self)
            {
                long now = TimeHelper.ServerNow();
                // ToArray copies the due entries first, because handlers may add or remove timers
                // and a Dictionary changed during enumeration throws.
                foreach ((long id, TimerAction timer) in self.Timers.Where(p => p.Value.Time <= now).ToArray())
                {
                    if (!self.Timers.ContainsKey(id))
                    {
                        continue;
                    }
                    if (timer.Task != null)
                    {
                        self.Timers.Remove(id);
                        timer.Task.SetResult();
                        continue;
                    }
                    // Rescheduled from now, not from the old due time, so a late frame shifts
                    // later runs without catch-up: interval 1000, due 5000, seen at 5030, next due
                    // 6030.
                    timer.Time = now + timer.Interval;
                    try
                    {
                        // A throwing handler is logged and its timer stays scheduled.
                        self.Handlers[timer.Type].Handle(timer.Args);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Resumes on the first Update whose clock reaches the due time; zero or negative delays
        /// resume on the next Update, not at once.
        /// </summary>
        public static async ETTask WaitAsync(this TimerComponent self, long milliseconds)
        {
            ETTask task = ETTask.Create();
            self.Timers.Add(++self.IdValue, new TimerAction { Time = TimeHelper.ServerNow() + milliseconds, Task = task });
            await task;
        }

        /// <summary>
        /// Runs the [Invoke(type)] timer handler with args every interval until removed.
        /// </summary>
        public static long NewRepeatedTimer(this TimerComponent self, long interval, int type, object args)
        {
            self.Timers.Add(++self.IdValue, new TimerAction { Time = TimeHelper.ServerNow() + interval, Interval = interval, Type = type, Args = args });
            return self.IdValue;
        }

        /// <summary>
        /// Clears the caller's id to 0 whether or not it was found; a removed WaitAsync entry's
        /// task is then never completed here.
        /// </summary>
        public static bool Remove(this TimerComponent self, ref long id)
        {
            bool removed = self.Timers.Remove(id);
            id = 0;
            return removed;
        }
    }

    public class CoroutineLock : IDisposable
    {
        public int Type;
        public long Key;

        public void Dispose() => CoroutineLockComponent.Instance.Release(this.Type, this.Key);
    }

    public class CoroutineLockComponent : Entity
    {
        public static CoroutineLockComponent Instance { get; set; }

        /// <summary>
        /// A key is present while its lock is held; the queue holds who waits next.
        /// </summary>
        public Dictionary<(int, long), Queue<ETTask<CoroutineLock>>> Locks = new();
    }

    [FriendOf(typeof(CoroutineLockComponent))]
    public static class CoroutineLockComponentSystem
    {
        public class CoroutineLockComponentAwakeSystem : AwakeSystem<CoroutineLockComponent>
        {
            protected override void Awake(CoroutineLockComponent self)
            {
                CoroutineLockComponent.Instance = self;
            }
        }

        /// <summary>
        /// The first caller adds an empty queue and returns at once; later callers queue and resume
        /// in order as each holder disposes: A, B, C on (1, 5) run A, then B, then C.
        /// </summary>
        public static async ETTask<CoroutineLock> Wait(this CoroutineLockComponent self, int type, long key)
        {
            CoroutineLock coroutineLock = new() { Type = type, Key = key };
            if (!self.Locks.TryGetValue((type, key), out Queue<ETTask<CoroutineLock>> waiters))
            {
                self.Locks.Add((type, key), new Queue<ETTask<CoroutineLock>>());
                return coroutineLock;
            }
            ETTask<CoroutineLock> task = ETTask<CoroutineLock>.Create();
            waiters.Enqueue(task);
            return await task;
        }

        /// <summary>
        /// With waiters, the key stays present while the head waiter gets a fresh lock, so the lock
        /// is never seen free in between; only an empty queue removes the key.
        /// </summary>
        public static void Release(this CoroutineLockComponent self, int type, long key)
        {
            if (!self.Locks.TryGetValue((type, key), out Queue<ETTask<CoroutineLock>> waiters))
            {
                return;
            }
            if (waiters.Count == 0)
            {
                self.Locks.Remove((type, key));
                return;
            }
            waiters.Dequeue().SetResult(new CoroutineLock { Type = type, Key = key });
        }
    }

    public class LockInfo : Entity
    {
        public CoroutineLock CoroutineLock;
        public long LockInstanceId;
    }

    public class ObjectWait : Entity
    {
        public Dictionary<Type, List<object>> Waiters = new();
    }

    [FriendOf(typeof(ObjectWait))]
    public static class ObjectWaitSystem
    {
        public static async ETTask<T> Wait<T>(this ObjectWait self)
        {
            ETTask<T> task = ETTask<T>.Create();
            if (!self.Waiters.TryGetValue(typeof(T), out List<object> list))
            {
                self.Waiters[typeof(T)] = list = new List<object>();
            }
            list.Add(task);
            return await task;
        }

        public static void Notify<T>(this ObjectWait self, T obj)
        {
            // The list is removed before completing, so a waiter that calls Wait again registers
            // for the next Notify; with no waiters the object is dropped, and Notify<Base> never
            // reaches Wait<Derived>.
            if (self.Waiters.Remove(typeof(T), out List<object> list))
            {
                foreach (ETTask<T> task in list)
                {
                    task.SetResult(obj);
                }
            }
        }
    }
}
