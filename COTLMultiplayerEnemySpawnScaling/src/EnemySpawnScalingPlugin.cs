/*
 * Binds the enemy-scaling settings to the BepInEx config file and exposes them, with the logger,
 * as internal static fields. It then attaches postfix and prefix methods from EnemySpawnPatches to
 * enemy spawner, enemy round and encounter-chance methods through Harmony. Each target is looked
 * up by name and parameter types, and a target that cannot be found is skipped with a warning, so
 * the remaining patches still load. After patching, it logs the loaded configuration, and the
 * first Update logs a single heartbeat marker.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace COTLMultiplayerEnemySpawnScaling
{
    [BepInPlugin("com.cotlmp.enemyspawnscaling", "COTL Multiplayer Enemy Spawn Scaling", "0.3.3")]
    [BepInDependency("com.cotlmp.multiplayerexpansion", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class EnemySpawnScalingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the start of Awake, so it stays null until the plugin has woken.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> DuplicateMiniBosses;
        internal static ConfigEntry<float> EnemyCountMultiplier3P;
        internal static ConfigEntry<float> EnemyCountMultiplier4P;
        /// <summary>
        /// AcceptableValueRange makes BepInEx clamp any value read from the file into 0 to 4.
        /// </summary>
        internal static ConfigEntry<int> NativeRoundExtras3P;
        internal static ConfigEntry<int> NativeRoundExtras4P;
        internal static ConfigEntry<bool> ScaleLargeNativeRoundEnemies;
        /// <summary>
        /// Created with the same id as the plugin GUID and used by every PatchIfFound call.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// One-shot flag, so the heartbeat is written on the first frame only.
        /// </summary>
        private bool _heartbeatLogged;

        private void Awake()
        {
            Log = Logger;
            DuplicateMiniBosses = Config.Bind("Scaling", "DuplicateMiniBosses", false,
                "If true, mini-boss enemies can be duplicated instead of health-scaled. Can cause instability/softlocks for some encounters.");
            EnemyCountMultiplier3P = Config.Bind("Scaling", "EnemyCountMultiplier3P", 2.0f,
                "Target total regular-enemy count with 3 players. Clamped from 1.0 to 4.0.");
            EnemyCountMultiplier4P = Config.Bind("Scaling", "EnemyCountMultiplier4P", 2.5f,
                "Target total regular-enemy count with 4 players. Clamped from 1.0 to 4.0.");
            NativeRoundExtras3P = Config.Bind("Native Rounds", "RegularEnemyExtras3P", 1,
                new ConfigDescription("Additional regular enemies added to each authored enemy round for 3 players.", new AcceptableValueRange<int>(0, 4)));
            NativeRoundExtras4P = Config.Bind("Native Rounds", "RegularEnemyExtras4P", 2,
                new ConfigDescription("Additional regular enemies added to each authored enemy round for 4 players.", new AcceptableValueRange<int>(0, 4)));
            ScaleLargeNativeRoundEnemies = Config.Bind("Native Rounds", "ScaleLargeEnemies", true,
                "Add at most one extra turret, worm, or other large non-boss enemy per authored round.");
            // This must be set before the PatchIfFound calls below, because PatchIfFound patches
            // through this instance.
            _harmony = new Harmony("com.cotlmp.enemyspawnscaling");

            // The explicit parameter-type array selects one overload. AccessTools.Method returns
            // null if no match exists, and PatchIfFound turns that into a logged skip.
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "Create", new[] { typeof(Vector3), typeof(Transform), typeof(GameObject) }),
                null, "EnemySpawner_Create_Postfix", "EnemySpawner.Create(Vector3,Transform,GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "CreateWithAndInitInstantiatedEnemy", new[] { typeof(Vector3), typeof(Transform), typeof(GameObject) }),
                null, "EnemySpawner_CreateWithAndInit_Postfix", "EnemySpawner.CreateWithAndInitInstantiatedEnemy(Vector3,Transform,GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "InitAndInstantiate", new[] { typeof(GameObject) }),
                null, "EnemySpawner_InitAndInstantiate_Postfix", "EnemySpawner.InitAndInstantiate(GameObject)");
            PatchIfFound(AccessTools.Method(typeof(EnemySpawner), "Init", new[] { typeof(GameObject) }),
                null, "EnemySpawner_Init_Postfix", "EnemySpawner.Init(GameObject)");
            // This is the only target that receives a prefix rather than a postfix.
            PatchIfFound(AccessTools.Method(typeof(EnemyRoundsBase), "RoundStarted", new[] { typeof(int), typeof(int) }),
                "EnemyRoundsBase_RoundStarted_Prefix", null, "EnemyRoundsBase.RoundStarted(int,int)");
            PatchIfFound(AccessTools.Method(typeof(EnemyRoundsBase), "AddEnemyToRound", new[] { typeof(Health) }),
                null, "EnemyRoundsBase_AddEnemyToRound_Postfix", "EnemyRoundsBase.AddEnemyToRound(Health)");
            // Without a type array, the method is resolved by name alone.
            PatchIfFound(AccessTools.Method(typeof(EnemyRounds), "OnEnable"),
                null, "EnemyRounds_OnEnable_Postfix", "EnemyRounds.OnEnable()");
            PatchIfFound(AccessTools.Method(typeof(EnemyRoundsRandom), "GetEnemyRound"),
                null, "EnemyRoundsRandom_GetEnemyRound_Postfix", "EnemyRoundsRandom.GetEnemyRound(Round)");
            // The empty type array restricts the lookup to the parameterless overload.
            PatchIfFound(AccessTools.Method(typeof(EnemyEncounterChanceEvents), "AssignShieldsAndGroups", new System.Type[0]),
                null, "EnemyEncounterChanceEvents_AssignShieldsAndGroups_Postfix", "EnemyEncounterChanceEvents.AssignShieldsAndGroups()");

            Log.LogInfo("Enemy spawn scaling addon loaded.");
            Log.LogInfo("[SpawnScale] Ready v0.3.3");
            Log.LogInfo("[SpawnScale] Config DuplicateMiniBosses=" + DuplicateMiniBosses.Value);
            Log.LogInfo(string.Format("[SpawnScale] Config EnemyCountMultiplier3P={0:0.00} EnemyCountMultiplier4P={1:0.00}",
                EnemyCountMultiplier3P.Value, EnemyCountMultiplier4P.Value));
            Log.LogInfo("[SpawnScale] Vanilla enemy rounds and room completion remain authoritative.");
            // The marker is written through both the BepInEx logger and Unity's Debug.Log, so it
            // shows up in either log.
            Log.LogWarning("[SPAWNSCALE_BOOT_033]");
            Debug.Log("[SPAWNSCALE_BOOT_033]");
        }

        private void Update()
        {
            // Update runs every frame. Returning early keeps the heartbeat to one entry for each
            // plugin instance.
            if (_heartbeatLogged)
            {
                return;
            }
            _heartbeatLogged = true;
            Log.LogWarning("[SPAWNSCALE_HEARTBEAT_031]");
            Debug.Log("[SPAWNSCALE_HEARTBEAT_031]");
        }

        /// <summary>
        /// Each of prefix and postfix is the name of a static method on EnemySpawnPatches, and
        /// either may be null or empty to leave that slot unpatched. The label is used only in log
        /// text.
        /// </summary>
        private void PatchIfFound(MethodInfo original, string prefix = null, string postfix = null, string label = null)
        {
            if (original == null)
            {
                // A missing target is warned about and ignored, so one renamed or removed game
                // method does not stop the others from being patched.
                Log.LogWarning("[SpawnScale] Skipped patch (missing): " + (label ?? "unknown"));
                return;
            }

            HarmonyMethod prefixMethod = null;
            HarmonyMethod postfixMethod = null;
            if (!string.IsNullOrEmpty(prefix))
            {
                // HarmonyMethod resolves the patch by name on EnemySpawnPatches, so the strings
                // passed from Awake must match method names there exactly.
                prefixMethod = new HarmonyMethod(typeof(EnemySpawnPatches), prefix);
            }
            if (!string.IsNullOrEmpty(postfix))
            {
                postfixMethod = new HarmonyMethod(typeof(EnemySpawnPatches), postfix);
            }

            // A null prefixMethod or postfixMethod tells Harmony to add nothing in that slot.
            _harmony.Patch(original, prefix: prefixMethod, postfix: postfixMethod);
            // When no label is supplied, the log falls back to the bare method name.
            Log.LogInfo("[SpawnScale] Patched: " + (label ?? original.Name));
        }
    }
}
