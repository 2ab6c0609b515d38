/*
 * Loads config tables. ConfigLoader creates each concrete IConfigCategory type in an assembly and
 * calls Load on it. Load reads the JSON list of rows for its row type, keys the rows by Id, and
 * then publishes the category as its static Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace ET
{
    public interface IConfig
    {
        int Id { get; }
    }

    public interface IConfigCategory
    {
        void Load();
    }

    public abstract class ConfigSingleton<T> where T : ConfigSingleton<T>, new()
    {
        public static T Instance { get; protected set; }
    }

    /// <summary>
    /// One table: the rows of ../Config/<row type>.json, a JSON list, by Id.
    /// </summary>
    public abstract class ConfigCategory<T, R> : ConfigSingleton<T>, IConfigCategory where T : ConfigCategory<T, R>, new() where R : IConfig
    {
        private Dictionary<int, R> rows = new();

        public void Load()
        {
            string json = File.ReadAllText($"../Config/{typeof(R).Name}.json");
            // ToDictionary throws on two rows with the same Id, so a table with duplicate Ids
            // fails to load.
            this.rows = JsonConvert.DeserializeObject<List<R>>(json).ToDictionary(r => r.Id);
            // Instance is set only after the rows are in place.
            Instance = (T)this;
        }

        public R Get(int id)
        {
            // An unknown id returns default(R), which is null for class rows.
            this.rows.TryGetValue(id, out R row);
            return row;
        }

        public Dictionary<int, R> GetAll() => this.rows;
    }

    public static class ConfigLoader
    {
        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IConfigCategory).IsAssignableFrom(t)))
            {
                ((IConfigCategory)Activator.CreateInstance(type)).Load();
            }
        }
    }
}
