namespace ET.Server
{
    [FriendOf(typeof(GameMapComponent))]
    public static class GameMapComponentSystem
    {
        public static Map Get(this GameMapComponent self, long instanceId)
        {
            self.Maps.TryGetValue(instanceId, out Map map);
            return map;
        }

        // A later map for the same room replaces the earlier one in the room lookup.
        public static void Add(this GameMapComponent self, Map map, long roomId)
        {
            self.Maps[map.Id] = map;
            self.RoomMaps[roomId] = map;
        }

        public static Map GetMapByRoomId(this GameMapComponent self, long roomId)
        {
            self.RoomMaps.TryGetValue(roomId, out Map map);
            return map;
        }
    }
}
