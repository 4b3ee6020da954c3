/*
 * Brings players with playerID 2 and up into a co-op session and keeps their downed and revive
 * state consistent. Before a run, NewRun_Prefix counts the extra players and resets the shared
 * static state. When a CoopManager starts, CoopManager_Start_Postfix uses that saved count to
 * start RespawnExtraSlots, which waits for the main player and calls SpawnCoopPlayer for each free
 * slot that has a joystick. SpawnCoopPlayer_Postfix then starts ApplyVisualDelayed, which places,
 * tints and wakes the new player, binds a hearts bar to it, and finally removes the slot from the
 * pending sets that block duplicate spawns. The remaining predicates sort state-machine states to
 * tell a real downed player from a stale one, and EnsurePlayerAwakeAfterRespawn wakes a player at
 * a computed health and queues a per-slot post-revive hard reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using MMTools;
using Rewired;
using Spine;
using Spine.Unity;
using Unify;
using Unify.Input;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Slots 0 and 1 get no extra visual pass, so their pending entries are just dropped. For slot
    /// 2 and up, the slot is marked desired and ApplyVisualDelayed runs as a coroutine on
    /// CoopManager, so it can wait across frames for the PlayerFarming to appear.
    /// </summary>
    public static void SpawnCoopPlayer_Postfix(int slot)
    {
        if (slot < 2)
        {
            _pendingSpawnSlots.Remove(slot);
            _pendingSpawnUseAnimation.Remove(slot);
            return;
        }

        MarkDesiredExtraSlot(slot, true);
        CoopManager.Instance.StartCoroutine(ApplyVisualDelayed(slot));
    }

    /// <summary>
    /// Coroutine that spawns extra players from slot 2 upward. The depth counter stays raised for
    /// the whole run and is lowered in the finally block, clamped at zero, on completion, yield
    /// break or exception.
    /// </summary>
    private static IEnumerator RespawnExtraSlots(int count)
    {
        _startupExtraRespawnDepth++;
        try
        {
            // Read once, before the wait. In a dungeon the wait ends even while the main player is
            // still InActive. Elsewhere it waits until the main player's state leaves InActive.
            bool inDungeon = GameManager.IsDungeon(PlayerFarming.Location);

            // Wait for PlayerFarming.Instance to be ready and active
            float timeout = 30f;
            float waited = 0f;
            // Polls every 0.25 seconds for at most 30 seconds, which is 120 polls. The quarter
            // steps add up exactly in floating point, so waited reaches exactly 30 only when no
            // poll succeeded.
            while (waited < timeout)
            {
                if (PlayerFarming.Instance != null &&
                    PlayerFarming.Instance.gameObject.activeSelf &&
                    PlayerFarming.playersCount >= 1 &&
                    PlayerFarming.Instance.state != null &&
                    (inDungeon || PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.InActive))
                {
                    break;
                }
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }

            if (waited >= timeout)
            {
                Plugin.Log.LogWarning("RespawnExtraSlots: timed out waiting for PlayerFarming.Instance");
                yield break;
            }

            if (inDungeon)
            {
                // The protection window is measured in unscaled time, so it lasts 8 real seconds
                // whatever the time scale is.
                _dungeonIntroProtectUntil = Time.unscaledTime + 8f;
            }

            // Small extra stability delay
            yield return new WaitForSeconds(1f);

            // Slots stop at 3 whatever count is. For example, count 1 gives slot 2 only, and count
            // 5 gives slots 2 and 3.
            for (int slot = 2; slot < 2 + count && slot < 4; slot++)
            {
                // A slot is skipped if it is already pending, already has an active player, or
                // already has an active game object in CoopManager.AllPlayerGameObjects.
                if (_pendingSpawnSlots.Contains(slot))
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already pending, skipping duplicate startup spawn");
                    continue;
                }
                if (FindActivePlayerBySlot(slot) != null)
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already active, skipping startup spawn");
                    continue;
                }

                if (CoopManager.AllPlayerGameObjects != null &&
                    slot < CoopManager.AllPlayerGameObjects.Length &&
                    CoopManager.AllPlayerGameObjects[slot] != null &&
                    CoopManager.AllPlayerGameObjects[slot].activeInHierarchy)
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} already has active gameobject, skipping startup spawn");
                    continue;
                }

                Player extraPlayer = RewiredInputManager.GetPlayer(slot);
                // Only Joysticks are counted, so a slot whose Rewired player has no joystick is
                // skipped even if other controllers are assigned to it.
                if (extraPlayer == null ||
                    extraPlayer.controllers == null ||
                    extraPlayer.controllers.Joysticks == null ||
                    extraPlayer.controllers.Joysticks.Count <= 0)
                {
                    Plugin.Log.LogWarning($"RespawnExtraSlots: slot {slot} has no joystick, skipping");
                    continue;
                }

                Plugin.Log.LogInfo($"RespawnExtraSlots: spawning slot {slot}");

                // Waits in 0.1 second steps, for about 10 seconds at most, while CoopManager is
                // spawning or removing a player. When the guard runs out, the spawn goes ahead
                // anyway.
                float guard = 0f;
                while (CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer && guard < 10f)
                {
                    guard += 0.1f;
                    yield return new WaitForSeconds(0.1f);
                }

                // The pending and active checks are repeated because other code can claim the slot
                // during the yields above.
                if (_pendingSpawnSlots.Contains(slot))
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} became pending during wait, skipping duplicate startup spawn");
                    continue;
                }
                if (FindActivePlayerBySlot(slot) != null)
                {
                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} became active during wait, skipping duplicate startup spawn");
                    continue;
                }

                // The slot is marked pending before the spawn call and stays pending until
                // ApplyVisualDelayed finishes. The animation flag is always false on this path, so
                // ApplyVisualDelayed hides the mesh and places the player at its offset.
                _pendingSpawnSlots.Add(slot);
                bool useAnimated = false;
                _pendingSpawnUseAnimation[slot] = useAnimated;
                Plugin.Log.LogInfo($"RespawnExtraSlots: slot {slot} spawn mode animated={useAnimated}");
                try
                {
                    CoopManager.Instance.SpawnCoopPlayer(slot, useAnimated, -1f);
                }
                catch (Exception ex)
                {
                    // On an exception the pending entries are removed so the slot is not blocked
                    // for later attempts, and the loop moves on to the next slot.
                    _pendingSpawnSlots.Remove(slot);
                    _pendingSpawnUseAnimation.Remove(slot);
                    Plugin.Log.LogWarning($"RespawnExtraSlots: failed spawning slot {slot}: {ex.GetType().Name}: {ex.Message}");
                }

                // Leaves one second between successive spawn attempts.
                yield return new WaitForSeconds(1f);
            }
        }
        finally
        {
            _startupExtraRespawnDepth = Math.Max(0, _startupExtraRespawnDepth - 1);
        }
    }

    /// <summary>
    /// Prefix that runs before a new run. It resets podium bookkeeping, saves how many extra
    /// players are present, and clears every cache, timer and flag used by the respawn and revive
    /// guards.
    /// </summary>
    public static void NewRun_Prefix()
    {
        _spawnedExtraWeaponPodiums = false;
        _spawnedExtraSpellPodiums = false;
        _podiumClones.Clear();
        _podiumOwnerSlotByInstanceId.Clear();

        int count = 0;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            // Only non-lamb players with playerID 2 or more are counted. For example, players with
            // IDs 0, 1, 2 and 3, where 0 is the lamb, give a count of 2.
            if (player.isLamb) continue;
            if (player.playerID >= 2)
            {
                count++;
            }
        }

        // A count of zero leaves _savedExtraSlotCount as it was, so a value saved earlier is kept
        // for the next CoopManager start.
        if (count > 0)
        {
            _savedExtraSlotCount = count;
            Plugin.Log.LogInfo($"NewRun_Prefix: saved {count} extra slot(s) for dungeon respawn");
        }

        // Clear all visual caches on new run
        _cachedHaloSR.Clear();
        _cachedHaloSprites.Clear();
        _cachedTextImages.Clear();
        _cachedSprites.Clear();
        _haloLogged.Clear();

        // Destroy and clear cached per-player HUD extra heart bars
        foreach (var kvp in _extraHeartBars)
        {
            // The bar objects are destroyed before the dictionary is cleared; clearing alone would
            // leave them in the scene with nothing referencing them.
            if (kvp.Value != null)
            {
                UnityEngine.Object.Destroy(kvp.Value);
            }
        }
        _extraHeartBars.Clear();
        _positioningDeferred = false;
        _podiumExtraCount = 0;
        _autoRespawnRoutineRunning = false;
        _nextAutoRespawnAttemptAt = 0f;
        _nextAutoRespawnHeartbeatAt = 0f;
        _pendingSpawnSlots.Clear();
        _pendingSpawnUseAnimation.Clear();
        _pendingSpawnFirstSeenAt.Clear();
        _nextPendingBlockLogAt = 0f;
        _delayedRespawnAfterReviveQueued = false;
        // Both observed wake healths go back to 2, the value GetReviveWakeHealth uses until a new
        // observation is stored.
        _lastObservedWakeHealth = 2f;
        _lastObservedSacrificialWakeHealth = 2f;
        _sacrificialReviveWindowUntil = 0f;
        _nextExtraFalseDownedWatchdogAt.Clear();
        _postReviveRaceGuardUntil.Clear();
        _nextPostReviveForceApplyAt.Clear();
        _nextPostReviveRaceGuardHeartbeatAt = 0f;
        _lastLoggedDungeonRoomPath = null;
        _p2EntranceGuardRunning = false;
        _dungeonRoomStabilizeRunning = false;
        // int.MinValue marks that no room has been stabilized yet.
        _lastStabilizedDungeonRoomId = int.MinValue;
        _nextDungeonRoomStabilizeCheckAt = 0f;
        _roomEntryDistanceRepositionGraceUntil = 0f;
        Plugin.Log.LogInfo("NewRun_Prefix: all visual caches cleared");
    }

    /// <summary>
    /// Postfix for CoopManager.Start; all of its work is in the inner method.
    /// </summary>
    public static void CoopManager_Start_Postfix()
    {
        CoopManager_Start_Postfix_Inner();
    }
    /// <summary>
    /// Resets the flags for coroutines tied to the previous manager, then, if co-op is active,
    /// starts the dungeon entrance guard. It then either schedules the saved extra-slot respawn or
    /// falls back to TryAutoRespawnMissingExtraSlots.
    /// </summary>
    public static void CoopManager_Start_Postfix_Inner()
    {
        EnsureRanchFollowingCapacity();
        RefreshDesiredExtraSlotsFromActivePlayers();
        _spawnedExtraWeaponPodiums = false;
        _spawnedExtraSpellPodiums = false;
        _delayedRespawnAfterReviveQueued = false;
        // The routines behind these flags ran on the last scene's manager and ended with it.
        _autoRespawnRoutineRunning = false;
        _startupExtraRespawnDepth = 0;
        _p2EntranceGuardRunning = false;
        _dungeonRoomStabilizeRunning = false;
        _nextAutoRespawnHeartbeatAt = 0f;
        _nextDungeonRoomStabilizeCheckAt = 0f;

        // The resets above happen before this return, so even a start with co-op inactive leaves
        // the flags cleared.
        if (!CoopManager.CoopActive) return;

        if (GameManager.IsDungeon(PlayerFarming.Location))
        {
            if (CoopManager.Instance != null && !_p2EntranceGuardRunning)
            {
                CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());
            }
        }

        // The saved count is used once: it is copied into _podiumExtraCount and zeroed, so a later
        // Start does not respawn the same slots again.
        int respawnCount = _savedExtraSlotCount;
        if (respawnCount > 0)
        {
            if (GameManager.IsDungeon(PlayerFarming.Location))
            {
                _dungeonIntroProtectUntil = Time.unscaledTime + 8f;
            }

            _podiumExtraCount = respawnCount;
            _savedExtraSlotCount = 0;
            Plugin.Log.LogInfo($"CoopManager_Start_Postfix: scheduling respawn of {respawnCount} extra slot(s)");
            CoopManager.Instance.StartCoroutine(RespawnExtraSlots(respawnCount));
            // Pushes the next auto-respawn attempt 5 seconds out while the startup respawn is
            // under way, and returns so the auto-respawn fallback is not run now.
            _nextAutoRespawnAttemptAt = Time.unscaledTime + 5f;
            return;
        }

        TryAutoRespawnMissingExtraSlots("CoopManager.Start");
    }

    /// <summary>
    /// Coroutine that finishes setting up an extra player after SpawnCoopPlayer. It finds the
    /// PlayerFarming, places it, wakes it, binds a hearts bar, and only then clears the slot's
    /// pending entries.
    /// </summary>
    private static IEnumerator ApplyVisualDelayed(int slot)
    {
        if (slot < 2)
        {
            _pendingSpawnSlots.Remove(slot);
            _pendingSpawnUseAnimation.Remove(slot);
            yield break;
        }

        PlayerFarming player = null;
        float waited = 0f;
        // Looks the player up by playerID, polling every DelayedReviveRespawnPollInterval until
        // the summed waits reach 10 seconds.
        while (player == null && waited < 10f)
        {
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p != null && p.playerID == slot)
                {
                    player = p;
                    break;
                }
            }
            if (player == null)
            {
                yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                waited += DelayedReviveRespawnPollInterval;
            }
        }

        // Giving up still clears the pending entries, so the slot can be spawned again later.
        if (player == null)
        {
            Plugin.Log.LogWarning($"ApplyVisualDelayed: gave up waiting for playerID={slot}");
            _pendingSpawnSlots.Remove(slot);
            _pendingSpawnUseAnimation.Remove(slot);
            yield break;
        }

        bool useAnimatedSpawn = false;
        // A missing entry leaves the flag false, because TryGetValue sets the out value to its
        // default.
        _pendingSpawnUseAnimation.TryGetValue(slot, out useAnimatedSpawn);
        bool inDungeon = GameManager.IsDungeon(PlayerFarming.Location);
        MeshRenderer meshR = null;

        if (slot >= 2 && player.Spine != null)
        {
            meshR = player.Spine.GetComponent<MeshRenderer>();
            // For a non-animated spawn the Spine mesh is hidden until positioning is done and is
            // enabled again further down.
            if (!useAnimatedSpawn && meshR != null && meshR.enabled)
            {
                meshR.enabled = false;
            }
        }

        if (slot >= 2 && PlayerFarming.Instance != null && slot < SpawnOffsets.Length)
        {
            // The first placement is the main player's position plus the slot's SpawnOffsets
            // entry. It is skipped only for an animated spawn inside a dungeon.
            if (!useAnimatedSpawn || !inDungeon)
            {
                player.transform.position = PlayerFarming.Instance.transform.position + SpawnOffsets[slot];
            }
        }

        // In a dungeon this waits up to 8 seconds until the player's state is unlocked and neither
        // InActive nor OutOfControl, or has no state. It then waits one more frame and applies the
        // same placement rule again.
        if (slot >= 2 && inDungeon)
        {
            float guard = 0f;
            while (guard < 8f)
            {
                if (player.state == null ||
                    (!player.state.LockStateChanges &&
                     player.state.CURRENT_STATE != StateMachine.State.InActive &&
                     player.state.CURRENT_STATE != StateMachine.State.OutOfControl))
                {
                    break;
                }
                yield return new WaitForSeconds(0.1f);
                guard += 0.1f;
            }
            yield return null;
            if (!useAnimatedSpawn || !inDungeon)
            {
                if (PlayerFarming.Instance != null && slot < SpawnOffsets.Length)
                {
                    player.transform.position = PlayerFarming.Instance.transform.position + SpawnOffsets[slot];
                }
            }
        }
        else
        {
            // Outside a dungeon this waits up to 2 seconds for the main player to leave InActive,
            // then one frame. It then places the player whatever the animation flag is.
            float guard = 0f;
            while (guard < 2f)
            {
                if (PlayerFarming.Instance != null &&
                    PlayerFarming.Instance.state != null &&
                    PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.InActive)
                {
                    break;
                }
                yield return new WaitForSeconds(0.1f);
                guard += 0.1f;
            }
            yield return null;
            if (slot < SpawnOffsets.Length && PlayerFarming.Instance != null)
            {
                player.transform.position = PlayerFarming.Instance.transform.position + SpawnOffsets[slot];
            }
        }

        // Shows the mesh again once positioning is done. Only the renderer this coroutine may have
        // hidden is touched.
        if (slot >= 2 && meshR != null && !meshR.enabled)
        {
            meshR.enabled = true;
        }

        // The skeleton gets the slot's GoatColors tint unless CustomSpineCompatibility says the
        // custom colour should be kept. Slots beyond the colour table keep their colours.
        if (slot < Plugin.GoatColors.Length &&
            !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(player) &&
            player.Spine != null &&
            player.Spine.skeleton != null)
        {
            player.Spine.skeleton.R = Plugin.GoatColors[slot].r;
            player.Spine.skeleton.G = Plugin.GoatColors[slot].g;
            player.Spine.skeleton.B = Plugin.GoatColors[slot].b;
            player.Spine.skeleton.A = Plugin.GoatColors[slot].a;
        }

        if (GameManager.GetInstance() != null)
        {
            GameManager.GetInstance().AddToCamera(player.CameraBone, 0.1f);
        }

        // Wakes the player if it looks downed, then unlocks the spawn state for extra slots.
        EnsurePlayerAwakeAfterRespawn(player, $"ApplyVisualDelayed(slot={slot})");
        if (slot >= 2)
        {
            EnsureExtraSpawnStateUnlocked(player, $"ApplyVisualDelayed(slot={slot})");
        }

        // Podium clones already owned by this slot are re-bound to the newly spawned PlayerFarming
        // instance.
        if (_podiumClones.TryGetValue(slot, out var ownedPodiums))
        {
            foreach (var podium in ownedPodiums)
            {
                if (podium != null)
                {
                    EnsurePodiumCloneOwner(podium, slot, player, true);
                    Plugin.Log.LogInfo($"[MP] Refreshed podium clone state for slot {slot} on {podium.name}");
                }
            }
        }

        // A hearts bar that points at a different player is dropped. The cached per-slot bar below
        // is then tried, but only if it is already bound to this player.
        var slotHearts = player.hudHearts;
        if (slotHearts != null && slotHearts.playerFarming != player)
        {
            Plugin.Log.LogWarning($"[MP] ApplyVisualDelayed: stale hudHearts owner for slot {slot}, skipping direct faithAmmo init");
            slotHearts = null;
        }

        if (slotHearts == null)
        {
            if (_extraHeartBars.TryGetValue(slot, out var barCandidate) && barCandidate != null)
            {
                var cachedHearts = barCandidate.GetComponent<HUD_Hearts>();
                if (cachedHearts != null && cachedHearts.playerFarming == player)
                {
                    slotHearts = cachedHearts;
                    player.hudHearts = cachedHearts;
                }
            }
        }

        // With neither, the extra gets its own bar: a copy of the HUD's hearts bar beside it, cached per slot.
        // The copy is made inactive and first wakes bound to its player, never as the bar it copies.
        if (slotHearts == null && slot >= 2 && HUD_Manager.Instance != null && HUD_Manager.Instance.healthManager != null)
        {
            HUD_Hearts template = HUD_Manager.Instance.healthManager;
            template.gameObject.SetActive(false);
            GameObject bar = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            template.gameObject.SetActive(true);
            slotHearts = bar.GetComponent<HUD_Hearts>();
            slotHearts.Init(player);
            slotHearts.faithAmmo.Init(player);
            // The new bar is stored both on the player and in _extraHeartBars, so a later call for
            // the same slot finds it, and NewRun_Prefix destroys it.
            player.hudHearts = slotHearts;
            bar.SetActive(true);
            _extraHeartBars[slot] = bar;
            CoopManager.Instance.StartCoroutine(ReassignHudHeartsNextFrame(player, slotHearts));
        }

        if (slot >= 2 && slotHearts != null)
        {
            SyncFaithAmmoForOwner(player, slotHearts, $"ApplyVisualDelayed(slot={slot})", true);
        }
        // The pending entries are removed only now, so the slot stays blocked against duplicate
        // spawns through the whole setup.
        _pendingSpawnSlots.Remove(slot);
        _pendingSpawnUseAnimation.Remove(slot);
        Plugin.Log.LogInfo($"ApplyVisualDelayed done for slot {slot}");
    }
    /// <summary>
    /// Returns true if the game reports a dungeon location, or if the active scene's name contains
    /// "Dungeon" in any letter case. Any exception while reading the scene counts as false.
    /// </summary>
    private static bool IsDungeonContextLikely()
    {
        if (GameManager.IsDungeon(PlayerFarming.Location)) return true;
        try
        {
            string sceneName = SceneManager.GetActiveScene().name;
            if (!string.IsNullOrEmpty(sceneName) && sceneName.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// The broad set, which includes transient states such as InActive, OutOfControl and
    /// CustomAnimation. CoopReviving is matched by the enum's name string, so a value whose
    /// ToString gives that name matches.
    /// </summary>
    private static bool IsReviveDesyncState(StateMachine.State st)
    {
        return st == StateMachine.State.InActive ||
               st == StateMachine.State.OutOfControl ||
               st == StateMachine.State.Dieing ||
               st == StateMachine.State.CustomAnimation ||
               string.Equals(st.ToString(), "CoopReviving", StringComparison.Ordinal) ||
               st == StateMachine.State.ReadyToCoopRevive ||
               st == StateMachine.State.Dead ||
               st == StateMachine.State.Death ||
               st == StateMachine.State.Resurrecting ||
               st == StateMachine.State.Respawning ||
               st == StateMachine.State.SoulDeath ||
               st == StateMachine.State.KnockedOut ||
               st == StateMachine.State.KnockedOutNew ||
               st == StateMachine.State.KnockedOutNewDirectional;
    }
    /// <summary>
    /// The narrow set of revive, death and knocked-out states. Unlike the broad set it leaves out
    /// InActive, OutOfControl, Dieing, CustomAnimation, Resurrecting and Respawning.
    /// </summary>
    private static bool IsHardDownedOrReviveState(StateMachine.State st)
    {
        return st == StateMachine.State.ReadyToCoopRevive
            || string.Equals(st.ToString(), "CoopReviving", StringComparison.Ordinal)
            || st == StateMachine.State.Dead
            || st == StateMachine.State.Death
            || st == StateMachine.State.SoulDeath
            || st == StateMachine.State.KnockedOut
            || st == StateMachine.State.KnockedOutNew
            || st == StateMachine.State.KnockedOutNewDirectional;
    }

    /// <summary>
    /// True only for a non-lamb player with playerID 2 or more who has HP above zero, while
    /// Health.team2 is empty and IsLikelyLegitDownedState rejects the player, yet the player is
    /// still flagged as knocked out.
    /// </summary>
    private static bool IsFalseDownedVisualStateForExtra(PlayerFarming player)
    {
        if (player == null || player.isLamb || player.playerID < 2) return false;

        // Never auto-recover a dead player.
        try
        {
            if (player.health == null || player.health.CurrentHP <= 0f) return false;
        }
        catch { return false; }

        try
        {
            // An exception while reading team2 is ignored and the remaining checks go on.
            if (Health.team2 != null && Health.team2.Count > 0) return false;
        }
        catch { }

        if (IsLikelyLegitDownedState(player)) return false;

        bool knocked = false;
        try { knocked = player.IsKnockedOut; } catch { }
        if (!knocked)
        {
            try { knocked = (player.state != null && player.state.CURRENT_STATE == StateMachine.State.ReadyToCoopRevive); } catch { }
        }

        return knocked;
    }

    /// <summary>
    /// A hard-downed or revive state always counts as legitimate. Otherwise IsKnockedOut must be
    /// true together with an enabled Interaction_CoopRevive, the OutOfControl state, or HP at or
    /// below zero. For example, knocked out, Idle, no interaction and HP 3 gives false.
    /// </summary>
    private static bool IsLikelyLegitDownedState(PlayerFarming player)
    {
        if (player == null) return false;

        bool hasCoopReviveInteraction = false;
        try
        {
            var interaction = player.GetComponent<Interaction_CoopRevive>();
            hasCoopReviveInteraction = interaction != null && interaction.enabled;
        }
        catch { }

        bool stateAvailable = false;
        // Idle is only a placeholder; every use of st below is guarded by stateAvailable.
        StateMachine.State st = StateMachine.State.Idle;
        try
        {
            if (player.state != null)
            {
                st = player.state.CURRENT_STATE;
                stateAvailable = true;
            }
        }
        catch { }

        // CoopRevive / KnockedOut / death states are always trusted.
        if (stateAvailable && IsHardDownedOrReviveState(st))
        {
            return true;
        }

        bool knocked = false;
        try { knocked = player.IsKnockedOut; } catch { }
        if (!knocked) return false;

        if (hasCoopReviveInteraction) return true;

        if (stateAvailable && st == StateMachine.State.OutOfControl)
        {
            return true;
        }

        try
        {
            if (player.health != null && player.health.CurrentHP <= 0f) return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Forcing idle for a spawn unlock applies to exactly the hard-downed and revive states.
    /// </summary>
    private static bool ShouldForceIdleForSpawnUnlock(StateMachine.State st)
    {
        return IsHardDownedOrReviveState(st);
    }

    /// <summary>
    /// A player at or below zero HP never counts as desynced. The IsKnockedOut flag alone is
    /// enough; otherwise any state in the broad desync set qualifies.
    /// </summary>
    private static bool IsLikelyReviveDesyncState(PlayerFarming player)
    {
        if (player == null || player.health == null || player.health.CurrentHP <= 0f) return false;
        if (player.IsKnockedOut) return true;
        try
        {
            if (player.state != null && IsReviveDesyncState(player.state.CURRENT_STATE))
            {
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Any one of four signals is enough, and here HP at or below zero counts, unlike in the
    /// false-downed checks. The non-short-circuit | evaluates every signal.
    /// </summary>
    private static bool NeedsWakeRecovery(PlayerFarming player)
    {
        if (player == null || player.health == null) return false;

        // HP and IsKnockedOut are read outside any try block, so exceptions from these two reads
        // reach the caller.
        bool hpDepleted = player.health.CurrentHP <= 0f;
        bool knockedOut = player.IsKnockedOut;

        bool hasCoopReviveInteraction = false;
        try
        {
            var interaction = player.GetComponent<Interaction_CoopRevive>();
            hasCoopReviveInteraction = interaction != null && interaction.enabled;
        }
        catch { }

        bool stateKnockedOut = false;
        try
        {
            if (player.state != null)
            {
                stateKnockedOut = IsHardDownedOrReviveState(player.state.CURRENT_STATE);
            }
        }
        catch { }
        return hpDepleted | knockedOut | hasCoopReviveInteraction | stateKnockedOut;
    }

    /// <summary>
    /// Only active, non-lamb players are checked, and the scan stops at the first one that needs
    /// recovery.
    /// </summary>
    private static bool AnyNonLambPlayerNeedsWakeRecovery()
    {
        if (PlayerFarming.players == null) return false;
        foreach (PlayerFarming farming in PlayerFarming.players)
        {
            if (farming == null || farming.isLamb || farming.gameObject == null || !farming.gameObject.activeInHierarchy) continue;
            if (NeedsWakeRecovery(farming)) return true;
        }
        return false;
    }

    /// <summary>
    /// Computes the health to wake a player at. A normal wake clamps the observed value to between
    /// 1 and 2, so 3 gives 2 and NaN gives 1. A wake-all reason always gives 1. In the sacrificial
    /// flow the lamb and IDs below 2 get at least 2, and extra players get the largest of 2, the
    /// observed value and slot 1's current HP.
    /// </summary>
    private static float GetReviveWakeHealth(PlayerFarming player, string reason)
    {
        bool wakingAllPlayers = IsWakeAllRespawnReason(reason);
        bool sacrificialReviveFlow = IsSacrificialReviveFlowReason(reason);
        float wakeHealth = _lastObservedWakeHealth;

        // Sacrificial revive uses the health observed for the sacrificed player.
        if (sacrificialReviveFlow)
        {
            float observedSacrificialHealth = _lastObservedSacrificialWakeHealth;
            // The sacrificial observation replaces the general one only when it is a positive
            // number. Otherwise the general value is kept and goes through the NaN and
            // non-positive check below.
            if (!float.IsNaN(observedSacrificialHealth) && observedSacrificialHealth > 0f)
            {
                wakeHealth = observedSacrificialHealth;
            }
        }

        if (float.IsNaN(wakeHealth) || wakeHealth <= 0f)
        {
            wakeHealth = 1f;
        }

        if (!sacrificialReviveFlow)
        {
            if (wakingAllPlayers)
            {
                return 1f;
            }

            return Mathf.Clamp(wakeHealth, 1f, 2f);
        }

        if (player == null || player.isLamb || player.playerID < 2)
        {
            return Mathf.Max(2f, wakeHealth);
        }

        // Use P1's current health as a lower bound for extra players.
        float p1FallbackHealth = Mathf.Max(2f, wakeHealth);
        // For example, an observed 1.5 gives a fallback of 2, and if slot 1 has 4 HP the result is
        // 4. A failed or missing lookup of slot 1 leaves the fallback at 2 or more.
        try
        {
            PlayerFarming p1Farming = FindActivePlayerBySlot(1);

            if (p1Farming != null && p1Farming.health != null)
            {
                float p1Health = p1Farming.health.CurrentHP;
                if (p1Health > p1FallbackHealth)
                {
                    p1FallbackHealth = p1Health;
                }
            }
        }
        catch { }

        return Mathf.Max(2f, p1FallbackHealth);
    }
    /// <summary>
    /// Does nothing unless the player needs wake recovery or the reason is a sacrificial revive.
    /// WakeKnockedOutPlayer is called only when recovery is needed, but the health top-up, the
    /// knocked-out reset, the unlock and the hard-reset queue run in both cases.
    /// </summary>
    private static void EnsurePlayerAwakeAfterRespawn(PlayerFarming player, string reason)
    {
        if (player == null) return;
        bool sacrificialReviveFlow = IsSacrificialReviveFlowReason(reason);

        bool needsWakeRecovery = NeedsWakeRecovery(player);
        if (!needsWakeRecovery && !sacrificialReviveFlow) return;

        float wakeHealth = GetReviveWakeHealth(player, reason);

        if (needsWakeRecovery)
        {
            try
            {
                CoopManager.WakeKnockedOutPlayer(player, wakeHealth);
            }
            catch { }
        }

        try
        {
            if (player.health != null)
            {
                if (sacrificialReviveFlow)
                {
                    // In the sacrificial flow, health capacity is raised before HP is set.
                    TryRaiseHealthCapacity(player.health, wakeHealth);
                }
                // HP is only raised to the target, never lowered.
                if (player.health.CurrentHP < wakeHealth)
                {
                    player.health.HP = wakeHealth;
                }

                // A gap of more than 0.01 between the resulting HP and the target, after it was
                // set, is logged for extra players as a possible clamp.
                if (sacrificialReviveFlow &&
                    player.playerID >= 2 &&
                    player.health.CurrentHP + 0.01f < wakeHealth)
                {
                    Plugin.Log.LogWarning($"[MP] Sacrificial wake health clamp suspected for playerID={player.playerID}: hp={player.health.CurrentHP:0.00}, target={wakeHealth:0.00} ({reason})");
                }
            }
        }
        catch { }

        player.IsKnockedOut = false;
        EnsureExtraSpawnStateUnlocked(player, reason);
        QueuePostReviveHardReset(player, reason);
        Plugin.Log.LogInfo($"[MP] Cleared downed state for playerID={player.playerID} ({reason})");
    }

    /// <summary>
    /// Applies only to non-lamb players with playerID 1 to 3 while a CoopManager exists. The race
    /// guard is re-armed on every call, but the hard-reset coroutine starts only if the slot is not
    /// already in _postReviveHardResetSlots.
    /// </summary>
    private static void QueuePostReviveHardReset(PlayerFarming player, string reason)
    {
        if (player == null || player.isLamb || player.playerID < 1 || player.playerID >= 4)
        {
            return;
        }
        if (CoopManager.Instance == null)
        {
            return;
        }
        int slot = player.playerID;
        ArmPostReviveRaceGuard(slot);
        if (_postReviveHardResetSlots.Contains(slot))
        {
            return;
        }
        _postReviveHardResetSlots.Add(slot);
        Plugin.Log.LogInfo($"[MP] Queued post-revive hard reset for playerID={slot} ({reason})");
        CoopManager.Instance.StartCoroutine(PostReviveHardResetRoutine(slot, reason));
    }

    /// <summary>
    /// Queues the hard reset for every active, non-lamb player. Each one goes through the same slot
    /// and duplicate checks.
    /// </summary>
    private static void QueuePostReviveHardResetForAll(string reason)
    {
        if (PlayerFarming.players == null) return;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player == null || player.isLamb || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;
            QueuePostReviveHardReset(player, reason);
        }
    }

    /// <summary>
    /// Extends a slot's guard deadline to now plus PostReviveRaceGuardSeconds, but never shortens
    /// it. If the stored deadline is 110 and the new one is 105, 110 is kept. With no entry,
    /// currentUntil is 0, so the new deadline is stored.
    /// </summary>
    private static void ArmPostReviveRaceGuard(int slot)
    {
        if (slot < 1 || slot >= 4) return;
        float until = Time.unscaledTime + PostReviveRaceGuardSeconds;
        if (!_postReviveRaceGuardUntil.TryGetValue(slot, out float currentUntil) || currentUntil <= until)
        {
            _postReviveRaceGuardUntil[slot] = Mathf.Max(currentUntil, until);
        }
    }

    /// <summary>
    /// True for a living player who is not legitimately downed but still shows downed signs. These
    /// signs are a false knocked-out state, a hard-downed state, OutOfControl or CustomAnimation
    /// outside a conversation or letterbox, or an enabled revive interaction.
    /// </summary>
    private static bool IsLikelyStaleDownedPresentation(PlayerFarming player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            // A dead player, a player with no health component, or a failed health read is never
            // treated as a stale presentation.
            if (player.health == null || player.health.CurrentHP <= 0f)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        if (IsLikelyLegitDownedState(player))
        {
            return false;
        }

        if (IsFalseKnockedOutState(player))
        {
            return true;
        }

        try
        {
            if (player.state != null)
            {
                StateMachine.State st = player.state.CURRENT_STATE;
                if (IsHardDownedOrReviveState(st))
                {
                    return true;
                }
                // These two states count as stale only while neither MMConversation nor LetterBox
                // is playing.
                if (st == StateMachine.State.OutOfControl || st == StateMachine.State.CustomAnimation)
                {
                    if (!MMConversation.isPlaying && !LetterBox.IsPlaying)
                    {
                        return true;
                    }
                }
            }
        }
        catch { }

        try
        {
            // An enabled Interaction_CoopRevive is the last signal checked; an exception while
            // finding it is ignored and counts as absent.
            var interaction = player.GetComponent<Interaction_CoopRevive>();
            if (interaction != null && interaction.enabled)
            {
                return true;
            }
        }
        catch { }

        return false;
    }
}
