/*
 * Extra-player support for dungeon rooms and the HUD, as Harmony prefixes and helpers in the
 * shared Patches class. Weapon and spell podiums are cloned once per extra player slot, reset to a
 * standalone state through reflection, and tracked in _podiumClones and
 * _podiumOwnerSlotByInstanceId. PositionAllPlayers is held back by a polling coroutine until the
 * expected number of players exists. Room changes are logged and trigger a throttled stabilize
 * routine that repairs non-lamb players who are far away, locked or falsely downed. The HUD
 * prefixes skip or mute updates from hearts, faith ammo and trinket HUDs whose owner links are
 * missing or no longer match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using I2.Loc;
using Lamb.UI;
using MMBiomeGeneration;
using Spine.Unity;
using DG.Tweening;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// For each extra slot, this destroys the earlier clones with the same label, clones
        /// sourcePodium above it, clears the copied coop and pairing state, and records which slot
        /// owns the clone. Clones with a different label are kept, so podiums of two labels can
        /// coexist for one slot.
        /// </summary>
        private static void SpawnExtraPodiumsOfType(
            Interaction_WeaponSelectionPodium sourcePodium,
            List<int> extraSlots,
            FieldInfo isCoopField,
            string podLabel)
        {
            // A null or empty slot list spawns nothing and also leaves any earlier clones in
            // place.
            if (extraSlots == null || extraSlots.Count == 0) return;

            // Reflection fields on Interaction base class
            var playerFarmingField = typeof(Interaction).GetField("playerFarming", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var usedField = typeof(Interaction_WeaponSelectionPodium).GetField("Used", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var activatedField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // This is the field that stores the WeaponTaken property, written directly so the
            // clone starts with the flag cleared.
            var weaponTakenField = typeof(Interaction_WeaponSelectionPodium).GetField("<WeaponTaken>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            var coopPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("CoopPodium", BindingFlags.NonPublic | BindingFlags.Instance);
            var twinPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("TwinPodium", BindingFlags.NonPublic | BindingFlags.Instance);
            var initialDungeonEnterField = typeof(Interaction_WeaponSelectionPodium).GetField("initialDungeonEnter", BindingFlags.NonPublic | BindingFlags.Instance);
            var coopInitialDungeonEnterSetField = typeof(Interaction_WeaponSelectionPodium).GetField("coopInitialDungeonEnterSet", BindingFlags.NonPublic | BindingFlags.Instance);
            var otherWeaponOptionsField = typeof(Interaction_WeaponSelectionPodium).GetField("otherWeaponOptions", BindingFlags.NonPublic | BindingFlags.Instance);

            // Position offsets so podiums don't overlap
            Vector3 offset = new Vector3(0f, 1.5f, 0f);
            Vector3 basePos = sourcePodium.transform.position;

            foreach (int pSlot in extraSlots)
            {
                // Vertical spacing per slot: pSlot 2 gives index 1 and sits 1.5 units above the
                // source; pSlot 3 gives index 2 and sits 3.0 units above.
                int posIndex = Mathf.Max(1, pSlot - 1);
                Vector3 podPos = basePos + offset * posIndex;

                // Per-slot clone lists are created on first use and persist across calls and
                // across labels.
                if (!_podiumClones.TryGetValue(pSlot, out var pSlotClones))
                {
                    pSlotClones = new List<Interaction_WeaponSelectionPodium>();
                    _podiumClones[pSlot] = pSlotClones;
                }

                // Iterating backwards keeps indexes valid while RemoveAt shrinks the list.
                // Destroyed Unity objects compare equal to null, so their stale entries are pruned
                // here.
                for (int i = pSlotClones.Count - 1; i >= 0; i--)
                {
                    var clone = pSlotClones[i];
                    if (clone == null)
                    {
                        pSlotClones.RemoveAt(i);
                        continue;
                    }
                    // The ordinal prefix match limits cleanup to clones of this label, based on
                    // the name given at creation.
                    if (clone.name.StartsWith(podLabel + "Podium_", StringComparison.Ordinal))
                    {
                        // The owner map entry is removed along with the object so the instance id
                        // does not keep pointing to a slot.
                        _podiumOwnerSlotByInstanceId.Remove(clone.GetInstanceID());
                        UnityEngine.Object.Destroy(clone.gameObject);
                        pSlotClones.RemoveAt(i);
                    }
                }

                // Instantiate clone
                GameObject clonedObj = UnityEngine.Object.Instantiate(sourcePodium.gameObject, sourcePodium.transform.parent);
                clonedObj.transform.position = podPos;
                clonedObj.transform.rotation = sourcePodium.transform.rotation;
                // With label L and pSlot 2 the name is LPodium_P3, which matches the prefix the
                // cleanup loop checks on the next call.
                clonedObj.name = $"{podLabel}Podium_P{pSlot + 1}";

                // Make sure renderers are enabled
                foreach (var r in clonedObj.GetComponentsInChildren<Renderer>(true))
                    r.enabled = true;

                // Configure as normal (non-coop) podium
                var newPodium = clonedObj.GetComponent<Interaction_WeaponSelectionPodium>();
                // isCoopField comes from the caller and is used without a null check, so it must
                // be a valid field of the podium type.
                isCoopField.SetValue(newPodium, false);
                newPodium.DestroyOtherWeaponInCoop = false;
                // Owner, coop partner, twin and sibling options copied from the source are cleared
                // so the clone does not act on the source's group.
                playerFarmingField?.SetValue(newPodium, null);
                usedField?.SetValue(newPodium, false);
                activatedField?.SetValue(newPodium, false);
                weaponTakenField?.SetValue(newPodium, false);
                coopPodiumField?.SetValue(newPodium, null);
                twinPodiumField?.SetValue(newPodium, null);
                initialDungeonEnterField?.SetValue(newPodium, false);
                coopInitialDungeonEnterSetField?.SetValue(newPodium, false);
                otherWeaponOptionsField?.SetValue(newPodium, new Interaction_WeaponSelectionPodium[0]);
                newPodium.LambOnly = false;
                newPodium.GoatOnly = false;

                // Interaction is enabled again only when the clone holds no taken weapon.
                if (!newPodium.WeaponTaken)
                {
                    newPodium.Interactable = true;
                    newPodium.SecondaryInteractable = true;
                    newPodium.enabled = true;
                }
                newPodium.HasChanged = true;
                pSlotClones.Add(newPodium);
                // Keyed by instance id so other code can find the owning slot from a podium
                // instance; ResetPodiumFlag clears this map.
                _podiumOwnerSlotByInstanceId[newPodium.GetInstanceID()] = pSlot;
                EnsurePodiumCloneOwner(newPodium, pSlot, null, true);

                Plugin.Log.LogInfo($"Extra {podLabel} podium P{pSlot + 1} at {podPos} (free interact)");
            }
        }
        /// <summary>
        /// Clears both spawn flags and the owner map but not _podiumClones; leftover clones are
        /// pruned or destroyed the next time SpawnExtraPodiumsOfType runs for that slot and label.
        /// </summary>
        public static void ResetPodiumFlag()
        {
            _spawnedExtraWeaponPodiums = false;
            _spawnedExtraSpellPodiums = false;
            _podiumOwnerSlotByInstanceId.Clear();
        }

        /// <summary>Defer PositionAllPlayers until all players are spawned (fixes crash when extra players were respawned earlier).</summary>
        public static bool PositionAllPlayers_Prefix(Vector3 pos, bool increment)
        {
            // Room logging runs on every call, before any decision about deferring.
            LogDungeonRoomTypeIfChanged();

            // Returning true lets the original PositionAllPlayers run; false skips it.
            if (_savedExtraSlotCount <= 0) return true; // vanilla
            // While deferred, calls go straight through, including the coroutine's own final call,
            // so deferral never repeats.
            if (_positioningDeferred) return true; // already waiting — call through (original)
            if (!GameManager.IsDungeon(PlayerFarming.Location)) return true;
            // Expected total is the extra slot count plus two; with 2 saved extra slots the
            // original waits until 4 players exist.
            int requiredPlayers = 1 + _savedExtraSlotCount + 1;
            if (PlayerFarming.playersCount >= requiredPlayers) return true;

            // Block original, wait for all players
            _positioningDeferred = true;
            Plugin.Log.LogInfo($"PositionAllPlayers deferred — waiting for {requiredPlayers} players (have {PlayerFarming.playersCount})");

            // The wait runs as a coroutine on CoopManager.Instance.
            if (CoopManager.Instance != null)
                CoopManager.Instance.StartCoroutine(DeferredPositionAllPlayers(pos, increment, requiredPlayers));
            return false;
        }

        /// <summary>
        /// Polls every 0.25 seconds until the count is reached or DelayedReviveRespawnMaxDuration
        /// has passed, then positions whoever exists. With a limit of 3 the loop ends after at most
        /// 12 waits. The waited value counts nominal wait time, not measured time.
        /// </summary>
        private static IEnumerator DeferredPositionAllPlayers(Vector3 pos, bool increment, int expectedTotal)
        {
            float waited = 0f;
            while (PlayerFarming.playersCount < expectedTotal && waited < DelayedReviveRespawnMaxDuration)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            Plugin.Log.LogInfo($"DeferredPositionAllPlayers: proceeding with {PlayerFarming.playersCount} players after {waited:F1}s");
            // Cleared after the call, so the prefix lets it through to the original instead of
            // deferring it again.
            try { PlayerFarming.PositionAllPlayers(pos, increment); }
            finally { _positioningDeferred = false; }
        }

        // ---------- Dungeon room-type logging ----------
        private static void LogDungeonRoomTypeIfChanged()
        {
            // Failures are caught and logged so room logging can never break the positioning
            // prefix.
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
                if (BiomeGenerator.Instance == null || BiomeGenerator.Instance.CurrentRoom == null) return;

                var path = BiomeGenerator.Instance.CurrentRoom.GameObjectPath;
                // A null path is replaced with the text "null", so the comparison and log line
                // still work and a null room is logged only once.
                if (path == null) path = "null";

                if (!string.Equals(path, _lastLoggedDungeonRoomPath, StringComparison.Ordinal))
                {
                    _lastLoggedDungeonRoomPath = path;

                    // Tags are tested in order and the first substring match wins; any other path
                    // is tagged other.
                    string tag = "other";
                    if (path.IndexOf("Reward Room Tarot.prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "clauneck_tarot_room";
                    else if (path.IndexOf("Special Free Tarot Cards.prefab", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "cards_only_tarot_room";
                    else if (path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
                        tag = "dungeon_entrance_room";

                    Plugin.Log.LogInfo($"[MP] Dungeon room loaded: tag={tag} path='{path}'");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[MP] Failed room-type log: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null outside a dungeon, when no current room exists, or on any exception.
        /// </summary>
        private static string GetCurrentDungeonRoomPathSafe()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return null;
                if (BiomeGenerator.Instance == null || BiomeGenerator.Instance.CurrentRoom == null) return null;
                return BiomeGenerator.Instance.CurrentRoom.GameObjectPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the room path; a null or empty path counts as not the
        /// entrance room.
        /// </summary>
        private static bool IsCurrentDungeonEntranceRoom()
        {
            string path = GetCurrentDungeonRoomPathSafe();
            return !string.IsNullOrEmpty(path) &&
                   path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The current room's hash code serves as its id for change detection; int.MinValue means
        /// no room could be read.
        /// </summary>
        private static int GetCurrentDungeonRoomInstanceIdSafe()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return int.MinValue;
                if (BiomeGenerator.Instance == null || BiomeGenerator.Instance.CurrentRoom == null) return int.MinValue;
                return BiomeGenerator.Instance.CurrentRoom.GetHashCode();
            }
            catch
            {
                return int.MinValue;
            }
        }

        // Only recover true stuck fallbacks. Do NOT force P2 recentering/respawn on normal room entry.
        private static void StabilizeGoatRoomEntryState(string reason)
        {
            // Only players other than the lamb are checked, and each is measured against the
            // lamb's position.
            if (PlayerFarming.players == null) return;

            PlayerFarming lamb = PlayerFarming.Instance;
            if (lamb == null || lamb.gameObject == null || !lamb.gameObject.activeInHierarchy) return;

            foreach (var other in PlayerFarming.players)
            {
                if (other == null || other.isLamb || other.gameObject == null || !other.gameObject.activeInHierarchy) continue;

                var off = other.transform.position - lamb.transform.position;
                var distance = off.magnitude;
                bool isEntranceRoom = IsCurrentDungeonEntranceRoom();
                bool reviveFlowActive = IsReviveOrCutsceneFlowActive();

                // Entrance rooms never move a player here; only a false knocked-out state is
                // cleared.
                if (isEntranceRoom)
                {
                    // In the entrance room only clear true false-downed states here.
                    if (IsFalseKnockedOutState(other))
                    {
                        EnsurePlayerAwakeAfterRespawn(other, $"RoomEntry:{reason}.EntranceFalseDowned");
                        EnsureExtraSpawnStateUnlocked(other, $"RoomEntry:{reason}.EntranceFalseDowned");
                    }
                    continue;
                }

                // _roomEntryDistanceRepositionGraceUntil is set by TryQueueDungeonRoomStabilize,
                // so players are not moved by distance just after room entry.
                bool graceOver = Time.unscaledTime >= _roomEntryDistanceRepositionGraceUntil;

                bool tooFar = distance > 6.0f || Mathf.Abs(off.x) > 7.5f || off.y < -2.25f;
                // Entrance rooms have already been skipped above, so the non-entrance limits
                // apply: over 7.5 away, over 8.75 sideways, or over 4.75 below while more than 5.5
                // away. During the grace period this is false.
                tooFar = graceOver &&
                    (isEntranceRoom
                        ? (distance > 10.5f || Mathf.Abs(off.x) > 12f || off.y < -4.5f)
                        : (distance > 7.5f || Mathf.Abs(off.x) > 8.75f || (off.y < -4.75f && distance > 5.5f)));

                bool suspectedStuckState = false;
                // State checks are skipped while a revive or cutscene flow is active, and any
                // exception leaves the flag false.
                if (!isEntranceRoom && !reviveFlowActive)
                {
                    try
                    {
                        if (other.state != null)
                        {
                            var cur = other.state.CURRENT_STATE;
                            suspectedStuckState = other.state.LockStateChanges ||
                                                  cur == StateMachine.State.Dead ||
                                                  cur == StateMachine.State.Respawning ||
                                                  cur == StateMachine.State.GetCultFollowerHit ||
                                                  cur == StateMachine.State.Death_Stop;
                        }
                    }
                    catch { }
                }

                bool falseDowned = IsFalseKnockedOutState(other);
                // Wider limits that a distance-only repair must also exceed: over 10.5 away, over
                // 12 sideways, or over 6 below while more than 6.5 away.
                bool hardStuck = distance > 10.5f || Mathf.Abs(off.x) > 12f || (off.y < -6f && distance > 6.5f);

                // A distance-only repair needs both tooFar and hardStuck, so the hardStuck
                // limits decide. For example, a player 9 units from the lamb passes tooFar (over
                // 7.5) but fails hardStuck (not over 10.5), so it is not moved.
                bool shouldRepair = (tooFar && hardStuck) || suspectedStuckState || falseDowned;
                if (!shouldRepair) continue;

                int pid = other.playerID;
                // Clamps the index into SpawnOffsets, skipping entry 0; with four offsets,
                // playerID 0 uses 1 and playerID 7 uses 3.
                if (pid < 1 || pid >= SpawnOffsets.Length) pid = Mathf.Clamp(pid, 1, SpawnOffsets.Length - 1);

                Vector3 spawnPos = lamb.transform.position + SpawnOffsets[pid];
                // The player is placed at the lamb's position plus its slot offset, then woken and
                // unlocked.
                other.transform.position = spawnPos;
                EnsurePlayerAwakeAfterRespawn(other, $"RoomEntry:{reason}");
                EnsureExtraSpawnStateUnlocked(other, $"RoomEntry:{reason}");
                Plugin.Log.LogWarning($"[MP] Room stabilize repositioned playerID={other.playerID} (dist={distance:0.00}, stuck={suspectedStuckState}, falseDowned={falseDowned})");
            }
        }

        /// <summary>
        /// Queues at most one stabilize pass per room: checks run at most every 0.25 seconds, never
        /// while a pass is running, and never twice for the same room id.
        /// </summary>
        private static void TryQueueDungeonRoomStabilize(string reason)
        {
            if (!CoopManager.CoopActive || CoopManager.Instance == null || !GameManager.IsDungeon(PlayerFarming.Location))
                return;

            if (Time.unscaledTime < _nextDungeonRoomStabilizeCheckAt)
                return;

            // The next check time advances before the room checks, so failed or repeated checks
            // are throttled too.
            _nextDungeonRoomStabilizeCheckAt = Time.unscaledTime + 0.25f;

            int roomId = GetCurrentDungeonRoomInstanceIdSafe();
            if (roomId == int.MinValue || roomId == _lastStabilizedDungeonRoomId || _dungeonRoomStabilizeRunning)
                return;

            // Entrance rooms use a separate guard coroutine (started only if not already running)
            // and a longer 2.5 second grace, and are marked handled so they are not queued again.
            if (IsCurrentDungeonEntranceRoom())
            {
                if (!_p2EntranceGuardRunning)
                    CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());
                _lastStabilizedDungeonRoomId = roomId;
                _roomEntryDistanceRepositionGraceUntil = Time.unscaledTime + 2.5f;
                return;
            }

            // Non-entrance rooms get a 0.65 second grace before distance-based repositioning is
            // allowed.
            _roomEntryDistanceRepositionGraceUntil = Time.unscaledTime + 0.65f;
            _lastStabilizedDungeonRoomId = roomId;
            CoopManager.Instance.StartCoroutine(DungeonRoomTransitionStabilizeRoutine(roomId, reason));
        }

        /// <summary>
        /// After one initial wait, this runs up to 18 ticks spaced by
        /// DelayedReviveRespawnPollInterval, stopping early when coop ends, the player leaves the
        /// dungeon or the room changes. The finally block clears the running flag when the loop
        /// ends or an exception escapes.
        /// </summary>
        private static IEnumerator DungeonRoomTransitionStabilizeRoutine(int roomId, string reason)
        {
            // A second copy exits at once, so only one pass runs at a time.
            if (_dungeonRoomStabilizeRunning) yield break;
            _dungeonRoomStabilizeRunning = true;

            try
            {
                yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);

                for (int tick = 0; tick < 18; tick++)
                {
                    if (CoopManager.Instance == null || !CoopManager.CoopActive || !GameManager.IsDungeon(PlayerFarming.Location))
                        break;

                    int current = GetCurrentDungeonRoomInstanceIdSafe();
                    // An unreadable room (int.MinValue) does not end the loop; only a different
                    // readable room does.
                    if (current != int.MinValue && current != roomId)
                        break;

                    ClearFalseKnockedOutStatesForAll($"RoomStabilize:{reason}");
                    EnsureAllExtraPlayersUnlocked($"RoomStabilize:{reason}");

                    // Position and state repair runs only on ticks 0 to 4, the first five.
                    if (tick <= 4)
                    {
                        StabilizeGoatRoomEntryState($"{reason}.tick{tick}");
                    }

                    // Ownership heartbeat and respawn attempts run on ticks 0, 2, 6 and 12; the
                    // stored next-attempt time is zeroed before each respawn attempt.
                    if (tick == 0 || tick == 2 || tick == 6 || tick == 12)
                    {
                        AggressiveControllerOwnershipHeartbeat($"RoomStabilize:{reason}");
                        _nextAutoRespawnAttemptAt = 0f;
                        TryAutoRespawnMissingExtraSlots($"RoomStabilize:{reason}.tick{tick}");
                    }

                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }
            }
            finally
            {
                _dungeonRoomStabilizeRunning = false;
            }
        }
        // ============================================================
        // HUD health/weapon assignment guard for player 2+
        // ============================================================
        private static void ForceRefreshFaithAmmoUI(FaithAmmo faithAmmo, string reason)
        {
            // A null faithAmmo is ignored.
            if (faithAmmo == null)
                return;

            try
            {
                // Uses the cached _faithAmmoUpdateBar method with no arguments when present;
                // otherwise it assigns Ammo to itself so the property setter runs. If the invoke
                // throws, the self-assignment is tried as a fallback, and only its failure is
                // logged.
                if (_faithAmmoUpdateBar != null)
                    _faithAmmoUpdateBar.Invoke(faithAmmo, null);
                else
                    faithAmmo.Ammo = faithAmmo.Ammo;
            }
            catch
            {
                try
                {
                    faithAmmo.Ammo = faithAmmo.Ammo;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[MP] faithAmmo UI refresh failed ({reason}): {e.Message}");
                }
            }
        }

        /// <summary>
        /// Makes four links agree: HUD to owner, owner to HUD, faith ammo to owner, and the owner's
        /// spells to the HUD's faith ammo. Init and a bar refresh run only when a link changed or
        /// forceReinit is set.
        /// </summary>
        private static void SyncFaithAmmoForOwner(PlayerFarming owner, HUD_Hearts hearts, string reason, bool forceReinit)
        {
            if (owner == null || hearts == null || hearts.faithAmmo == null)
                return;

            var faithAmmo = hearts.faithAmmo;
            bool changed = false;

            if (hearts.playerFarming != owner)
            {
                hearts.playerFarming = owner;
                changed = true;
            }

            if (owner.hudHearts != hearts)
            {
                owner.hudHearts = hearts;
                changed = true;
            }

            if (faithAmmo.playerFarming != owner)
            {
                faithAmmo.playerFarming = owner;
                changed = true;
            }

            if (owner.playerSpells != null && !ReferenceEquals(owner.playerSpells.faithAmmo, faithAmmo))
            {
                owner.playerSpells.faithAmmo = faithAmmo;
                changed = true;
                Plugin.Log.LogInfo($"[MP] Synced playerSpells.faithAmmo -> HUD faithAmmo for playerID={owner.playerID} ({reason})");
            }

            // Without a change or a forced reinit, nothing is redrawn.
            if (!forceReinit && !changed)
                return;

            try
            {
                // Re-run Init so the Faith UI is rebound to the current owner,
                // then refresh the bar.
                faithAmmo.Init(owner);
                faithAmmo.Ammo = faithAmmo.Ammo;
                ForceRefreshFaithAmmoUI(faithAmmo, reason);
                Plugin.Log.LogInfo($"[MP] Rebound faithAmmo for playerID={owner.playerID} ({reason})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[MP] faithAmmo sync failed playerID={owner.playerID} ({reason}): {e.Message}");
            }
        }

        /// <summary>
        /// Waits one frame before fixing the two-way hearts link, then one more before a forced
        /// faith ammo rebind.
        /// </summary>
        private static IEnumerator ReassignHudHeartsNextFrame(PlayerFarming p, HUD_Hearts hearts)
        {
            yield return null; // wait 1 frame
            if (p != null && hearts != null)
            {
                if (hearts.playerFarming != p)
                    hearts.playerFarming = p;
                if (p.hudHearts != hearts)
                {
                    p.hudHearts = hearts;
                    Plugin.Log.LogInfo($"[MP] Re-assigned hudHearts for playerID={p.playerID} after frame delay");
                }
            }

            // Wait one more frame, then refresh borrowed Faith UI ownership.
            yield return null;
            SyncFaithAmmoForOwner(p, hearts, "ReassignHudHeartsNextFrame", true);
        }

        /// <summary>
        /// Guard: skip SetWeapon (and SetCurse below) when no owner is given, or when the
        /// HUD_Hearts instance has no currentWeapon/currentCurse yet.
        /// </summary>
        public static bool HUDHearts_SetWeapon_Prefix(HUD_Hearts __instance, EquipmentType weapon, int level, PlayerFarming playerfarming)
        {
            // For these prefixes false skips the original. A null owner or null HUD always skips.
            if (playerfarming == null) return false;   // null owner → would crash
            if (__instance == null) return false;
            // HUD belongs to a different owner (stale pooled reference)
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming)
            {
                // Allow through so the original call can overwrite the owner.
                return true;
            }
            // Only a public instance field named currentWeapon is looked up; if it is absent the
            // original is allowed to run.
            var weaponField = typeof(HUD_Hearts).GetField("currentWeapon",
                BindingFlags.Public | BindingFlags.Instance);
            if (weaponField == null) return true;
            var cur = weaponField.GetValue(__instance);
            // A HUD with no current weapon yet skips the original call.
            if (cur == null)
            {
                // HUD not yet initialised — skip
                return false;
            }
            return true; // already initialised, let it run
        }

        /// <summary>
        /// Same rules as the SetWeapon prefix, applied to currentCurse: a null owner or HUD skips,
        /// a different owner passes, and a null curse skips.
        /// </summary>
        public static bool HUDHearts_SetCurse_Prefix(HUD_Hearts __instance, EquipmentType curse, int level, PlayerFarming playerfarming)
        {
            if (playerfarming == null) return false;
            if (__instance == null) return false;
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming)
                return true; // let it overwrite
            var curseField = typeof(HUD_Hearts).GetField("currentCurse",
                BindingFlags.Public | BindingFlags.Instance);
            if (curseField == null) return true;
            var cur = curseField.GetValue(__instance);
            if (cur == null) return false;
            return true;
        }

        /// <summary>
        /// A HUD is canonical when its owner object exists and either has no hudHearts yet or
        /// points back to this same HUD.
        /// </summary>
        private static bool IsCanonicalHudHearts(HUD_Hearts hearts)
        {
            if (hearts == null)
                return false;
            PlayerFarming owner = hearts.playerFarming;
            if (owner == null || owner.gameObject == null)
                return false;
            if (owner.hudHearts == null)
                return true;
            return ReferenceEquals(owner.hudHearts, hearts);
        }

        /// <summary>
        /// Effects are muted only for hearts inside a non-canonical HUD_Hearts; a heart with no
        /// parent HUD is left alone.
        /// </summary>
        private static bool ShouldSuppressHudHeartEffects(HUD_Heart heart)
        {
            if (heart == null)
                return false;

            HUD_Hearts owner = null;
            try
            {
                owner = heart.GetComponentInParent<HUD_Hearts>(true);
            }
            catch
            {
                owner = null;
            }

            if (owner == null)
                return false;
            if (IsCanonicalHudHearts(owner))
                return false;

            int heartId = heart.GetInstanceID();
            // HashSet.Add returns false for ids already seen, so each heart instance logs its
            // warning only once.
            if (_suppressedHeartEffectLogs.Add(heartId))
            {
                int ownerId = owner.playerFarming != null ? owner.playerFarming.playerID : -1;
                Plugin.Log.LogWarning($"[MP] Suppressing stale heart effect for ownerID={ownerId}, heartInstance={heartId}");
            }
            return true;
        }

        /// <summary>
        /// As a void prefix this never blocks the original; it only switches DoEffects off for
        /// stale hearts.
        /// </summary>
        public static void HUDHeart_SetSprite_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (!DoEffects)
                return;
            if (ShouldSuppressHudHeartEffects(__instance))
                DoEffects = false;
        }

        /// <summary>
        /// Same effect muting as SetSprite, applied when a heart activates.
        /// </summary>
        public static void HUDHeart_Activate_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (!DoEffects)
                return;
            if (ShouldSuppressHudHeartEffects(__instance))
                DoEffects = false;
        }

        /// <summary>
        /// Faith ammo with no parent HUD counts as canonical. Otherwise the parent HUD must be
        /// canonical, must hold this instance if it holds any faith ammo, and must agree on the
        /// owner when both owners are set.
        /// </summary>
        private static bool IsCanonicalFaithAmmo(FaithAmmo faithAmmo)
        {
            if (faithAmmo == null)
                return false;

            HUD_Hearts owner = null;
            try
            {
                owner = faithAmmo.GetComponentInParent<HUD_Hearts>(true);
            }
            catch
            {
                owner = null;
            }

            if (owner == null)
                return true;
            if (!IsCanonicalHudHearts(owner))
                return false;

            if (owner.faithAmmo != null && !ReferenceEquals(owner.faithAmmo, faithAmmo))
                return false;

            if (faithAmmo.playerFarming != null &&
                owner.playerFarming != null &&
                !ReferenceEquals(faithAmmo.playerFarming, owner.playerFarming))
                return false;

            return true;
        }

        /// <summary>
        /// Live means the owner's current HUD or spells reference this exact instance, whatever its
        /// position in the scene.
        /// </summary>
        private static bool IsLiveFaithAmmoForOwner(FaithAmmo faithAmmo)
        {
            if (faithAmmo == null || faithAmmo.playerFarming == null)
                return false;

            PlayerFarming owner = faithAmmo.playerFarming;
            if (owner.hudHearts != null && ReferenceEquals(owner.hudHearts.faithAmmo, faithAmmo))
                return true;

            if (owner.playerSpells != null && ReferenceEquals(owner.playerSpells.faithAmmo, faithAmmo))
                return true;

            return false;
        }

        /// <summary>
        /// Logs once per instance id, like the heart suppression log.
        /// </summary>
        private static void LogFaithAmmoSuppressed(FaithAmmo faithAmmo, string reason)
        {
            if (faithAmmo == null)
                return;

            int instanceId = faithAmmo.GetInstanceID();
            if (_suppressedFaithAmmoLogs.Add(instanceId))
            {
                int ownerId = faithAmmo.playerFarming != null ? faithAmmo.playerFarming.playerID : -1;
                Plugin.Log.LogWarning($"[MP] Suppressing stale faithAmmo ({reason}) for ownerID={ownerId}, instance={instanceId}");
            }
        }

        private static void LogTrinketHudSuppressed(HUD_ActiveTrinketsCoOp hud, string reason)
        {
            if (hud == null)
                return;

            int instanceId = hud.GetInstanceID();
            if (_suppressedTrinketHudLogs.Add(instanceId))
            {
                int ownerId = hud.playerFarming != null ? hud.playerFarming.playerID : -1;
                Plugin.Log.LogWarning($"[MP] Suppressing stale trinket HUD update ({reason}) for ownerID={ownerId}, instance={instanceId}");
            }
        }

        /// <summary>
        /// A null owner, or a null RunTrinkets, hides the card prefab and skips the update. A null
        /// argument is filled with the HUD's owner through ref, and an argument for another player
        /// is skipped without logging.
        /// </summary>
        public static bool HUDActiveTrinketsCoOp_OnTrinketsChanged_Prefix(HUD_ActiveTrinketsCoOp __instance, ref PlayerFarming playerFarming)
        {
            if (__instance == null)
                return false;

            PlayerFarming owner = __instance.playerFarming;
            if (owner == null)
            {
                LogTrinketHudSuppressed(__instance, "OnTrinketsChanged.ownerNull");
                if (__instance.CardPrefab != null && __instance.CardPrefab.gameObject != null)
                    __instance.CardPrefab.gameObject.SetActive(false);
                return false;
            }

            if (playerFarming == null)
                playerFarming = owner;

            if (!ReferenceEquals(owner, playerFarming))
                return false;

            if (playerFarming.RunTrinkets == null)
            {
                LogTrinketHudSuppressed(__instance, "OnTrinketsChanged.runTrinketsNull");
                if (__instance.CardPrefab != null && __instance.CardPrefab.gameObject != null)
                    __instance.CardPrefab.gameObject.SetActive(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Skips the update unless an owner with RunTrinkets and a card prefab with CardQuantity
        /// are all present.
        /// </summary>
        public static bool HUDActiveTrinketsCoOp_OnRomanNumeralSettingChanged_Prefix(HUD_ActiveTrinketsCoOp __instance, bool state)
        {
            if (__instance == null)
                return false;

            if (__instance.playerFarming == null || __instance.playerFarming.RunTrinkets == null)
            {
                LogTrinketHudSuppressed(__instance, "OnRomanNumeralSettingChanged.ownerNull");
                return false;
            }

            if (__instance.CardPrefab == null || __instance.CardPrefab.CardQuantity == null)
            {
                LogTrinketHudSuppressed(__instance, "OnRomanNumeralSettingChanged.cardNull");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enabling is allowed when the instance is canonical or still referenced by its owner;
        /// both false skips OnEnable.
        /// </summary>
        public static bool FaithAmmo_OnEnable_Prefix(FaithAmmo __instance)
        {
            if (__instance == null)
                return false;

            bool canonical = IsCanonicalFaithAmmo(__instance);
            bool live = IsLiveFaithAmmoForOwner(__instance);
            if (!canonical && !live)
            {
                LogFaithAmmoSuppressed(__instance, "OnEnable");
                return false;
            }

            // Runs a non-forced sync, so Init is repeated only when a link had to change.
            if (__instance.playerFarming != null && __instance.playerFarming.hudHearts != null)
                SyncFaithAmmoForOwner(__instance.playerFarming, __instance.playerFarming.hudHearts, "FaithAmmo.OnEnable", false);

            return true;
        }
    }
}
