/*
 * Levels up a viewer's unit in a room from accumulated likes. Likes are summed per OpenId in the
 * map's UnitPlayerLikes. Every 10 likes raises the level by one, starting at 1 and capped at 3,
 * and that level replaces the last digit of the unit's template id. If the template changes, the
 * old unit is removed, a new Friendly unit with the new template is spawned at the map's current
 * position, and the owner records are updated.
 */
using System;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Game)]
    public class R2G_AddLevelHandler : AMActorHandler<Scene, R2G_AddLevel>
    {
        protected override async ETTask Run(Scene scene, R2G_AddLevel request)
        {
            Map map = scene.GetComponent<GameMapComponent>().GetMapByRoomId(request.RoomId);
            if (map == null)
            {
                Log.Debug($"未找到房间...roomId={request.RoomId}");
                return;
            }
            // A template id of 0 means this OpenId never got a unit, so its likes are not counted
            // at all.
            if(map.GetUnitTemplateId(request.OpenId) == 0)
            {
                Log.Debug("未找到单位玩家数据...openId=" + request.OpenId);
                return;
            }

            int initialLevel = 1;
            int maxLevel = 3;

            int totalLikes = 0; // 总点赞数
            int likes;
            if(map.UnitPlayerLikes.TryGetValue(request.OpenId, out likes))
            {
                totalLikes = likes + request.Likes;
                map.UnitPlayerLikes[request.OpenId] = totalLikes;
            }
            else
            {
                totalLikes = request.Likes;
                map.UnitPlayerLikes.Add(request.OpenId, totalLikes);
            }
            int curLevel = initialLevel;
            // Example: 25 total likes give levelUpCount 2, so curLevel goes 1→2→3; 40 likes stop
            // at 3 when the fourth step would exceed maxLevel.
            int levelUpCount = totalLikes / 10;
            for(int i=0;i<levelUpCount;i++)
            {
                if(++curLevel > maxLevel)
                {
                    curLevel = maxLevel;
                    break;
                }
            }
            int oldTemplateId = map.GetUnitTemplateId(request.OpenId);
            // Example: old template 121 with curLevel 3 becomes 123; because the level comes from
            // the running total, an unchanged level keeps the template equal and returns early.
            int newTemplateId = (oldTemplateId/10)*10 + curLevel;

            if(oldTemplateId == newTemplateId)
            {
                Log.Debug("相同玩家怪物ID不变...");
                return;
            }
            int curObjId = map.GetUnitObjId(request.OpenId);
            await map.RemovePointUnit(curObjId);
            // GetCurXY is split on ';' into x and y, and int.Parse throws if either part is not an
            // integer.
            string[] pos = map.GetCurXY().Split(";");
            Struct.MonsterUnit unit = new Struct.MonsterUnit();
            unit.id = newTemplateId;
            unit.force = (int)EForce.Friendly;
            unit.x = int.Parse(pos[0]);
            unit.y = int.Parse(pos[1]);
            unit.autoGuard = true;
            curObjId = await map.AddUnits(unit, true);
            map.AddUnitObjId(request.OpenId, curObjId);
            map.AddUnitPlayer(request.OpenId, newTemplateId);
        }
    }
}
