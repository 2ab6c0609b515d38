/*
 * Gives each zone its own MongoDB database. DBManagerComponent keeps one DBComponent child per
 * zone and creates it on first request from the zone's StartZoneConfig row. That child's Awake
 * opens the client and picks the database, and DBComponent then reads and writes each entity type
 * in a collection named after the type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MongoDB.Driver;

namespace ET
{
    public class DBManagerComponent : Entity
    {
        public static DBManagerComponent Instance { get; set; }

        public Dictionary<int, DBComponent> ZoneDBs = new();
    }

    [FriendOf(typeof(DBManagerComponent))]
    public static class DBManagerComponentSystem
    {
        public class DBManagerComponentAwakeSystem : AwakeSystem<DBManagerComponent>
        {
            protected override void Awake(DBManagerComponent self)
            {
                // Instance is set only once this component has been awoken.
                DBManagerComponent.Instance = self;
            }
        }

        /// <summary>
        /// The zone's database, from its StartZoneConfig row, connected on first use.
        /// </summary>
        public static DBComponent GetZoneDB(this DBManagerComponent self, int zone)
        {
            if (!self.ZoneDBs.TryGetValue(zone, out DBComponent db))
            {
                StartZoneConfig config = StartZoneConfigCategory.Instance.Get(zone);
                // The zone number doubles as the child's id, and the config row is passed on to
                // DBComponent's Awake.
                db = self.AddChildWithId<DBComponent, StartZoneConfig>(zone, config);
                // Caching the component means later calls skip the connection; a null config row
                // makes Awake throw before this line is reached.
                self.ZoneDBs.Add(zone, db);
            }
            return db;
        }
    }

    public class DBComponent : Entity
    {
        public IMongoDatabase Database;
    }

    /// <summary>
    /// One collection a type, named after it.
    /// </summary>
    [FriendOf(typeof(DBComponent))]
    public static class DBComponentSystem
    {
        public class DBComponentAwakeSystem : AwakeSystem<DBComponent, StartZoneConfig>
        {
            protected override void Awake(DBComponent self, StartZoneConfig config)
            {
                self.Database = new MongoClient(config.DBConnection).GetDatabase(config.DBName);
            }
        }

        /// <summary>
        /// The collection name is the bare class name, so two types with the same name in different
        /// namespaces share one collection.
        /// </summary>
        private static IMongoCollection<T> GetCollection<T>(this DBComponent self) => self.Database.GetCollection<T>(typeof(T).Name);

        public static async ETTask<List<T>> Query<T>(this DBComponent self, Expression<Func<T, bool>> filter) where T : Entity
        {
            return await self.GetCollection<T>().Find(filter).ToListAsync();
        }

        public static async ETTask Save<T>(this DBComponent self, T entity) where T : Entity
        {
            // Upsert by Id: replaces the document whose Id matches, or inserts one if none exists.
            await self.GetCollection<T>().ReplaceOneAsync(Builders<T>.Filter.Eq(e => e.Id, entity.Id), entity, new ReplaceOptions { IsUpsert = true });
        }

        public static async ETTask Save<T>(this DBComponent self, long taskId, T entity) where T : Entity
        {
            await self.Save(entity);
        }
    }
}
