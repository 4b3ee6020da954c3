// Stand-in for the game's managers and saved data (data manager, upgrades, rituals, audio, camera,
// simulation, difficulty): plain state.
using System.Collections.Generic;
using UnityEngine;

public partial class DataManager
{
    public static DataManager Instance = new DataManager();

    public bool PleasureRevealed;
    public bool PleasureDoctrineEnabled;
    public List<FollowerLocation> BossesCompleted = new List<FollowerLocation>();
    public StructuresData.Ranchable_Animal[] FollowingPlayerAnimals = new StructuresData.Ranchable_Animal[2];
}

public partial class StructuresData
{
    public partial class Ranchable_Animal { }
}

public static partial class UpgradeSystem
{
    public enum Type
    {
        Building_Sermons,
        Ritual_TheShatteredShrines,
        Ritual_TheBrokenSilkCowl
    }

    public static readonly HashSet<Type> Unlocked = new HashSet<Type>();
    public static readonly Dictionary<Type, float> Cooldowns = new Dictionary<Type, float>();

    public static bool GetUnlocked(Type type) => Unlocked.Contains(type);

    public static void ClearCooldown(Type type) => Cooldowns.Remove(type);
}

public partial class Ritual
{
    public static List<FollowerInfo> FollowerToAttendSermon = new List<FollowerInfo>();
}

public partial class FollowerInfo { }

public partial class AudioManager : MonoSingleton<AudioManager>
{
    public string playerFootstepOverride;
}

public partial class CameraManager : MonoBehaviour
{
    public static CameraManager instance;
    public Camera CameraRef;

    private void Awake() => instance = this;
}

public partial class CameraFollowTarget : MonoBehaviour
{
    public bool DisablePlayerLook;
}

public partial class GameManager
{
    public CameraFollowTarget CamFollowTarget;
    public Vector3 CameraOffset;

    public void CameraSetOffset(Vector3 offset) => CameraOffset = offset;

    public void OnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true) { }
}

public static partial class SimulationManager
{
    public static bool IsPaused;

    public static void UnPause() => IsPaused = false;
}

public static partial class DifficultyManager
{
    public static int LoadCount;

    public static void LoadCurrentDifficulty() => LoadCount++;
}
