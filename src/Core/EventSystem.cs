/*
 * Indexes an assembly once by reflection, then dispatches work by runtime type. Each concrete
 * class is listed under the BaseAttribute subclasses it carries. Each concrete subclass of the
 * awake, destroy and update bases is created once and filed under its entity type. Each [Event]
 * class is filed under the argument type it handles. Entities reach their systems through Awake,
 * Destroy and a round-robin Update queue that RegisterUpdate fills, and Publish sends a value to
 * the handlers of its type whose scene type matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ET
{
    /// <summary>
    /// Only attributes deriving from this are indexed, keyed by their concrete class, so
    /// GetTypes(typeof(EventAttribute)) would not list a class marked with a subclass of
    /// EventAttribute.
    /// </summary>
    public class BaseAttribute : Attribute
    {
    }

    public class ObjectSystemAttribute : BaseAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FriendOfAttribute : Attribute
    {
        public FriendOfAttribute(Type type)
        {
        }
    }

    public class EnableClassAttribute : Attribute
    {
    }

    public class EnableAccessEntiyChildAttribute : Attribute
    {
    }

    public class EventAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public EventAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public class InvokeAttribute : BaseAttribute
    {
        public long Type { get; }

        public InvokeAttribute(long type) => this.Type = type;
    }

    public interface IAwakeSystem
    {
        void Run(Entity entity);
    }

    public interface IAwakeSystem<A>
    {
        void Run(Entity entity, A a);
    }

    public interface IAwakeSystem<A, B>
    {
        void Run(Entity entity, A a, B b);
    }

    public interface IDestroySystem
    {
        void Run(Entity entity);
    }

    public interface IUpdateSystem
    {
        void Run(Entity entity);
    }

    public abstract class AwakeSystem<T> : IAwakeSystem where T : Entity
    {
        /// <summary>
        /// EventSystem hands a system only entities whose runtime type is exactly T, so the cast
        /// holds there; any other caller passing another type gets InvalidCastException.
        /// </summary>
        public void Run(Entity entity) => this.Awake((T)entity);

        protected abstract void Awake(T self);
    }

    public abstract class AwakeSystem<T, A> : IAwakeSystem<A> where T : Entity
    {
        public void Run(Entity entity, A a) => this.Awake((T)entity, a);

        protected abstract void Awake(T self, A a);
    }

    public abstract class AwakeSystem<T, A, B> : IAwakeSystem<A, B> where T : Entity
    {
        public void Run(Entity entity, A a, B b) => this.Awake((T)entity, a, b);

        protected abstract void Awake(T self, A a, B b);
    }

    public abstract class DestroySystem<T> : IDestroySystem where T : Entity
    {
        public void Run(Entity entity) => this.Destroy((T)entity);

        protected abstract void Destroy(T self);
    }

    public abstract class UpdateSystem<T> : IUpdateSystem where T : Entity
    {
        public void Run(Entity entity) => this.Update((T)entity);

        protected abstract void Update(T self);
    }

    public interface IEvent
    {
        Type Type { get; }
    }

    public abstract class AEvent<A> : IEvent
    {
        public Type Type => typeof(A);

        protected abstract ETTask Run(Scene scene, A a);

        /// <summary>
        /// Exceptions from Run, thrown at once or after an await, are logged and not rethrown, so a
        /// failing handler never faults the coroutine that started it.
        /// </summary>
        public async ETTask Handle(Scene scene, A a)
        {
            try
            {
                await this.Run(scene, a);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }

    public abstract class ATimer
    {
        public abstract void Handle(object args);
    }

    public abstract class ATimer<T> : ATimer
    {
        protected abstract void Run(T self);

        public override void Handle(object args) => this.Run((T)args);
    }

    /// <summary>
    /// Finds the systems, event handlers and attributed classes of the server assembly, and runs
    /// awake, destroy and update systems by entity type.
    /// </summary>
    public class EventSystem
    {
        public static EventSystem Instance { get; set; }

        /// <summary>
        /// One shared instance per concrete system class, with all system kinds mixed in one list;
        /// Get filters them by interface on each call.
        /// </summary>
        private readonly Dictionary<Type, List<object>> systems = new();
        private readonly Dictionary<Type, List<(SceneType, IEvent)>> events = new();
        private readonly Dictionary<Type, List<Type>> attributedTypes = new();
        private readonly ConcurrentQueue<long> updates = new();

        private static readonly Type[] systemTypes = { typeof(AwakeSystem<>), typeof(AwakeSystem<,>), typeof(AwakeSystem<,,>), typeof(DestroySystem<>), typeof(UpdateSystem<>) };

        public EventSystem(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract))
            {
                // With inherit true, attributes on a base class count too; a class with two such
                // attributes is listed under both.
                foreach (BaseAttribute attribute in type.GetCustomAttributes<BaseAttribute>(true))
                {
                    if (!this.attributedTypes.TryGetValue(attribute.GetType(), out List<Type> list))
                    {
                        this.attributedTypes[attribute.GetType()] = list = new List<Type>();
                    }
                    list.Add(type);
                }

                // Walks up from the direct base; the first matching generic base wins and the
                // break stops the walk, so each class is registered at most once.
                for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && systemTypes.Contains(baseType.GetGenericTypeDefinition()))
                    {
                        Type entityType = baseType.GetGenericArguments()[0];
                        if (!this.systems.TryGetValue(entityType, out List<object> list))
                        {
                            this.systems[entityType] = list = new List<object>();
                        }
                        // Passing true allows a non-public parameterless constructor; the one
                        // instance serves every entity of that type.
                        list.Add(Activator.CreateInstance(type, true));
                        break;
                    }
                }
            }

            // Runs after the loop so attributedTypes is complete; a class marked [Event] that is
            // not an IEvent or lacks a public parameterless constructor throws here.
            foreach (Type type in this.GetTypes(typeof(EventAttribute)))
            {
                IEvent handler = (IEvent)Activator.CreateInstance(type);
                if (!this.events.TryGetValue(handler.Type, out var list))
                {
                    this.events[handler.Type] = list = new List<(SceneType, IEvent)>();
                }
                list.Add((type.GetCustomAttribute<EventAttribute>().SceneType, handler));
            }
        }

        public List<Type> GetTypes(Type attributeType)
        {
            // An unknown attribute gets a fresh empty list; a known one gets the stored list
            // itself.
            return this.attributedTypes.TryGetValue(attributeType, out List<Type> list) ? list : new List<Type>();
        }

        private IEnumerable<T> Get<T>(Entity entity)
        {
            // Lookup uses the exact runtime type, so systems for a base entity class do not run
            // for derived ones; OfType keeps only the interface asked for, e.g. Awake<string>
            // reaches IAwakeSystem<string> systems only.
            return this.systems.TryGetValue(entity.GetType(), out List<object> list) ? list.OfType<T>() : Enumerable.Empty<T>();
        }

        public void RegisterUpdate(Entity entity)
        {
            // Entities with no update system are never queued; registering one twice queues its id
            // twice, so it updates twice per pass.
            if (this.Get<IUpdateSystem>(entity).Any())
            {
                this.updates.Enqueue(entity.InstanceId);
            }
        }

        public void Awake(Entity entity)
        {
            // Unlike Destroy and Update, nothing is caught here: a throwing system stops the rest
            // and the exception reaches the caller.
            foreach (IAwakeSystem system in this.Get<IAwakeSystem>(entity))
            {
                system.Run(entity);
            }
        }

        public void Awake<A>(Entity entity, A a)
        {
            foreach (IAwakeSystem<A> system in this.Get<IAwakeSystem<A>>(entity))
            {
                system.Run(entity, a);
            }
        }

        public void Awake<A, B>(Entity entity, A a, B b)
        {
            foreach (IAwakeSystem<A, B> system in this.Get<IAwakeSystem<A, B>>(entity))
            {
                system.Run(entity, a, b);
            }
        }

        public void Destroy(Entity entity)
        {
            foreach (IDestroySystem system in this.Get<IDestroySystem>(entity))
            {
                // A throwing destroy system is logged and the remaining ones still run.
                try
                {
                    system.Run(entity);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        public void Update()
        {
            // The count is read once, so ids queued again or registered during this pass wait for
            // the next call. E.g. with ids 1, 2, 3 queued and entity 2 gone, three are dequeued, 1
            // and 3 go back and 2 is dropped for good.
            for (int count = this.updates.Count; count > 0 && this.updates.TryDequeue(out long instanceId); --count)
            {
                Entity entity = Root.Instance.Get(instanceId);
                if (entity == null)
                {
                    continue;
                }
                // Queued again before its systems run, so the entity stays scheduled whatever they
                // do; if one disposes it, the next pass drops it.
                this.updates.Enqueue(instanceId);
                foreach (IUpdateSystem system in this.Get<IUpdateSystem>(entity))
                {
                    try
                    {
                        system.Run(entity);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }
        }

        public void Publish<A>(Scene scene, A a)
        {
            if (!this.events.TryGetValue(typeof(A), out var list))
            {
                return;
            }
            foreach ((SceneType sceneType, IEvent handler) in list)
            {
                // Handle is started as a coroutine and not awaited, so Publish can return before
                // asynchronous handlers finish; only the exact type A is matched, never its bases.
                if (sceneType == scene.SceneType)
                {
                    ((AEvent<A>)handler).Handle(scene, a).Coroutine();
                }
            }
        }
    }
}
