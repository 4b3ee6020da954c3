// Stand-in for the game's core classes (players, co-op manager, game manager, health, units). Partial,
// so each area of the stand-in game adds the members its callers use in its own file.
using System.Collections.Generic;
using UnityEngine;

public enum FollowerLocation
{
    Base,
    Dungeon1_1,
    Dungeon1_2,
    Dungeon1_3,
    Dungeon1_4
}

public partial class PlayerFarming : MonoBehaviour
{
    public static List<PlayerFarming> players = new List<PlayerFarming>();
    public static PlayerFarming Instance;
    public static FollowerLocation Location;

    public static int playersCount;
}

public partial class CoopManager : MonoBehaviour
{
    public static CoopManager Instance;
    public static bool CoopActive;
    public static GameObject[] AllPlayerGameObjects = new GameObject[2];

    private void Awake()
    {
        Instance = this;
        AllPlayerGameObjects = new GameObject[2];
        Unify.UserHelper.OnPlayerUserChanged += OnPlayerUserChanged;
        Unify.UserHelper.OnPlayerGamePadChanged += OnPlayerGamePadChanged;
    }

    private void OnDestroy()
    {
        Unify.UserHelper.OnPlayerUserChanged -= OnPlayerUserChanged;
        Unify.UserHelper.OnPlayerGamePadChanged -= OnPlayerGamePadChanged;
    }
}

public partial class GameManager : MonoBehaviour
{
    public static bool IsDungeon(FollowerLocation location) => location.ToString().StartsWith("Dungeon");
}

public partial class Health : MonoBehaviour
{
    public enum Team
    {
        Neutral,
        PlayerTeam,
        PlayerEnemy
    }

    public Team team;
    public float HP;
    public float totalHP;
}

public enum Enemy
{
    None,
    Swordsman,
    Archer,
    Turret,
    MiniBossSpider,
    BossSpider
}

public partial class UnitObject : MonoBehaviour
{
    public Health health;
    public Enemy EnemyType;
}

public partial class UnitObject
{
    public GameObject orderIndicator;
    public bool CanHaveModifier = true;

    public void RemoveModifier() { }
}

// The stand-in's way of laying out the game's prefabs: a named child object with its components.
internal static class Prefab
{
    internal static GameObject Part(Transform parent, string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.SetParent(parent);
        return go;
    }
}
