/*
 * Startup layout: process rows give IP addresses, scene rows place a typed scene on a process and
 * zone, and zone rows hold database settings. The scene category filters its rows by type or
 * process, and Program creates every scene whose row names the running process.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ET
{
    public class StartProcessConfig : IConfig
    {
        public int Id { get; set; }
        public string InnerIP { get; set; }
        public string OuterIP { get; set; }
        public int InnerPort { get; set; }
    }

    public class StartProcessConfigCategory : ConfigCategory<StartProcessConfigCategory, StartProcessConfig>
    {
    }

    public class StartSceneConfig : IConfig
    {
        public int Id { get; set; }
        public int Process { get; set; }
        public int Zone { get; set; }
        public SceneType Type { get; set; }
        public string Name { get; set; }
        public int OuterPort { get; set; }

        public StartProcessConfig StartProcessConfig => StartProcessConfigCategory.Instance.Get(this.Process);

        /// <summary>
        /// Packs Process and Id through InstanceIdStruct, so it comes from config alone and is the
        /// same on every run.
        /// </summary>
        public long InstanceId => new InstanceIdStruct(this.Process, this.Id).ToLong();

        public IPEndPoint InnerIPOutPort => new(IPAddress.Parse(this.StartProcessConfig.InnerIP), this.OuterPort);

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an IP literal, such as a
        /// host name.
        /// </summary>
        public IPEndPoint OuterIPPort => new(IPAddress.Parse(this.StartProcessConfig.OuterIP), this.OuterPort);
    }

    public class StartSceneConfigCategory : ConfigCategory<StartSceneConfigCategory, StartSceneConfig>
    {
        /// <summary>
        /// These lists are rebuilt from all rows on every access.
        /// </summary>
        public List<StartSceneConfig> Realms => this.OfType(SceneType.LoginCenter).ToList();

        public List<StartSceneConfig> Routers => this.OfType(SceneType.Process).ToList();

        /// <summary>
        /// Groups game scenes by Zone; a zone with no game scene has no key.
        /// </summary>
        public Dictionary<int, List<StartSceneConfig>> Games => this.OfType(SceneType.Game).GroupBy(c => c.Zone).ToDictionary(g => g.Key, g => g.ToList());

        /// <summary>
        /// Null when no Location row exists.
        /// </summary>
        public StartSceneConfig LocationConfig => this.OfType(SceneType.Location).FirstOrDefault();

        public List<StartSceneConfig> GetByProcess(int process) => this.GetAll().Values.Where(c => c.Process == process).ToList();

        private IEnumerable<StartSceneConfig> OfType(SceneType type) => this.GetAll().Values.Where(c => c.Type == type);
    }

    public class StartZoneConfig : IConfig
    {
        public int Id { get; set; }
        public string DBConnection { get; set; }
        public string DBName { get; set; }
    }

    public class StartZoneConfigCategory : ConfigCategory<StartZoneConfigCategory, StartZoneConfig>
    {
    }
}
