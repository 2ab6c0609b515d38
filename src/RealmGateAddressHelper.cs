/*
 * Reads the Game scene configs registered for a zone from StartSceneConfigCategory and returns
 * either all of them or one chosen at random.
 */
using System.Collections.Generic;

namespace ET.Server
{
    public static class RealmGateAddressHelper
    {        
        public static StartSceneConfig GetGame(int zone)
        {
            List<StartSceneConfig> zoneConfigs = ConfigSingleton<StartSceneConfigCategory>.Instance.Games[zone];
            // The index comes from RandomNumber called with 0 and the list count.
            int n = RandomGenerator.RandomNumber(0, zoneConfigs.Count);
            return zoneConfigs[n];
        }     
        public static List<StartSceneConfig> GetAllGame(int zone)
        {
            return ConfigSingleton<StartSceneConfigCategory>.Instance.Games[zone];
        }      
    }
}
