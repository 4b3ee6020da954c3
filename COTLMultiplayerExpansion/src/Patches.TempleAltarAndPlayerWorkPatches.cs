using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Framework;
using HarmonyLib;
using I2.Loc;
using Lamb.UI;
using Rewired;
using Rewired.Integration.UnityUI;
using Rewired.UI.ControlMapper;
using Unify;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    [HarmonyPatch(typeof(Interaction_PlayerClearRubble), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPrefix]
    public static void PlayerClearRubble_OnInteract_Prefix(Interaction_PlayerClearRubble __instance, StateMachine state)
    {
        // The interacting player comes from the StateMachine's GameObject; a null state leaves
        // player null, which still lets the capacity check size the array from the player counts.
        var player = state != null ? state.GetComponent<PlayerFarming>() : null;
        EnsurePlayerClearRubbleCapacity(__instance, player);
    }

    [HarmonyPatch(typeof(Interaction_PlayerClearRubble), "Update", new Type[0])]
    [HarmonyPrefix]
    public static void PlayerClearRubble_Update_Prefix(Interaction_PlayerClearRubble __instance)
    {
        // Update runs every frame, so the array is grown even before any interaction; once it is
        // long enough the check returns before allocating.
        EnsurePlayerClearRubbleCapacity(__instance, null);
    }

    [HarmonyPatch(typeof(Interaction_PlayerClearRubble), "DoBuild", new[] { typeof(PlayerFarming) })]
    [HarmonyPrefix]
    public static void PlayerClearRubble_DoBuild_Prefix(Interaction_PlayerClearRubble __instance, PlayerFarming player)
    {
        // Grows the array again right before DoBuild, in case the player counts rose since
        // OnInteract.
        EnsurePlayerClearRubbleCapacity(__instance, player);
    }

    /// <summary>
    /// Takes an iterator object as __instance, so both the owning interaction and the player are
    /// recovered from it before the capacity check.
    /// </summary>
    public static void PlayerClearRubble_DoBuildMoveNext_Prefix(object __instance)
    {
        var interaction = ResolveClearRubbleFromStateMachine(__instance);
        var player = ResolveClearRubblePlayerFromStateMachine(__instance);
        EnsurePlayerClearRubbleCapacity(interaction, player);
    }

    [HarmonyPatch(typeof(Interaction_PlayerClearRubble), "DoBuild", new[] { typeof(PlayerFarming) })]
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> PlayerClearRubblePlayerIndex_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var codes = new List<CodeInstruction>(instructions);
        // The replacement is a static call taking (list, player), which consumes the same two
        // stack values as the instance call List.IndexOf(player) and leaves the same int, so no
        // other instruction has to change.
        var indexOf = AccessTools.Method(typeof(List<PlayerFarming>), nameof(List<PlayerFarming>.IndexOf), new[] { typeof(PlayerFarming) });
        var safeIndexOf = AccessTools.Method(typeof(Patches), nameof(GetClearRubblePlayerIndex), null, null);
        for (int i = 0; i < codes.Count; i++)
        {
            // Every IndexOf call in the body is swapped; if either method lookup failed, the
            // instructions pass through unchanged.
            if (indexOf != null && safeIndexOf != null && codes[i].Calls(indexOf))
                codes[i] = new CodeInstruction(OpCodes.Call, safeIndexOf);
        }
        return codes;
    }

    /// <summary>
    /// Falls back to playerID when the player is missing from the list, so callers indexing a
    /// per-player array still get a slot. Example: a player absent from the list with playerID 3
    /// returns 3; playerID 4 or a null player returns -1, the same value IndexOf would give.
    /// </summary>
    public static int GetClearRubblePlayerIndex(List<PlayerFarming> players, PlayerFarming player)
    {
        int result = -1;
        if (players != null && player != null)
        {
            result = players.IndexOf(player);
        }

        if (result >= 0)
            return result;

        if (player == null)
            return -1;

        int playerID = player.playerID;
        if (playerID >= 0 && playerID < 4)
            return playerID;

        return -1;
    }

    /// <summary>
    /// Harmony finalizer: returning null swallows the exception, returning it rethrows. Only
    /// IndexOutOfRangeException is swallowed, after the array is regrown and the player recovered,
    /// so the next call finds enough slots.
    /// </summary>
    public static Exception PlayerClearRubble_Finalizer(Exception __exception, object __instance)
    {
        if (__exception == null)
            return null;

        if (__exception is not IndexOutOfRangeException)
            return __exception;

        // __instance is either the interaction itself or an iterator object, so a failed cast
        // falls back to resolving the interaction from the iterator.
        var interaction = __instance as Interaction_PlayerClearRubble ?? ResolveClearRubbleFromStateMachine(__instance);
        var player = ResolveClearRubblePlayerFromStateMachine(__instance);
        EnsurePlayerClearRubbleCapacity(interaction, player);
        RecoverClearRubblePlayer(player);
        Plugin.Log.LogWarning("[MP] Suppressed Interaction_PlayerClearRubble player-slot bounds exception");
        return null;
    }

    [HarmonyPatch(typeof(Interaction_Woodcutting), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPatch(typeof(Interaction_WoodcuttingRubble), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPatch(typeof(Interaction_Berries), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPatch(typeof(Interaction_ClearToxicWaste), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPrefix]
    public static void PlayerWork_OnInteract_Prefix(object __instance, StateMachine state)
    {
        // __instance is typed as object because one prefix serves four unrelated interaction
        // types; the buttonDown field is found by reflection in EnsurePlayerWorkButtonCapacity.
        var player = state != null ? state.GetComponent<PlayerFarming>() : null;
        EnsurePlayerWorkButtonCapacity(__instance, player);
    }

    [HarmonyPatch(typeof(Interaction_Woodcutting), "Update", new Type[0])]
    [HarmonyPatch(typeof(Interaction_WoodcuttingRubble), "Update", new Type[0])]
    [HarmonyPatch(typeof(Interaction_Berries), "Update", new Type[0])]
    [HarmonyPatch(typeof(Interaction_ClearToxicWaste), "Update", new Type[0])]
    [HarmonyPrefix]
    public static void PlayerWork_Update_Prefix(object __instance)
    {
        // Per-frame check: the field is looked up on every call, but the array is only reallocated
        // when it is too short.
        EnsurePlayerWorkButtonCapacity(__instance, null);
    }

    /// <summary>
    /// Iterator-side counterpart of the work prefixes: owner and player are read from the iterator
    /// object before the capacity check.
    /// </summary>
    public static void PlayerWork_MoveNext_Prefix(object __instance)
    {
        var owner = ResolveCoroutineOwner(__instance);
        var player = ResolveCoroutinePlayer(__instance);
        EnsurePlayerWorkButtonCapacity(owner, player);
    }

    public static Exception PlayerWork_Finalizer(Exception __exception, object __instance)
    {
        if (__exception == null)
            return null;

        if (__exception is not IndexOutOfRangeException)
            return __exception;

        // When the exception comes from an iterator rather than one of the four interaction types,
        // the owning interaction is resolved from the iterator.
        object owner = __instance;
        if (!(owner is Interaction_Woodcutting)
            && !(owner is Interaction_WoodcuttingRubble)
            && !(owner is Interaction_Berries)
            && !(owner is Interaction_ClearToxicWaste))
        {
            owner = ResolveCoroutineOwner(__instance);
        }

        var player = ResolveCoroutinePlayer(__instance);
        EnsurePlayerWorkButtonCapacity(owner, player);
        RecoverPlayerWorkPlayer(player);
        Plugin.Log.LogWarning("[MP] Suppressed player work interaction slot bounds exception");
        return null;
    }

    /// <summary>
    /// Finds the first nested type whose name contains "&lt;" + methodName + "&gt;" and returns its
    /// MoveNext, giving a patch target for an iterator method's body. Example: "DoBuild" matches a
    /// nested type whose name includes "&lt;DoBuild&gt;". Returns null for a null type, an empty
    /// name or no match.
    /// </summary>
    public static MethodInfo FindNestedMoveNext(Type ownerType, string methodName)
    {
        if (ownerType == null || string.IsNullOrEmpty(methodName))
            return null;

        foreach (var nested in ownerType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
        {
            if (nested == null || nested.Name.IndexOf("<" + methodName + ">", StringComparison.Ordinal) < 0)
                continue;

            var moveNext = nested.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (moveNext != null)
                return moveNext;
        }

        return null;
    }

    /// <summary>
    /// Returns true on every path, so the original always runs; the prefix only rewrites
    /// positionOffset for a third or later non-Lamb player.
    /// </summary>
    [HarmonyPatch(typeof(Interaction_TeleporterBase), "SpawnPlayerIE", new[] { typeof(PlayerFarming), typeof(Vector3) })]
    [HarmonyPrefix]
    public static bool SpawnPlayerIE_Prefix(PlayerFarming playerFarming, ref Vector3 positionOffset)
    {
        if (playerFarming == null)
            return true;

        if (PlayerFarming.players.Count <= 1)
            return true;

        // The Lamb and playerIDs 0 and 1 keep the offset the caller passed.
        if (playerFarming.isLamb || playerFarming.playerID <= 1)
            return true;

        // playerID is used directly when it is at least 2 and inside _teleporterOffsets; otherwise
        // ResolveTeleporterSlot picks the slot. Example: playerID 3 with four offsets uses
        // _teleporterOffsets[3].
        int slot = playerFarming.playerID;
        if (slot < 2 || slot >= _teleporterOffsets.Length)
            slot = ResolveTeleporterSlot(playerFarming);

        // A resolved slot of 0 or 1 leaves the offset untouched.
        if (slot <= 1)
            return true;

        if (slot >= 0 && slot < _teleporterOffsets.Length)
            positionOffset = _teleporterOffsets[slot];

        return true;
    }

    [HarmonyPatch(typeof(Interaction_TempleAltar), "OnInteract", new[] { typeof(StateMachine) })]
    [HarmonyPostfix]
    public static void TempleAltar_OnInteract_Postfix(Interaction_TempleAltar __instance)
    {
        // The release is queued only when a non-Lamb player with playerID 2 or above is present
        // and no release is pending.
        QueueTempleExtraRelease(__instance, "OnInteract");
    }

    [HarmonyPatch(typeof(Interaction_TempleAltar), "TryOnboardSin", new[] { typeof(Action) })]
    [HarmonyPrefix]
    public static bool TempleAltar_TryOnboardSin_Prefix(Interaction_TempleAltar __instance, Action callback, ref IEnumerator __result)
    {
        // Returning false with __result set skips the original TryOnboardSin and hands the caller
        // the replacement coroutine.
        if (!ShouldUseCoopSafeSinOnboarding())
            return true;

        __result = TempleAltarCoopSafeSinOnboardingRoutine(__instance, callback);
        Plugin.Log.LogWarning("[MP] Replaced temple sin onboarding cinematic for 3+ player coop");
        return false;
    }

    /// <summary>
    /// Waits for the end of the frame and for any conversation to finish, then either invokes the
    /// callback when onboarding would not run, or unpauses the game and starts the forced ritual on
    /// the altar. An exception in the handoff falls back to invoking the callback.
    /// </summary>
    private static IEnumerator TempleAltarCoopSafeSinOnboardingRoutine(Interaction_TempleAltar altar, Action callback)
    {
        yield return new WaitForEndOfFrame();

        while (MMTools.MMConversation.isPlaying)
            yield return null;

        if (!WillTempleSinOnboardingRun())
        {
            callback?.Invoke();
            yield break;
        }

        try
        {
            // The handoff leaves time and simulation running, pausing allowed and menus blocked.
            Time.timeScale = 1f;
            SimulationManager.UnPause();

            UIManager.Instance.ForceBlockPause = false;
            UIManager.Instance.ForceBlockMenus = true;

            // With PleasureRevealed set and either ritual unlocked, WillTempleSinOnboardingRun
            // reports false on later checks.
            DataManager.Instance.PleasureRevealed = true;
            DataManager.Instance.PleasureDoctrineEnabled = true;

            // Shattered Shrines is chosen when already unlocked, otherwise Broken Silk Cowl; its
            // cooldown is cleared before it is written into the altar's forced-ritual field.
            var forcedRitual = UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_TheShatteredShrines)
                ? UpgradeSystem.Type.Ritual_TheShatteredShrines
                : UpgradeSystem.Type.Ritual_TheBrokenSilkCowl;
            UpgradeSystem.ClearCooldown(forcedRitual);
            if (_templeAltarForceRitualField != null && altar != null)
                _templeAltarForceRitualField.SetValue(altar, forcedRitual);

            Plugin.Log.LogWarning("[MP] Skipped fragile sin onboarding cinematic; opening forced ritual " + forcedRitual);
            // On the DoRitual path the callback is not invoked here; without an altar only the
            // callback runs.
            if (altar != null)
                altar.DoRitual();
            else
                callback?.Invoke();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Coop-safe sin onboarding handoff failed: " + ex.GetType().Name + ": " + ex.Message);
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Uses the larger of the configured count and the scene list count. Example: playersCount 2
    /// with three players listed gives 3, above 2, so the replacement is used; outside co-op it is
    /// never used.
    /// </summary>
    private static bool ShouldUseCoopSafeSinOnboarding()
    {
        if (!CoopManager.CoopActive)
            return false;

        int configuredCount = PlayerFarming.playersCount;
        int sceneCount = PlayerFarming.players != null ? PlayerFarming.players.Count : 0;
        return Mathf.Max(configuredCount, sceneCount) > 2;
    }

    /// <summary>
    /// Prefix that skips fishing for players beyond the first two. It lets the original run when
    /// the player cannot be resolved or the list is null. A player passes only if both its list
    /// index and its playerID are below 2, so index -1 with playerID 1 passes, while playerID 2 is
    /// rejected and logged.
    /// </summary>
    public static bool InteractionFishing_BlockExtraPlayers_Prefix(StateMachine state)
    {
        PlayerFarming player = null;
        try { player = state != null ? state.GetComponent<PlayerFarming>() : null; } catch { }
        if (player == null || PlayerFarming.players == null)
            return true;

        int index = PlayerFarming.players.IndexOf(player);
        if (index < 2 && player.playerID < 2)
            return true;

        Plugin.Log.LogInfo($"[MP] Ignored fishing interaction for unsupported playerID={player.playerID} index={index}");
        return false;
    }

    /// <summary>
    /// Swallows IndexOutOfRangeException from the fishing code and logs only the first one, using
    /// _loggedFishingBoundsSuppressed as a once flag; other exceptions are rethrown.
    /// </summary>
    public static Exception FishingBounds_Finalizer(Exception __exception)
    {
        if (__exception == null)
            return null;
        if (__exception is not IndexOutOfRangeException)
            return __exception;

        if (!_loggedFishingBoundsSuppressed)
        {
            _loggedFishingBoundsSuppressed = true;
            Plugin.Log.LogWarning("[MP] Suppressed fishing two-slot bounds exception");
        }
        return null;
    }

    /// <summary>
    /// Queues the delayed check that decides whether exit recovery is needed after a cancel.
    /// </summary>
    [HarmonyPatch(typeof(Interaction_TempleAltar), "DoCancel")]
    [HarmonyPostfix]
    public static void TempleAltar_DoCancel_Postfix(Interaction_TempleAltar __instance)
    {
        QueueTempleCancelExitCheck(__instance, "DoCancel");
    }

    /// <summary>
    /// Priority.Last makes this postfix run after the other DoCancel postfixes, including the one
    /// above.
    /// </summary>
    [HarmonyPatch(typeof(Interaction_TempleAltar), "DoCancel")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    public static void TempleAltar_CancelCleanup_Postfix(Interaction_TempleAltar __instance)
    {
        QueueTemplePresentationNormalize(__instance, "DoCancel.cleanup");
    }

    /// <summary>
    /// Unlike the other finalizers here, this one swallows any exception type from DoCancel, after
    /// resetting the altar exit state.
    /// </summary>
    [HarmonyPatch(typeof(Interaction_TempleAltar), "DoCancel")]
    [HarmonyFinalizer]
    public static Exception TempleAltar_Finalizer(Exception __exception, Interaction_TempleAltar __instance)
    {
        if (__exception == null)
            return null;

        RecoverTempleAltarExitState(__instance, "exception:" + __exception.GetType().Name);
        Plugin.Log.LogWarning("[MP] Suppressed temple altar exception: " + __exception.GetType().Name + ": " + __exception.Message);
        return null;
    }

    /// <summary>
    /// _templeExtraReleaseQueued keeps a second release routine from starting while one is pending.
    /// </summary>
    private static void QueueTempleExtraRelease(Interaction_TempleAltar altar, string reason)
    {
        if (altar == null || _templeExtraReleaseQueued || !HasExtraTemplePlayers())
            return;

        try
        {
            altar.StartCoroutine(TempleExtraReleaseRoutine(reason));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Failed to queue temple extra-player release: " + ex.Message);
        }
    }

    private static IEnumerator TempleExtraReleaseRoutine(string reason)
    {
        // Unity runs a started coroutine up to its first yield at once, so the flag is set before
        // QueueTempleExtraRelease returns.
        _templeExtraReleaseQueued = true;
        // Real-time waits still elapse with timeScale at 0; players are released once after the
        // initial delay and again 0.45 s later.
        yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
        ReleaseTempleExtraPlayers(reason + ".stage");
        yield return new WaitForSecondsRealtime(0.45f);
        ReleaseTempleExtraPlayers(reason + ".settle");
        _templeExtraReleaseQueued = false;
    }

    private static void QueueTempleCancelExitCheck(Interaction_TempleAltar altar, string reason)
    {
        if (altar == null)
            return;

        try
        {
            altar.StartCoroutine(TempleCancelExitCheckRoutine(altar, reason));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Failed to queue temple cancel exit check: " + ex.Message);
        }
    }

    /// <summary>
    /// At 0.25 s the extra players are released; 2 s later, unless a conversation, letterbox or
    /// pause block is active, full recovery runs only if NeedsTempleExitRecovery still finds a
    /// frozen state.
    /// </summary>
    private static IEnumerator TempleCancelExitCheckRoutine(Interaction_TempleAltar altar, string reason)
    {
        yield return new WaitForSecondsRealtime(0.25f);
        ReleaseTempleExtraPlayers(reason + ".early");

        yield return new WaitForSecondsRealtime(2f);

        if (IsTempleSinOrConversationFlowActive())
            yield break;

        if (NeedsTempleExitRecovery(altar))
            RecoverTempleAltarExitState(altar, reason + ".delayed");
    }

    private static void QueueTemplePresentationNormalize(Interaction_TempleAltar altar, string reason)
    {
        if (altar == null)
            return;

        try
        {
            altar.StartCoroutine(TemplePresentationNormalizeRoutine(reason));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Failed to queue temple presentation normalize: " + ex.Message);
        }
    }

    /// <summary>
    /// Two passes, after the initial delay and 1.25 s later, each skipped while a conversation,
    /// letterbox or pause block is active.
    /// </summary>
    private static IEnumerator TemplePresentationNormalizeRoutine(string reason)
    {
        yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
        NormalizeTemplePresentation(reason + ".early");

        yield return new WaitForSecondsRealtime(1.25f);
        NormalizeTemplePresentation(reason + ".late");
    }

    /// <summary>
    /// For each active player, Spine playback is first reset to normal speed; only players whose
    /// track-0 animation is a sermon second-player or sin-onboarding one are then returned to Idle.
    /// </summary>
    private static void NormalizeTemplePresentation(string reason)
    {
        if (PlayerFarming.players == null || IsTempleSinOrConversationFlowActive())
            return;

        bool changed = false;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            var player = PlayerFarming.players[i];
            if (player == null || !player.gameObject.activeInHierarchy)
                continue;

            try
            {
                if (player.Spine != null)
                {
                    player.Spine.UseDeltaTime = true;
                    player.Spine.timeScale = 1f;
                }
            }
            catch
            {
            }

            if (!IsStuckTempleAnimation(player))
                continue;

            try
            {
                // A locked state machine is left alone here; the branch below unlocks it.
                if (player.state != null
                    && !player.state.LockStateChanges
                    && (player.state.CURRENT_STATE == StateMachine.State.Idle
                        || player.state.CURRENT_STATE == StateMachine.State.SinOnboarding))
                {
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
            catch
            {
            }
            try
            {
                string currentName = GetCurrentSpineAnimationName(player);
                // A second-player sermon animation is ended with its stop animation, and the state
                // is unlocked and set to Idle in the completion callback; any other stuck
                // animation is unlocked and set to Idle at once.
                if (!string.IsNullOrEmpty(currentName) && currentName.IndexOf("sermons/second-player", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    player.CustomAnimationWithCallback("sermons/second-player-stop", false, delegate
                    {
                        try
                        {
                            if (player.state != null)
                            {
                                player.state.LockStateChanges = false;
                                player.state.CURRENT_STATE = StateMachine.State.Idle;
                            }
                        }
                        catch
                        {
                        }
                    });
                    changed = true;
                }
                else if (player.state != null)
                {
                    player.state.LockStateChanges = false;
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                    changed = true;
                }
            }
            catch
            {
            }
        }

        if (changed)
            Plugin.Log.LogInfo("[MP] Normalized stuck temple player animation (" + reason + ")");
    }

    /// <summary>
    /// Reads the name of the animation on Spine track 0; null when any link is missing or the read
    /// throws.
    /// </summary>
    private static string GetCurrentSpineAnimationName(PlayerFarming player)
    {
        try
        {
            if (player == null || player.Spine == null || player.Spine.AnimationState == null)
                return null;

            var track = player.Spine.AnimationState.GetCurrent(0);
            return track != null && track.Animation != null ? track.Animation.Name : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches by substring, ignoring case, so longer names containing either path also count.
    /// </summary>
    private static bool IsStuckTempleAnimation(PlayerFarming player)
    {
        try
        {
            string animName = GetCurrentSpineAnimationName(player);
            if (string.IsNullOrEmpty(animName))
                return false;

            return animName.IndexOf("sermons/second-player", StringComparison.OrdinalIgnoreCase) >= 0
                || animName.IndexOf("rituals/sin-onboarding", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasExtraTemplePlayers()
    {
        if (PlayerFarming.players == null)
            return false;

        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            if (IsExtraTemplePlayer(PlayerFarming.players[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Example: a non-Lamb player with playerID 2 counts; playerID 1 or the Lamb does not.
    /// </summary>
    private static bool IsExtraTemplePlayer(PlayerFarming player)
    {
        return player != null && !player.isLamb && player.playerID >= 2;
    }

    /// <summary>
    /// Each step has its own try, so one failing property does not skip the rest for that player or
    /// the players after it. Only clearing GoToAndStopping, unlocking the state or leaving a
    /// staging state counts as a change for the log; the Spine reset does not.
    /// </summary>
    private static void ReleaseTempleExtraPlayers(string reason)
    {
        if (PlayerFarming.players == null)
            return;

        bool changed = false;

        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            var player = PlayerFarming.players[i];
            if (!IsExtraTemplePlayer(player) || !player.gameObject.activeInHierarchy)
                continue;

            bool playerChanged = false;
            try
            {
                if (player.GoToAndStopping)
                {
                    player.GoToAndStopping = false;
                    playerChanged = true;
                }
            }
            catch
            {
            }

            try
            {
                if (player.Spine != null)
                {
                    player.Spine.UseDeltaTime = true;
                    player.Spine.timeScale = 1f;
                }
            }
            catch
            {
            }

            try
            {
                if (player.state != null)
                {
                    if (player.state.LockStateChanges)
                    {
                        player.state.LockStateChanges = false;
                        playerChanged = true;
                    }

                    var state = player.state.CURRENT_STATE;
                    // States listed here are set back to Idle; any other state is kept.
                    if (state == StateMachine.State.SinOnboarding
                        || state == StateMachine.State.WaitingForShrineInteraction
                        || state == StateMachine.State.InTeleporter
                        || state == StateMachine.State.Sermoning
                        || state == StateMachine.State.SinOnboarding)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                        playerChanged = true;
                    }
                }
            }
            catch
            {
            }

            changed |= playerChanged;
        }

        if (changed)
            Plugin.Log.LogInfo("[MP] Released P3/P4 from temple staging state (" + reason + ")");
    }

    /// <summary>
    /// True while a conversation or letterbox is playing or pause is force-blocked; a check that
    /// throws counts as false.
    /// </summary>
    private static bool IsTempleSinOrConversationFlowActive()
    {
        try
        {
            if (MMTools.MMConversation.isPlaying || LetterBox.IsPlaying)
                return true;
        }
        catch
        {
        }

        try
        {
            var ui = UIManager.Instance;
            if (ui != null && ui.ForceBlockPause)
                return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// False when fewer than three bosses are completed, when PleasureRevealed is set and either
    /// ritual is unlocked, or when no follower is set to attend a sermon; otherwise the result is
    /// whether sermons are unlocked. Example: three bosses, pleasure not revealed, one attending
    /// follower and sermons unlocked gives true. Any exception gives false.
    /// </summary>
    private static bool WillTempleSinOnboardingRun()
    {
        try
        {
            if (DataManager.Instance == null)
                return false;

            bool hasRitual = UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_TheShatteredShrines)
                | UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_TheBrokenSilkCowl);
            bool pleasureKnown = DataManager.Instance.PleasureRevealed && hasRitual;
            if (DataManager.Instance.BossesCompleted == null || DataManager.Instance.BossesCompleted.Count < 3 || pleasureKnown)
                return false;

            if (Ritual.FollowerToAttendSermon == null || Ritual.FollowerToAttendSermon.Count <= 0)
                return false;

            return UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Building_Sermons);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any single sign triggers recovery: timeScale at zero, menus blocked or saving disabled,
    /// player look disabled, any of three altar bool fields set, or an extra player still locked or
    /// in GoToAndStopping.
    /// </summary>
    private static bool NeedsTempleExitRecovery(Interaction_TempleAltar altar)
    {
        try
        {
            if (Mathf.Approximately(Time.timeScale, 0f))
                return true;
        }
        catch
        {
        }

        try
        {
            var ui = UIManager.Instance;
            if (ui != null && (ui.ForceBlockMenus || ui.ForceDisableSaving))
                return true;
        }
        catch
        {
        }

        try
        {
            var gm = GameManager.GetInstance();
            if (gm != null && gm.CamFollowTarget != null && gm.CamFollowTarget.DisablePlayerLook)
                return true;
        }
        catch
        {
        }

        if (GetBoolField(_templeAltarActivatedField, altar)
            || GetBoolField(_templeAltarActivatingField, altar)
            || GetBoolField(_templeAltarCoopPlayerFrozenField, altar))
        {
            return true;
        }

        return HasLockedExtraTemplePlayer();
    }

    /// <summary>
    /// True if any extra player is in GoToAndStopping or has state changes locked, whether active
    /// or not.
    /// </summary>
    private static bool HasLockedExtraTemplePlayer()
    {
        if (PlayerFarming.players == null)
            return false;

        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            var player = PlayerFarming.players[i];
            if (!IsExtraTemplePlayer(player))
                continue;

            try
            {
                if (player.GoToAndStopping)
                    return true;
                if (player.state != null && player.state.LockStateChanges)
                    return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Undoes the frozen altar state in independent try blocks so one failure does not block the
    /// rest: time and simulation, UI blocks, camera look and offset with conversation end, then the
    /// altar's bool fields, collider, menu, state and sprite. Extra players are released last.
    /// </summary>
    private static void RecoverTempleAltarExitState(Interaction_TempleAltar altar, string reason)
    {
        try
        {
            Time.timeScale = 1f;
            SimulationManager.UnPause();
        }
        catch { }

        try
        {
            var ui = UIManager.Instance;
            if (ui != null)
            {
                ui.ForceBlockMenus = false;
                ui.ForceDisableSaving = false;
            }
        }
        catch
        {
        }

        try
        {
            var gm = GameManager.GetInstance();
            if (gm != null)
            {
                if (gm.CamFollowTarget != null)
                    gm.CamFollowTarget.DisablePlayerLook = false;
                gm.CameraSetOffset(Vector3.zero);
                gm.OnConversationEnd(true, true);
            }
        }
        catch
        {
        }

        if (altar != null)
        {
            SetBoolField(_templeAltarActivatedField, altar, false);
            SetBoolField(_templeAltarActivatingField, altar, false);
            SetBoolField(_templeAltarCoopPlayerFrozenField, altar, false);
            SetBoolField(_templeAltarInteractedField, altar, false);

            try
            {
                var collider = _templeAltarColliderField?.GetValue(altar) as Collider2D;
                if (collider != null)
                    collider.enabled = true;
            }
            catch
            {
            }

            try
            {
                if (altar.Menu != null)
                    altar.Menu.SetActive(false);

                altar.HasChanged = true;
                if (altar.state != null)
                    altar.state.CURRENT_STATE = StateMachine.State.Idle;

                // ResetSprite is looked up by reflection on every call and invoked with false; a
                // missing method is skipped.
                var resetSprite = AccessTools.Method(typeof(Interaction_TempleAltar), "ResetSprite", new[] { typeof(bool) });
                resetSprite?.Invoke(altar, new object[] { false });
            }
            catch
            {
            }
        }

        ReleaseTempleExtraPlayers(reason);
        Plugin.Log.LogWarning("[MP] Temple altar exit recovery applied (" + reason + ")");
    }

    /// <summary>
    /// False for a null field or instance, a non-bool value, or a failed read.
    /// </summary>
    private static bool GetBoolField(FieldInfo field, object instance)
    {
        if (field == null || instance == null)
            return false;

        try
        {
            object value = field.GetValue(instance);
            return value is bool && (bool)value;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when the field or instance is null, and ignores a failed write.
    /// </summary>
    private static void SetBoolField(FieldInfo field, object instance, bool value)
    {
        if (field == null || instance == null)
            return;

        try
        {
            field.SetValue(instance, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The required length is the largest of 4, the scene list count, playersCount and the player's
    /// list index plus one. Example: three players listed, playersCount 2 and index 5 give max(4,
    /// 3, 2, 6) = 6, so a 4-entry array becomes 6 entries with the first 4 copied.
    /// </summary>
    private static void EnsurePlayerClearRubbleCapacity(Interaction_PlayerClearRubble interaction, PlayerFarming player)
    {
        if (interaction == null || _clearRubbleButtonDownField == null)
            return;

        PruneClearRubbleActivatingPlayers(interaction);

        int required = 4;
        if (PlayerFarming.players != null)
            required = Mathf.Max(required, PlayerFarming.players.Count);
        required = Mathf.Max(required, PlayerFarming.playersCount);

        int playerListIndex = GetPlayerListIndex(player);
        if (playerListIndex >= 0)
            required = Mathf.Max(required, playerListIndex + 1);

        // An array already long enough is kept; a null array is replaced by a fresh all-false one.
        var current = _clearRubbleButtonDownField.GetValue(interaction) as bool[];
        if (current != null && current.Length >= required)
            return;

        var expanded = new bool[required];
        if (current != null)
            Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

        _clearRubbleButtonDownField.SetValue(interaction, expanded);
        Plugin.Log.LogInfo($"[MP] Expanded Interaction_PlayerClearRubble.buttonDown to {expanded.Length}");
    }

    /// <summary>
    /// Same sizing as EnsurePlayerClearRubbleCapacity, but buttonDown is found on the runtime type
    /// by reflection, so any of the four work interactions can be passed and a type without the
    /// field is skipped.
    /// </summary>
    private static void EnsurePlayerWorkButtonCapacity(object interaction, PlayerFarming player)
    {
        if (interaction == null)
            return;

        var interactionType = interaction.GetType();
        var buttonDownField = interactionType.GetField("buttonDown", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (buttonDownField == null)
            return;

        // Players that no longer resolve to a slot are removed before sizing.
        PrunePlayerWorkActivatingPlayers(interaction);

        int required = 4;
        if (PlayerFarming.players != null)
            required = Mathf.Max(required, PlayerFarming.players.Count);
        required = Mathf.Max(required, PlayerFarming.playersCount);

        // A player missing from the list still sizes the array by playerID through the fallback;
        // playerID 3 needs 4 entries, already covered by the minimum.
        int playerListIndex = GetClearRubblePlayerIndex(PlayerFarming.players, player);
        if (playerListIndex >= 0)
            required = Mathf.Max(required, playerListIndex + 1);

        var current = buttonDownField.GetValue(interaction) as bool[];
        if (current != null && current.Length >= required)
            return;

        var expanded = new bool[required];
        if (current != null)
            Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));

        buttonDownField.SetValue(interaction, expanded);
        Plugin.Log.LogInfo("[MP] Expanded " + interactionType.Name + ".buttonDown to " + expanded.Length);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries still to be checked. A player is dropped
    /// when null or when GetClearRubblePlayerIndex gives -1, meaning absent from the list and
    /// playerID outside 0 to 3.
    /// </summary>
    private static void PrunePlayerWorkActivatingPlayers(object interaction)
    {
        if (interaction == null)
            return;

        var activatingField = interaction.GetType().GetField("activatingPlayers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var list = activatingField?.GetValue(interaction) as List<PlayerFarming>;
        if (list == null || list.Count == 0)
            return;

        for (int i = list.Count - 1; i >= 0; i--)
        {
            var player = list[i];
            if (player == null || GetClearRubblePlayerIndex(PlayerFarming.players, player) < 0)
                list.RemoveAt(i);
        }
    }

    /// <summary>
    /// Moves players beyond the first two out of PlayerFarming.players and caps playersCount at 2,
    /// saving both for EndTwoPlayerListScope. The state is pushed even if trimming fails, so each
    /// Begin pairs with one End and nested scopes unwind in reverse order. Example: four players
    /// give HiddenPlayers [p2, p3], a two-entry list and playersCount 2.
    /// </summary>
    private static void BeginTwoPlayerListScope(string reason)
    {
        var state = new PlayerListScopeState();
        state.SavedPlayersCount = PlayerFarming.playersCount;
        try
        {
            if (PlayerFarming.players != null && PlayerFarming.players.Count > 2)
            {
                state.HiddenPlayers = new List<PlayerFarming>();
                for (int i = 2; i < PlayerFarming.players.Count; i++)
                    state.HiddenPlayers.Add(PlayerFarming.players[i]);
                PlayerFarming.players.RemoveRange(2, PlayerFarming.players.Count - 2);
            }

            if (PlayerFarming.playersCount > 2)
                PlayerFarming.playersCount = 2;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Failed to limit " + reason + " player list: " + ex.Message);
        }
        _twoPlayerListScopes.Push(state);
    }

    /// <summary>
    /// Pops the latest scope, appends hidden players not already listed and restores the saved
    /// playersCount. Restored players go to the end, so they regain their old positions only if the
    /// list still has just its first two entries. With no open scope it does nothing.
    /// </summary>
    private static void EndTwoPlayerListScope()
    {
        if (_twoPlayerListScopes.Count <= 0)
            return;

        var state = _twoPlayerListScopes.Pop();
        try
        {
            if (PlayerFarming.players != null && state.HiddenPlayers != null)
            {
                for (int i = 0; i < state.HiddenPlayers.Count; i++)
                {
                    var hidden = state.HiddenPlayers[i];
                    if (hidden != null && !PlayerFarming.players.Contains(hidden))
                        PlayerFarming.players.Add(hidden);
                }
            }

            PlayerFarming.playersCount = state.SavedPlayersCount;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[MP] Failed to restore scoped player list: " + ex.Message);
        }
    }
}
