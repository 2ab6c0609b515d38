/*
 * Defines the entity tree that holds every server object. Each entity has a persistent Id, a
 * runtime InstanceId that becomes 0 once disposed, a parent, children keyed by Id, and at most one
 * component per concrete type. Attaching registers the entity in Root's global map and with
 * EventSystem for updates, and the Add methods then fire its Awake. Dispose fires Destroy,
 * disposes children and components depth-first, and unregisters the entity. Scenes are entities
 * that mark a domain, and they are found by walking up the parents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson.Serialization.Attributes;

namespace ET
{
    public class Entity : IDisposable
    {
        public long Id { get; set; }

        /// <summary>
        /// InstanceId, Parent, Children and IsDisposed are left out of MongoDB documents; only Id
        /// and the fields not marked here are persisted.
        /// </summary>
        [BsonIgnore]
        public long InstanceId { get; set; }

        [BsonIgnore]
        public Entity Parent { get; private set; }

        [BsonIgnore]
        public Dictionary<long, Entity> Children { get; } = new();

        [BsonIgnore]
        public bool IsDisposed => this.InstanceId == 0;

        private readonly Dictionary<Type, Entity> components = new();
        private bool isComponent;

        private T Attach<T>(T entity, bool asComponent) where T : Entity
        {
            entity.Parent = this;
            entity.isComponent = asComponent;
            if (asComponent)
            {
                // Dictionary.Add throws when a component of the same concrete type is already
                // attached.
                this.components.Add(entity.GetType(), entity);
            }
            else
            {
                // Indexer assignment: a later child with the same Id takes over the slot.
                this.Children[entity.Id] = entity;
            }
            // An InstanceId set beforehand, as CreateScene does for scenes, is kept; one is
            // generated only when it is 0.
            if (entity.InstanceId == 0)
            {
                entity.InstanceId = IdGenerater.Instance.GenerateInstanceId();
            }
            Root.Instance.Add(entity);
            EventSystem.Instance.RegisterUpdate(entity);
            return entity;
        }

        public K AddComponent<K>() where K : Entity, new()
        {
            // A component shares its owner's Id.
            K component = this.Attach(new K { Id = this.Id }, true);
            EventSystem.Instance.Awake(component);
            return component;
        }

        public K AddComponent<K, A>(A a) where K : Entity, new()
        {
            K component = this.Attach(new K { Id = this.Id }, true);
            EventSystem.Instance.Awake(component, a);
            return component;
        }

        public K AddComponent<K, A, B>(A a, B b) where K : Entity, new()
        {
            K component = this.Attach(new K { Id = this.Id }, true);
            EventSystem.Instance.Awake(component, a, b);
            return component;
        }

        public K GetComponent<K>() where K : Entity
        {
            return this.components.TryGetValue(typeof(K), out Entity component) ? (K)component : null;
        }

        public void RemoveComponent<K>() where K : Entity
        {
            this.GetComponent<K>()?.Dispose();
        }

        public Entity AddChild(Entity entity)
        {
            return this.Attach(entity, false);
        }

        public T AddChildWithId<T>(long id) where T : Entity, new()
        {
            T child = this.Attach(new T { Id = id }, false);
            EventSystem.Instance.Awake(child);
            return child;
        }

        public T AddChildWithId<T, A>(long id, A a) where T : Entity, new()
        {
            T child = this.Attach(new T { Id = id }, false);
            EventSystem.Instance.Awake(child, a);
            return child;
        }

        public T AddChild<T, A, B>(A a, B b) where T : Entity, new()
        {
            // This overload generates a fresh Id, unlike AddChildWithId.
            T child = this.Attach(new T { Id = IdGenerater.Instance.GenerateId() }, false);
            EventSystem.Instance.Awake(child, a, b);
            return child;
        }

        public T GetChild<T>(long id) where T : Entity
        {
            // Returns null both for a missing id and for a child of another type.
            return this.Children.TryGetValue(id, out Entity child) ? child as T : null;
        }

        public Scene DomainScene()
        {
            Entity entity = this;
            // Walks up to the nearest Scene, which is the entity itself if it is one; the result
            // is null when no ancestor is a Scene.
            while (entity != null && entity is not Scene)
            {
                entity = entity.Parent;
            }
            return (Scene)entity;
        }

        public int DomainZone()
        {
            // Gives zone 0 when no scene is found.
            return this.DomainScene()?.Zone ?? 0;
        }

        /// <summary>
        /// Parent stays set, so code that still holds a disposed entity can find its scene.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose is a no-op because InstanceId is already 0.
            if (this.IsDisposed)
            {
                return;
            }
            // Destroy fires while the entity's children and components are still attached.
            EventSystem.Instance.Destroy(this);
            // Works on a copy, because each child's Dispose removes itself from this dictionary.
            foreach (Entity child in this.Children.Values.ToArray())
            {
                child.Dispose();
            }
            foreach (Entity component in this.components.Values.ToArray())
            {
                component.Dispose();
            }
            Root.Instance.Remove(this.InstanceId);
            // Setting InstanceId to 0 is what makes IsDisposed true.
            this.InstanceId = 0;
            if (this.isComponent)
            {
                this.Parent?.components.Remove(this.GetType());
            }
            else
            {
                this.Parent?.Children.Remove(this.Id);
            }
        }
    }

    public class Scene : Entity
    {
        public SceneType SceneType { get; set; }
        public int Zone { get; set; }
        public string Name { get; set; }
    }

    public static class EntitySceneFactory
    {
        public static Scene CreateScene(long id, long instanceId, int zone, SceneType sceneType, string name, Entity parent)
        {
            Scene scene = new() { Id = id, InstanceId = instanceId, Zone = zone, SceneType = sceneType, Name = name };
            if (parent != null)
            {
                // With a parent, the scene goes through Attach, which keeps the given instanceId;
                // without one, it is only put in Root's map, with no Awake and no update
                // registration.
                parent.AddChild(scene);
            }
            else
            {
                Root.Instance.Add(scene);
            }
            Log.Info($"scene created: {sceneType} {name} zone {zone}");
            return scene;
        }
    }

    public static class SceneHelper
    {
        public static Scene DomainScene(Entity entity) => entity.DomainScene();
    }

    /// <summary>
    /// The process scene and every live entity by instance id. Ice threads add components too, so
    /// the map is concurrent.
    /// </summary>
    public class Root
    {
        public static Root Instance { get; set; }

        public Scene Scene { get; set; }

        private readonly ConcurrentDictionary<long, Entity> entities = new();

        public Entity Get(long instanceId) => this.entities.TryGetValue(instanceId, out Entity entity) ? entity : null;

        /// <summary>
        /// Indexer assignment: a second entity with the same InstanceId replaces the first.
        /// </summary>
        public void Add(Entity entity) => this.entities[entity.InstanceId] = entity;

        public void Remove(long instanceId) => this.entities.TryRemove(instanceId, out _);
    }
}
