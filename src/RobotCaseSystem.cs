/*
 * Helpers for a robot test case that create robot scenes concurrently and collect them into a list
 * the caller supplies. The batch methods start one task per robot and wait for all of them. Each
 * task catches and logs its own exception, so one failure does not stop the others. The
 * scene-creating overloads return null without creating a scene, so the list receives null
 * entries.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    [Invoke((long)RobotCaseType.FirstCase)]
    public class RobotCase_FirstCase: ARobotCase
    {
        /// <summary>
        /// The first robot case completes at once and does nothing.
        /// </summary>
        protected override async ETTask Run(RobotCase robotCase)
        {
            await ETTask.CompletedTask;
        }
    }

    public static class RobotCaseSystem
    {
        public static async ETTask NewRobot(this RobotCase self, int count, List<Scene> scenes)
        {
            ETTask[] tasks = new ETTask[count];
            for (int i = 0; i < count; i++)
            {
                tasks[i] = self.NewRobot(scenes);
            }

            await ETTaskHelper.WaitAll(tasks);
        }

        private static async ETTask NewRobot(this RobotCase self, List<Scene> scenes)
        {
            try
            {
                // Scenes are appended as each task finishes, so the list follows completion order
                // rather than start order.
                scenes.Add(await self.NewRobot());
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public static async ETTask NewZoneRobot(this RobotCase self, int zone, int count, List<Scene> scenes)
        {
            ETTask[] tasks = new ETTask[count];
            for (int i = 0; i < count; i++)
            {
                // Zones run consecutively from zone: zone 5 with count 3 creates robots for zones
                // 5, 6 and 7.
                tasks[i] = self.NewZoneRobot(zone + i, scenes);
            }

            await ETTaskHelper.WaitAll(tasks);
        }

        private static async ETTask NewZoneRobot(this RobotCase self, int zone, List<Scene> scenes)
        {
            try
            {
                scenes.Add(await self.NewRobot(zone));
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public static async ETTask<Scene> NewRobot(this RobotCase self, int zone)
        {
            // The robot is named after its zone, for example Robot_5.
            return await self.NewRobot(zone, $"Robot_{zone}");
        }
        
        public static async ETTask<Scene> NewRobot(this RobotCase self, int zone, string name)
        {
            await ETTask.CompletedTask;
            return null;
        }

        private static async ETTask<Scene> NewRobot(this RobotCase self)
        {
            await ETTask.CompletedTask;
            return null;
        }
    }
}
