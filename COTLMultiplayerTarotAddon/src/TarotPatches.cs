/*
 * Gives the third and fourth co-op players their own tarot picks. Tarot rooms and random-tarot
 * shrines get a queue of player slots; each time the current owner's card effect finishes, the
 * queue advances and the interaction is started again for the next active player. Ownership is
 * tracked per Unity instance ID and written into the interaction's own player and state members by
 * reflection, while UI input is locked to that player. Single tarot-card pickups are bound to
 * whoever started them, and a chest that rolls the tarot reward arms a short-lived bonus that the
 * item-spawn prefix turns into one or two extra card drops. All bookkeeping lives in static
 * collections keyed by instance ID, cleared on disable, at the end of a chain, or when its timers
 * lapse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using COTLMultiplayerTarotAddon;
using HarmonyLib;
using I2.Loc;
using MMBiomeGeneration;
using Rewired;
using src.UINavigator;
using Unify.Input;
using UnityEngine;

namespace COTLMultiplayerTarotAddon
{
    /// <summary>
    /// Every field is static, so tracked state is shared by all interaction instances and stays
    /// until one of the cleanup paths removes it.
    /// </summary>
    internal static class TarotPatches
    {
        /// <summary>
        /// Room path exempted by IsDisallowedTarotRoomPath: after normalization a case-insensitive
        /// exact match returns false, even though the path contains "tarot".
        /// </summary>
        private const string ClauneckTarotRoomPath = "Assets/_Rooms/Reward Room Tarot.prefab";
        private const string CardsOnlyTarotRoomPath = "Assets/_Rooms/Special Free Tarot Cards.prefab";
        /// <summary>
        /// Gates the per-instance detail logs; the summary info and warning logs are written
        /// whether or not this is set.
        /// </summary>
        private static bool VERBOSE_LOGS = false;
        /// <summary>
        /// Makes LogTarotRoomPolicy write its message at most once per process, however many biomes
        /// are generated.
        /// </summary>
        private static bool _loggedTarotRoomPolicy = false;

        /// <summary>
        /// Player currently treated as owner of each Interaction_Tarot, keyed by instance ID;
        /// written by SetInteractionContext and GetTrackedTarotOwner, removed by
        /// CleanupInteractionState and the disable postfix.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> TarotOwnerByInstance = new Dictionary<int, PlayerFarming>();
        /// <summary>
        /// Remaining slots to chain to for each tarot room. Created once per room and consumed by
        /// WrapAndAdvanceTarotQueue; while the entry exists, re-entering OnInteract during a chain
        /// does not build a second queue.
        /// </summary>
        private static readonly Dictionary<int, Queue<int>> PendingTarotQueueByInstance = new Dictionary<int, Queue<int>>();
        /// <summary>
        /// Instance IDs that already logged a suppressed grant; HashSet.Add returns false on
        /// repeats, so the message appears once per interaction.
        /// </summary>
        private static readonly HashSet<int> WarnedSuppressedDiscardByInstance = new HashSet<int>();
        /// <summary>
        /// Owner of each single Interaction_TarotCard pickup, used to rebind the player passed to
        /// its DelayEffectsRoutine.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> TarotCardOwnerByInstance = new Dictionary<int, PlayerFarming>();
        /// <summary>
        /// Shrine counterparts of the three tarot-room collections, keyed by Shrines instance ID
        /// and filled from the RANDOM_TAROT_CARD code paths.
        /// </summary>
        private static readonly Dictionary<int, PlayerFarming> ShrineTarotOwnerByInstance = new Dictionary<int, PlayerFarming>();
        private static readonly Dictionary<int, Queue<int>> PendingShrineTarotQueueByInstance = new Dictionary<int, Queue<int>>();
        private static readonly HashSet<int> WarnedSuppressedShrineDiscardByInstance = new HashSet<int>();
        /// <summary>
        /// Extra cards owed to a chest that rolled the tarot reward, and the unscaled-time deadline
        /// for that entry (10 s after the roll).
        /// </summary>
        private static readonly Dictionary<int, int> PendingChestTarotExtraByChest = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> PendingChestTarotExpiryByChest = new Dictionary<int, float>();
        /// <summary>
        /// Chest-independent copy of the owed count with a shorter 6 s deadline and the chest it
        /// came from. The spawn prefix reads it when the current chest has no entry. An expiry of
        /// -1 means nothing is armed.
        /// </summary>
        private static int PendingChestTarotExtraAny = 0;
        private static float PendingChestTarotAnyExpiry = -1f;
        private static int PendingChestTarotSourceChestId = 0;
        /// <summary>
        /// Record of chests that selected a reward while at least three players were counted. It
        /// lets a tarot spawn near that chest still get extras when no per-chest bonus is armed or
        /// that bonus has expired.
        /// </summary>
        private static readonly Dictionary<int, float> RecentChestRewardWindowByChest = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> RecentChestRewardPositionByChest = new Dictionary<int, Vector3>();
        private static int RecentChestRewardSourceChestId = 0;
        private static float RecentChestRewardAnyExpiry = -1f;
        /// <summary>
        /// With Time.unscaledTime, a reward selected at t=100 stays eligible for the fallback until
        /// t=108.
        /// </summary>
        private const float RecentChestRewardWindowSeconds = 8f;
        /// <summary>
        /// Largest distance in world units between the chest and the spawn position at which the
        /// fallback still applies.
        /// </summary>
        private const float ChestTarotFallbackRadius = 6f;
        /// <summary>
        /// Handle to Interaction_Chest's Reward field, public or not. If the field is not found
        /// this is null, and TryGetChestReward then returns false.
        /// </summary>
        private static readonly FieldInfo InteractionChestRewardField =
            typeof(Interaction_Chest).GetField("Reward", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Re-entrancy guard. The extra drops call InventoryItem.Spawn, which runs the spawn prefix
        /// again; while this is true the prefix returns at once, so extras are not multiplied
        /// again.
        /// </summary>
        private static bool IsSpawningExtraChestTarot = false;

        /// <summary>
        /// Harmony prefix on biome generation; it only passes through to the one-time policy log.
        /// </summary>
        public static void BiomeGenerator_Generate_Prefix(MMBiomeGeneration.BiomeGenerator __instance)
        {
            LogTarotRoomPolicy(__instance, "BiomeGenerator.Generate");
        }

        /// <summary>
        /// Logs once per process that tarot rooms are kept as generated; the reason string appears
        /// only in the failure warning.
        /// </summary>
        internal static void LogTarotRoomPolicy(MMBiomeGeneration.BiomeGenerator biomeGenerator, string reason)
        {
            try
            {
                if (!_loggedTarotRoomPolicy)
                {
                    // The flag is set before the log call, so a log that throws is still not
                    // attempted again.
                    _loggedTarotRoomPolicy = true;
                    TarotAddonPlugin.Log.LogInfo("[TarotRoom] Vanilla tarot-room behavior preserved (no tarot room path filtering).");
                }
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[TarotRoom] Failed to enforce tarot room policy during " + reason + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reports how many paths were removed; the list comes back as it was passed.
        /// </summary>
        private static int RemoveDisallowedTarotRoomPaths(List<string> roomPaths)
        {
            // Intentionally preserve vanilla tarot room behavior.
            return 0;
        }

        /// <summary>
        /// True for any path containing "tarot" in any case, except the exempt room. Example:
        /// "Assets\_Rooms\Reward Room Tarot.prefab" normalizes to the exempt path and gives false,
        /// while the cards-only path gives true. Null or empty gives false.
        /// </summary>
        private static bool IsDisallowedTarotRoomPath(string candidate)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                return false;
            }

            string normalized = NormalizeRoomPath(candidate);
            if (string.Equals(normalized, NormalizeRoomPath(ClauneckTarotRoomPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return normalized.IndexOf("tarot", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Backslashes become forward slashes and surrounding whitespace is trimmed, so
        /// Windows-style and padded paths compare equal; null or empty gives an empty string.
        /// </summary>
        private static string NormalizeRoomPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            return path.Replace('\\', '/').Trim();
        }
        /// <summary>
        /// Prefix on the tarot room's OnInteract. It records the interacting player as owner, locks
        /// UI input to them, and on a first, not yet activated use builds the queue of follow-up
        /// slots.
        /// </summary>
        public static void InteractionTarot_OnInteract_Prefix(Interaction_Tarot __instance, StateMachine state)
        {
            if (__instance == null || state == null)
            {
                return;
            }

            // ResolvePlayerFromState can fall back to PlayerFarming.Instance, so starter may be
            // the main player and not the one whose state was passed.
            var starter = ResolvePlayerFromState(state);
            if (starter == null)
            {
                return;
            }
            TrySetAllowedInputPlayer(starter);
            SetInteractionContext(__instance, starter, state);

            int id = __instance.GetInstanceID();
            // Checking Activated keeps a room that was already used from starting a fresh chain.
            // Chained calls clear Activated but find the existing queue and skip.
            if (!PendingTarotQueueByInstance.ContainsKey(id) && !__instance.Activated)
            {
                var queue = BuildTarotQueue(starter);
                // An empty queue, with no other eligible slot, is not stored; the postfix then
                // finds nothing and just clears the room's state.
                if (queue.Count > 0)
                {
                    PendingTarotQueueByInstance[id] = queue;
                    if (VERBOSE_LOGS)
                    {
                        TarotAddonPlugin.Log.LogInfo($"[Tarot] Queue created for instance {id}.");
                    }
                }
            }
        }

        /// <summary>
        /// Prefix on the routine that applies a chosen card. If the tracked owner is in slot 2 or 3
        /// and the routine targets another player, Harmony skips the original and a plain wait runs
        /// in its place, so that player gets no grant. Otherwise a null player is filled with the
        /// owner and the original runs.
        /// </summary>
        public static bool InteractionTarot_DelayEffectsRoutine_Prefix(
            Interaction_Tarot __instance,
            TarotCards.TarotCard card,
            float delay,
            ref PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            if (__instance == null)
            {
                return true;
            }

            var owner = GetTrackedTarotOwner(__instance);
            if (owner == null)
            {
                return true;
            }
            // playerID is zero-based, so slots 2 and 3 are the third and fourth players, logged as
            // P3 and P4.
            if (owner.playerID >= 2 && playerFarming != owner)
            {
                int id = __instance.GetInstanceID();
                if (WarnedSuppressedDiscardByInstance.Add(id))
                {
                    TarotAddonPlugin.Log.LogInfo($"[Tarot] Suppressed extra discard grant from P{owner.playerID + 1}.");
                }
                // Returning false makes Harmony skip the original; __result supplies the
                // enumerator returned instead, which waits 0.2 s plus delay.
                __result = SuppressedDelayRoutine(delay);
                return false;
            }

            if (playerFarming == null)
            {
                playerFarming = owner;
            }

            return true;
        }

        /// <summary>
        /// Wraps only the owner's effect routine, so the queue advances once per pick and only
        /// after that player's card effect completes.
        /// </summary>
        public static void InteractionTarot_DelayEffectsRoutine_Postfix(
            Interaction_Tarot __instance,
            TarotCards.TarotCard card,
            float delay,
            PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            if (__instance == null || __result == null)
            {
                return;
            }

            var owner = GetTrackedTarotOwner(__instance);
            if (owner == null)
            {
                return;
            }

            if (playerFarming != owner)
            {
                return;
            }

            __result = WrapAndAdvanceTarotQueue(__result, __instance, owner);
        }

        /// <summary>
        /// Drops every tracked entry for the room when it is disabled, so a re-enabled room starts
        /// with no owner or queue.
        /// </summary>
        public static void InteractionTarot_OnDisable_Postfix(Interaction_Tarot __instance)
        {
            if (__instance == null)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            TarotOwnerByInstance.Remove(id);
            PendingTarotQueueByInstance.Remove(id);
            WarnedSuppressedDiscardByInstance.Remove(id);
        }

        /// <summary>
        /// Prefix on DoRoutine. It applies owner, state and input lock again before the routine
        /// runs, and bootstraps the queue if OnInteract's prefix stored none, for example because
        /// the room was already Activated at interact time.
        /// </summary>
        public static void InteractionTarot_DoRoutine_Prefix(Interaction_Tarot __instance)
        {
            if (__instance == null)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            var starter = GetTrackedTarotOwner(__instance);
            if (starter == null)
            {
                return;
            }

            // Prefers the state stored on the interaction; if none is found, the owner's own state
            // machine is used.
            var state = TryResolveInteractionState(__instance);
            if (state == null && starter != null)
            {
                state = starter.state;
            }

            TrySetAllowedInputPlayer(starter);
            SetInteractionContext(__instance, starter, state);
            if (!PendingTarotQueueByInstance.ContainsKey(id))
            {
                var queue = BuildTarotQueue(starter);
                if (queue.Count > 0)
                {
                    PendingTarotQueueByInstance[id] = queue;
                    TarotAddonPlugin.Log.LogInfo($"[Tarot] Bootstrapped chained queue for P{starter.playerID + 1}.");
                }
            }
        }

        /// <summary>
        /// Shrine version of the interact prefix, limited to random-tarot shrines. It overwrites
        /// the owner on every interact and does not check an activation flag.
        /// </summary>
        public static void Shrines_OnInteract_Prefix(Shrines __instance, StateMachine state)
        {
            if (__instance == null || state == null)
            {
                return;
            }

            if (__instance.TypeOfShrine != Shrines.ShrineType.RANDOM_TAROT_CARD)
            {
                return;
            }

            var starter = ResolvePlayerFromState(state);
            if (starter == null)
            {
                return;
            }

            TrySetAllowedInputPlayer(starter);
            SetInteractionContext(__instance, starter, state);

            int id = __instance.GetInstanceID();
            ShrineTarotOwnerByInstance[id] = starter;

            // While the entry exists, chained DrawCardRoutine calls that re-enter these prefixes
            // keep the current queue.
            if (!PendingShrineTarotQueueByInstance.ContainsKey(id))
            {
                var queue = BuildTarotQueue(starter);
                if (queue.Count > 0)
                {
                    PendingShrineTarotQueueByInstance[id] = queue;
                    TarotAddonPlugin.Log.LogInfo($"[ShrineTarot] Queue created for instance {id}.");
                }
            }
        }

        /// <summary>
        /// Prefix on DrawCardRoutine. The drawing player is taken from the argument, then the
        /// tracked owner, then the shrine's own player member, and written back into the ref
        /// argument so the routine runs for that player. Chained draws pass through here as well
        /// and keep their queue.
        /// </summary>
        public static void Shrines_DrawCardRoutine_Prefix(Shrines __instance, ref PlayerFarming playerFarming)
        {
            if (__instance == null)
            {
                return;
            }

            if (__instance.TypeOfShrine != Shrines.ShrineType.RANDOM_TAROT_CARD)
            {
                return;
            }

            var interactionPlayer = playerFarming;
            if (interactionPlayer == null)
            {
                interactionPlayer = GetTrackedShrineTarotOwner(__instance);
            }
            if (interactionPlayer == null)
            {
                interactionPlayer = TryResolveInteractionPlayer(__instance);
            }

            if (interactionPlayer == null)
            {
                return;
            }

            playerFarming = interactionPlayer;
            TrySetAllowedInputPlayer(interactionPlayer);
            SetInteractionContext(__instance, interactionPlayer, interactionPlayer.state);

            int id = __instance.GetInstanceID();
            ShrineTarotOwnerByInstance[id] = interactionPlayer;

            if (!PendingShrineTarotQueueByInstance.ContainsKey(id))
            {
                var queue = BuildTarotQueue(interactionPlayer);
                if (queue.Count > 0)
                {
                    PendingShrineTarotQueueByInstance[id] = queue;
                    TarotAddonPlugin.Log.LogInfo($"[ShrineTarot] Bootstrapped queue for P{interactionPlayer.playerID + 1}.");
                }
            }
        }

        /// <summary>
        /// Same suppression rule as the tarot-room prefix, applied to random-tarot shrines with
        /// their own warned set.
        /// </summary>
        public static bool Shrines_DelayEffectsRoutine_Prefix(
            Shrines __instance,
            TarotCards.TarotCard card,
            float delay,
            ref PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            if (__instance == null)
            {
                return true;
            }

            if (__instance.TypeOfShrine != Shrines.ShrineType.RANDOM_TAROT_CARD)
            {
                return true;
            }

            var owner = GetTrackedShrineTarotOwner(__instance);
            if (owner == null)
            {
                return true;
            }

            if (owner.playerID >= 2 && playerFarming != owner)
            {
                int id = __instance.GetInstanceID();
                if (WarnedSuppressedShrineDiscardByInstance.Add(id))
                {
                    TarotAddonPlugin.Log.LogInfo($"[ShrineTarot] Suppressed extra discard grant from P{owner.playerID + 1}.");
                }

                __result = SuppressedDelayRoutine(delay);
                return false;
            }

            if (playerFarming == null)
            {
                playerFarming = owner;
            }

            return true;
        }

        /// <summary>
        /// Wraps only the owner's effect routine, so the shrine queue advances after that player's
        /// card has resolved.
        /// </summary>
        public static void Shrines_DelayEffectsRoutine_Postfix(
            Shrines __instance,
            TarotCards.TarotCard card,
            float delay,
            PlayerFarming playerFarming,
            ref IEnumerator __result)
        {
            if (__instance == null || __result == null)
            {
                return;
            }

            if (__instance.TypeOfShrine != Shrines.ShrineType.RANDOM_TAROT_CARD)
            {
                return;
            }

            var owner = GetTrackedShrineTarotOwner(__instance);
            if (owner == null)
            {
                return;
            }

            if (playerFarming != owner)
            {
                return;
            }

            __result = WrapAndAdvanceShrineTarotQueue(__result, __instance, owner);
        }

        public static void Shrines_OnDisable_Postfix(Shrines __instance)
        {
            if (__instance == null)
            {
                return;
            }

            CleanupShrineTarotState(__instance.GetInstanceID());
        }
        /// <summary>
        /// Records who picked up a single tarot card so its reward can be rebound later. No queue
        /// is built here, so only one player gets the card.
        /// </summary>
        public static void InteractionTarotCard_OnInteract_Prefix(Interaction_TarotCard __instance, StateMachine state)
        {
            if (__instance == null || state == null)
            {
                return;
            }

            var starter = ResolvePlayerFromState(state);
            if (starter == null)
            {
                return;
            }

            TrySetAllowedInputPlayer(starter);
            SetInteractionContext(__instance, starter, state);
            int id = __instance.GetInstanceID();
            TarotCardOwnerByInstance[id] = starter;
        }

        /// <summary>
        /// Refreshes ownership before the pickup routine. If no owner was recorded, or the stored
        /// one is null, the player stored on the interaction is used.
        /// </summary>
        public static void InteractionTarotCard_DoRoutine_Prefix(Interaction_TarotCard __instance)
        {
            if (__instance == null)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            PlayerFarming starter;
            if (!TarotCardOwnerByInstance.TryGetValue(id, out starter) || starter == null)
            {
                starter = TryResolveInteractionPlayer(__instance);
            }

            if (starter == null)
            {
                return;
            }

            StateMachine state = TryResolveInteractionState(__instance);
            if (state == null && starter != null)
            {
                state = starter.state;
            }

            TrySetAllowedInputPlayer(starter);
            SetInteractionContext(__instance, starter, state);
            TarotCardOwnerByInstance[id] = starter;
        }

        /// <summary>
        /// Forces the reward routine's player to the recorded owner whenever they differ, then lets
        /// the original run. A stored null owner is returned by TryGetValue as found, so no
        /// rebinding happens in that case.
        /// </summary>
        public static bool InteractionTarotCard_DelayEffectsRoutine_Prefix(
            Interaction_TarotCard __instance,
            ref PlayerFarming playerFarming)
        {
            if (__instance == null)
            {
                return true;
            }

            int id = __instance.GetInstanceID();
            PlayerFarming expectedOwner;
            if (!TarotCardOwnerByInstance.TryGetValue(id, out expectedOwner))
            {
                expectedOwner = TryResolveInteractionPlayer(__instance);
            }

            if (expectedOwner == null)
            {
                return true;
            }

            if (playerFarming == null || playerFarming != expectedOwner)
            {
                playerFarming = expectedOwner;
                if (VERBOSE_LOGS)
                {
                    TarotAddonPlugin.Log.LogInfo($"[TarotCard] Rebound reward ownership to P{expectedOwner.playerID + 1}.");
                }
            }

            return true;
        }

        /// <summary>
        /// Postfix after a chest selects its reward. It clears any earlier bonus for this chest.
        /// When at least three players are counted, it opens the fallback window and reads the
        /// rolled reward by reflection. Only TWO_FAVOR_TAROT arms the bonus, per chest and
        /// chest-independent.
        /// </summary>
        public static void InteractionChest_SelectReward_Postfix(Interaction_Chest __instance)
        {
            if (__instance == null)
            {
                return;
            }

            int chestId = __instance.GetInstanceID();
            ClearPendingChestTarot(chestId);

            // The position is used for the chest-independent fallback's distance test. If the
            // transform throws, no position is stored and that test treats any spawn as close
            // enough.
            Vector3 chestPos = Vector3.zero;
            bool hasChestPos = false;
            try
            {
                chestPos = __instance.transform.position;
                hasChestPos = true;
            }
            catch
            {
                // Keep fallback disabled if transform cannot be read.
            }

            int effectivePlayers = GetEffectivePlayerCountForChestTarot();
            // Extras are the players beyond two, capped at two: 1 or 2 players give 0, 3 gives 1,
            // 4 gives 2.
            int extrasNeeded = Mathf.Clamp(effectivePlayers - 2, 0, 2);
            if (extrasNeeded <= 0)
            {
                return;
            }

            // The window is opened before the reward is read, so it is in place even if reflection
            // fails or a non-tarot reward is rolled.
            RecentChestRewardWindowByChest[chestId] = Time.unscaledTime + RecentChestRewardWindowSeconds;
            if (hasChestPos)
            {
                RecentChestRewardPositionByChest[chestId] = chestPos;
            }
            RecentChestRewardSourceChestId = chestId;
            RecentChestRewardAnyExpiry = Time.unscaledTime + RecentChestRewardWindowSeconds;

            InventoryItem.ITEM_TYPE chestReward;
            if (!TryGetChestReward(__instance, out chestReward))
            {
                return;
            }

            TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest reward rolled: " + chestReward);
            if (chestReward != InventoryItem.ITEM_TYPE.TWO_FAVOR_TAROT)
            {
                TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest did not roll tarot card this time.");
                return;
            }

            PendingChestTarotExtraByChest[chestId] = extrasNeeded;
            // Example: a roll at unscaled time 50 keeps the per-chest bonus until 60 and the
            // chest-independent one until 56.
            PendingChestTarotExpiryByChest[chestId] = Time.unscaledTime + 10f;
            PendingChestTarotExtraAny = extrasNeeded;
            PendingChestTarotAnyExpiry = Time.unscaledTime + 6f;
            PendingChestTarotSourceChestId = chestId;
            TarotAddonPlugin.Log.LogInfo(
                "[TarotCard] Chest tarot bonus prepared: +" + extrasNeeded +
                " card(s) for effectivePlayers=" + effectivePlayers +
                " (playersCount=" + PlayerFarming.playersCount + ").");
        }

        public static void InteractionChest_OnDisableInteraction_Postfix(Interaction_Chest __instance)
        {
            if (__instance == null)
            {
                return;
            }
        }

        /// <summary>
        /// Prefix on InventoryItem.Spawn that multiplies tarot-card drops. The extra count comes
        /// first from the current chest's armed bonus, then from the chest-independent bonus, then
        /// from the recent-reward fallback. Extras spawn as single cards around the same position
        /// before the original runs, and expired state is swept afterwards. Armed counts stay until
        /// they expire or the chest selects again, so each qualifying spawn in the window gets
        /// extras.
        /// </summary>
        public static void InventoryItem_Spawn_Prefix(InventoryItem.ITEM_TYPE type, int quantity, Vector3 position, float StartSpeed, Action<PickUp> result)
        {
            if (IsSpawningExtraChestTarot)
            {
                return;
            }

            // Only tarot drops with a positive quantity qualify; the quantity does not change how
            // many extras are added.
            if (type != InventoryItem.ITEM_TYPE.TWO_FAVOR_TAROT || quantity <= 0)
            {
                return;
            }

            int extra = 0;
            int sourceChestId = 0;
            Interaction_Chest chest = Interaction_Chest.Instance;
            if (chest != null)
            {
                int chestId = chest.GetInstanceID();
                sourceChestId = chestId;
                float exp;
                // An expired per-chest entry is cleared and leaves extra at 0; a missing entry
                // also gives 0.
                if (PendingChestTarotExpiryByChest.TryGetValue(chestId, out exp) && Time.unscaledTime > exp)
                {
                    ClearPendingChestTarot(chestId);
                }
                else if (!PendingChestTarotExtraByChest.TryGetValue(chestId, out extra))
                {
                    extra = 0;
                }
            }

            // The chest-independent bonus applies when the current chest gave nothing, for example
            // when Interaction_Chest.Instance is null or refers to a different chest.
            if (extra <= 0 && PendingChestTarotExtraAny > 0)
            {
                if (PendingChestTarotAnyExpiry > 0f && Time.unscaledTime > PendingChestTarotAnyExpiry)
                {
                    ClearPendingChestTarotAny();
                }
                else
                {
                    extra = PendingChestTarotExtraAny;
                    // The current chest's id is kept if there is one, so the cleanup in finally
                    // targets it.
                    if (sourceChestId == 0)
                    {
                        sourceChestId = PendingChestTarotSourceChestId;
                    }
                }
            }

            // Fallback when no bonus is armed. A tarot spawn inside the recent window and within
            // ChestTarotFallbackRadius of the chest gets extras recomputed from the current player
            // count.
            if (extra <= 0)
            {
                Interaction_Chest chestRef = Interaction_Chest.Instance;
                if (chestRef != null)
                {
                    int chestId = chestRef.GetInstanceID();
                    float recentExpiry;
                    if (RecentChestRewardWindowByChest.TryGetValue(chestId, out recentExpiry))
                    {
                        if (Time.unscaledTime > recentExpiry)
                        {
                            ClearRecentChestRewardState(chestId);
                        }
                        else
                        {
                            bool closeEnough = true;
                            try
                            {
                                // If the distance cannot be read, the spawn counts as close
                                // enough.
                                closeEnough = Vector3.Distance(chestRef.transform.position, position) <= ChestTarotFallbackRadius;
                            }
                            catch
                            {
                                closeEnough = true;
                            }

                            if (closeEnough)
                            {
                                int effectivePlayers = GetEffectivePlayerCountForChestTarot();
                                extra = Mathf.Clamp(effectivePlayers - 2, 0, 2);
                                if (extra > 0)
                                {
                                    sourceChestId = chestId;
                                    TarotAddonPlugin.Log.LogInfo(
                                        "[TarotCard] Chest tarot fallback engaged: +" + extra +
                                        " card(s) for effectivePlayers=" + effectivePlayers + ".");
                                }
                            }
                        }
                    }
                }
                else if (RecentChestRewardAnyExpiry > 0f)
                {
                    // With no current chest, the recorded source chest's window and stored
                    // position decide. A missing position counts as close enough.
                    if (Time.unscaledTime > RecentChestRewardAnyExpiry)
                    {
                        // On expiry only the source chest's position is dropped; its per-chest
                        // window entry remains until cleared elsewhere.
                        if (RecentChestRewardSourceChestId != 0)
                        {
                            RecentChestRewardPositionByChest.Remove(RecentChestRewardSourceChestId);
                        }
                        RecentChestRewardAnyExpiry = -1f;
                        RecentChestRewardSourceChestId = 0;
                    }
                    else
                    {
                        int chestId = RecentChestRewardSourceChestId;
                        bool closeEnough = true;
                        Vector3 chestPos;
                        if (chestId != 0 && RecentChestRewardPositionByChest.TryGetValue(chestId, out chestPos))
                        {
                            closeEnough = Vector3.Distance(chestPos, position) <= ChestTarotFallbackRadius;
                        }

                        if (closeEnough)
                        {
                            int effectivePlayers = GetEffectivePlayerCountForChestTarot();
                            extra = Mathf.Clamp(effectivePlayers - 2, 0, 2);
                            if (extra > 0)
                            {
                                sourceChestId = chestId;
                                TarotAddonPlugin.Log.LogInfo(
                                    "[TarotCard] Chest tarot fallback(any) engaged: +" + extra +
                                    " card(s) for effectivePlayers=" + effectivePlayers + ".");
                            }
                        }
                    }
                }
            }

            if (extra <= 0)
            {
                return;
            }

            try
            {
                // Set before spawning, so the nested Spawn calls return from this prefix at once.
                IsSpawningExtraChestTarot = true;
                for (int i = 0; i < extra; i++)
                {
                    // A random offset of up to 0.35 horizontally and 0.2 vertically keeps the
                    // extra cards from sitting exactly on the base drop.
                    Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(-0.2f, 0.2f), 0f);
                    // Each extra is one card with the original start speed and the same callback.
                    InventoryItem.Spawn(type, 1, position + offset, StartSpeed, result);
                }
                TarotAddonPlugin.Log.LogInfo("[TarotCard] Chest tarot multiplied: base drop + " + extra + " extra.");
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning("[TarotCard] Failed chest tarot multiply: " + ex.Message);
            }
            finally
            {
                // The guard is reset in finally, so a spawn that throws cannot leave later tarot
                // drops unmultiplied.
                IsSpawningExtraChestTarot = false;
                // Sweeps only entries whose deadlines have passed; live bonuses stay for further
                // spawns.
                if (sourceChestId != 0)
                {
                    float expiry;
                    if (PendingChestTarotExpiryByChest.TryGetValue(sourceChestId, out expiry) && Time.unscaledTime > expiry)
                    {
                        ClearPendingChestTarot(sourceChestId);
                    }

                    float recentExpiry;
                    if (RecentChestRewardWindowByChest.TryGetValue(sourceChestId, out recentExpiry) && Time.unscaledTime > recentExpiry)
                    {
                        ClearRecentChestRewardState(sourceChestId);
                    }
                }

                if (PendingChestTarotAnyExpiry > 0f && Time.unscaledTime > PendingChestTarotAnyExpiry)
                {
                    ClearPendingChestTarotAny();
                }

                if (RecentChestRewardAnyExpiry > 0f && Time.unscaledTime > RecentChestRewardAnyExpiry)
                {
                    if (RecentChestRewardSourceChestId != 0)
                    {
                        RecentChestRewardPositionByChest.Remove(RecentChestRewardSourceChestId);
                    }
                    RecentChestRewardAnyExpiry = -1f;
                    RecentChestRewardSourceChestId = 0;
                }
            }
        }

        public static void InteractionTarotCard_OnDisable_Postfix(Interaction_TarotCard __instance)
        {
            if (__instance == null)
            {
                return;
            }

            CleanupTarotCardState(__instance.GetInstanceID());
        }

        private static void CleanupTarotCardState(int interactionId)
        {
            TarotCardOwnerByInstance.Remove(interactionId);
        }

        /// <summary>
        /// Reads the non-public Reward field. Returns false when the handle is missing, the read
        /// throws, or the value is not an ITEM_TYPE, such as null.
        /// </summary>
        private static bool TryGetChestReward(Interaction_Chest chest, out InventoryItem.ITEM_TYPE reward)
        {
            reward = InventoryItem.ITEM_TYPE.NONE;
            if (chest == null || InteractionChestRewardField == null)
            {
                return false;
            }

            try
            {
                object raw = InteractionChestRewardField.GetValue(chest);
                if (raw is InventoryItem.ITEM_TYPE)
                {
                    reward = (InventoryItem.ITEM_TYPE)raw;
                    return true;
                }
            }
            catch
            {
                // Ignore reflection read failures.
            }

            return false;
        }

        /// <summary>
        /// Player count used for chest extras: the highest of playersCount, active player objects
        /// or eligible players, and Rewired slots 0-3 with a keyboard or joystick, clamped to 1..4.
        /// Example: playersCount 2, three active objects, four input-bearing slots gives 4, hence 2
        /// extras.
        /// </summary>
        private static int GetEffectivePlayerCountForChestTarot()
        {
            int baseCount = Mathf.Clamp(PlayerFarming.playersCount, 0, 4);

            // A set of indices, so each slot counts once; only the first four entries of
            // AllPlayerGameObjects are checked.
            var activeSlots = new HashSet<int>();
            int relaxedSlotCount = CountRelaxedActivePlayerSlots();
            if (CoopManager.AllPlayerGameObjects != null)
            {
                int limit = Mathf.Min(CoopManager.AllPlayerGameObjects.Length, 4);
                for (int i = 0; i < limit; i++)
                {
                    var go = CoopManager.AllPlayerGameObjects[i];
                    if (go != null && go.activeInHierarchy)
                    {
                        activeSlots.Add(i);
                    }
                }
            }

            int runtimeCount = Mathf.Max(activeSlots.Count, relaxedSlotCount);

            int inputCount = 0;
            for (int i = 0; i < 4; i++)
            {
                if (HasInputAssignedToSlot(i))
                {
                    inputCount++;
                }
            }

            int resolved = Mathf.Max(baseCount, runtimeCount, inputCount);
            // When every source reports zero, the result is raised to 1.
            if (resolved <= 0)
            {
                resolved = 1;
            }

            return Mathf.Clamp(resolved, 1, 4);
        }

        /// <summary>
        /// Counts distinct slots 0-3 among PlayerFarming.players that have a state, an active
        /// GameObject and usable input; players sharing a playerID count once.
        /// </summary>
        private static int CountRelaxedActivePlayerSlots()
        {
            if (PlayerFarming.players == null)
            {
                return 0;
            }

            var slots = new HashSet<int>();
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                var player = PlayerFarming.players[i];
                if (player == null)
                {
                    continue;
                }

                int slot = player.playerID;
                if (slot < 0 || slot > 3)
                {
                    continue;
                }

                if (player.state == null || player.gameObject == null)
                {
                    continue;
                }

                if (!player.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!HasUsableInput(player))
                {
                    continue;
                }

                slots.Add(slot);
            }

            return slots.Count;
        }

        /// <summary>
        /// True when the Rewired player returned for the slot has a keyboard or at least one
        /// joystick; any exception counts as no input.
        /// </summary>
        private static bool HasInputAssignedToSlot(int slot)
        {
            try
            {
                var p = RewiredInputManager.GetPlayer(slot);
                if (p == null || p.controllers == null)
                {
                    return false;
                }

                if (p.controllers.hasKeyboard)
                {
                    return true;
                }

                return p.controllers.Joysticks != null && p.controllers.Joysticks.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears only the per-chest bonus; the chest-independent fields are left as they are.
        /// </summary>
        private static void ClearPendingChestTarot(int chestId)
        {
            PendingChestTarotExtraByChest.Remove(chestId);
            PendingChestTarotExpiryByChest.Remove(chestId);
        }

        /// <summary>
        /// Resets to the unarmed state: 0 extras, expiry -1, no source chest.
        /// </summary>
        private static void ClearPendingChestTarotAny()
        {
            PendingChestTarotExtraAny = 0;
            PendingChestTarotAnyExpiry = -1f;
            PendingChestTarotSourceChestId = 0;
        }

        /// <summary>
        /// Chest id 0 means none and is ignored. Clearing the recorded source chest also disarms
        /// the chest-independent fallback window.
        /// </summary>
        private static void ClearRecentChestRewardState(int chestId)
        {
            if (chestId == 0)
            {
                return;
            }

            RecentChestRewardWindowByChest.Remove(chestId);
            RecentChestRewardPositionByChest.Remove(chestId);
            if (RecentChestRewardSourceChestId == chestId)
            {
                RecentChestRewardSourceChestId = 0;
                RecentChestRewardAnyExpiry = -1f;
            }
        }

        /// <summary>
        /// Runs the original effect routine, then advances the chain. After 0.05 s it dequeues
        /// slots until it finds an active player other than the owner and starts the room again for
        /// them. The queue stays registered, so that player's own wrapped routine continues it.
        /// Example: P1 starts with P3 and P4 active, queue [2,3]; P1's effect triggers P3, P3's
        /// effect triggers P4, and P4's finds the queue empty and cleans up.
        /// </summary>
        private static IEnumerator WrapAndAdvanceTarotQueue(IEnumerator original, Interaction_Tarot interaction, PlayerFarming owner)
        {
            // SafeMoveNext ends the loop on an exception, so an effect routine that throws still
            // advances the chain.
            while (SafeMoveNext(original))
            {
                yield return original.Current;
            }

            if (interaction == null)
            {
                yield break;
            }

            int id = interaction.GetInstanceID();
            Queue<int> queue;
            if (!PendingTarotQueueByInstance.TryGetValue(id, out queue) || queue == null || queue.Count == 0)
            {
                CleanupInteractionState(id);
                yield break;
            }

            yield return new WaitForSeconds(0.05f);

            while (queue.Count > 0)
            {
                int nextSlot = queue.Dequeue();
                PlayerFarming nextPlayer = GetActivePlayerBySlot(nextSlot);
                if (nextPlayer == null)
                {
                    // Slots whose player left or lost input since the queue was built are skipped.
                    continue;
                }

                if (owner != null && nextPlayer == owner)
                {
                    continue;
                }

                // Checked again right before triggering, because the room may have been disabled
                // during the effect or the 0.05 s wait.
                if (!interaction.isActiveAndEnabled)
                {
                    CleanupInteractionState(id);
                    yield break;
                }

                // Returns without cleanup, because the next player's wrapped routine still needs
                // the queue.
                TriggerNextTarotInteraction(interaction, nextPlayer);
                yield break;
            }

            CleanupInteractionState(id);
        }

        /// <summary>
        /// Hands the room to the next player. Owner, state and input lock are set first, so tracked
        /// ownership already names the new player when OnInteract and its prefix run. Activated is
        /// then cleared and OnInteract is called directly. An exception ends the chain and drops
        /// its state.
        /// </summary>
        private static void TriggerNextTarotInteraction(Interaction_Tarot interaction, PlayerFarming player)
        {
            if (interaction == null || player == null || player.state == null)
            {
                return;
            }

            try
            {
                TrySetAllowedInputPlayer(player);
                SetInteractionContext(interaction, player, player.state);
                interaction.Activated = false;
                TarotAddonPlugin.Log.LogInfo($"[Tarot] Chained selection owner -> P{player.playerID + 1}.");
                interaction.OnInteract(player.state);
                if (VERBOSE_LOGS)
                {
                    TarotAddonPlugin.Log.LogInfo($"[Tarot] Triggered chained interaction for P{player.playerID + 1}.");
                }
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning($"[Tarot] Failed to trigger chained interaction: {ex.Message}");
                CleanupInteractionState(interaction.GetInstanceID());
            }
        }
        /// <summary>
        /// Shrine version of the queue wrapper, with the same skip order, 0.05 s pause and cleanup
        /// rules; the next draw starts through TriggerNextShrineTarotInteraction.
        /// </summary>
        private static IEnumerator WrapAndAdvanceShrineTarotQueue(IEnumerator original, Shrines shrine, PlayerFarming owner)
        {
            while (SafeMoveNext(original))
            {
                yield return original.Current;
            }

            if (shrine == null)
            {
                yield break;
            }

            int id = shrine.GetInstanceID();
            Queue<int> queue;
            if (!PendingShrineTarotQueueByInstance.TryGetValue(id, out queue) || queue == null || queue.Count == 0)
            {
                CleanupShrineTarotState(id);
                yield break;
            }

            yield return new WaitForSeconds(0.05f);

            while (queue.Count > 0)
            {
                int nextSlot = queue.Dequeue();
                PlayerFarming nextPlayer = GetActivePlayerBySlot(nextSlot);
                if (nextPlayer == null)
                {
                    continue;
                }

                if (owner != null && nextPlayer == owner)
                {
                    continue;
                }

                if (!shrine.isActiveAndEnabled)
                {
                    CleanupShrineTarotState(id);
                    yield break;
                }

                TriggerNextShrineTarotInteraction(shrine, nextPlayer);
                yield break;
            }

            CleanupShrineTarotState(id);
        }

        /// <summary>
        /// Starts another draw for the next player. The shrine's DrawCardRoutine is invoked by name
        /// through Traverse and run as a coroutine on the shrine. A result that is missing or not
        /// an enumerator ends the chain.
        /// </summary>
        private static void TriggerNextShrineTarotInteraction(Shrines shrine, PlayerFarming player)
        {
            if (shrine == null || player == null || player.state == null)
            {
                return;
            }

            int id = shrine.GetInstanceID();
            try
            {
                TrySetAllowedInputPlayer(player);
                SetInteractionContext(shrine, player, player.state);
                ShrineTarotOwnerByInstance[id] = player;

                var callableRoutine = Traverse.Create(shrine).Method("DrawCardRoutine", new object[] { player }).GetValue() as IEnumerator;
                if (callableRoutine == null)
                {
                    TarotAddonPlugin.Log.LogWarning($"[ShrineTarot] Failed to resolve DrawCardRoutine for P{player.playerID + 1}.");
                    CleanupShrineTarotState(id);
                    return;
                }

                TarotAddonPlugin.Log.LogInfo($"[ShrineTarot] Chained purchase owner -> P{player.playerID + 1}.");
                shrine.StartCoroutine(callableRoutine);
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning($"[ShrineTarot] Failed to trigger chained purchase: {ex.Message}");
                CleanupShrineTarotState(id);
            }
        }
        /// <summary>
        /// Only slots with an eligible active player are enqueued, so the queue can be shorter or
        /// empty. Example: a slot 3 starter with slot 0 active gets the preferred owner 0, then 2,
        /// giving [0,2].
        /// </summary>
        private static Queue<int> BuildTarotQueue(PlayerFarming starter)
        {
            Queue<int> queue = new Queue<int>();
            if (starter == null)
            {
                return queue;
            }

            int starterId = starter.playerID;

            // Chain-of-ownership:
            // - P1 starts -> P2, P3
            // - P3 starts -> P2, P1
            // - P2 starts -> preferred vanilla owner, then P3
            if (starterId <= 1)
            {
                EnqueueSlotIfActive(queue, 2);
                EnqueueSlotIfActive(queue, 3);
            }
            else
            {
                int owner = GetPreferredVanillaOwnerSlot(starter);
                EnqueueSlotIfActive(queue, owner);
                if (starterId == 2)
                {
                    EnqueueSlotIfActive(queue, 3);
                }
                else if (starterId == 3)
                {
                    EnqueueSlotIfActive(queue, 2);
                }
            }

            return queue;
        }

        private static void EnqueueSlotIfActive(Queue<int> queue, int slot)
        {
            if (queue == null)
            {
                return;
            }

            PlayerFarming candidate = GetActivePlayerBySlot(slot);
            if (candidate != null)
            {
                queue.Enqueue(slot);
            }
        }

        /// <summary>
        /// Returns the first player with this playerID that lies within playersCount, has a state
        /// and an active GameObject, and has usable input; otherwise null.
        /// </summary>
        private static PlayerFarming GetActivePlayerBySlot(int slot)
        {
            if (PlayerFarming.players == null)
            {
                return null;
            }

            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null)
                {
                    continue;
                }

                if (player.playerID != slot)
                {
                    continue;
                }

                // Example: with playersCount 3, slot 3 is rejected even if an object for it
                // exists; a count of 0 turns this check off.
                if (PlayerFarming.playersCount > 0 && player.playerID >= PlayerFarming.playersCount)
                {
                    continue;
                }

                if (player.state == null || player.gameObject == null || !player.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!HasUsableInput(player))
                {
                    continue;
                }

                return player;
            }
            return null;
        }

        /// <summary>
        /// Picks the first slot to receive a chained pick when a slot 2 or 3 player started the
        /// interaction.
        /// </summary>
        private static int GetPreferredVanillaOwnerSlot(PlayerFarming directStarter)
        {
            // Native 2P flow commonly starts on player #1 (slot 1).
            if (directStarter != null && directStarter.playerID == 1)
            {
                return 1;
            }

            // In co-op, P1-first start remains valid even when P2 is present.
            if (GetActivePlayerBySlot(0) != null)
            {
                return 0;
            }

            // Fallback for environments where slot-1 state/input is temporarily unavailable.
            return 1;
        }

        /// <summary>
        /// Finds the player behind a state machine: a component on the same object, then the game's
        /// lookup helper, then PlayerFarming.Instance. The helper's result is returned as is, even
        /// null; only an exception from it reaches the Instance fallback.
        /// </summary>
        private static PlayerFarming ResolvePlayerFromState(StateMachine state)
        {
            if (state == null)
            {
                return null;
            }

            PlayerFarming resolved = state.GetComponent<PlayerFarming>();
            if (resolved != null)
            {
                return resolved;
            }

            try
            {
                if (state.gameObject != null)
                {
                    return PlayerFarming.GetPlayerFarmingComponent(state.gameObject);
                }
            }
            catch
            {
                // Ignore lookup failures and fallback to Instance.
            }

            return PlayerFarming.Instance;
        }

        /// <summary>
        /// The recorded owner wins. Otherwise the player stored on the interaction is read by
        /// reflection and cached. Null when neither exists, and the patches then leave the original
        /// behavior alone.
        /// </summary>
        private static PlayerFarming GetTrackedTarotOwner(Interaction_Tarot interaction)
        {
            if (interaction == null)
            {
                return null;
            }

            PlayerFarming owner;
            if (TarotOwnerByInstance.TryGetValue(interaction.GetInstanceID(), out owner) && owner != null)
            {
                return owner;
            }

            owner = TryResolveInteractionPlayer(interaction);
            if (owner != null)
            {
                TarotOwnerByInstance[interaction.GetInstanceID()] = owner;
            }

            return owner;
        }

        /// <summary>
        /// Shrine counterpart of GetTrackedTarotOwner, with the same lookup order and caching.
        /// </summary>
        private static PlayerFarming GetTrackedShrineTarotOwner(Shrines shrine)
        {
            if (shrine == null)
            {
                return null;
            }

            int id = shrine.GetInstanceID();
            PlayerFarming owner;
            if (ShrineTarotOwnerByInstance.TryGetValue(id, out owner) && owner != null)
            {
                return owner;
            }

            owner = TryResolveInteractionPlayer(shrine);
            if (owner != null)
            {
                ShrineTarotOwnerByInstance[id] = owner;
            }

            return owner;
        }

        /// <summary>
        /// Writes the player and state into the interaction's own members by reflection and records
        /// the owner in the map that matches its type. A null player or state leaves that member
        /// unchanged.
        /// </summary>
        private static void SetInteractionContext(object interaction, PlayerFarming player, StateMachine state)
        {
            if (interaction == null)
            {
                return;
            }

            if (player != null)
            {
                TrySetInteractionPlayer(interaction, player);
            }

            if (state != null)
            {
                TrySetInteractionState(interaction, state);
            }

            var tarot = interaction as Interaction_Tarot;
            if (tarot != null && player != null)
            {
                TarotOwnerByInstance[tarot.GetInstanceID()] = player;
            }

            var tarotCard = interaction as Interaction_TarotCard;
            if (tarotCard != null && player != null)
            {
                TarotCardOwnerByInstance[tarotCard.GetInstanceID()] = player;
            }

            var shrine = interaction as Shrines;
            if (shrine != null && player != null)
            {
                ShrineTarotOwnerByInstance[shrine.GetInstanceID()] = player;
            }
        }

        private static void CleanupInteractionState(int interactionId)
        {
            TarotOwnerByInstance.Remove(interactionId);
            PendingTarotQueueByInstance.Remove(interactionId);
            WarnedSuppressedDiscardByInstance.Remove(interactionId);
        }

        private static void CleanupShrineTarotState(int interactionId)
        {
            ShrineTarotOwnerByInstance.Remove(interactionId);
            PendingShrineTarotQueueByInstance.Remove(interactionId);
            WarnedSuppressedShrineDiscardByInstance.Remove(interactionId);
        }

        /// <summary>
        /// Replacement routine that only waits the original delay plus 0.2 s, so the sequence keeps
        /// its timing without applying the card.
        /// </summary>
        private static IEnumerator SuppressedDelayRoutine(float delay)
        {
            yield return new WaitForSeconds(0.2f + delay);
        }

        /// <summary>
        /// Lamb players always count as having input; others need a Rewired player with a keyboard
        /// or a joystick. An exception counts as usable, so a read error does not exclude a player.
        /// </summary>
        private static bool HasUsableInput(PlayerFarming player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                if (player.isLamb)
                {
                    return true;
                }

                if (player.rewiredPlayer == null || player.rewiredPlayer.controllers == null)
                {
                    return false;
                }

                return player.rewiredPlayer.controllers.hasKeyboard || player.rewiredPlayer.controllers.joystickCount > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Restricts UI navigation input to this player and turns off the any-player override; does
        /// nothing if the navigator is absent or throws.
        /// </summary>
        private static void TrySetAllowedInputPlayer(PlayerFarming player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                UINavigatorNew nav = MonoSingleton<UINavigatorNew>.Instance;
                if (nav == null)
                {
                    return;
                }

                nav.AllowInputOnlyFromPlayer = player;
                nav.TemporarilyAllowInputOnlyFromAnyPlayer = false;
            }
            catch
            {
                // Keep vanilla behavior when nav is not ready.
            }
        }

        /// <summary>
        /// Advances an enumerator. On an exception it logs and returns false, so a wrapping
        /// coroutine stops iterating and does not throw.
        /// </summary>
        private static bool SafeMoveNext(IEnumerator iterator)
        {
            if (iterator == null)
            {
                return false;
            }

            try
            {
                return iterator.MoveNext();
            }
            catch (Exception ex)
            {
                TarotAddonPlugin.Log.LogWarning($"[Tarot] Coroutine iteration failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads a field by name through Traverse; null when the field is missing, has another
        /// type, or the read throws.
        /// </summary>
        private static T TryGetField<T>(object instance, string fieldName) where T : class
        {
            if (instance == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            try
            {
                return Traverse.Create(instance).Field(fieldName).GetValue() as T;
            }
            catch
            {
                return null;
            }
        }

        private static T TryGetProperty<T>(object instance, string propertyName) where T : class
        {
            if (instance == null || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            try
            {
                return Traverse.Create(instance).Property(propertyName).GetValue() as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns whether the field exists after the set attempt, so the setter chains stop at the
        /// first name present on the type.
        /// </summary>
        private static bool TrySetField(object instance, string fieldName, object value)
        {
            if (instance == null || string.IsNullOrEmpty(fieldName))
            {
                return false;
            }

            try
            {
                return Traverse.Create(instance).Field(fieldName).SetValue(value).FieldExists();
            }
            catch
            {
                return false;
            }
        }

        private static bool TrySetProperty(object instance, string propertyName, object value)
        {
            if (instance == null || string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            try
            {
                return Traverse.Create(instance).Property(propertyName).SetValue(value).PropertyExists();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries player member names in order: property playerFarming, field playerFarming, field
        /// _playerFarming, then the auto-property backing field.
        /// </summary>
        private static PlayerFarming TryResolveInteractionPlayer(object interaction)
        {
            if (interaction == null)
            {
                return null;
            }

            PlayerFarming player = TryGetProperty<PlayerFarming>(interaction, "playerFarming");
            if (player != null)
            {
                return player;
            }

            player = TryGetField<PlayerFarming>(interaction, "playerFarming");
            if (player != null)
            {
                return player;
            }

            player = TryGetField<PlayerFarming>(interaction, "_playerFarming");
            if (player != null)
            {
                return player;
            }

            return TryGetField<PlayerFarming>(interaction, "<playerFarming>k__BackingField");
        }

        /// <summary>
        /// Same lookup order as TryResolveInteractionPlayer, applied to the state machine member.
        /// </summary>
        private static StateMachine TryResolveInteractionState(object interaction)
        {
            if (interaction == null)
            {
                return null;
            }

            StateMachine state = TryGetProperty<StateMachine>(interaction, "state");
            if (state != null)
            {
                return state;
            }

            state = TryGetField<StateMachine>(interaction, "state");
            if (state != null)
            {
                return state;
            }

            state = TryGetField<StateMachine>(interaction, "_state");
            if (state != null)
            {
                return state;
            }

            return TryGetField<StateMachine>(interaction, "<state>k__BackingField");
        }

        /// <summary>
        /// Writes to the first candidate member that exists, in the resolver's order, so later
        /// reads find the value just set.
        /// </summary>
        private static void TrySetInteractionPlayer(object interaction, PlayerFarming player)
        {
            if (interaction == null)
            {
                return;
            }

            if (TrySetProperty(interaction, "playerFarming", player))
            {
                return;
            }

            if (TrySetField(interaction, "playerFarming", player))
            {
                return;
            }

            if (TrySetField(interaction, "_playerFarming", player))
            {
                return;
            }

            TrySetField(interaction, "<playerFarming>k__BackingField", player);
        }

        /// <summary>
        /// Stops after the first member that exists; if none exists the state is stored nowhere.
        /// </summary>
        private static void TrySetInteractionState(object interaction, StateMachine state)
        {
            if (interaction == null)
            {
                return;
            }

            // Keep behavior consistent with resolver above.
            if (TrySetProperty(interaction, "state", state))
            {
                return;
            }

            if (TrySetField(interaction, "state", state))
            {
                return;
            }

            if (TrySetField(interaction, "_state", state))
            {
                return;
            }

            TrySetField(interaction, "<state>k__BackingField", state);
        }
    }
}
