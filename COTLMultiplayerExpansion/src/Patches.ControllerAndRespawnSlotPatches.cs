/*
 * Keeps the extra co-op players working: it draws off-screen markers for each non-lead player,
 * keeps Rewired joysticks bound to the slots that should have them, tracks which extra slots (2
 * and 3) should exist or are being spawned, and re-runs respawn passes after revives. The methods
 * share static state: _desiredExtraSlots records slots that ought to have a player,
 * _pendingSpawnSlots with _pendingSpawnFirstSeenAt tracks spawns in flight and when they were
 * first seen stuck, and _warnedOrphanSlotObjects limits warnings to one per slot. Controller
 * refreshes and the controller heartbeat both end the same way: update desired slots, try an
 * auto-respawn, then run the throttled rumble check. The delayed revive coroutine polls pruning,
 * missing-slot detection and revive or cutscene gating until nothing is missing or a deadline
 * passes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Lamb.UI.DeathScreen;
using Lamb.UI.PauseMenu;
using MMTools;
using Rewired;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using Unify;
using Unify.Input;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Returns the halo sprite for a slot, loading the PNG named in _haloSpriteNames from the
        /// plugin DLL's folder on first use and caching it. A slot with no name, a missing file, a
        /// null texture or a thrown exception gives null, and nothing is cached, so later calls
        /// check the disk again. The cache check also tests for null, which in Unity is true for a
        /// destroyed sprite, so a destroyed sprite is rebuilt.
        /// </summary>
        private static Sprite GetHaloSprite(int slot)
        {
            if (_cachedHaloSprites.TryGetValue(slot, out var cached) && cached != null) return cached;
            if (!_haloSpriteNames.TryGetValue(slot, out var fileName)) return null;

            string dllDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string path = Path.Combine(dllDir, fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[MP] Halo PNG not found: " + path);
                return null;
            }

            try
            {
                Texture2D tex = LoadPNG(path);
                if (tex == null) return null;
                // At 100 pixels per unit with a centre pivot, a 200x200 texture gives a sprite 2
                // world units wide, centred on its transform.
                float ppu = 100f;
                Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), ppu);
                _cachedHaloSprites[slot] = s;
                Plugin.Log.LogInfo($"[MP] Loaded halo sprite: {fileName} {tex.width}x{tex.height} ppu={ppu}");
                return s;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MP] Failed to load halo PNG " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Drives the off-screen markers with the HUD_Manager instance handed in by Harmony. The
        /// vanilla second-player marker is replaced by cloned markers, one per non-lead player,
        /// each tinted with the matching IndicatorColors entry. Clones are made lazily and reused
        /// on every later call.
        /// </summary>
        public static void HUD_Update(HUD_Manager __instance)
        {
            // With fewer than three players the vanilla P2 marker is left alone and the clones are hidden.
            if (PlayerFarming.playersCount < 3)
            {
                if (_p2Widget != null) _p2Widget.gameObject.SetActive(false);
                if (_p3Widget != null) _p3Widget.gameObject.SetActive(false);
                if (_p4Widget != null) _p4Widget.gameObject.SetActive(false);
                return;
            }
            // During letterbox playback the markers keep whatever visibility they had on the last
            // call.
            if (LetterBox.IsPlaying) return;

            // The private fields are looked up by name on every call. If either field or its value
            // is missing, the method returns without hiding the vanilla marker or updating the
            // clones.
            FieldInfo fieldP2Widget = typeof(HUD_Manager).GetField("_playerTwoWidget", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo fieldP2Arrow = typeof(HUD_Manager).GetField("_playerTwoArrow", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldP2Widget == null || fieldP2Arrow == null) return;

            Image playerTwoWidget = fieldP2Widget.GetValue(__instance) as Image;
            RectTransform playerTwoArrow = fieldP2Arrow.GetValue(__instance) as RectTransform;
            if (playerTwoWidget == null || playerTwoArrow == null) return;

            // The vanilla marker is hidden on every call, so only the clones show once three or
            // more players are present.
            playerTwoWidget.gameObject.SetActive(false);

            // Create clones for the extra player markers once
            if (_p2Widget == null)
            {
                _p2Widget = UnityEngine.Object.Instantiate(playerTwoWidget, playerTwoWidget.transform.parent);
                _p2Arrow = UnityEngine.Object.Instantiate(playerTwoArrow, playerTwoArrow.transform.parent);
                _p2Widget.color = Plugin.IndicatorColors[1];
                _p2Widget.gameObject.SetActive(false);
            }
            if (_p3Widget == null)
            {
                _p3Widget = UnityEngine.Object.Instantiate(playerTwoWidget, playerTwoWidget.transform.parent);
                _p3Arrow = UnityEngine.Object.Instantiate(playerTwoArrow, playerTwoArrow.transform.parent);
                _p3Widget.color = Plugin.IndicatorColors[2];
                _p3Widget.gameObject.SetActive(false);
            }
            // The fourth marker is made only once a fourth player exists. If the count later falls
            // back to three, the clone is still updated, and UpdateExtraPlayerWidget hides it
            // because no player has playerID 3.
            if (_p4Widget == null && PlayerFarming.playersCount >= 4)
            {
                _p4Widget = UnityEngine.Object.Instantiate(playerTwoWidget, playerTwoWidget.transform.parent);
                _p4Arrow = UnityEngine.Object.Instantiate(playerTwoArrow, playerTwoArrow.transform.parent);
                _p4Widget.color = Plugin.IndicatorColors[3];
                _p4Widget.gameObject.SetActive(false);
            }

            UpdateExtraPlayerWidget(_p2Widget, _p2Arrow, 1); // P2 = index 1
            UpdateExtraPlayerWidget(_p3Widget, _p3Arrow, 2); // P3 = index 2
            UpdateExtraPlayerWidget(_p4Widget, _p4Arrow, 3); // P4 = index 3
        }

        /// <summary>
        /// Shows and positions one marker for the player whose playerID equals the slot, and hides
        /// it when no such player exists. A player counts as off-screen when it is behind the
        /// camera, outside the screen rectangle, or more than 15 units from PlayerFarming.Instance.
        /// In the last case the marker shows even though the player is visible.
        /// </summary>
        private static void UpdateExtraPlayerWidget(Image widget, RectTransform arrow, int slot)
        {
            if (widget == null || arrow == null) return;

            PlayerFarming player = null;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p != null && p.playerID == slot) { player = p; break; }
            }
            if (player == null)
            {
                widget.gameObject.SetActive(false);
                return;
            }

            Vector3 screenPos = CameraManager.instance.CameraRef.WorldToScreenPoint(player.transform.position);
            bool offscreen = screenPos.z < 0f || screenPos.x < 0f || screenPos.x > Screen.width || screenPos.y < 0f || screenPos.y > Screen.height;
            if (!offscreen && PlayerFarming.Instance != null && Vector3.Distance(PlayerFarming.Instance.transform.position, player.transform.position) > 15f)
                offscreen = true;

            widget.gameObject.SetActive(offscreen);
            if (offscreen)
            {
                // A point behind the camera projects mirrored, so it is flipped through the screen
                // centre to make the marker sit on the side the player is really on.
                if (screenPos.z < 0f)
                {
                    screenPos.x = Screen.width - screenPos.x;
                    screenPos.y = Screen.height - screenPos.y;
                }
                // The marker is clamped 60 pixels inside the screen edges. On a 1920x1080 screen,
                // a point at (2500, 500) lands at (1860, 500).
                int borderPad = 60;
                widget.rectTransform.position = new Vector3(
                    Mathf.Clamp(screenPos.x, borderPad, Screen.width - borderPad),
                    Mathf.Clamp(screenPos.y, borderPad, Screen.height - borderPad), 0f);
                // The arrow's up vector is set to the direction from the projected target point to
                // the arrow's own position.
                arrow.up = arrow.transform.position - screenPos;

                if (PlayerFarming.Instance != null)
                {
                    float dist = Vector3.Distance(PlayerFarming.Instance.transform.position, player.transform.position);
                    // The marker shrinks with distance from the lead player, from full size at 0
                    // down to half size at 30 units. At 15 units the scale is Lerp(1, 0.5, 0.5) =
                    // 0.75, and anything beyond 30 stays at 0.5.
                    float scale = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(dist / 30f));
                    widget.rectTransform.localScale = Vector3.one * scale;
                }
            }
        }

        /// <summary>
        /// Detaches CoopManager's private static user-changed and gamepad-changed handlers from
        /// Unify.UserHelper's multicast delegates. A new delegate built from the same static method
        /// compares equal to the subscribed one, so Delegate.Remove drops it. If the handler was
        /// never subscribed, the delegate is returned unchanged.
        /// </summary>
        private static void UnhookVanillaCoopDelegates()
        {
            MethodInfo methodRemove = typeof(CoopManager).GetMethod("OnPlayerUserChanged", BindingFlags.Static | BindingFlags.NonPublic);
            if (methodRemove != null)
            {
                // With throwOnBindFailure set to false, a signature mismatch yields null instead
                // of an exception, and that handler is left attached.
                Unify.UserHelper.PlayerUserChangedDelegate delegateRemove = Delegate.CreateDelegate(typeof(Unify.UserHelper.PlayerUserChangedDelegate), methodRemove, false) as Unify.UserHelper.PlayerUserChangedDelegate;
                if (delegateRemove != null)
                {
                    Unify.UserHelper.OnPlayerUserChanged = (Unify.UserHelper.PlayerUserChangedDelegate)Delegate.Remove(Unify.UserHelper.OnPlayerUserChanged, delegateRemove);
                }
            }
            MethodInfo methodRemoveGp = typeof(CoopManager).GetMethod("OnPlayerGamePadChanged", BindingFlags.Static | BindingFlags.NonPublic);
            if (methodRemoveGp != null)
            {
                Unify.UserHelper.PlayerGamePadChangedDelegate delegateRemoveGp = Delegate.CreateDelegate(typeof(Unify.UserHelper.PlayerGamePadChangedDelegate), methodRemoveGp, false) as Unify.UserHelper.PlayerGamePadChangedDelegate;
                if (delegateRemoveGp != null)
                {
                    Unify.UserHelper.OnPlayerGamePadChanged = (Unify.UserHelper.PlayerGamePadChangedDelegate)Delegate.Remove(Unify.UserHelper.OnPlayerGamePadChanged, delegateRemoveGp);
                }
            }
        }

        /// <summary>
        /// Rebinds every active PlayerFarming to its Rewired player after keyboard ownership has
        /// been enforced. The Lamb always uses Rewired player 0 and every other player uses its
        /// playerID, so keyboard ownership must be settled first for canUseKeyboard to read
        /// correctly.
        /// </summary>
        public static void RefreshCoopPlayerRewired()
        {
            EnforceKeyboardOwnership();

            if (ReInput.controllers == null) return;
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null || !player.gameObject.activeSelf) continue;

                int rewiredId = player.isLamb ? 0 : player.playerID;
                Rewired.Player rPlayer = RewiredInputManager.GetPlayer(rewiredId);
                if (rPlayer != null)
                {
                    player.rewiredPlayer = rPlayer;
                    player.canUseKeyboard = rPlayer.controllers.hasKeyboard;
                }
            }

            RefreshDesiredExtraSlotsFromActivePlayers();
            TryAutoRespawnMissingExtraSlots("RefreshCoopPlayerRewired");
            StopOrphanedRumbleHeartbeat("RefreshCoopPlayerRewired");
        }

        /// <summary>
        /// Only slots 2 and 3 are tracked; any other slot, including the vanilla second player at
        /// 1, is ignored.
        /// </summary>
        private static void MarkDesiredExtraSlot(int slot, bool desired)
        {
            if (slot < 2 || slot >= 4) return;
            if (desired) _desiredExtraSlots.Add(slot);
            else _desiredExtraSlots.Remove(slot);
        }

        /// <summary>
        /// When co-op is off, every desired slot is forgotten. Otherwise this pass only adds slots
        /// for active non-Lamb players and never removes one, so a slot stays desired after its
        /// player disappears.
        /// </summary>
        private static void RefreshDesiredExtraSlotsFromActivePlayers()
        {
            if (!CoopManager.CoopActive)
            {
                _desiredExtraSlots.Clear();
                return;
            }

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.isLamb) continue;
                if (!player.gameObject.activeSelf) continue;
                MarkDesiredExtraSlot(player.playerID, true);
            }
        }

        /// <summary>
        /// Keeps the pending-spawn bookkeeping consistent and expires spawns that never complete.
        /// It first drops entries outside slots 2 and 3, then drops timestamps for slots no longer
        /// pending. Each remaining slot is cleared once its player is active. While a spawn or
        /// remove is running, the slot's timestamp is reset. Otherwise the slot is timed from the
        /// first call that saw it stuck.
        /// </summary>
        private static void PrunePendingSpawnSlots()
        {
            if (_pendingSpawnSlots.Count > 0)
            {
                _pendingSpawnSlots.RemoveWhere(slot => slot < 2 || slot >= 4);
            }
            if (_pendingSpawnUseAnimation.Count > 0)
            {
                // Keys are collected first and removed after the loop, because changing a
                // Dictionary while enumerating it throws.
                List<int> remove = null;
                foreach (int key in _pendingSpawnUseAnimation.Keys)
                {
                    if (key >= 2 && key < 4) continue;
                    if (remove == null) remove = new List<int>();
                    remove.Add(key);
                }
                if (remove != null)
                {
                    foreach (int slot in remove) _pendingSpawnUseAnimation.Remove(slot);
                }
            }

            // Drop watchdog entries for slots that are no longer pending to keep memory bounded.
            if (_pendingSpawnFirstSeenAt.Count > 0)
            {
                List<int> removeMeta = null;
                foreach (int key in _pendingSpawnFirstSeenAt.Keys)
                {
                    if (_pendingSpawnSlots.Contains(key)) continue;
                    if (removeMeta == null) removeMeta = new List<int>();
                    removeMeta.Add(key);
                }
                if (removeMeta != null)
                {
                    foreach (int slot in removeMeta) _pendingSpawnFirstSeenAt.Remove(slot);
                }
            }

            if (_pendingSpawnSlots.Count == 0)
            {
                return;
            }

            // The spawning flag and the clock are read once, so every slot in this pass is judged
            // against the same state.
            bool spawnStillInProgress = CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer;
            float now = Time.unscaledTime;

            List<int> clearedSpawns = null;
            List<int> staleSpawns = null;
            foreach (int slot in _pendingSpawnSlots)
            {
                bool activePlayerReady = FindActivePlayerBySlot(slot) != null;
                bool slotPlayerObjectActive = CoopManager.AllPlayerGameObjects != null
                    && slot < CoopManager.AllPlayerGameObjects.Length
                    && CoopManager.AllPlayerGameObjects[slot] != null
                    && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy;

                if (activePlayerReady)
                {
                    if (clearedSpawns == null) clearedSpawns = new List<int>();
                    clearedSpawns.Add(slot);
                    continue;
                }

                if (spawnStillInProgress)
                {
                    _pendingSpawnFirstSeenAt.Remove(slot);
                    continue;
                }

                // A stuck slot is only timestamped on this call and can expire no earlier than a
                // later call.
                if (!_pendingSpawnFirstSeenAt.TryGetValue(slot, out float firstSeenAt))
                {
                    _pendingSpawnFirstSeenAt[slot] = now;
                    continue;
                }

                // For example, a slot first seen stuck at t=100 with no active slot object
                // survives until t=112. If its object was active, it would expire at t=106.
                float age = now - firstSeenAt;
                // Even when the player object exists but Farming isn't ready, waiting too long means something broke.
                float staleThreshold = slotPlayerObjectActive ? 6f : 12f;
                if (age < staleThreshold) continue;

                if (staleSpawns == null) staleSpawns = new List<int>();
                staleSpawns.Add(slot);
            }

            // Removal from _pendingSpawnSlots happens after the loop, because the HashSet cannot
            // change while it is being enumerated.
            if (clearedSpawns != null)
            {
                foreach (int slot in clearedSpawns)
                {
                    _pendingSpawnSlots.Remove(slot);
                    _pendingSpawnUseAnimation.Remove(slot);
                    _pendingSpawnFirstSeenAt.Remove(slot);
                }
            }

            if (staleSpawns == null || staleSpawns.Count == 0) return;

            foreach (int slot in staleSpawns)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                _pendingSpawnFirstSeenAt.Remove(slot);
                Plugin.Log.LogWarning($"[MP] Cleared stale pending spawn slot {slot} after timeout");
            }
        }

        /// <summary>
        /// Uses the slot number directly as the Rewired player id.
        /// </summary>
        private static bool SlotHasJoystick(int slot)
        {
            Rewired.Player p = RewiredInputManager.GetPlayer(slot);
            return p != null && p.controllers != null && p.controllers.Joysticks != null && p.controllers.Joysticks.Count > 0;
        }

        /// <summary>
        /// Returns the lowest Rewired player id from 0 to 3 that holds the joystick, or -1 for a
        /// null joystick or one held by none of them.
        /// </summary>
        private static int FindJoystickOwnerSlot(Rewired.Joystick joystick)
        {
            if (joystick == null) return -1;
            for (int s = 0; s < 4; s++)
            {
                Rewired.Player p = RewiredInputManager.GetPlayer(s);
                if (p != null && p.controllers != null && p.controllers.ContainsController(joystick))
                {
                    return s;
                }
            }
            return -1;
        }

        /// <summary>
        /// Slot 0 and slots outside 1..3 never count. A slot keeps its joystick if its player is
        /// active or the slot is desired, pending, or reserved by IsSlotReservedByController.
        /// </summary>
        private static bool IsSlotExpectedToKeepJoystick(int slot, HashSet<int> activeGoatSlots)
        {
            if (slot <= 0 || slot >= 4) return false;
            if (activeGoatSlots != null && activeGoatSlots.Contains(slot)) return true;
            if (_desiredExtraSlots.Contains(slot)) return true;
            if (_pendingSpawnSlots.Contains(slot)) return true;
            return IsSlotReservedByController(slot);
        }

        /// <summary>
        /// Re-binds joysticks to slots 1..3 that should own one but have none. It does nothing
        /// while co-op is off or a spawn or remove is in progress. The joystick list is copied
        /// first, so moving controllers below does not change what is being iterated.
        /// </summary>
        private static void AggressiveControllerOwnershipHeartbeat(string reason)
        {
            if (!CoopManager.CoopActive || CoopManager.Instance == null || ReInput.controllers == null) return;
            if (CoopManager.Instance.IsSpawningOrRemovingPlayer || _removingPlayer) return;

            EnforceKeyboardOwnership();
            RefreshDesiredExtraSlotsFromActivePlayers();

            List<Rewired.Joystick> joysticks = new List<Rewired.Joystick>(ReInput.controllers.Joysticks);
            if (joysticks.Count == 0) return;

            HashSet<int> activeGoatSlots = new HashSet<int>();
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.isLamb) continue;
                if (!player.gameObject.activeSelf) continue;
                if (player.playerID >= 1 && player.playerID < 4) activeGoatSlots.Add(player.playerID);
            }

            // Slots that should keep a controller but currently have NO joystick bound.
            List<int> slotsMissingJoystick = new List<int>();
            for (int s = 1; s < 4; s++)
            {
                if (!IsSlotExpectedToKeepJoystick(s, activeGoatSlots)) continue;
                if (SlotHasJoystick(s)) continue;
                slotsMissingJoystick.Add(s);
            }
            if (slotsMissingJoystick.Count == 0) return;

            // Claim an unclaimed (or wrongly-owned) joystick per missing slot.
            HashSet<int> usedJoystickIds = new HashSet<int>();
            bool changed = false;

            // Example: slots 1 and 2 are missing, joystick A is held by player 0 and joystick B is
            // unowned. Slot 1 takes B because it is preferred, and slot 2 then takes A as the
            // fallback. usedJoystickIds stops one joystick being handed out twice in the same
            // pass.
            foreach (int missingSlot in slotsMissingJoystick)
            {
                Rewired.Player targetPlayer = RewiredInputManager.GetPlayer(missingSlot);
                if (targetPlayer == null || targetPlayer.controllers == null) continue;

                Rewired.Joystick chosen = null;
                int chosenOwner = -1;
                Rewired.Joystick chosenFromDefaultOwner = null;
                foreach (Rewired.Joystick js in joysticks)
                {
                    if (js == null) continue;
                    if (usedJoystickIds.Contains(js.id)) continue;

                    int owner = FindJoystickOwnerSlot(js);
                    // A joystick held by a slot from 1 to 3 that is expected to keep it is never
                    // taken. Owner 0 is excluded here, so the lead player's joystick is only a
                    // fallback.
                    if (owner < 0 || (owner > 0 && !IsSlotExpectedToKeepJoystick(owner, activeGoatSlots)))
                    {
                        // Unclaimed, or owned by a slot that shouldn't keep a controller. Prefer this joystick.
                        chosen = js;
                        chosenOwner = owner;
                        break;
                    }
                    if (owner == 0 && chosenFromDefaultOwner == null)
                    {
                        // P1/default may carry the joystick; use it only as a fallback.
                        chosenFromDefaultOwner = js;
                    }
                }

                if (chosen == null && chosenFromDefaultOwner != null)
                {
                    chosen = chosenFromDefaultOwner;
                    chosenOwner = 0;
                }

                if (chosen == null) continue;

                // Remove chosen from any other slot's controller list before re-adding to the target.
                for (int s = 0; s < 4; s++)
                {
                    Rewired.Player other = RewiredInputManager.GetPlayer(s);
                    if (other != null && other.controllers != null)
                    {
                        other.controllers.RemoveController(chosen);
                    }
                }
                targetPlayer.controllers.AddController(chosen, true);
                usedJoystickIds.Add(chosen.id);
                // Slot 1 is skipped because desired tracking covers only slots 2 and 3.
                if (missingSlot >= 2) MarkDesiredExtraSlot(missingSlot, true);
                changed = true;
                Plugin.Log.LogInfo($"[MP] Controller-heal ({reason}): joystick id={chosen.id} owner={chosenOwner} -> slot {missingSlot}");
            }

            if (changed)
            {
                // A failed refresh is logged and does not stop the respawn and rumble steps that
                // follow.
                try { CoopManager.RefreshCoopPlayerRewired(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[MP] Controller-heal refresh failed ({reason}): {e.GetType().Name}: {e.Message}"); }
                TryAutoRespawnMissingExtraSlots("ControllerHeal:" + reason);
                StopOrphanedRumbleHeartbeat("ControllerHeal:" + reason);
            }
        }

        /// <summary>
        /// Calls MMVibrate.StopRumble with a null argument. Any exception is logged, so a caller in
        /// a heartbeat is never interrupted.
        /// </summary>
        private static void TryStopAllRumble(string reason)
        {
            try
            {
                MMVibrate.StopRumble(null);
                Plugin.Log.LogInfo($"[MP] Forced rumble stop ({reason})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[MP] Failed to stop rumble ({reason}): {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Runs at most once per 0.5 seconds of unscaled time. The next allowed time is set before
        /// the controllers check, so a call made while Rewired is not ready still uses up that
        /// window.
        /// </summary>
        private static void StopOrphanedRumbleHeartbeat(string reason)
        {
            if (Time.unscaledTime < _nextRumbleCleanupAt) return;
            _nextRumbleCleanupAt = Time.unscaledTime + 0.5f;
            if (ReInput.controllers == null) return;

            // If a slot still owns a joystick but has no active player/pending spawn, controller input can
            // keep driving stale rumble. Stop it once to break the heartbeat.
            bool sawOrphan = false;
            // An orphan is a slot from 1 to 3 that holds a joystick but has neither an active
            // player nor a pending spawn. One orphan is enough for a single global rumble stop.
            for (int s = 1; s < 4; s++)
            {
                bool hasJoystick = SlotHasJoystick(s);
                bool hasActivePlayer = FindActivePlayerBySlot(s) != null;
                bool spawning = _pendingSpawnSlots.Contains(s);
                if (hasJoystick && !hasActivePlayer && !spawning)
                {
                    sawOrphan = true;
                    break;
                }
            }
            if (sawOrphan)
            {
                TryStopAllRumble(reason + ":orphan-slot");
            }
        }

        /// <summary>
        /// Lists extra slots 2 and 3 that should be respawned. A slot is skipped when it is pending
        /// or already has an active player. A slot is missing only if its Rewired player holds a
        /// joystick or the slot is desired. For example, slot 3 with no player, no joystick and no
        /// desired mark is not returned.
        /// </summary>
        private static List<int> GetMissingSpawnableExtraSlots()
        {
            List<int> missingSlots = new List<int>();

            for (int slot = 2; slot < 4; slot++)
            {
                if (_pendingSpawnSlots.Contains(slot)) continue;

                PlayerFarming activePlayer = FindActivePlayerBySlot(slot);
                if (activePlayer != null)
                {
                    _warnedOrphanSlotObjects.Remove(slot);
                    continue;
                }

                // An active slot object without an active PlayerFarming is still treated as
                // missing, unless a spawn or remove is in flight.
                if (CoopManager.AllPlayerGameObjects != null
                    && slot < CoopManager.AllPlayerGameObjects.Length
                    && CoopManager.AllPlayerGameObjects[slot] != null
                    && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy)
                {
                    // While a spawn/remove is in flight the slot is in transition; let the operation finish.
                    if (CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer)
                    {
                        continue;
                    }

                    // HashSet.Add returns false when the slot was already warned, so the warning
                    // logs once until the slot recovers or its object goes inactive.
                    if (_warnedOrphanSlotObjects.Add(slot))
                    {
                        Plugin.Log.LogWarning($"[MP] Slot {slot} has active player object but no active PlayerFarming; treating as missing.");
                    }
                }
                else
                {
                    _warnedOrphanSlotObjects.Remove(slot);
                }

                Rewired.Player rewiredPlayer = RewiredInputManager.GetPlayer(slot);
                if ((rewiredPlayer != null && rewiredPlayer.controllers != null && rewiredPlayer.controllers.Joysticks != null && rewiredPlayer.controllers.Joysticks.Count > 0)
                    || _desiredExtraSlots.Contains(slot))
                {
                    missingSlots.Add(slot);
                }
            }

            return missingSlots;
        }
        /// <summary>
        /// Reports whether respawns should wait: a visible death screen, a conversation, a
        /// letterbox, a missing lead player or state machine, or a lead in InActive, Dead, KnockOut
        /// or Resurrecting all count. A lead whose name contains TempPlayer (any case) also counts.
        /// This is not read-only: any player found in a false knocked-out state is cleared and then
        /// skipped.
        /// </summary>
        private static bool IsReviveOrCutsceneFlowActive()
        {
            // Active death screen
            if (UIDeathScreenOverlayController.Instance != null
                && UIDeathScreenOverlayController.Instance.gameObject != null
                && UIDeathScreenOverlayController.Instance.gameObject.activeInHierarchy)
            {
                return true;
            }

            if (MMTools.MMConversation.isPlaying) return true;
            if (LetterBox.IsPlaying) return true;

            if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null) return true;
            switch (PlayerFarming.Instance.state.CURRENT_STATE)
            {
                case StateMachine.State.InActive:
                case StateMachine.State.Dead:
                case StateMachine.State.KnockOut:
                case StateMachine.State.Resurrecting:
                    return true;
            }

            string leaderName = PlayerFarming.Instance.name;
            if (!string.IsNullOrEmpty(leaderName) && leaderName.IndexOf("TempPlayer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null) continue;

                if (IsFalseKnockedOutState(player))
                {
                    ClearFalseKnockedOutState(player, "IsReviveOrCutsceneFlowActive");
                    continue;
                }

                if (player.IsKnockedOut || IsLikelyReviveDesyncState(player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls until no extra slot is missing, nothing is pending or spawning, and the revive or
        /// cutscene gate is clear. The gate is ignored for wake-all or sacrificial reasons. The
        /// finally block clears the queued flag on every normal or early exit, so
        /// QueueDelayedRespawnAfterRevive can start a new run afterwards.
        /// </summary>
        private static System.Collections.IEnumerator DelayedRespawnAfterReviveRoutine(string reason)
        {
            try
            {
                if (CoopManager.Instance == null) yield break;

                // The wake-all test matches the name anywhere in the reason, while the wake
                // recovery checks below need the reason to start with it.
                bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
                float initial = allowDuringReviveFlow ? 0.05f : DelayedReviveRespawnInitialDelay;
                // WaitForSeconds follows scaled time, while the deadline uses unscaled time, so a
                // zero Time.timeScale pauses the waits but not the clock the deadline is measured
                // on.
                yield return new WaitForSeconds(initial);

                float deadline = Time.unscaledTime + DelayedReviveRespawnMaxDuration;
                int attempts = 0;

                while (Time.unscaledTime < deadline)
                {
                    if (CoopManager.Instance == null || !CoopManager.CoopActive) yield break;

                    // Important: this coroutine can resume long after the request was queued.
                    // Clear the global throttle each poll and let the normal reason-based gates decide.
                    _nextAutoRespawnAttemptAt = 0f;
                    TryAutoRespawnMissingExtraSlots(reason + ".poll" + attempts.ToString());

                    if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
                        || IsSacrificialReviveFlowReason(reason))
                    {
                        if (AnyNonLambPlayerNeedsWakeRecovery())
                        {
                            EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine");
                            EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine");
                            QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine");
                        }
                    }

                    PrunePendingSpawnSlots();
                    List<int> missing = GetMissingSpawnableExtraSlots();
                    bool pending = _pendingSpawnSlots.Count > 0;
                    bool spawning = CoopManager.Instance.IsSpawningOrRemovingPlayer;
                    bool reviveFlowBlocked = IsReviveOrCutsceneFlowActive();

                    if (missing.Count == 0 && !pending && !spawning && (!reviveFlowBlocked || allowDuringReviveFlow))
                    {
                        if (attempts > 0)
                        {
                            Plugin.Log.LogInfo($"[MP] Delayed revive respawn settled after {attempts} poll(s) ({reason})");
                        }
                        break;
                    }

                    // Logs on polls 0, 8, 16 and so on, to limit log volume while waiting.
                    if (attempts % 8 == 0)
                    {
                        Plugin.Log.LogInfo($"[MP] Delayed revive respawn polling ({reason}): missing={missing.Count}, pending={_pendingSpawnSlots.Count}, blocked={reviveFlowBlocked}, spawning={spawning}");
                    }

                    attempts++;
                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }

                // Final safety pass even if the routine hit its deadline.
                _nextAutoRespawnAttemptAt = 0f;
                TryAutoRespawnMissingExtraSlots(reason + ".final");
                if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
                    || IsSacrificialReviveFlowReason(reason))
                {
                    if (AnyNonLambPlayerNeedsWakeRecovery())
                    {
                        EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine.final");
                        EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine.final");
                        QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine.final");
                    }

                    // Revive timing can still complete shortly after this coroutine's deadline.
                    // Run up to ~2s of extra safety re-checks to catch stragglers.
                    for (int i = 0; i < 8; i++)
                    {
                        if (CoopManager.Instance == null || !CoopManager.CoopActive) break;
                        yield return new WaitForSeconds(0.25f);
                        if (AnyNonLambPlayerNeedsWakeRecovery())
                        {
                            EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                            EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                            QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                        }
                    }
                }
            }
            finally
            {
                _delayedRespawnAfterReviveQueued = false;
            }
        }

        /// <summary>
        /// Applies the post-respawn wake-up to every non-Lamb player that is active in the
        /// hierarchy.
        /// </summary>
        private static void EnsureAllPlayersAwake(string reason)
        {
            if (PlayerFarming.players == null) return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.isLamb || !player.gameObject.activeInHierarchy) continue;
                EnsurePlayerAwakeAfterRespawn(player, reason);
            }
        }

        /// <summary>
        /// Allows only one delayed respawn routine at a time. Calls made while one is queued, or
        /// during the dungeon intro window, are dropped rather than deferred. The flag is set
        /// before the coroutine starts and is cleared only in that coroutine's finally block.
        /// </summary>
        private static void QueueDelayedRespawnAfterRevive(string reason)
        {
            if (CoopManager.Instance == null || _delayedRespawnAfterReviveQueued) return;

            // Global dungeon intro window.
            if (GameManager.IsDungeon(PlayerFarming.Location) && Time.unscaledTime < _dungeonIntroProtectUntil)
            {
                Plugin.Log.LogInfo($"[MP] Suppressed delayed respawn during dungeon intro window ({reason})");
                return;
            }
            _delayedRespawnAfterReviveQueued = true;
            CoopManager.Instance.StartCoroutine(DelayedRespawnAfterReviveRoutine(reason));
        }

        /// <summary>
        /// Accepts only reasons that start with one of the listed prefixes, using a case-sensitive
        /// ordinal compare. A null or empty reason is rejected.
        /// </summary>
        private static bool IsDungeonAutoRespawnReasonAllowed(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)) return true;
            if (reason.StartsWith("WakeKnockedOutPlayer", StringComparison.Ordinal)) return true;
            if (reason.StartsWith("ResetMainPlayerOnConversationEnd", StringComparison.Ordinal)) return true;
            if (reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)) return true;
            if (reason.StartsWith("LambHeartbeat", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// A case-sensitive substring match, so a reason with a suffix such as
        /// WakeAllKnockedOutPlayers.poll3 still matches, and so does any WithHealth reason.
        /// </summary>
        private static bool IsWakeAllRespawnReason(string reason)
        {
            return !string.IsNullOrEmpty(reason) && reason.IndexOf("WakeAllKnockedOutPlayers", StringComparison.Ordinal) >= 0;
        }

        private static bool IsWakeAllWithHealthRespawnReason(string reason)
        {
            return !string.IsNullOrEmpty(reason) && reason.IndexOf("WakeAllKnockedOutPlayersWithHealth", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// A WithHealth reason always qualifies. Any other reason qualifies while the sacrificial
        /// revive window is still open, whatever its text.
        /// </summary>
        private static bool IsSacrificialReviveFlowReason(string reason)
        {
            if (IsWakeAllWithHealthRespawnReason(reason)) return true;
            try { return Time.unscaledTime <= _sacrificialReviveWindowUntil; }
            catch { return false; }
        }

        /// <summary>
        /// Extends the revive window forward only. If the window already ends later than now plus
        /// SacrificialReviveWindowSeconds, it is kept. If the clock read throws, the window end is
        /// set to the bare duration, as an absolute time.
        /// </summary>
        private static void OpenSacrificialReviveWindow(string reason)
        {
            // Keep this wide enough for all staggered revive finalization.
            try
            {
                float newUntil = Time.unscaledTime + SacrificialReviveWindowSeconds;
                if (newUntil > _sacrificialReviveWindowUntil)
                {
                    _sacrificialReviveWindowUntil = newUntil;
                }
                Plugin.Log.LogInfo($"[MP] Opened sacrificial revive window ({reason}) until t={_sacrificialReviveWindowUntil:0.00}");
            }
            catch
            {
                _sacrificialReviveWindowUntil = SacrificialReviveWindowSeconds;
            }
        }

        // Queue a delayed respawn pass that polls until transient revive state clears,
        // then respawns the missing extra player slots.
        public static void CoopManager_WakeAllKnockedOutPlayers_Postfix()
        {
            // This reason text selects the short initial delay and the wake-recovery steps inside
            // DelayedRespawnAfterReviveRoutine.
            QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayers");
        }

    }
}
