/*
 * Increases enemy pressure in dungeon rooms when more than two players are present, through
 * Harmony prefix and postfix methods on the game's round, spawner and encounter types. Authored
 * fixed rounds get extra enemy entries when they are enabled, and random rounds get extra asset
 * references only when a spawn-point layout of the matching size exists. Static room encounters
 * and boss-like enemies get their health multiplied instead of gaining enemies. Static state is
 * shared across the hooks: the room token, instance-id sets and a fractional spawn carry. The
 * round-start prefix resets most of it, so per-room bookkeeping depends on that hook running when
 * a room begins.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace COTLMultiplayerEnemySpawnScaling
{
    internal static class EnemySpawnPatches
    {
        /// <summary>
        /// A new room token starts when round is 1 or less, or when no token exists yet. Clearing
        /// the encounter, spawn and boss-health sets lets instance ids seen in the previous room be
        /// scaled again. The carry is reset every round so a leftover half spawn cannot add an
        /// enemy in the next round. The native-round id set is not cleared here, so each
        /// EnemyRounds instance is expanded at most once while the process runs.
        /// </summary>
        public static void EnemyRoundsBase_RoundStarted_Prefix(int round, int totalRounds)
        {
            bool newRoomToken = round <= 1 || _roomToken == 0;
            if (newRoomToken)
            {
                _roomToken++;
                _scaledEncounterInstanceIds.Clear();
                _scaledSpawnInstanceIds.Clear();
                _scaledBossHealthIds.Clear();
            }
            _extraSpawnCarry = 0f;
            EnemySpawnScalingPlugin.Log.LogInfo(
                $"[SpawnScale] round start {round}/{totalRounds} token={_roomToken} newRoomToken={newRoomToken} (players={PlayerFarming.playersCount}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }


        /// <summary>
        /// Only reports the hook. The first call within the LogHookSeen window is written to the
        /// plugin log, and every call is written to Unity's log.
        /// </summary>
        public static void EnemySpawner_Create_Postfix(Vector3 Position, Transform Parent, GameObject Spawn)
        {
            LogHookSeen("Create");
            Debug.Log("[SPAWNSCALE_HOOK_017] Create");
        }

        public static void EnemySpawner_CreateWithAndInit_Postfix(Vector3 Position, Transform Parent, GameObject Spawn)
        {
            LogHookSeen("CreateWithInit");
            Debug.Log("[SPAWNSCALE_HOOK_017] CreateWithInit");
        }

        /// <summary>
        /// In Harmony, __0 binds the patched method's first argument by position.
        /// </summary>
        public static void EnemySpawner_InitAndInstantiate_Postfix(EnemySpawner __instance, GameObject __0)
        {
            LogHookSeen("InitAndInstantiate");
            Debug.Log("[SPAWNSCALE_HOOK_017] InitAndInstantiate");
        }

        public static void EnemySpawner_Init_Postfix(EnemySpawner __instance, GameObject __0)
        {
            LogHookSeen("Init");
            Debug.Log("[SPAWNSCALE_HOOK_017] Init");
        }

        /// <summary>
        /// Null enemies return before logging, so they never use up the hook log window.
        /// </summary>
        public static void EnemyRoundsBase_AddEnemyToRound_Postfix(Health e)
        {
            if (e == null) return;
            LogHookSeen("AddEnemyToRound");
        }

        /// <summary>
        /// Appends copies to authored fixed rounds. Rooms with a dungeon-leader component anywhere
        /// above or below the controller are left alone. Each round's entries are split by
        /// addressable key: unkeyed and boss or special entries are skipped, large or hazard
        /// enemies are kept apart, and the rest count as regular. Regular entries get the
        /// configured count, and large ones get a single copy only when that option is on. Example:
        /// with regularExtra 2 and regular [A,B,C], a round gains copies of A and B.
        /// </summary>
        public static void EnemyRounds_OnEnable_Postfix(EnemyRounds __instance)
        {
            if (__instance == null || !ShouldScaleDungeonSpawns(out _)) return;
            if (HasComponentInChildren(__instance.gameObject, DungeonLeaderMechanicsType) || HasComponentInParents(__instance.gameObject, DungeonLeaderMechanicsType)) return;
            int id = __instance.GetInstanceID();
            // HashSet.Add returns false for a repeat id, so re-enabling the same object appends
            // nothing. The id is recorded before the null Rounds check, so an instance with no
            // rounds is still marked.
            if (!_scaledNativeRoundInstanceIds.Add(id) || __instance.Rounds == null) return;
            int regularExtra = GetNativeRegularExtraCount();
            int totalAdded = 0;
            for (int ri = 0; ri < __instance.Rounds.Count; ri++)
            {
                EnemyRounds.RoundsOfEnemies round = __instance.Rounds[ri];
                if (round == null || round.Round == null || round.Round.Count == 0) continue;
                List<EnemyRounds.EnemyAndPosition> regular = new List<EnemyRounds.EnemyAndPosition>();
                List<EnemyRounds.EnemyAndPosition> large = new List<EnemyRounds.EnemyAndPosition>();
                for (int idx = 0; idx < round.Round.Count; idx++)
                {
                    EnemyRounds.EnemyAndPosition enemy = round.Round[idx];
                    string key = GetAddressableKey(enemy != null ? enemy.EnemyTarget : null);
                    if (string.IsNullOrEmpty(key) || IsBossOrSpecialEnemy(key)) continue;
                    if (IsLargeOrHazardEnemy(key)) large.Add(enemy); else regular.Add(enemy);
                }
                // totalAdded is passed on so offset positions keep rotating across rounds instead
                // of restarting at the first offset.
                int addedInRound = AddFixedRoundCopies(round.Round, regular, regularExtra, totalAdded);
                totalAdded += addedInRound;
                if (large.Count > 0 && EnemySpawnScalingPlugin.ScaleLargeNativeRoundEnemies.Value)
                {
                    int largeAdded = AddFixedRoundCopies(round.Round, large, 1, totalAdded);
                    totalAdded += largeAdded;
                    addedInRound += largeAdded;
                }
                if (addedInRound > 0 && EnemySpawnScalingPlugin.Log != null)
                    EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] native authored round {ri + 1}: +{addedInRound} enemies (players={PlayerFarming.playersCount})");
            }
        }

        /// <summary>
        /// Appends copies of the round's own entries to the returned list. Regular entries are
        /// preferred. When only large entries exist, one extra is wanted, and only if large scaling
        /// is enabled. The final count is limited to what an authored spawn-point set can hold.
        /// Copies cycle through the candidates: with candidates [A] and extra 2, A is added twice.
        /// </summary>
        public static void EnemyRoundsRandom_GetEnemyRound_Postfix(EnemyRoundsRandom __instance, ref List<AssetReferenceGameObject> __result)
        {
            if (__instance == null || __result == null || __result.Count == 0 || !ShouldScaleDungeonSpawns(out _)) return;
            List<AssetReferenceGameObject> regular = new List<AssetReferenceGameObject>();
            List<AssetReferenceGameObject> large = new List<AssetReferenceGameObject>();
            for (int idx = 0; idx < __result.Count; idx++)
            {
                AssetReferenceGameObject enemy = __result[idx];
                string key = GetAddressableKey(enemy);
                if (string.IsNullOrEmpty(key) || IsBossOrSpecialEnemy(key)) continue;
                if (IsLargeOrHazardEnemy(key)) large.Add(enemy); else regular.Add(enemy);
            }
            List<AssetReferenceGameObject> candidates = regular.Count > 0 ? regular : large;
            // Large entries become candidates only when there are no regular ones, and then only
            // when the option allows it.
            if (candidates.Count == 0 || (regular.Count == 0 && !EnemySpawnScalingPlugin.ScaleLargeNativeRoundEnemies.Value)) return;
            int desiredExtras = regular.Count > 0 ? GetNativeRegularExtraCount() : 1;
            int extra = GetSupportedRandomRoundExtras(__instance, __result.Count, desiredExtras);
            if (extra <= 0) return;
            for (int i = 0; i < extra; i++) __result.Add(candidates[i % candidates.Count]);
            if (EnemySpawnScalingPlugin.Log != null)
                EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] native random round: +{extra} enemies using authored {__result.Count}-point layout (players={PlayerFarming.playersCount})");
        }

        /// <summary>
        /// Health-scales enemies in static encounters. Encounters that hold a round controller, or
        /// that run while one exists, are skipped because the round hooks handle them. The
        /// encounter object's id is recorded so repeated AssignShieldsAndGroups calls in the same
        /// room do nothing.
        /// </summary>
        public static void EnemyEncounterChanceEvents_AssignShieldsAndGroups_Postfix(EnemyEncounterChanceEvents __instance)
        {
            if (__instance == null) return;
            if (__instance.GetComponentInChildren<EnemyRoundsBase>(true) != null || EnemyRoundsBase.Instance != null) return;

            if (!ShouldScaleDungeonSpawns(out string roomReason))
            {
                LogSkip("encounter_gate=" + roomReason);
                return;
            }

            int encounterId = __instance.gameObject.GetInstanceID();
            // The id is recorded only after the gate passes, so a blocked encounter can still be
            // scaled on a later call.
            if (!_scaledEncounterInstanceIds.Add(encounterId)) return;

            UnitObject[] units;
            try
            {
                units = __instance.GetComponentsInChildren<UnitObject>(true);
            }
            catch
            {
                return;
            }

            if (units == null || units.Length == 0)
                return;

            // Static room encounter enemies are health-scaled rather than cloned,
            // so the authored room layout stays unchanged.
            List<UnitObject> regularTargets = new List<UnitObject>();
            List<UnitObject> largeTargets = new List<UnitObject>();
            for (int i = 0; i < units.Length; i++)
            {
                UnitObject unit = units[i];
                // Inactive units, non-enemy teams and clones made by this class are filtered out
                // before any scaling.
                if (unit == null || unit.gameObject == null || !unit.gameObject.activeInHierarchy) continue;
                if (unit.health == null || unit.health.team != Health.Team.PlayerEnemy) continue;
                if (unit.GetComponent<SpawnScaleCloneMarker>() != null) continue;
                // Boss-like units get their health scaled right here and are left out of the group
                // counts, so they are never scaled twice.
                if (TryScaleBossLikeHealth(unit.gameObject, "RoomEncounter")) continue;
                if (unit.GetComponent<MinionProtector>() != null) continue;
                if (unit.GetComponent<LineRenderer>() != null) continue;
                if (HasComponentInChildren(unit.gameObject, DungeonLeaderMechanicsType)) continue;
                if (HasComponentInChildren(unit.gameObject, DemonType)) continue;
                if (HasComponentInChildren(unit.gameObject, FriendlyEnemyType)) continue;
                string name = GetEnemyName(unit.gameObject);
                if (IsLargeOrHazardEnemy(name)) largeTargets.Add(unit); else regularTargets.Add(unit);
            }
            if (regularTargets.Count == 0 && largeTargets.Count == 0) return;

            int regularExtra = GetRoomExtraCount(regularTargets.Count);
            // Large enemies add at most one equivalent enemy, no matter how many there are.
            int largeExtra = largeTargets.Count > 0 && EnemySpawnScalingPlugin.ScaleLargeNativeRoundEnemies.Value ? Mathf.Min(1, GetRoomExtraCount(largeTargets.Count)) : 0;
            if (regularExtra <= 0 && largeExtra <= 0) return;
            // Each group's health is multiplied as if the extra enemies had been spread over its
            // members.
            int touchedHealth = ScaleStaticEncounterHealth(regularTargets, regularExtra);
            touchedHealth += ScaleStaticEncounterHealth(largeTargets, largeExtra);
            EnemySpawnScalingPlugin.Log.LogInfo(
                $"[SpawnScale] static encounter health-scale regular={regularTargets.Count} large={largeTargets.Count} scaled={touchedHealth} players={PlayerFarming.playersCount} loc={PlayerFarming.Location}");
        }

        /// <summary>
        /// The multiplier is (members + extra) / members. Four units with four equivalent extras
        /// get 2.0, so the group's total health matches eight unscaled units. Both totalHP and HP
        /// are multiplied, so the current health fraction is kept. It returns how many units were
        /// changed.
        /// </summary>
        private static int ScaleStaticEncounterHealth(List<UnitObject> source, int equivalentExtraEnemies)
        {
            if (source == null || source.Count == 0 || equivalentExtraEnemies <= 0) return 0;
            float mult = (float)(source.Count + equivalentExtraEnemies) / source.Count;
            int touched = 0;
            for (int i = 0; i < source.Count; i++)
            {
                UnitObject unit = source[i];
                if (unit == null || unit.health == null) continue;
                unit.health.totalHP *= mult;
                unit.health.HP *= mult;
                touched++;
            }
            return touched;
        }

        /// <summary>
        /// Clones templates in round-robin order under the template's parent. Each clone is marked
        /// with the current room token, stripped of protector, line and modifier links, and has its
        /// id recorded for the spawn hooks. It is placed near its template, deactivated, and handed
        /// to the game's spawner. A failed clone is logged and skipped, and because added counts
        /// only successes, a failure does not use up a position index.
        /// </summary>
        private static int SpawnEncounterCopies(List<UnitObject> source, int extra, int positionOffset)
        {
            if (source == null || source.Count == 0 || extra <= 0) return 0;
            int added = 0;
            for (int i = 0; i < extra; i++)
            {
                UnitObject template = source[i % source.Count];
                if (template == null || template.gameObject == null) continue;
                try
                {
                    GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                    clone.name = template.gameObject.name + "_SpawnScale";
                    clone.AddComponent<SpawnScaleCloneMarker>().RoomToken = _roomToken;
                    SanitizeClone(clone);
                    _scaledSpawnInstanceIds.Add(clone.GetInstanceID());
                    clone.transform.position = GetNearbySpawnPoint(template.transform.position, positionOffset + added);
                    clone.SetActive(false);
                    EnemySpawner.CreateWithAndInitInstantiatedEnemy(clone.transform.position, clone.transform.parent, clone);
                    added++;
                }
                catch (Exception ex)
                {
                    EnemySpawnScalingPlugin.Log.LogWarning("[SpawnScale] room clone failed: " + ex.Message);
                }
            }
            return added;
        }

        /// <summary>
        /// _spawningScaledCopy blocks re-entry while this method creates copies through the
        /// spawner. The order of the checks matters: recorded clones are rejected first, then
        /// boss-like prefabs are only health-scaled, then the room gate and eligibility filter run,
        /// and only then is the carry advanced.
        /// </summary>
        private static void TrySpawnScaledCopies(Vector3 position, Transform parent, GameObject spawnPrefab, string source)
        {
            if (_spawningScaledCopy) return;
            if (spawnPrefab == null) return;

            int prefabId = spawnPrefab.GetInstanceID();
            // Remove returns true only if the id was recorded, so a recorded clone coming back
            // through a spawn hook is rejected once and its id is dropped.
            if (_scaledSpawnInstanceIds.Remove(prefabId))
            {
                LogReject("scaled_copy_source");
                return;
            }

            if (TryScaleBossLikeHealth(spawnPrefab, source))
                return;

            if (!ShouldScaleDungeonSpawns(out string blockedReason))
            {
                LogSkip("gate=" + blockedReason);
                return;
            }
            if (!IsEligibleEnemyPrefab(spawnPrefab))
                return;

            int extraToSpawn = GetExtraSpawnsForThisEnemy();
            if (extraToSpawn <= 0) return;

            try
            {
                _spawningScaledCopy = true;
                for (int i = 0; i < extraToSpawn; i++)
                {
                    Vector3 candidate = GetNearbySpawnPoint(position, i);
                    // The clone keeps the prefab position. The offset candidate is passed to the
                    // spawner instead.
                    GameObject clone = UnityEngine.Object.Instantiate(spawnPrefab, parent);
                    clone.AddComponent<SpawnScaleCloneMarker>().RoomToken = _roomToken;
                    _scaledSpawnInstanceIds.Add(clone.GetInstanceID());
                    clone.SetActive(false);
                    EnemySpawner.CreateWithAndInitInstantiatedEnemy(candidate, parent, clone);
                }
                EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] source={source} players={PlayerFarming.playersCount} spawnedExtra={extraToSpawn} carry={_extraSpawnCarry:0.00}");
            }
            catch (Exception ex)
            {
                EnemySpawnScalingPlugin.Log.LogWarning("[SpawnScale] Failed to spawn scaled enemy copy: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so an exception inside the loop cannot leave later spawns
                // blocked.
                _spawningScaledCopy = false;
            }
        }

        /// <summary>
        /// Scaling needs more than two players, a dungeon location, and a round controller that is
        /// either absent or not yet completed. blockedReason names the first check that failed, for
        /// the skip log.
        /// </summary>
        private static bool ShouldScaleDungeonSpawns(out string blockedReason)
        {
            blockedReason = string.Empty;
            if (PlayerFarming.playersCount <= 2)
            {
                blockedReason = "players_le_2";
                return false;
            }
            if (!GameManager.IsDungeon(PlayerFarming.Location))
            {
                blockedReason = "not_dungeon";
                return false;
            }
            if (EnemyRoundsBase.Instance != null && EnemyRoundsBase.Instance.Completed)
            {
                blockedReason = "rounds_completed";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Four or more players use the 4P setting, and exactly three use the 3P setting. Both are
        /// clamped to 0..4. Fewer players get 0.
        /// </summary>
        private static int GetNativeRegularExtraCount()
        {
            if (PlayerFarming.playersCount >= 4) return Mathf.Clamp(EnemySpawnScalingPlugin.NativeRoundExtras4P.Value, 0, 4);
            if (PlayerFarming.playersCount == 3) return Mathf.Clamp(EnemySpawnScalingPlugin.NativeRoundExtras3P.Value, 0, 4);
            return 0;
        }

        /// <summary>
        /// Each copy takes a template in round-robin order. The copy is shifted by one of the four
        /// fixed offsets, starting at index (offsetStart + added) mod 4, and delayed 0.06 s more
        /// per copy. Example: offsetStart 5 gives (-0.8, 0.45) for the first copy, with delay
        /// +0.06, then +0.12 for the second. Null templates are skipped without counting, so the
        /// return value can be below count.
        /// </summary>
        private static int AddFixedRoundCopies(List<EnemyRounds.EnemyAndPosition> destination, List<EnemyRounds.EnemyAndPosition> source, int count, int offsetStart)
        {
            if (destination == null || source == null || source.Count == 0 || count <= 0) return 0;
            int added = 0;
            for (int i = 0; i < count; i++)
            {
                EnemyRounds.EnemyAndPosition template = source[i % source.Count];
                if (template == null || template.EnemyTarget == null) continue;
                Vector3 offset = NativeRoundOffsets[(offsetStart + added) % NativeRoundOffsets.Length];
                var copy = new EnemyRounds.EnemyAndPosition(null, template.Position + offset, template.Delay + 0.06f * (added + 1));
                copy.EnemyTarget = template.EnemyTarget;
                destination.Add(copy);
                added++;
            }
            return added;
        }

        /// <summary>
        /// Reads the private spawnPointSets field by reflection. It tries extras from desiredExtras
        /// down to 1 and returns the first value for which some set's Positions array has exactly
        /// baseCount + extras points. Example: base 3 with desired 3 looks for 6, then 5, then 4
        /// points. It returns 0 when the field or array is missing, nothing matches, or reflection
        /// throws.
        /// </summary>
        private static int GetSupportedRandomRoundExtras(EnemyRoundsRandom instance, int baseCount, int desiredExtras)
        {
            if (SpawnPointSetsField == null || desiredExtras <= 0) return 0;
            try
            {
                Array sets = SpawnPointSetsField.GetValue(instance) as Array;
                if (sets == null) return 0;
                for (int candidateExtra = desiredExtras; candidateExtra >= 1; candidateExtra--)
                {
                    int target = baseCount + candidateExtra;
                    for (int i = 0; i < sets.Length; i++)
                    {
                        object set = sets.GetValue(i);
                        FieldInfo positionsField = set != null ? AccessTools.Field(set.GetType(), "Positions") : null;
                        Vector3[] positions = positionsField?.GetValue(set) as Vector3[];
                        if (positions != null && positions.Length == target) return candidateExtra;
                    }
                }
            }
            catch (Exception ex)
            {
                EnemySpawnScalingPlugin.Log.LogWarning("[SpawnScale] native random-round layout scan failed safely: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns an empty string for a null reference or a throwing RuntimeKey, and callers skip
        /// entries with an empty key.
        /// </summary>
        private static string GetAddressableKey(AssetReferenceGameObject assetReference)
        {
            if (assetReference == null) return string.Empty;
            try { object key = assetReference.RuntimeKey; return key != null ? key.ToString() : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Lowercases the key and returns true if any listed word appears anywhere in it.
        /// </summary>
        private static bool IsBossOrSpecialEnemy(string key)
        {
            string k = key.ToLowerInvariant();
            return k.Contains("boss") || k.Contains("miniboss") || k.Contains("mini_boss") || k.Contains("dungeonleader") || k.Contains("deathcat") || k.Contains("leshy") || k.Contains("hek") || k.Contains("kallamar") || k.Contains("shamura") || k.Contains("narinder") || k.Contains("yngya") || k.Contains("tutorial") || k.Contains("friendly");
        }

        /// <summary>
        /// Uses the same lowercase substring matching as the boss check, with its own word list.
        /// </summary>
        private static bool IsLargeOrHazardEnemy(string key)
        {
            string k = key.ToLowerInvariant();
            return k.Contains("turret") || k.Contains("mortar") || k.Contains("spawner") || k.Contains("worm") || k.Contains("beholder") || k.Contains("jailer") || k.Contains("brute") || k.Contains("snail") || k.Contains("big");
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. The reason is sent to the
        /// rate-limited reject log.
        /// </summary>
        private static bool IsEligibleEnemyPrefab(GameObject spawnPrefab)
        {
            Health health = spawnPrefab.GetComponent<Health>();
            if (health == null) { LogReject("no_health"); return false; }
            if (health.team != Health.Team.PlayerEnemy) { LogReject("team_" + health.team); return false; }
            if (HasComponentInChildren(spawnPrefab, DungeonLeaderMechanicsType)) { LogReject("dungeon_leader"); return false; }
            if (HasComponentInChildren(spawnPrefab, DemonType)) { LogReject("demon"); return false; }
            if (HasComponentInChildren(spawnPrefab, FriendlyEnemyType)) { LogReject("friendly_enemy"); return false; }
            return true;
        }


        /// <summary>
        /// A true result means the object was handled and the caller must not clone or otherwise
        /// scale it. That includes objects already scaled this room and player counts below three.
        /// False comes back only for objects that are not boss-like or have no Health. Example: 3
        /// players and 100 HP gives 150 for both totalHP and HP.
        /// </summary>
        private static bool TryScaleBossLikeHealth(GameObject go, string source)
        {
            if (go == null) return false;

            if (!IsHealthScaleOnlyEnemy(go)) return false;

            Health health = go.GetComponent<Health>();
            if (health == null) return false;

            int id = go.GetInstanceID();
            // An id already in the set was scaled earlier this room, so it reports handled without
            // multiplying again.
            if (!_scaledBossHealthIds.Add(id)) return true;

            // Boss-like enemies get +50% HP at 3P and +100% HP at 4P.
            float mult = 1f;
            if (PlayerFarming.playersCount >= 4) mult = 2f;
            else if (PlayerFarming.playersCount == 3) mult = 1.5f;
            if (mult <= 1f) return true;

            health.totalHP *= mult;
            health.HP *= mult;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] boss-health source={source} enemy={GetEnemyName(go)} mult={mult:0.00} players={PlayerFarming.playersCount}");
            return true;
        }

        /// <summary>
        /// A dungeon-leader component anywhere on the object or its children makes it health-only.
        /// Otherwise the result depends on the UnitObject's EnemyType name containing "Boss" in any
        /// case. Mini-boss names return false when the duplication option is on, so they go through
        /// the normal cloning path.
        /// </summary>
        private static bool IsHealthScaleOnlyEnemy(GameObject go)
        {
            if (go == null) return false;

            // Dungeon leader sub-bosses carry DungeonLeaderMechanics on the root or a child.
            if (HasComponentInChildren(go, DungeonLeaderMechanicsType)) return true;

            UnitObject unit = go.GetComponent<UnitObject>();
            if (unit == null) return false;
            string type = unit.EnemyType.ToString();
            if (string.IsNullOrEmpty(type)) return false;
            if ((type.IndexOf("MiniBoss", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Miniboss", StringComparison.OrdinalIgnoreCase) >= 0) && EnemySpawnScalingPlugin.DuplicateMiniBosses != null && EnemySpawnScalingPlugin.DuplicateMiniBosses.Value) return false;
            return type.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetEnemyName(GameObject go)
        {
            UnitObject unit = go != null ? go.GetComponent<UnitObject>() : null;
            return unit != null ? unit.EnemyType.ToString() : "Unknown";
        }

        /// <summary>
        /// Rate-limits skip messages to one every 2 s of unscaled time, so pausing or changing the
        /// time scale does not change the window. Messages inside the window are dropped, not
        /// queued.
        /// </summary>
        private static void LogSkip(string reason)
        {
            float now = Time.unscaledTime;
            if (now < _nextSkipLogAt) return;
            _nextSkipLogAt = now + 2.0f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] skip {reason} (players={PlayerFarming.playersCount}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Uses its own 1.5 s window, separate from the skip and reject logs.
        /// </summary>
        private static void LogHookSeen(string hook)
        {
            float now = Time.unscaledTime;
            if (now < _nextHookLogAt) return;
            _nextHookLogAt = now + 1.5f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] hook={hook} seen (players={PlayerFarming.playersCount}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Uses its own 2 s window, so reject messages never silence skip messages.
        /// </summary>
        private static void LogReject(string reason)
        {
            float now = Time.unscaledTime;
            if (now < _nextRejectLogAt) return;
            _nextRejectLogAt = now + 2.0f;
            EnemySpawnScalingPlugin.Log.LogInfo($"[SpawnScale] reject {reason} (players={PlayerFarming.playersCount}, coop={GetCoopStateForLog()}, loc={PlayerFarming.Location})");
        }

        /// <summary>
        /// Gives "null" when there is no CoopManager instance, and otherwise whether co-op is
        /// active.
        /// </summary>
        private static string GetCoopStateForLog()
        {
            if (CoopManager.Instance == null) return "null";
            return CoopManager.CoopActive ? "active" : "inactive";
        }

        /// <summary>
        /// Unity's GetComponentInChildren also checks the object itself, and true includes inactive
        /// children. A type that was not found by name is null, which makes every check using it
        /// return false.
        /// </summary>
        private static bool HasComponentInChildren(GameObject go, Type componentType)
        {
            if (go == null || componentType == null) return false;
            try { return go.GetComponentInChildren(componentType, true) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Walks from the object itself up through each parent to the root. An exception ends the
        /// walk with false.
        /// </summary>
        private static bool HasComponentInParents(GameObject go, Type componentType)
        {
            if (go == null || componentType == null) return false;
            try
            {
                Transform t = go.transform;
                while (t != null)
                {
                    if (t.GetComponent(componentType) != null) return true;
                    t = t.parent;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses a fractional carry. At three players each call adds 0.5, so calls return 0, 1, 0,
        /// 1. At four or more players each call returns 1. The 0.0001 keeps float rounding from
        /// turning 1.0 into 0. The result is clamped to 0..3.
        /// </summary>
        private static int GetExtraSpawnsForThisEnemy()
        {
            float playerScalingFactor;
            if (PlayerFarming.playersCount >= 4) playerScalingFactor = 1f;
            else if (PlayerFarming.playersCount == 3) playerScalingFactor = 0.5f;
            else return 0;

            _extraSpawnCarry += playerScalingFactor;
            int extra = Mathf.FloorToInt(_extraSpawnCarry + 0.0001f);
            if (extra > 0) _extraSpawnCarry -= extra;
            return Mathf.Clamp(extra, 0, 3);
        }

        /// <summary>
        /// The target count is the base times the multiplier, rounded up, with a floor of 4 enemies
        /// at four players or 3 at three players. The extra is the target minus the base, capped at
        /// 12 or 8. Example: four players, base 2, multiplier 1.5 gives ceil 3, raised to 4, so 2
        /// extra. Base 10 with multiplier 4 gives 30, capped at 12.
        /// </summary>
        private static int GetRoomExtraCount(int baseCount)
        {
            if (baseCount <= 0) return 0;
            float multiplier3p = Mathf.Clamp(EnemySpawnScalingPlugin.EnemyCountMultiplier3P.Value, 1f, 4f);
            float multiplier4p = Mathf.Clamp(EnemySpawnScalingPlugin.EnemyCountMultiplier4P.Value, 1f, 4f);
            if (PlayerFarming.playersCount >= 4)
            {
                int target = Mathf.Max(4, Mathf.CeilToInt(baseCount * multiplier4p));
                return Mathf.Clamp(target - baseCount, 0, 12);
            }
            if (PlayerFarming.playersCount == 3)
            {
                int target = Mathf.Max(3, Mathf.CeilToInt(baseCount * multiplier3p));
                return Mathf.Clamp(target - baseCount, 0, 8);
            }
            return 0;
        }

        /// <summary>
        /// Picks a point 0.75 units away in the XY plane. Successive indices step 113 degrees, so
        /// copies made in the same frame spread apart. The frame count shifts the starting angle;
        /// for example, frame 10 with index 0 gives 370 mod 360 = 10 degrees.
        /// </summary>
        private static Vector3 GetNearbySpawnPoint(Vector3 origin, int index)
        {
            float angle = (Time.frameCount * 37 + index * 113) % 360f * Mathf.Deg2Rad;
            return origin + new Vector3(Mathf.Cos(angle) * 0.75f, Mathf.Sin(angle) * 0.75f, 0f);
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the removed components still
        /// exist until then. The unit's order indicator and modifier are cleared, and new modifiers
        /// are disabled.
        /// </summary>
        private static void SanitizeClone(GameObject clone)
        {
            if (clone == null) return;
            MinionProtector protector = clone.GetComponent<MinionProtector>();
            if (protector != null) UnityEngine.Object.Destroy(protector);
            LineRenderer lr = clone.GetComponent<LineRenderer>();
            if (lr != null) UnityEngine.Object.Destroy(lr);
            UnitObject unit = clone.GetComponent<UnitObject>();
            if (unit != null)
            {
                unit.orderIndicator = null;
                unit.RemoveModifier();
                unit.CanHaveModifier = false;
            }
        }

        /// <summary>
        /// Set only while TrySpawnScaledCopies runs its spawn loop.
        /// </summary>
        private static bool _spawningScaledCopy = false;
        /// <summary>
        /// Holds the leftover fraction of a spawn between calls. It stays within 0..1 after each
        /// call and is reset every round.
        /// </summary>
        private static float _extraSpawnCarry = 0f;
        private static float _nextSkipLogAt = 0f;
        private static float _nextHookLogAt = 0f;
        private static float _nextRejectLogAt = 0f;
        /// <summary>
        /// Incremented once per new room and stamped on each clone's marker.
        /// </summary>
        private static int _roomToken = 0;
        private static readonly HashSet<int> _scaledEncounterInstanceIds = new HashSet<int>();
        /// <summary>
        /// Holds clone ids, so a clone passing back through the spawn path is rejected once and
        /// removed.
        /// </summary>
        private static readonly HashSet<int> _scaledSpawnInstanceIds = new HashSet<int>();
        private static readonly HashSet<int> _scaledBossHealthIds = new HashSet<int>();
        /// <summary>
        /// Resolved by name once. Null if the game has no such type, and then the component checks
        /// that use it always return false.
        /// </summary>
        private static readonly Type DungeonLeaderMechanicsType = AccessTools.TypeByName("DungeonLeaderMechanics");
        private static readonly Type DemonType = AccessTools.TypeByName("Demon");
        private static readonly Type FriendlyEnemyType = AccessTools.TypeByName("FriendlyEnemy");
        /// <summary>
        /// Never cleared, unlike the per-room sets.
        /// </summary>
        private static readonly HashSet<int> _scaledNativeRoundInstanceIds = new HashSet<int>();
        private static readonly FieldInfo SpawnPointSetsField = AccessTools.Field(typeof(EnemyRoundsRandom), "spawnPointSets");
        /// <summary>
        /// Four diagonal offsets of ±0.8 and ±0.45, used in turn by fixed-round copies.
        /// </summary>
        private static readonly Vector3[] NativeRoundOffsets = new Vector3[] { new Vector3(0.8f, 0.45f, 0f), new Vector3(-0.8f, 0.45f, 0f), new Vector3(0.8f, -0.45f, 0f), new Vector3(-0.8f, -0.45f, 0f) };

        /// <summary>
        /// Added to every clone. Its presence keeps a unit out of encounter health scaling, and
        /// RoomToken records the room in which the clone was made.
        /// </summary>
        private sealed class SpawnScaleCloneMarker : MonoBehaviour
        {
            public int RoomToken;
        }

    }
}
