// Stand-in for the game's world generation and tools: a dungeon's rooms (the generator enters the first,
// and the players go through doors to the next), conversations and controller rumble.
using System.Collections.Generic;
using UnityEngine;

namespace MMBiomeGeneration
{
    public partial class BiomeGenerator : MonoBehaviour
    {
        public static BiomeGenerator Instance;
        public List<BiomeRoom> Rooms = new List<BiomeRoom>();
        public BiomeRoom CurrentRoom;

        private void Awake() => Instance = this;

        // Lays out the dungeon's rooms and enters the first.
        public void Generate()
        {
            if (Rooms.Count > 0) ChangeRoom(Rooms[0]);
        }

        // Through a door: the room becomes the current one and the players are placed at its entrance.
        public void ChangeRoom(BiomeRoom room)
        {
            CurrentRoom = room;
            PlayerFarming.PositionAllPlayers(room.Entrance, true);
        }
    }

    public partial class BiomeRoom
    {
        public string GameObjectPath;
        public Vector3 Entrance;
    }
}

namespace MMTools
{
    public partial class MMConversation : MonoBehaviour
    {
        public static bool isPlaying;
    }

    public static partial class MMVibrate
    {
        public static int RumbleStops;

        public static void StopRumble(PlayerFarming playerFarming) => RumbleStops++;
    }
}
