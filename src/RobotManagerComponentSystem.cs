/*
 * Manages robot scenes kept as children of the manager. NewRobot returns null without creating a
 * scene. Remove disposes one child scene by id and does nothing for an unknown id, and RemoveAll
 * and Clear both dispose every child.
 */
using System.Linq;

namespace ET.Server
{
    public static class RobotManagerComponentSystem
    {
        public static async ETTask<Scene> NewRobot(this RobotManagerComponent self, int zone)
        {
            await ETTask.CompletedTask;
            return null;
        }

        public static void RemoveAll(this RobotManagerComponent self)
        {
            // Iterating an array snapshot means disposal cannot alter the collection the loop
            // walks.
            foreach (Entity entity in self.Children.Values.ToArray())
            {
                entity.Dispose();
            }
        }

        public static void Remove(this RobotManagerComponent self, long id)
        {
            self.GetChild<Scene>(id)?.Dispose();
        }

        public static void Clear(this RobotManagerComponent self)
        {
            foreach (Entity entity in self.Children.Values.ToArray())
            {
                entity.Dispose();
            }
        }
    }
}
