/*
 * Holds pending player revivals and completes each one once its time arrives. Every frame, Update
 * scans the list and, for each due entry, spawns a friendly auto-guarding unit at the saved map
 * position. It records the new unit's object id and player mapping on that map, then drops the
 * entry.
 */
using System.Collections.Generic;

namespace ET.Server
{
    [FriendOf(typeof(MapReliveTimeComponent))]
    public static class MapReliveTimeComponentSystem
    {
        public class MapReliveTimeComponentAwakeSystem : AwakeSystem<MapReliveTimeComponent>
        {
            protected override void Awake(MapReliveTimeComponent self)
            {
                Log.Info("创建单位玩家复活组件...");
                self.ReliveDatas = new List<Struct.UnitPlayerReliveData>();
            }
        }
        

        public class MapReliveTimeComponentUpdateSystem : UpdateSystem<MapReliveTimeComponent>
        {
            protected override void Update(MapReliveTimeComponent self)
            {
                // Iterating in reverse keeps removals from shifting entries that are still
                // unvisited.
                if (self.ReliveDatas.Count <= 0)
                    return;
                //逆序遍历
                for (int i = self.ReliveDatas.Count - 1; i >= 0; i--)
                {
                    Struct.UnitPlayerReliveData _data = self.ReliveDatas[i];
                    // Null entries are skipped and never removed, so they stay in the list.
                    if (_data == null)
                    {
                        continue;
                    }

                    // Entries not yet due wait for a later frame. ReliveTime must use the same
                    // units as TimeHelper.ServerNow.
                    if (TimeHelper.ServerNow() < _data.ReliveTime) continue;
                    
                    //添加玩家单位
                    Struct.MonsterUnit _rebornUnit = new();
                    _rebornUnit.id = _data.ID;
                    _rebornUnit.force = (int)EForce.Friendly; //玩家的势力类型必须为1，这样才能被玩家搜索到
                    _rebornUnit.x = _data.x;
                    _rebornUnit.y = _data.y;
                    _rebornUnit.autoGuard = true;
                
                    // GetResult blocks this update until AddUnits yields the new unit id, which
                    // the next call needs.
                    int _unitId = MapSystem.AddUnits(_data.Map, _rebornUnit, true).GetResult(); //添加玩家单位（复活）

                    MapSystem.AddUnitObjId(_data.Map, _data.OpenId, _unitId);

                    MapSystem.AddUnitPlayer(_data.Map, _data.OpenId, _data.ID); //保存地图对象里的单位与单位,openid关系

                    //添加完删除
                    self.ReliveDatas.Remove(_data);
                }
            }
        }
    }
}
