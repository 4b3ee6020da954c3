// Stand-in for the game's world generation and tools (biomes, rooms, conversations).
using System;
using UnityEngine;

namespace MMBiomeGeneration
{
    public partial class BiomeGenerator : MonoBehaviour
    {
        public static BiomeGenerator Instance;
        public BiomeRoom CurrentRoom;

        private void Awake() => Instance = this;

        public void Generate() { }
    }

    public partial class BiomeRoom
    {
        public string GameObjectPath;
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
