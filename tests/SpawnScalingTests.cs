/*
 * Loads the enemy spawn-scaling plug-in with a scene of co-op players and checks how it adds
 * enemies and health: corner copies in authored rounds, extra picks in random rounds, and health
 * raised for static encounters. Each rule also has its gates (player count, location, leader and
 * completed rooms), its key filters for bosses and large enemies, its config clamps and its log
 * throttling. Restart writes a config, removes the plug-in's Harmony patches and wakes a new
 * instance, so a setting takes effect as it would at the next game start. Tests that change the
 * config restore the defaults in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Spawn = EnemyRounds.EnemyAndPosition;

/// <summary>Enemy spawn scaling through the plug-in as the Chainloader loads it, then the rules.</summary>
public class SpawnScalingTests
{
    private const string Guid = "com.cotlmp.enemyspawnscaling";
    /// <summary>
    /// The offsets at which corner copies are placed around their template, used in order and
    /// continuing from one round to the next.
    /// </summary>
    private static readonly Vector3[] Corners = { new Vector3(0.8f, 0.45f, 0f), new Vector3(-0.8f, 0.45f, 0f), new Vector3(0.8f, -0.45f, 0f), new Vector3(-0.8f, -0.45f, 0f) };

    private static string CfgPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    /// <summary>A fresh scene, past every log window, with the given number of players in the given place.</summary>
    private static void World(int players, FollowerLocation location = FollowerLocation.Dungeon1_1)
    {
        Host.Start();
        // Advancing 2.5 s first gets past the hook and skip log windows, so a test's captured log
        // starts with fresh lines.
        EngineLoop.Step(2.5f);
        PlayerFarming.Location = location;
        new GameObject("GameManager").AddComponent<GameManager>();
        CoopManager coop = new GameObject("CoopManager").AddComponent<CoopManager>();
        for (int slot = 0; slot < players; slot++) coop.SpawnCoopPlayer(slot);
    }

    /// <summary>The plug-in's next start: its patches come off (one Harmony id) and a new instance wakes on the loader's object.</summary>
    private static string Restart(string cfg)
    {
        File.WriteAllText(CfgPath, cfg);
        // UnpatchAll with the plug-in's own Harmony id removes only its patches, so the new
        // instance can apply them again without doubling.
        new Harmony(Guid).UnpatchAll(Guid);
        Type plugin = Chainloader.PluginInfos[Guid].Instance.GetType();
        return Host.Capture(() => Chainloader.ManagerObject.AddComponent(plugin));
    }

    /// <summary>
    /// Multiline anchors make the pattern replace just the one "key = value" line.
    /// </summary>
    private static string Edit(string cfg, string key, string value) => Regex.Replace(cfg, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline);

    private static AssetReferenceGameObject Key(string enemy) => new AssetReferenceGameObject("Assets/Enemies/" + enemy + ".prefab");

    private static Spawn At(string enemy, float x, float delay = 0f) => new Spawn(Key(enemy), new Vector3(x, 0f, 0f), delay);

    /// <summary>An authored round set, filled while inactive and then switched on (so its OnEnable runs).</summary>
    private static EnemyRounds Authored(Transform parent, params Spawn[][] rounds)
    {
        var go = new GameObject("EnemyRounds");
        go.SetActive(false);
        go.transform.SetParent(parent);
        var set = go.AddComponent<EnemyRounds>();
        foreach (Spawn[] round in rounds) set.Rounds.Add(new EnemyRounds.RoundsOfEnemies { Round = round.ToList() });
        go.SetActive(true);
        return set;
    }

    private static int[] Sizes(EnemyRounds set) => set.Rounds.Select(r => r.Round.Count).ToArray();

    private static string[] RandomRound(int[] setSizes, params string[] pool)
    {
        var set = new GameObject("EnemyRoundsRandom").AddComponent<EnemyRoundsRandom>();
        // Each set has only a size; its positions are left at zero.
        set.spawnPointSets = setSizes.Select(n => new EnemyRoundsRandom.SpawnPointSet { Positions = new Vector3[n] }).ToArray();
        set.EnemyPool = pool.Select(Key).ToList();
        return set.GetEnemyRound(0).Select(k => Path.GetFileNameWithoutExtension((string)k.RuntimeKey)).ToArray();
    }

    private static Transform Encounter() => new GameObject("Encounter").AddComponent<EnemyEncounterChanceEvents>().transform;

    private static Health Unit(Transform parent, Enemy type, float hp = 10f, params Type[] parts)
    {
        var go = new GameObject(type.ToString());
        go.transform.SetParent(parent);
        Health health = go.AddComponent<Health>();
        health.team = Health.Team.PlayerEnemy;
        health.HP = health.totalHP = hp;
        go.AddComponent<UnitObject>().EnemyType = type;
        foreach (Type t in parts) go.AddComponent(t);
        return health;
    }

    /// <summary>A rounds system starts a round and is gone again (so static encounters are not left to it).</summary>
    private static void StartRound(int round)
    {
        var go = new GameObject("Rounds");
        go.AddComponent<EnemyRoundsBase>().RoundStarted(round, 3);
        UnityEngine.Object.Destroy(go);
    }

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndAnEditIsReadClampedAtTheNextStart()
    {
        World(3);
        string defaults = File.ReadAllText(CfgPath);
        foreach (string line in new[] { "DuplicateMiniBosses = false", "EnemyCountMultiplier3P = 2", "EnemyCountMultiplier4P = 2.5", "RegularEnemyExtras3P = 1", "RegularEnemyExtras4P = 2", "ScaleLargeEnemies = true" })
            Assert.Matches(new Regex("^" + line + "$", RegexOptions.Multiline | RegexOptions.IgnoreCase), defaults);
        try
        {
            string log = Restart(Edit(Edit(defaults, "RegularEnemyExtras3P", "9"), "DuplicateMiniBosses", "true"));
            Assert.Contains("[SpawnScale] Config DuplicateMiniBosses=True", log);
            Assert.Contains("RegularEnemyExtras3P = 4", File.ReadAllText(CfgPath));
            // With the extras for three players clamped from 9 to 4, a lone Swordsman round grows
            // to 5 spawns.
            Assert.Equal(new[] { 5 }, Sizes(Authored(null, new[] { At("Swordsman", 0f) })));
            // A mini-boss is now a regular unit: the lone one takes two extras (x3), not the boss +50%.
            Health mini = Unit(Encounter(), Enemy.MiniBossSpider);
            EngineLoop.Step();
            Assert.Equal(30f, mini.HP);
        }
        finally { Restart(defaults); }
    }

    [Fact]
    public void AuthoredRoundsGetDelayedCornerCopiesOncePerInstance()
    {
        World(4);
        Spawn sword = At("Swordsman", 0f, 0.5f), archer = At("Archer", 2f), turret = At("Turret", 4f, 1f), second = At("Swordsman", 10f);
        EnemyRounds set = Authored(null, new[] { sword, archer, turret, At("Boss Spider", 6f) }, new[] { second });
        // Round 1: two regular copies and one large; round 2: two copies, the corners going on from round 1.
        Assert.Equal(new[] { 7, 3 }, Sizes(set));
        List<Spawn> r1 = set.Rounds[0].Round, r2 = set.Rounds[1].Round;
        // Each row pairs a copy with its template, the corner it should use and its expected
        // delay, which is slightly later than the template's, e.g. 0.5 becomes 0.56 and 1 becomes
        // 1.06; round 2 uses corners 3 and then 0.
        foreach (var (copy, template, corner, delay) in new[] { (r1[4], sword, 0, 0.56f), (r1[5], archer, 1, 0.12f), (r1[6], turret, 2, 1.06f), (r2[1], second, 3, 0.06f), (r2[2], second, 0, 0.12f) })
        {
            Assert.Same(template.EnemyTarget, copy.EnemyTarget);
            Assert.Equal(template.Position + Corners[corner], copy.Position);
            Assert.Equal(delay, copy.Delay, 4);
        }
        set.gameObject.SetActive(false);
        set.gameObject.SetActive(true);
        // Turning the set off and on again leaves the sizes at 7 and 3, so the extras are added
        // once per instance, not on every OnEnable.
        Assert.Equal(new[] { 7, 3 }, Sizes(set));

        // Two rooms from one room prefab: each copy gets its own extras, the prefab none.
        var prefab = new GameObject("Room");
        prefab.SetActive(false);
        EnemyRounds authored = Authored(prefab.transform, new[] { second });
        GameObject[] rooms = { UnityEngine.Object.Instantiate(prefab), UnityEngine.Object.Instantiate(prefab) };
        foreach (GameObject room in rooms) room.SetActive(true);
        Assert.All(rooms, room => Assert.Equal(new[] { 3 }, Sizes(room.GetComponentInChildren<EnemyRounds>())));
        // The inactive prefab keeps its single spawn, while each instantiated room gets its own
        // two extras.
        Assert.Equal(new[] { 1 }, Sizes(authored));
    }

    [Fact]
    public void RandomRoundsGrowOnlyToTheSizeOfAnAuthoredSpawnPointSet()
    {
        World(4);
        // Four players want two extras from the regular enemies in turn; only a set of the larger size lets them in.
        Assert.Equal(new[] { "Swordsman", "Archer", "Turret", "Swordsman" }, RandomRound(new[] { 3, 4 }, "Swordsman", "Archer", "Turret"));
        Assert.Equal(new[] { "Swordsman", "Archer", "Turret", "Swordsman", "Archer" }, RandomRound(new[] { 5, 3 }, "Swordsman", "Archer", "Turret"));
        // Size 6 is neither 4 nor 5, so the round stays at 3.
        Assert.Equal(3, RandomRound(new[] { 3, 6 }, "Swordsman", "Archer", "Turret").Length); // a set of another size does not count
    }

    [Fact]
    public void StaticEncounterHealthTakesTheExtraEnemiesAndBossesDouble()
    {
        World(4);
        Transform room = Encounter();
        Health full = Unit(room, Enemy.Swordsman), hurt = Unit(room, Enemy.Archer), turret = Unit(room, Enemy.Turret), boss = Unit(room, Enemy.BossSpider, 100f);
        hurt.HP = 5f;
        EngineLoop.Step();
        // Two regular units, x2.5 at 4 players: target 5, (2+3)/2; the large unit takes one extra, (1+1)/1.
        Assert.Equal((25f, 25f), (full.HP, full.totalHP));
        Assert.Equal((12.5f, 25f), (hurt.HP, hurt.totalHP));
        Assert.Equal((20f, 20f), (turret.HP, turret.totalHP));
        // The boss's 100 becomes 200 in both HP and totalHP, the doubling for bosses at four
        // players.
        Assert.Equal((200f, 200f), (boss.HP, boss.totalHP));
    }

    [Fact]
    public void RoundOneStartsANewRoomTokenAndSpawnerHooksOnlyLog()
    {
        World(4);
        string log = Host.Capture(() => StartRound(1));
        // The token from the first round 1 is kept so the later lines can be compared to it.
        int token = int.Parse(Regex.Match(log, @"round start 1/3 token=(\d+) newRoomToken=True").Groups[1].Value);
        Transform room = Encounter();
        Health unit = Unit(room, Enemy.Swordsman);
        EngineLoop.Step();
        // The unit's 10 becomes 40 after one frame in the newly started room.
        Assert.Equal(40f, unit.HP);
        log = Host.Capture(() => { StartRound(2); room.GetComponent<EnemyEncounterChanceEvents>().AssignShieldsAndGroups(); });
        Assert.Contains($"round start 2/3 token={token} newRoomToken=False", log);
        // Round 2 keeps the same token, so the unit is not scaled again and stays at 40.
        Assert.Equal(40f, unit.HP);
        log = Host.Capture(() => { StartRound(1); room.GetComponent<EnemyEncounterChanceEvents>().AssignShieldsAndGroups(); });
        Assert.Contains($"round start 1/3 token={token + 1} newRoomToken=True", log);
        // A second round 1 raises the token, so the room counts as new and the same unit is scaled
        // again, from 40 to 160.
        Assert.Equal(160f, unit.HP);

        GameObject prefab = Unit(null, Enemy.Swordsman).gameObject;
        prefab.SetActive(false);
        Transform parent = new GameObject("Spawned").transform;
        log = Host.Capture(() => EnemySpawner.Create(Vector3.zero, parent, prefab));
        // A unit from EnemySpawner.Create keeps its 10 HP; the spawner hooks only write log lines.
        Assert.Equal(10f, Assert.Single(parent.GetComponentsInChildren<Health>(true)).HP);
        Assert.Equal(3, Host.Count(log, "[SPAWNSCALE_HOOK_017]"));
        Assert.Equal(1, Host.Count(log, "[SpawnScale] hook=Init seen"));
    }

    [Theory]
    [InlineData(2, FollowerLocation.Dungeon1_1, "players_le_2")]
    [InlineData(4, FollowerLocation.Base, "not_dungeon")]
    public void Gates_BelowThreePlayersOrOutsideADungeonNothingIsScaled(int players, FollowerLocation location, string reason)
    {
        World(players, location);
        Transform room = Encounter();
        Health unit = Unit(room, Enemy.Swordsman), boss = Unit(room, Enemy.BossSpider, 100f);
        // The skip line names the gate: players_le_2 for two players, not_dungeon for the base.
        Assert.Contains("[SpawnScale] skip encounter_gate=" + reason, Host.Capture(() => EngineLoop.Step()));
        Assert.Equal((10f, 100f), (unit.HP, boss.HP));
        Assert.Equal(new[] { 1 }, Sizes(Authored(null, new[] { At("Swordsman", 0f) })));
        // Under either gate, authored rounds, random rounds and static health all stay as they
        // are.
        Assert.Equal(3, RandomRound(new[] { 3, 4, 5 }, "Swordsman", "Archer", "Archer").Length);
    }

    [Fact]
    public void Gates_DungeonLeaderRoundsAndCompletedRoomsAreLeftAlone()
    {
        World(4);
        var leader = new GameObject("Leader");
        leader.AddComponent<DungeonLeaderMechanics>();
        // Rounds placed under a DungeonLeaderMechanics object are not scaled.
        Assert.Equal(new[] { 1 }, Sizes(Authored(leader.transform, new[] { At("Swordsman", 0f) })));
        var rounds = new GameObject("Rounds").AddComponent<EnemyRoundsBase>();
        rounds.RoundStarted(1, 1);
        rounds.Completed = true;
        // After a rounds system is marked completed, later authored rounds and random rounds are
        // no longer scaled.
        Assert.Equal(new[] { 1 }, Sizes(Authored(null, new[] { At("Swordsman", 0f) })));
        Assert.Equal(3, RandomRound(new[] { 3, 5 }, "Swordsman", "Archer", "Archer").Length);
    }

    [Fact]
    public void Keys_BossAndSpecialEnemiesAreNeverCopiedAndLargeOnesAddAtMostOne()
    {
        World(4);
        Spawn[] special = new[] { "Boss Frog", "MiniBoss Spider", "DungeonLeader Rot", "Leshy Worm", "Tutorial Swordsman", "Friendly Rat" }.Select(k => At(k, 0f)).ToArray();
        EnemyRounds set = Authored(null, special, new[] { At("Swordsman", 0f), At("Turret", 1f), At("Big Slime", 2f) }, new[] { At("Mortar", 0f), At("Jailer", 1f) });
        // The specials stay at 6; the mixed round goes from 3 to 6 with its one large copy, the
        // Turret, last; Mortar and Jailer gain a single copy.
        Assert.Equal(new[] { 6, 6, 3 }, Sizes(set));
        Assert.Equal("Assets/Enemies/Turret.prefab", set.Rounds[1].Round[5].EnemyTarget.RuntimeKey);
        Assert.Equal(new[] { "Spawner", "Brute", "Snail", "Spawner" }, RandomRound(new[] { 3, 4, 5 }, "Spawner", "Brute", "Snail"));
        // A pool of only boss enemies adds nothing, so the round stays at 3.
        Assert.Equal(3, RandomRound(new[] { 3, 4, 5 }, "Boss Frog", "Hek", "Kallamar").Length);
    }

    [Fact]
    public void BossLikeUnitsGainHalfTheirHealthAtThreePlayersAndSpecialUnitsAreSkipped()
    {
        World(3);
        Transform room = Encounter();
        Health mini = Unit(room, Enemy.MiniBossSpider, 100f), leader = Unit(room, Enemy.Swordsman, 100f, typeof(DungeonLeaderMechanics));
        Health[] skipped = new[] { typeof(MinionProtector), typeof(LineRenderer), typeof(Demon), typeof(FriendlyEnemy), null, null }
            .Select(t => t == null ? Unit(room, Enemy.Archer) : Unit(room, Enemy.Archer, 10f, t)).ToArray();
        skipped[4].team = Health.Team.PlayerTeam;
        skipped[5].gameObject.SetActive(false);
        Health regular = Unit(room, Enemy.Swordsman);
        EngineLoop.Step();
        // At three players the mini-boss and the dungeon-leader unit get half more health, 100 to
        // 150, instead of regular extras.
        Assert.Equal((150f, 150f), (mini.HP, leader.HP));
        Assert.All(skipped, h => Assert.Equal(10f, h.HP));
        // The one regular unit left gets x3, 10 to 30.
        Assert.Equal(30f, regular.HP);
    }

    [Fact]
    public void ConfigClamps_ExtrasAreHeldTo0To4AndCountMultipliersTo4()
    {
        World(3);
        string defaults = File.ReadAllText(CfgPath);
        try
        {
            Restart(Edit(Edit(defaults, "RegularEnemyExtras4P", "-3"), "EnemyCountMultiplier3P", "9"));
            Assert.Contains("RegularEnemyExtras4P = 0", File.ReadAllText(CfgPath));
            Transform room = Encounter();
            Health unit = Unit(room, Enemy.Swordsman);
            Unit(room, Enemy.Archer);
            EngineLoop.Step();
            Assert.Equal(40f, unit.HP); // two units at x4 make 8, so (2+6)/2; x9 would give the cap of 8 extras, x5
            // Raising the count to four makes the clamped 0 extras for four players apply, so the
            // authored round stays at 1.
            PlayerFarming.playersCount = 4;
            Assert.Equal(new[] { 1 }, Sizes(Authored(null, new[] { At("Swordsman", 0f) })));
        }
        finally { Restart(defaults); }
    }

    [Fact]
    public void Logs_HookAndSkipLinesAreThrottled()
    {
        World(2);
        var rounds = new GameObject("Rounds").AddComponent<EnemyRoundsBase>();
        Health enemy = Unit(null, Enemy.Swordsman);
        string log = Host.Capture(() =>
        {
            rounds.AddEnemyToRound(enemy);
            rounds.AddEnemyToRound(enemy);
            Encounter();
            Encounter();
            EngineLoop.Step();
            EngineLoop.Step(1.6f);
            // By now 1.6 s have passed since the first hook line, so this call writes a second
            // one, while the earlier duplicate call did not.
            rounds.AddEnemyToRound(enemy); // past the 1.5 s hook window
            Encounter();
            EngineLoop.Step(); // still inside the 2 s skip window
            EngineLoop.Step(0.5f);
            Encounter();
            EngineLoop.Step();
        });
        Assert.Equal(2, Host.Count(log, "[SpawnScale] hook=AddEnemyToRound seen"));
        Assert.Equal(2, Host.Count(log, "[SpawnScale] skip encounter_gate=players_le_2"));
        // Every AddEnemyToRound call still adds the enemy, repeats included; only the log lines
        // are throttled.
        Assert.Equal(3, rounds.Enemies.Count);
    }
}
