// Stand-in for the game's enemy spawning: spawners, authored and random enemy rounds, static room
// encounters and the component types the spawn scaling looks for by name.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class EnemySpawner : MonoBehaviour
{
    public GameObject Enemy;

    /// <summary>Places a spawner at the position that instantiates the prefab and brings it in.</summary>
    public static EnemySpawner Create(Vector3 Position, Transform Parent, GameObject Spawn)
    {
        EnemySpawner spawner = NewSpawner(Position, Parent);
        spawner.InitAndInstantiate(Spawn);
        return spawner;
    }

    /// <summary>Brings in an enemy that is already instantiated (and inactive) at the position.</summary>
    public static EnemySpawner CreateWithAndInitInstantiatedEnemy(Vector3 Position, Transform Parent, GameObject Spawn)
    {
        EnemySpawner spawner = NewSpawner(Position, Parent);
        spawner.Init(Spawn);
        return spawner;
    }

    private static EnemySpawner NewSpawner(Vector3 position, Transform parent)
    {
        var go = new GameObject("EnemySpawner");
        go.transform.SetParent(parent);
        go.transform.position = position;
        return go.AddComponent<EnemySpawner>();
    }

    public void InitAndInstantiate(GameObject Spawn) => Init(Object.Instantiate(Spawn, transform.parent));

    public void Init(GameObject Spawn)
    {
        Enemy = Spawn;
        Spawn.transform.position = transform.position;
        Spawn.SetActive(true);
    }
}

public class EnemyRoundsBase : MonoBehaviour
{
    public static EnemyRoundsBase Instance;
    public bool Completed;
    public readonly List<Health> Enemies = new List<Health>();

    public void RoundStarted(int round, int totalRounds) => Instance = this;

    public void AddEnemyToRound(Health e) => Enemies.Add(e);
}

public class EnemyRounds : EnemyRoundsBase
{
    [System.Serializable]
    public class EnemyAndPosition
    {
        public AssetReferenceGameObject EnemyTarget;
        public Vector3 Position;
        public float Delay;

        public EnemyAndPosition(AssetReferenceGameObject EnemyTarget, Vector3 Position, float Delay)
        {
            this.EnemyTarget = EnemyTarget;
            this.Position = Position;
            this.Delay = Delay;
        }
    }

    [System.Serializable]
    public class RoundsOfEnemies
    {
        public List<EnemyAndPosition> Round = new List<EnemyAndPosition>();
    }

    public List<RoundsOfEnemies> Rounds = new List<RoundsOfEnemies>();

    private void OnEnable() { }
}

public class EnemyRoundsRandom : EnemyRoundsBase
{
    [System.Serializable]
    public class SpawnPointSet
    {
        public Vector3[] Positions;
    }

    public SpawnPointSet[] spawnPointSets = new SpawnPointSet[0];
    public List<AssetReferenceGameObject> EnemyPool = new List<AssetReferenceGameObject>();

    /// <summary>Picks the round's enemies from the pool, one for each point of the smallest set.</summary>
    public List<AssetReferenceGameObject> GetEnemyRound(int round)
    {
        int count = spawnPointSets.Length == 0 ? 0 : int.MaxValue;
        foreach (SpawnPointSet set in spawnPointSets) count = Mathf.Min(count, set.Positions.Length);
        var result = new List<AssetReferenceGameObject>();
        for (int i = 0; i < count && EnemyPool.Count > 0; i++) result.Add(EnemyPool[(round + i) % EnemyPool.Count]);
        return result;
    }
}

/// <summary>A room's static enemies; the room sets up their shields and groups when it starts.</summary>
public class EnemyEncounterChanceEvents : MonoBehaviour
{
    private void Start() => AssignShieldsAndGroups();

    public void AssignShieldsAndGroups() { }
}

public class MinionProtector : MonoBehaviour { }

public class DungeonLeaderMechanics : MonoBehaviour { }

public class Demon : MonoBehaviour { }

public class FriendlyEnemy : MonoBehaviour { }
