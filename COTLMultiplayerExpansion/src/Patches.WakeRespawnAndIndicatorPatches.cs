/*
 * Harmony patch bodies that extend the game's knocked-out wake, respawn, indicator and teleporter
 * handling to extra co-op slots. The wake postfixes record the last wake health budget, open a
 * sacrificial revive window and queue respawns. TryAutoRespawnMissingExtraSlots passes a chain of
 * gates, then starts one coroutine that spawns missing slots one at a time; both share the
 * pending-slot set, the desired-slot set, the running flag and unscaled-time throttle stamps. The
 * Lamb's per-frame update drives timed heartbeats, while extra players' updates run a false-downed
 * watchdog and reapply camera membership, colours and indicators. The remaining patches tint and
 * animate indicator icons, widen teleporter stencil arrays and recover after index errors, cap
 * fishing participant counts at two, and wrap fishing and temple altar code in a two-player list
 * scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using Unify;
using Unify.Input;
using DG.Tweening;
using Spine;
using Spine.Unity;
using MMTools;
using Rewired;

namespace COTLMultiplayerExpansion
{
    // ─────────────────────────────────────────────────────────────
    //  HARMONY PATCHES
    // ─────────────────────────────────────────────────────────────
    public static partial class Patches
    {
        // ── CoopManager.WakeAllKnockedOutPlayersWithHealth ────────
        public static void CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix(float wakeUpHealth)
        {
            // Only a positive health is recorded, so a zero or negative call keeps the previous
            // values. The all-players wake always overwrites the sacrificial budget too, while the
            // single-player wake below updates it only when the wake counts as boosted.
            if (wakeUpHealth > 0f)
            {
                _lastObservedWakeHealth = wakeUpHealth;
                _lastObservedSacrificialWakeHealth = wakeUpHealth;
            }

            // The window opens whatever the health value was, and a delayed respawn is queued, so
            // extra slots get another spawn attempt once the engine's revive handling has moved
            // on.
            OpenSacrificialReviveWindow("WakeAllKnockedOutPlayersWithHealth");

            QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayersWithHealth");
        }

        // ── CoopManager.WakeKnockedOutPlayer ──────────────────────
        // This is hit for normal slot revive logic and may also be used by
        // ritual/cutscene flows with boosted revive health.
        public static void CoopManager_WakeKnockedOutPlayer_Postfix(PlayerFarming playerFarming, float wakeUpHealth, PlayerFarming playerWhoIsReviving)
        {
            // Same positive-only rule as the all-players wake, but only the general wake health is
            // stored here; the sacrificial budget is set further down and only for boosted wakes.
            if (wakeUpHealth > 0f)
            {
                _lastObservedWakeHealth = wakeUpHealth;
            }

            // A destroyed or inactive player has nothing to recover, so the rest of the postfix is
            // skipped.
            if (playerFarming == null || playerFarming.gameObject == null || !playerFarming.gameObject.activeInHierarchy)
                return;

            // Players that neither need wake recovery nor sit in a false knocked-out state keep
            // whatever state the game gave them.
            if (!NeedsWakeRecovery(playerFarming) && !IsFalseKnockedOutState(playerFarming))
                return;

            // If reading CurrentHP throws, actualHealth stays 0 and the Max below falls back to
            // the passed wakeUpHealth.
            float actualHealth = 0f;
            try
            {
                if (playerFarming.health != null)
                {
                    actualHealth = playerFarming.health.CurrentHP;
                }
            }
            catch
            {
            }

            // The larger of the requested and actual health is used. Example: wakeUpHealth 2 with
            // CurrentHP already 8 gives reportedWakeHealth 8.
            float reportedWakeHealth = Mathf.Max(wakeUpHealth, actualHealth);
            // A missing reviver alone is not treated as a system wake; it only counts together
            // with the dungeon-and-flow check below.
            bool heuristicNoReviver = playerWhoIsReviving == null;
            bool insideReviveOrCutsceneFlow = false;
            try
            {
                // Any exception in the location or flow query leaves this false, so the wake is
                // then handled as an ordinary revive unless its health passes the threshold.
                insideReviveOrCutsceneFlow =
                    GameManager.IsDungeon(PlayerFarming.Location) && IsReviveOrCutsceneFlowActive();
            }
            catch
            {
            }

            // Example: no reviving player, in a dungeon, with a revive or cutscene flow active,
            // gives true; the same wake outside a dungeon gives false.
            bool detectableSystemWakeSignal = heuristicNoReviver && insideReviveOrCutsceneFlow;

            // Ritual/cutscene revives can arrive with no reviving player or with a
            // boosted health budget. Treat the signal as sacrificial and raise the
            // budget to at least 6 when no reviver is present inside such a flow.
            bool boostedWake = reportedWakeHealth > BoostedWakeHealthThreshold || detectableSystemWakeSignal;

            if (boostedWake)
            {
                float effectiveSacrificialBudget = reportedWakeHealth;
                // The floor of 6 applies only to the system signal; a wake that is boosted only by
                // its health keeps its raw value. Example: reported 3 with the signal gives 6;
                // reported 9 with the signal stays 9.
                if (detectableSystemWakeSignal && effectiveSacrificialBudget < 6f)
                {
                    effectiveSacrificialBudget = 6f;
                }

                // This budget is stored before the window opens, so the window is opened with the
                // raised value already in place.
                _lastObservedSacrificialWakeHealth = effectiveSacrificialBudget;
                // The reason string carries the budget and the reviver's playerID, or "none" when
                // no reviver was passed.
                OpenSacrificialReviveWindow(string.Format(
                    "WakeKnockedOutPlayer(hp={0:0.##},reviver={1})",
                    effectiveSacrificialBudget,
                    playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none"));
                Plugin.Log.LogInfo(string.Format(
                    "[MP] Detected sacrificial/system WakeKnockedOutPlayer health={0:0.##} (raw={1:0.##}, reviver={2}, cutsceneFlow={3}); treating as sacrificial revive flow.",
                    effectiveSacrificialBudget,
                    reportedWakeHealth,
                    playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none",
                    insideReviveOrCutsceneFlow));
            }

            // Reset the revive visuals of the woken player.
            ForceReviveVisualState(playerFarming, "WakeKnockedOutPlayer.Postfix");

            // The visual reset above applies to every player, but slot bookkeeping and respawning
            // apply only to non-Lamb players with playerID 1 to 3.
            if (playerFarming.isLamb ||
                playerFarming.playerID < 1 ||
                playerFarming.playerID >= 4)
                return;

            // A desired slot is spawned by the respawn routine even when its Rewired player has no
            // joystick attached.
            MarkDesiredExtraSlot(playerFarming.playerID, true);
            QueuePostReviveHardReset(playerFarming, "WakeKnockedOutPlayer.Postfix");

            // Clearing the throttle stamp lets the immediate attempt below pass the time check in
            // TryAutoRespawnMissingExtraSlots.
            _nextAutoRespawnAttemptAt = 0f;

            // Respawn this specific slot + any other missing
            TryAutoRespawnMissingExtraSlots("WakeKnockedOutPlayer");
            // The delayed respawn is a second chance for when the immediate attempt is blocked,
            // for example by a pending slot or a busy CoopManager.
            QueueDelayedRespawnAfterRevive("WakeKnockedOutPlayer");
        }

        // ── CoopManager.ResetMainPlayerOnConversationEnd ──────────
        public static void CoopManager_ResetMainPlayerOnConversationEnd_Postfix(bool SetPlayerToIdle, bool ShowHUD)
        {
            // Ending a conversation reuses the delayed respawn path, so slots missing at that
            // point get a spawn attempt afterwards.
            QueueDelayedRespawnAfterRevive("ResetMainPlayerOnConversationEnd");
        }

        /// <summary>
        /// A chain of early returns; only when every gate passes are the missing slots collected
        /// and a single coroutine started. The running flag plus the throttle stamp set just before
        /// the start keep attempts from overlapping.
        /// </summary>
        private static void TryAutoRespawnMissingExtraSlots(string reason)
        {
            // The running flag is checked first, so calls made while a routine is active return at
            // once.
            if (CoopManager.Instance == null || !CoopManager.CoopActive || _autoRespawnRoutineRunning)
                return;

            // During strict startup playback, only startup-originated requests may respawn slots.
            if (_startupExtraRespawnDepth > 0 &&
                (string.IsNullOrEmpty(reason) ||
                 !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)))
            {
                // While the startup depth counter is above zero, any reason that does not start
                // with "CoopManager.Start", including null or empty, is dropped here.
                return;
            }

            // Stale pending entries are pruned first, so only slots still pending after pruning
            // block the attempt.
            PrunePendingSpawnSlots();
            if (_pendingSpawnSlots.Count > 0)
            {
                // The block message is rate-limited to once per 3 seconds of unscaled time, so the
                // heartbeat does not flood the log.
                if (UnityEngine.Time.unscaledTime >= _nextPendingBlockLogAt)
                {
                    _nextPendingBlockLogAt = UnityEngine.Time.unscaledTime + 3f;
                    Plugin.Log.LogInfo("[MP] Auto-respawn blocked by pending slots (" + reason + "): [" +
                        string.Join(",", _pendingSpawnSlots) + "]");
                }
                return;
            }

            // Stops when the manager is busy or locked, the throttle has not elapsed, the Lamb is
            // missing or inactive, a dungeon intro is still protected and the reason is not a
            // startup reason, or the dungeon does not allow this reason.
            if (CoopManager.Instance.IsSpawningOrRemovingPlayer ||
                CoopManager.Instance.LockedAddRemoveCoopPlayer ||
                UnityEngine.Time.unscaledTime < _nextAutoRespawnAttemptAt ||
                PlayerFarming.Instance == null ||
                PlayerFarming.Instance.gameObject == null ||
                !PlayerFarming.Instance.gameObject.activeInHierarchy ||
                (GameManager.IsDungeon(PlayerFarming.Location) &&
                 UnityEngine.Time.unscaledTime < _dungeonIntroProtectUntil &&
                 (string.IsNullOrEmpty(reason) ||
                  !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal))) ||
                (GameManager.IsDungeon(PlayerFarming.Location) &&
                 !IsDungeonAutoRespawnReasonAllowed(reason)))
            {
                return;
            }

            // Allow respawn during boosted/sacrificial ritual flows.
            bool allowDuringReviveFlow =
                IsWakeAllRespawnReason(reason) ||
                IsSacrificialReviveFlowReason(reason);

            if (IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow)
            {
                return;
            }
            if (PlayerFarming.playersCount < 1)
            {
                return;
            }

            // The list is captured once here; the routine rechecks each slot before spawning
            // because state can change during its waits.
            List<int> missingSlots = GetMissingSpawnableExtraSlots();
            if (missingSlots.Count == 0)
                return;

            // Throttle attempts slightly so we don't spam during rapid state changes.
            _nextAutoRespawnAttemptAt = UnityEngine.Time.unscaledTime + 1f;
            // The throttle is set before the coroutine starts, so even a routine that ends quickly
            // leaves at least 1 second before the next attempt.
            CoopManager.Instance.StartCoroutine(AutoRespawnMissingSlotsRoutine(missingSlots, reason));
        }

        /// <summary>
        /// The running flag stops overlapping routines. Throttle-free callers are also blocked
        /// until it clears at the end, or when the next co-op manager starts.
        /// </summary>
        private static IEnumerator AutoRespawnMissingSlotsRoutine(List<int> missingSlots, string reason)
        {
            // Set on the first step of the routine and cleared only after the loop finishes.
            _autoRespawnRoutineRunning = true;
            bool allowDuringReviveFlow =
                IsWakeAllRespawnReason(reason) ||
                IsSacrificialReviveFlowReason(reason);
            // Revive-flow reasons space spawns 0.15 seconds apart; all other reasons use 0.75
            // seconds.
            float interSpawnDelay = allowDuringReviveFlow ? 0.15f : 0.75f;

            // Give the engine a moment to finish revive state transitions.
            yield return new WaitForSeconds(DelayedReviveRespawnInitialDelay);

            // Slots run in list order, and each one waits out the inter-spawn delay before the
            // next is tried.
            foreach (int slot in missingSlots)
            {
                // Leaving co-op stops the whole loop, not just the current slot.
                if (CoopManager.Instance == null || !CoopManager.CoopActive)
                    break;

                // A slot already pending or already present is skipped without any delay.
                if (_pendingSpawnSlots.Contains(slot) || FindActivePlayerBySlot(slot) != null)
                    continue;

                Rewired.Player rwp = RewiredInputManager.GetPlayer(slot);
                // A slot with no joystick is spawned only if it was marked desired, for example by
                // the wake postfix.
                bool hasController = rwp != null &&
                                     rwp.controllers != null &&
                                     rwp.controllers.Joysticks != null &&
                                     rwp.controllers.Joysticks.Count > 0;
                if (!hasController && !_desiredExtraSlots.Contains(slot))
                    continue;

                if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null)
                    continue;

                // Re-checked per slot because a revive or cutscene flow may have started during
                // earlier waits.
                if (IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow)
                    continue;

                // Wait for manager to be free.
                for (float spawnWait = 0f; CoopManager.Instance.IsSpawningOrRemovingPlayer && spawnWait < 10f; spawnWait += 0.1f)
                {
                    // Polls every 0.1 seconds for about 10 seconds in total (100 steps); after
                    // that the spawn goes ahead even if the manager is still busy.
                    yield return new WaitForSeconds(0.1f);
                }

                // Checked again after the wait because another path may have claimed or spawned
                // the slot in the meantime.
                if (_pendingSpawnSlots.Contains(slot) || FindActivePlayerBySlot(slot) != null)
                    continue;

                Plugin.Log.LogInfo("[MP] Auto-respawn (" + reason + "): spawning missing slot " + slot);
                // The slot is marked pending before SpawnCoopPlayer runs, so other triggers treat
                // it as in progress and the gate in TryAutoRespawnMissingExtraSlots blocks while
                // it stays listed.
                _pendingSpawnSlots.Add(slot);
                    bool animateSpawn = false;
                    Plugin.Log.LogInfo("[MP] Auto-respawn spawn mode slot " + slot + ": animated=" + animateSpawn);
                    // The per-slot animation choice is recorded next to the pending entry; this
                    // routine always records false.
                    _pendingSpawnUseAnimation[slot] = animateSpawn;
                    try
                    {
                        CoopManager.Instance.SpawnCoopPlayer(slot, animateSpawn, -1f);
                    }
                    catch (Exception ex)
                    {
                    // On a failed spawn both entries are removed again, so the slot does not block
                    // later attempts and can be retried.
                    _pendingSpawnSlots.Remove(slot);
                    _pendingSpawnUseAnimation.Remove(slot);
                    Plugin.Log.LogWarning($"[MP] Auto-respawn failed for slot {slot}: {ex.GetType().Name}: {ex.Message}");
                }

                // The delay also follows a failed attempt, so failures are spaced like successes.
                yield return new WaitForSeconds(interSpawnDelay);
            }

            _autoRespawnRoutineRunning = false;
            // The finishing routine pushes the next attempt 1.5 seconds out, longer than the 1
            // second set when it started.
            _nextAutoRespawnAttemptAt = UnityEngine.Time.unscaledTime + 1.5f;
        }

        // ── PlayerFarming.Update ─────────────────────────────────
        // Called every frame for every player. Handles:
        //   1. Camera bone → adds extra players to the camera target group so the
        //      camera zooms out to keep all players in view.
        //   2. Coop indicator sync → keeps floating icon color/number correct.
        public static void PlayerFarming_Update_Camera(PlayerFarming __instance)
        {
            // The Lamb's update acts as the heartbeat driver. Each task has its own unscaled-time
            // stamp: dungeon room checks run every frame, false knock-out clearing and controller
            // ownership every 0.5 seconds, race guards every PostReviveRaceGuardPollInterval, and
            // the desired-slot refresh plus auto-respawn every second.
            if (__instance.isLamb)
            {
                if (CoopManager.CoopActive && GameManager.IsDungeon(PlayerFarming.Location))
                {
                    LogDungeonRoomTypeIfChanged();
                    TryQueueDungeonRoomStabilize("LambHeartbeat");
                }

                if (CoopManager.CoopActive && UnityEngine.Time.unscaledTime >= _nextControllerHealHeartbeatAt)
                {
                    _nextControllerHealHeartbeatAt = UnityEngine.Time.unscaledTime + 0.5f;
                    ClearFalseKnockedOutStatesForAll("LambHeartbeat");
                    AggressiveControllerOwnershipHeartbeat("LambHeartbeat");
                }

                if (CoopManager.CoopActive && UnityEngine.Time.unscaledTime >= _nextPostReviveRaceGuardHeartbeatAt)
                {
                    _nextPostReviveRaceGuardHeartbeatAt = UnityEngine.Time.unscaledTime + PostReviveRaceGuardPollInterval;
                    ProcessPostReviveRaceGuards("LambHeartbeat");
                }

                if (CoopManager.CoopActive && UnityEngine.Time.unscaledTime >= _nextAutoRespawnHeartbeatAt)
                {
                    _nextAutoRespawnHeartbeatAt = UnityEngine.Time.unscaledTime + 1f;
                    // The desired slots are refreshed right before the attempt, so the routine's
                    // desired-slot check works on the current set.
                    RefreshDesiredExtraSlotsFromActivePlayers();
                    TryAutoRespawnMissingExtraSlots("LambHeartbeat");
                }

                return;      // Lamb's camera bone is already registered by the game.
            }

            int pid = __instance.playerID;
            // Only players with playerID 2 and up whose GameObject is active get the watchdog,
            // camera and colour handling below.
            if (pid < 2 || !__instance.gameObject.activeSelf) return;
            if (GameManager.GetInstance() == null) return;

            if (CoopManager.CoopActive)
            {
                float watchdogAt;
                // A slot with no stored stamp uses 0, so its first watchdog check runs on the
                // first frame.
                if (!_nextExtraFalseDownedWatchdogAt.TryGetValue(pid, out watchdogAt))
                {
                    watchdogAt = 0f;
                }
                if (UnityEngine.Time.unscaledTime >= watchdogAt)
                {
                    bool falseDowned = IsFalseDownedVisualStateForExtra(__instance);
                    // A false-downed player gets a visual reset, a snap to awake idle and a queued
                    // hard reset in that order, and is checked again after 0.75 seconds; a healthy
                    // one is checked again after DelayedReviveRespawnPollInterval.
                    if (falseDowned)
                    {
                        _nextExtraFalseDownedWatchdogAt[pid] = UnityEngine.Time.unscaledTime + 0.75f;
                        ForceReviveVisualState(__instance, string.Format("PlayerUpdate.Watchdog(slot={0})", pid));
                        SnapSpawnedPlayerToAwakeIdle(__instance, string.Format("PlayerUpdate.Watchdog(slot={0})", pid));
                        QueuePostReviveHardReset(__instance, string.Format("PlayerUpdate.Watchdog(slot={0})", pid));
                        Plugin.Log.LogWarning(string.Format(
                            "[MP] Watchdog cleared false downed state for playerID={0} (HP={1:0.00})",
                            pid,
                            __instance.health.CurrentHP));
                    }
                    else
                    {
                        _nextExtraFalseDownedWatchdogAt[pid] = UnityEngine.Time.unscaledTime + DelayedReviveRespawnPollInterval;
                    }
                }
            }

            // ── Camera ────────────────────────────────────────────
            if (!LetterBox.IsPlaying && !MMConversation.isPlaying &&
                !GameManager.GetInstance().CameraContains(__instance.CameraBone))
            {
                // The camera bone is added only when it is missing and no letterbox or
                // conversation is playing, so cutscene camera control is left alone.
                GameManager.GetInstance().AddToCamera(__instance.CameraBone, 0.1f);
            }

            // ── Coop indicator sync ───────────────────────────────
            if (pid >= Plugin.IndicatorColors.Length) return;

            // The shown number is one-based: playerID 2 displays "3".
            Color  col    = Plugin.IndicatorColors[pid];
            string numStr = (pid + 1).ToString();
            HUD_Hearts localHearts = __instance.hudHearts;
            // Hearts whose playerFarming is another player are dropped, so the faith ammo sync and
            // icon tints below touch only this player's own HUD.
            if (localHearts != null && localHearts.playerFarming != __instance)
            {
                localHearts = null;
            }

            if (localHearts != null)
            {
                SyncFaithAmmoForOwner(__instance, localHearts, "PlayerUpdateSync", forceReinit: false);
            }

            // ApplyIndicator runs even when no owned hearts were found.
            ApplyIndicator(__instance, pid);

            // Halo sprite color — authoritative check every frame, same as indicator/Spine
            var haloSR = FindHaloSR(__instance, pid);
            if (haloSR != null)
            {
                Sprite haloSpr = GetHaloSprite(pid);
                // The halo sprite is swapped only when it differs, but its colour is reset to
                // white every frame.
                if (haloSpr != null && haloSR.sprite != haloSpr)
                    haloSR.sprite = haloSpr;
                haloSR.color = Color.white;
            }

            // hudHearts is assigned the moment the player is instantiated (before Awake),
            // so coopIndicatorIcon may not exist yet on the very first Update.
            // ApplyIndicator handles discovery/registration; here we only need to guard null.
            if (localHearts != null && localHearts.coopIndicatorIcon != null)
            {
                CoopIndicatorIcon icon = localHearts.coopIndicatorIcon;
                if (icon.GoatImage != null) icon.GoatImage.color = col;
                if (icon.UserName != null) icon.UserName.text = numStr;
            }

            // Goat body tint (runtime Spine override, wins over prefab MaterialPropertyBlock)
            if (pid < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(__instance) &&
                __instance.Spine != null && __instance.Spine.skeleton != null)
            {
                // The body colour is written every frame, alpha included, unless the custom Spine
                // colour is kept; the indicator skeletons below get RGB only and keep their alpha.
                __instance.Spine.skeleton.R = Plugin.GoatColors[pid].r;
                __instance.Spine.skeleton.G = Plugin.GoatColors[pid].g;
                __instance.Spine.skeleton.B = Plugin.GoatColors[pid].b;
                __instance.Spine.skeleton.A = Plugin.GoatColors[pid].a;
            }

            // Tint floating indicator skeleton graphics
            if (__instance.CoopIndicatorGoat != null)
            {
                foreach (SkeletonGraphic sg in
                         __instance.CoopIndicatorGoat.GetComponentsInChildren<SkeletonGraphic>(true))
                {
                    if (sg.Skeleton != null)
                    {
                        sg.Skeleton.R = col.r;
                        sg.Skeleton.G = col.g;
                        sg.Skeleton.B = col.b;
                    }
                }
            }

            // Tint faith ammo indicator icons
            if (localHearts != null && localHearts.faithAmmo != null)
            {
                // Every descendant of faithAmmo, inactive ones included, is scanned, and only
                // objects whose names start with "CoopIndicatorIcon" are tinted.
                foreach (Transform t in localHearts.faithAmmo.GetComponentsInChildren<Transform>(true))
                {
                    if (!t.gameObject.name.StartsWith("CoopIndicatorIcon")) continue;
                    foreach (SkeletonGraphic sg in t.GetComponentsInChildren<SkeletonGraphic>(true))
                    {
                        if (sg.Skeleton != null)
                        {
                            sg.Skeleton.R = col.r;
                            sg.Skeleton.G = col.g;
                            sg.Skeleton.B = col.b;
                        }
                    }
                }
            }

        }

        // ==================================================================
        //  KEYBOARD OWNERSHIP ENFORCEMENT
        //    P0 = Lamb = Keyboard + Mouse
        //    P1–P3 never own the keyboard or mouse
        // ==================================================================
        private static void EnforceKeyboardOwnership()
        {
            // The keyboard and mouse are removed from Rewired players 1 to 3 before player 0 is
            // given them, and the has-flags are set whether or not a device exists.
            var kb    = ReInput.controllers.Keyboard;
            var mouse = ReInput.controllers.Mouse;

            // P1–P3 never touch the keyboard or mouse
            for (int i = 1; i < 4; i++)
            {
                var p = RewiredInputManager.GetPlayer(i);
                if (p == null) continue;

                if (kb    != null) p.controllers.RemoveController(kb);
                if (mouse != null) p.controllers.RemoveController(mouse);
                p.controllers.hasKeyboard = false;
                p.controllers.hasMouse    = false;
            }

            // P0 always has keyboard + mouse
            var p0 = RewiredInputManager.GetPlayer(0);
            if (p0 != null)
            {
                if (kb != null && !p0.controllers.ContainsController(kb))
                    p0.controllers.AddController(kb,    true);
                if (mouse != null && !p0.controllers.ContainsController(mouse))
                    p0.controllers.AddController(mouse, true);
                p0.controllers.hasKeyboard = true;
                p0.controllers.hasMouse    = true;
            }
        }

        // ==================================================================
        //  DAMAGE INDICATOR
        // ==================================================================

        private static bool ShouldAnimateIndicatorOnDamage(CoopIndicatorIcon icon)
        {
            // A missing reflected field, a read that throws, or a non-bool value all default to
            // animating.
            if (icon == null) return false;
            if (_coopIndicatorAnimateOnDamagedField == null) return true;
            try
            {
                object value = _coopIndicatorAnimateOnDamagedField.GetValue(icon);
                if (value is bool)
                    return (bool)value;
            }
            catch
            {
            }
            return true;
        }

        private static CoopIndicatorIcon ResolveCanonicalIndicatorIcon(PlayerFarming owner)
        {
            if (owner == null) return null;
            // The owner's own hearts icon is used when present; otherwise the list scan accepts
            // only the owner itself, so the result is null when the owner has no icon.
            if (owner.hudHearts != null && owner.hudHearts.coopIndicatorIcon != null)
                return owner.hudHearts.coopIndicatorIcon;

            var players = PlayerFarming.players;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerFarming candidate = players[i];
                if (candidate == null) continue;
                if (candidate != owner) continue;
                if (candidate.hudHearts != null && candidate.hudHearts.coopIndicatorIcon != null)
                    return candidate.hudHearts.coopIndicatorIcon;
            }
            return null;
        }

        private static void AnimateIndicatorDamageSingle(CoopIndicatorIcon icon)
        {
            if (icon == null || !ShouldAnimateIndicatorOnDamage(icon)) return;

            // Running tweens are killed first so a repeated hit restarts the flash and bounce
            // instead of stacking them.
            try { icon.transform.DOKill(false); } catch { }

            if (icon.isLambIcon)
            {
                if (icon.LambImage != null)
                {
                    try { icon.LambImage.DOKill(false); } catch { }
                    // The icon flashes pure red and tweens back to white over 0.5 seconds; this
                    // colour tween follows scaled time.
                    icon.LambImage.color = new Color(1f, 0f, 0f);
                    DOTween.To(
                        () => icon.LambImage.color,
                        c => icon.LambImage.color = c,
                        new Color(1f, 1f, 1f),
                        0.5f);
                }
            }
            else
            {
                if (icon.GoatImage != null)
                {
                    try { icon.GoatImage.DOKill(false); } catch { }
                    icon.GoatImage.color = new Color(1f, 0f, 0f);
                    DOTween.To(
                        () => icon.GoatImage.color,
                        c => icon.GoatImage.color = c,
                        new Color(1f, 1f, 1f),
                        0.5f);
                }
            }

            // The scale jumps to 1.5 and eases back to 1 over 0.25 seconds with OutBack;
            // SetUpdate(true) runs the bounce on unscaled time.
            icon.transform.localScale = Vector3.one * 1.5f;
            var scaleTween = icon.transform.DOScale(Vector3.one, 0.25f);
            if (scaleTween != null)
            {
                scaleTween.SetEase(Ease.OutBack);
                scaleTween.SetUpdate(true);
            }
        }

        /// <summary>
        /// Harmony runs the original when a prefix returns true. With a resolved icon, only that
        /// icon animates and the original is skipped.
        /// </summary>
        public static bool CoopIndicatorIcon_AnimateDamageOnIcons_Prefix(PlayerFarming playerFarming)
        {
            if (playerFarming == null)
                return true;

            CoopIndicatorIcon canonicalIcon = ResolveCanonicalIndicatorIcon(playerFarming);
            if (canonicalIcon == null)
            {
                int ownerSlot = playerFarming.playerID;
                // The HashSet Add fails for a slot already logged, so each slot warns once.
                if (_missingDamageIconLogs.Add(ownerSlot))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[MP] Damage icon unresolved for playerID={0}; suppressing shared bounce fallback",
                        ownerSlot));
                }
                // With no icon, the original still runs for non-Lamb players but is skipped for
                // the Lamb.
                return !playerFarming.isLamb;
            }

            AnimateIndicatorDamageSingle(canonicalIcon);
            return false;
        }

        // ==================================================================
        //  INDICATOR COLOR FIXES
        //  1. SetUsername_Postfix — fires whenever the game sets the floating
        //     username number; re-applies our player color on top of it.
        //  2. RefreshPlayersCount_Postfix — fires when
        //     players count changes (join/leave/respawn); re-applies goat body
        //     tint and indicator for every co-op player.
        // ==================================================================

        public static void SetUsername_Postfix(CoopIndicatorIcon __instance, int playernumber)
        {
            // The owner is found by matching icon references; icons with no owner, or with
            // playerID below 2 or beyond the colour table, keep what the game set.
            PlayerFarming owner = null;
            foreach (var p in PlayerFarming.players)
                if (p.hudHearts != null && p.hudHearts.coopIndicatorIcon == __instance) { owner = p; break; }
            if (owner == null) return;

            int pid = owner.playerID;
            if (pid < 2 || pid >= Plugin.IndicatorColors.Length) return;

            Color  col    = Plugin.IndicatorColors[pid];
            // This overwrites the game's number with the one-based slot number; playerID 3 shows
            // "4".
            string numStr = (pid + 1).ToString();
            if (__instance.GoatImage != null) __instance.GoatImage.color = col;
            if (__instance.UserName  != null) __instance.UserName.text   = numStr;
            ApplyIndicator(owner, pid);
        }

        public static void RefreshPlayersCount_Postfix()
        {
            // The loop starts at list index 2 and also skips players whose playerID is below 2, so
            // both position and ID must qualify.
            for (int idx = 2; idx < PlayerFarming.players.Count; idx++)
            {
                PlayerFarming player = PlayerFarming.players[idx];
                if (player == null) continue;
                int playerSlot = player.playerID;
                if (playerSlot < 2) continue;

                if (playerSlot < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(player) &&
                    player.Spine != null && player.Spine.skeleton != null)
                {
                    player.Spine.skeleton.R = Plugin.GoatColors[playerSlot].r;
                    player.Spine.skeleton.G = Plugin.GoatColors[playerSlot].g;
                    player.Spine.skeleton.B = Plugin.GoatColors[playerSlot].b;
                    player.Spine.skeleton.A = Plugin.GoatColors[playerSlot].a;
                }
                ApplyIndicator(player, playerSlot);
            }
        }

        private static int ResolveTeleporterSlot(PlayerFarming playerFarming)
        {
            if (playerFarming == null)
                return -1;

            // The Lamb maps to 0; others use playerID, then list index, if inside the offset
            // table, else -1. Example: a table of 4 and playerID 5 at list index 3 gives 3.
            int slot = playerFarming.isLamb ? 0 : playerFarming.playerID;
            if (slot >= 0 && slot < _teleporterOffsets.Length)
                return slot;

            int index = PlayerFarming.players.IndexOf(playerFarming);
            if (index >= 0 && index < _teleporterOffsets.Length)
                return index;

            return -1;
        }

        public static bool TeleporterAnimEvent_Prefix(Interaction_BaseTeleporter __instance, TrackEntry trackEntry, Spine.Event e)
        {
            // Events with no data pass straight through; in every case the prefix returns true, so
            // its only effect is widening the stencil array.
            if (e == null || e.Data == null)
                return true;

            EnsureTeleporterStencilCapacity(__instance);
            return true;
        }

        public static Exception TeleporterAnimEvent_Finalizer(Exception __exception, Interaction_BaseTeleporter __instance)
        {
            // A Harmony finalizer returns the exception to rethrow or null to swallow it; only
            // IndexOutOfRangeException is swallowed here, after the array is widened and player
            // state recovered.
            if (__exception == null)
                return null;

            if (!(__exception is IndexOutOfRangeException))
                return __exception;

            EnsureTeleporterStencilCapacity(__instance);
            RecoverTeleporterPlayerState("[MP] Recovered teleporter player state after stencil bounds exception");
            return null;
        }

        private static void EnsureTeleporterStencilCapacity(Interaction_BaseTeleporter teleporter)
        {
            if (teleporter == null || _teleporterStencilField == null)
                return;

            Material[] stencils = _teleporterStencilField.GetValue(teleporter) as Material[];
            if (stencils == null || stencils.Length == 0)
                return;

            // The required size is the largest of 4, the players list count and playersCount.
            // Example: 5 listed players need 5 entries.
            int requiredCount = 4;
            if (PlayerFarming.players != null)
                requiredCount = Mathf.Max(requiredCount, PlayerFarming.players.Count);
            requiredCount = Mathf.Max(requiredCount, PlayerFarming.playersCount);

            if (stencils.Length >= requiredCount)
                return;

            // Extra indices reuse the last existing material reference. Example: 2 materials and 4
            // required give [m0, m1, m1, m1].
            Material[] expanded = new Material[requiredCount];
            for (int i = 0; i < expanded.Length; i++)
                expanded[i] = stencils[Mathf.Clamp(i, 0, stencils.Length - 1)];

            _teleporterStencilField.SetValue(teleporter, expanded);
            Plugin.Log.LogInfo(string.Format(
                "[MP] Expanded PlayerStencilRT to {0} for teleporter safety",
                expanded.Length));
        }

        private static void RecoverTeleporterPlayerState(string reason)
        {
            if (PlayerFarming.players == null)
                return;

            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null)
                    continue;

                // Each player is recovered inside its own try, so one failure does not stop the
                // rest; the warning is logged once after the loop.
                try
                {
                    if (player.Spine != null)
                    {
                        // Clearing the material overrides, turning the renderer back on and
                        // unlocking state changes undo what the interrupted teleporter sequence
                        // may have left set.
                        player.Spine.CustomMaterialOverride?.Clear();
                        MeshRenderer renderer = player.Spine.GetComponent<MeshRenderer>();
                        if (renderer != null)
                            renderer.enabled = true;
                    }

                    if (player.state != null)
                        player.state.LockStateChanges = false;
                }
                catch
                {
                }
            }

            Plugin.Log.LogWarning(reason);
        }

        public static IEnumerable<CodeInstruction> FishingTwoPlayerCount_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Both swaps keep the stack shape: the list getter took a list and pushed an int, as
            // does GetFishingParticipantCount; the static field load pushed an int, as does
            // GetFishingParticipantStaticCount. No swap happens if any reflection lookup fails.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            MethodInfo countGetter = AccessTools.PropertyGetter(typeof(List<PlayerFarming>), "Count");
            MethodInfo helper = AccessTools.Method(typeof(Patches), "GetFishingParticipantCount");
            FieldInfo staticCountField = AccessTools.Field(typeof(PlayerFarming), "playersCount");
            MethodInfo staticHelper = AccessTools.Method(typeof(Patches), "GetFishingParticipantStaticCount");

            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];

                if (countGetter != null && helper != null && instruction.Calls(countGetter))
                {
                    code[i] = new CodeInstruction(OpCodes.Call, helper);
                    continue;
                }

                if (staticCountField != null && staticHelper != null &&
                    instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, staticCountField))
                {
                    code[i] = new CodeInstruction(OpCodes.Call, staticHelper);
                }
            }

            return code;
        }

        public static int GetFishingParticipantCount(List<PlayerFarming> players)
        {
            if (players == null)
                return 0;

            // Example: 4 players give 2, 1 player gives 1, a null list gives 0.
            return Mathf.Min(players.Count, 2);
        }

        public static int GetFishingParticipantStaticCount()
        {
            // The larger of the two counts is capped at 2. Example: playersCount 3 and list count
            // 4 give 2; both 1 give 1.
            int count = PlayerFarming.playersCount;
            if (PlayerFarming.players != null)
                count = Mathf.Max(count, PlayerFarming.players.Count);
            return Mathf.Min(count, 2);
        }

        public static void FishingTwoPlayerScope_Prefix()
        {
            BeginTwoPlayerListScope("fishing");
        }

        /// <summary>
        /// The finalizer runs whether or not the original threw, so the scope always ends; what
        /// happens to the exception is left to FishingBounds_Finalizer.
        /// </summary>
        public static Exception FishingTwoPlayerScope_Finalizer(Exception __exception)
        {
            EndTwoPlayerListScope();
            return FishingBounds_Finalizer(__exception);
        }

        public static void TempleAltarTwoPlayerScope_Prefix()
        {
            BeginTwoPlayerListScope("temple altar");
        }

        public static Exception TempleAltarTwoPlayerScope_Finalizer(Exception __exception)
        {
            // The scope ends first; then any exception from the temple altar code is logged and
            // swallowed instead of rethrown.
            EndTwoPlayerListScope();
            if (__exception == null)
                return null;

            Plugin.Log.LogWarning($"[MP] Suppressed temple altar presentation exception: {__exception.GetType().Name}: {__exception.Message}");
            return null;
        }
    }

    // End of Patches
}
