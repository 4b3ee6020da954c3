/*
 * Extends the co-op weapon and curse podiums to players in slots 2 and 3. When the game fills a
 * co-op podium, a postfix spawns one extra podium per extra slot, and each kind has a static flag
 * that blocks later spawning once it is set. Clones are mapped to owner slots by instance ID,
 * falling back to a _P number suffix in the object name. The enable and interact hooks use that
 * slot to clear the podium's bound player, drop the lamb-only and goat-only limits and make it
 * interactable again. When there are more than two players, these limits are also dropped on the
 * twin podium.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        // -- PodiumPatches --
        public static void WeaponPodium_SetWeapon_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            FieldInfo isCoopPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Only co-op podiums are handled, and nothing is spawned while the weapon flag is
            // already set.
            if (isCoopPodiumField == null || !(bool)isCoopPodiumField.GetValue(__instance) || _spawnedExtraWeaponPodiums)
            {
                return;
            }
            List<int> extraSlots = GetActiveExtraSlotsForPodiums();
            // With no extra players present yet, _podiumExtraCount picks the slots: a count of 1
            // gives [2], and any count of 2 or more gives [2,3] because slots stop below 4.
            if (extraSlots.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < 4; i++)
                {
                    extraSlots.Add(i);
                }
            }
            if (extraSlots.Count == 0)
            {
                return;
            }
            // Set before spawning, so a repeated or re-entrant SetWeapon call skips the spawn.
            _spawnedExtraWeaponPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetWeapon_Postfix: spawning weapon podiums for slots [" + string.Join(",", extraSlots) + "]");
            SpawnExtraPodiumsOfType(__instance, extraSlots, isCoopPodiumField, "Weapon");
        }
        public static void WeaponPodium_SetCurse_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            FieldInfo isCoopPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Curse podiums use their own flag, so spell clones are spawned independently of
            // weapon clones.
            if (isCoopPodiumField == null || !(bool)isCoopPodiumField.GetValue(__instance) || _spawnedExtraSpellPodiums)
            {
                return;
            }
            List<int> extraSlots = GetActiveExtraSlotsForPodiums();
            if (extraSlots.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < 4; i++)
                {
                    extraSlots.Add(i);
                }
            }
            if (extraSlots.Count == 0)
            {
                return;
            }
            _spawnedExtraSpellPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetCurse_Postfix: spawning spell podiums for slots [" + string.Join(",", extraSlots) + "]");
            SpawnExtraPodiumsOfType(__instance, extraSlots, isCoopPodiumField, "Spell");
        }
        private static List<int> GetActiveExtraSlotsForPodiums()
        {
            List<int> list = new List<int>();
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                // Keeps non-lamb players with IDs 2 or 3, each ID once; sorting makes the order
                // independent of the players list.
                if (player != null && !player.isLamb && player.playerID >= 2 && player.playerID < 4 && !list.Contains(player.playerID))
                {
                    list.Add(player.playerID);
                }
            }
            list.Sort();
            return list;
        }
        private static PlayerFarming FindActivePlayerBySlot(int slot)
        {
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                // Returns the first match; lamb players and objects not active themselves are
                // never returned, even when their ID equals slot.
                if (player != null && !player.isLamb && player.playerID == slot && player.gameObject.activeSelf)
                {
                    return player;
                }
            }
            return null;
        }
        private static bool TryInferPodiumOwnerSlotFromName(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null || string.IsNullOrEmpty(podium.name))
            {
                return false;
            }
            // Uses the last _P marker, compared case-insensitively, so earlier occurrences in the
            // name are ignored.
            int markerIndex = podium.name.LastIndexOf("_P", StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }
            int charIndex = markerIndex + 2;
            int playerNumber = 0;
            bool foundDigit = false;
            // Accumulates consecutive digits after the marker as a decimal number; any other
            // character ends the number.
            while (charIndex < podium.name.Length && char.IsDigit(podium.name[charIndex]))
            {
                foundDigit = true;
                playerNumber = playerNumber * 10 + (podium.name[charIndex] - '0');
                charIndex++;
            }
            if (!foundDigit)
            {
                return false;
            }
            // The suffix is 1-based: "Podium_P3" gives player 3 and slot 2, while _P2 (slot 1) or
            // _P5 (slot 4) are rejected.
            int parsedSlot = playerNumber - 1;
            if (parsedSlot < 2 || parsedSlot >= 4)
            {
                return false;
            }
            slot = parsedSlot;
            return true;
        }
        private static bool TryGetPodiumOwnerSlot(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null)
            {
                return false;
            }
            int instanceID = podium.GetInstanceID();
            // A cached slot wins; on a miss the name is parsed and a successful result is stored,
            // while a failed parse is not cached and is retried on the next call.
            if (_podiumOwnerSlotByInstanceId.TryGetValue(instanceID, out slot))
            {
                return true;
            }
            if (!TryInferPodiumOwnerSlotFromName(podium, out slot))
            {
                return false;
            }
            _podiumOwnerSlotByInstanceId[instanceID] = slot;
            Plugin.Log.LogInfo(string.Format("[MP] Inferred podium owner slot {0} from clone name '{1}'", slot, podium.name));
            return true;
        }
        private static void RelaxPodiumAffinityFor3PlusPlayers(Interaction_WeaponSelectionPodium podium)
        {
            // With two players or fewer, the podium limits stay as the game set them.
            if (podium == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 2)
            {
                return;
            }
            podium.LambOnly = false;
            podium.GoatOnly = false;
            Interaction_WeaponSelectionPodium twinPodium = null;
            try
            {
                // The twin is read by reflection; a null field or a failing read leaves it null,
                // and only this podium is relaxed.
                twinPodium = _twinPodiumField?.GetValue(podium) as Interaction_WeaponSelectionPodium;
            }
            catch
            {
                twinPodium = null;
            }
            if (twinPodium != null)
            {
                twinPodium.LambOnly = false;
                twinPodium.GoatOnly = false;
            }
        }
        private static void EnsurePodiumCloneOwner(Interaction_WeaponSelectionPodium podium, int slot, PlayerFarming owner, bool forceInteractable)
        {
            // Only slots 2 and up are adjusted.
            if (podium == null || slot < 2)
            {
                return;
            }
            FieldInfo playerFarmingField = typeof(Interaction).GetField("playerFarming", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo activatedField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (playerFarmingField != null)
            {
                // Clears the bound player through the Interaction base field when reflection finds
                // it, otherwise through the member directly.
                playerFarmingField.SetValue(podium, null);
            }
            else
            {
                podium.playerFarming = null;
            }
            podium.LambOnly = false;
            podium.GoatOnly = false;
            RelaxPodiumAffinityFor3PlusPlayers(podium);
            // A podium whose weapon is taken is not reopened; otherwise activated is reset and the
            // interaction flags and HasChanged are set so the clone can be used again.
            if (forceInteractable && !podium.WeaponTaken)
            {
                if (activatedField != null)
                {
                    activatedField.SetValue(podium, false);
                }
                podium.Interactable = true;
                podium.SecondaryInteractable = true;
                podium.enabled = true;
                podium.HasChanged = true;
            }
        }
        private static IEnumerator DeferredEnsurePodiumOwner(Interaction_WeaponSelectionPodium podium, int slot)
        {
            float waited = 0f;
            // Polls every 0.1 s for up to about 3 s; a destroyed podium compares equal to null
            // under Unity's equality and ends the loop.
            while (waited < 3f && podium != null)
            {
                // Time spent inactive still counts toward the 3 s limit.
                if (!podium.gameObject.activeInHierarchy)
                {
                    yield return new WaitForSeconds(0.1f);
                    waited += 0.1f;
                    continue;
                }
                PlayerFarming owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(podium, slot, owner, forceInteractable: true);
                // Setup is repeated on each poll until a player in that slot is active, then the
                // loop stops.
                if (owner != null)
                {
                    break;
                }
                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }
        }
        public static void WeaponPodium_OnEnable_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            if (__instance == null)
            {
                return;
            }
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            // Relaxing applies to every podium, but only podiums with a known or inferable owner
            // slot are reset when enabled.
            if (TryGetPodiumOwnerSlot(__instance, out var slot))
            {
                PlayerFarming owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(__instance, slot, owner, forceInteractable: true);
            }
        }
        public static bool WeaponPodium_OnInteract_Prefix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            if (__instance == null)
            {
                return true;
            }
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            // Every path returns true, so the original OnInteract always runs after this prefix.
            if (!TryGetPodiumOwnerSlot(__instance, out var slot))
            {
                return true;
            }
            if (state == null)
            {
                return true;
            }
            // The interacting player comes from the StateMachine's GameObject; without one the
            // podium is left as it is.
            PlayerFarming player = state.GetComponent<PlayerFarming>();
            if (player == null)
            {
                return true;
            }
            EnsurePodiumCloneOwner(__instance, slot, player, forceInteractable: true);
            return true;
        }
        public static void WeaponPodium_OnInteract_Postfix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            // Applies the relaxing again after the original interaction has run.
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
        }
    }
}
