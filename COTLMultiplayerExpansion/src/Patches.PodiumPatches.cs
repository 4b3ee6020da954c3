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
            FieldInfo fieldInfo = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Runs only on the co-op podium and only until the extra weapon podiums have been
            // spawned.
            if (fieldInfo == null || !(bool)fieldInfo.GetValue(__instance) || _spawnedExtraWeaponPodiums)
            {
                return;
            }
            List<int> list = GetActiveExtraSlotsForPodiums();
            // Fallback when no extra player is present yet: take _podiumExtraCount slots starting
            // at 2, capped below 4. Example: a count of 1 gives [2], a count of 5 gives [2,3].
            if (list.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < 4; i++)
                {
                    list.Add(i);
                }
            }
            if (list.Count == 0)
            {
                return;
            }
            // The flag is set only once there is something to spawn, so an empty call leaves a
            // later call free to spawn.
            _spawnedExtraWeaponPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetWeapon_Postfix: spawning weapon podiums for slots [" + string.Join(",", list) + "]");
            SpawnExtraPodiumsOfType(__instance, list, fieldInfo, "Weapon");
        }
        public static void WeaponPodium_SetCurse_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            FieldInfo fieldInfo = typeof(Interaction_WeaponSelectionPodium).GetField("isCoopPodium", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Same rules as the weapon postfix, tracked by a separate flag for spells.
            if (fieldInfo == null || !(bool)fieldInfo.GetValue(__instance) || _spawnedExtraSpellPodiums)
            {
                return;
            }
            List<int> list = GetActiveExtraSlotsForPodiums();
            if (list.Count == 0 && _podiumExtraCount > 0)
            {
                for (int i = 2; i < 2 + _podiumExtraCount && i < 4; i++)
                {
                    list.Add(i);
                }
            }
            if (list.Count == 0)
            {
                return;
            }
            _spawnedExtraSpellPodiums = true;
            Plugin.Log.LogInfo("WeaponPodium_SetCurse_Postfix: spawning spell podiums for slots [" + string.Join(",", list) + "]");
            SpawnExtraPodiumsOfType(__instance, list, fieldInfo, "Spell");
        }
        private static List<int> GetActiveExtraSlotsForPodiums()
        {
            List<int> list = new List<int>();
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                // Only slots 2 and 3 are collected, each once, and the Lamb is excluded. Sorting
                // gives a stable spawn order.
                if (!(player == null) && !player.isLamb && player.playerID >= 2 && player.playerID < 4 && !list.Contains(player.playerID))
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
                // The first non-Lamb player with this ID whose own GameObject is active; otherwise
                // null.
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
            if (podium == null || string.IsNullOrEmpty(((UnityEngine.Object)podium).name))
            {
                return false;
            }
            // Reads the digits after the last "_P", ignoring case, as a 1-based player number.
            // Example: "Podium_P3(Clone)" yields 3, which becomes slot 2.
            int num = ((UnityEngine.Object)podium).name.LastIndexOf("_P", StringComparison.OrdinalIgnoreCase);
            if (num < 0)
            {
                return false;
            }
            int num2 = num + 2;
            int num3 = 0;
            bool flag = false;
            while (num2 < ((UnityEngine.Object)podium).name.Length && char.IsDigit(((UnityEngine.Object)podium).name[num2]))
            {
                flag = true;
                // 48 is the character code of '0'.
                num3 = num3 * 10 + (((UnityEngine.Object)podium).name[num2] - 48);
                num2++;
            }
            if (!flag)
            {
                return false;
            }
            int num4 = num3 - 1;
            // Only player numbers 3 and 4 (slots 2 and 3) are accepted.
            if (num4 < 2 || num4 >= 4)
            {
                return false;
            }
            slot = num4;
            return true;
        }
        private static bool TryGetPodiumOwnerSlot(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null)
            {
                return false;
            }
            int instanceID = ((UnityEngine.Object)podium).GetInstanceID();
            // Both explicit assignments and name-inferred slots are cached by instance ID. A
            // failed inference is not cached and is parsed again on the next call.
            if (_podiumOwnerSlotByInstanceId.TryGetValue(instanceID, out slot))
            {
                return true;
            }
            if (!TryInferPodiumOwnerSlotFromName(podium, out slot))
            {
                return false;
            }
            _podiumOwnerSlotByInstanceId[instanceID] = slot;
            Plugin.Log.LogInfo(string.Format("[MP] Inferred podium owner slot {0} from clone name '{1}'", slot, ((UnityEngine.Object)podium).name));
            return true;
        }
        private static void RelaxPodiumAffinityFor3PlusPlayers(Interaction_WeaponSelectionPodium podium)
        {
            // With two or fewer players the Lamb/Goat restrictions are left as they are.
            if (podium == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 2)
            {
                return;
            }
            ((Interaction)podium).LambOnly = false;
            ((Interaction)podium).GoatOnly = false;
            Interaction_WeaponSelectionPodium result = null;
            try
            {
                // If the twin cannot be read, only this podium is relaxed.
                object value = _twinPodiumField?.GetValue(podium);
                result = value as Interaction_WeaponSelectionPodium;
            }
            catch
            {
                result = null;
            }
            if (result != null)
            {
                ((Interaction)result).LambOnly = false;
                ((Interaction)result).GoatOnly = false;
            }
        }
        private static void EnsurePodiumCloneOwner(Interaction_WeaponSelectionPodium podium, int slot, PlayerFarming owner, bool forceInteractable)
        {
            // Slots 0 and 1 keep their vanilla behaviour.
            if (podium == null || slot < 2)
            {
                return;
            }
            FieldInfo fieldInfo = typeof(Interaction).GetField("playerFarming", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo fieldInfo2 = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Clears the stored player, through the reflected field when it exists and otherwise
            // through the member directly.
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(podium, null);
            }
            else
            {
                ((Interaction)podium).playerFarming = null;
            }
            ((Interaction)podium).LambOnly = false;
            ((Interaction)podium).GoatOnly = false;
            RelaxPodiumAffinityFor3PlusPlayers(podium);
            // A podium whose weapon has been taken is never reset to interactable.
            if (forceInteractable && !podium.WeaponTaken)
            {
                if (fieldInfo2 != null)
                {
                    fieldInfo2.SetValue(podium, false);
                }
                ((Interaction)podium).Interactable = true;
                ((Interaction)podium).SecondaryInteractable = true;
                ((Behaviour)podium).enabled = true;
                ((Interaction)podium).HasChanged = true;
            }
        }
        /// <summary>
        /// Polls every 0.1 s for about 3 s (roughly 30 polls). It waits while the podium is
        /// inactive and stops early once the slot's player exists or the podium is destroyed.
        /// </summary>
        private static IEnumerator DeferredEnsurePodiumOwner(Interaction_WeaponSelectionPodium podium, int slot)
        {
            float waited = 0f;
            while (waited < 3f && !(podium == null))
            {
                if (!((Component)podium).gameObject.activeInHierarchy)
                {
                    yield return new WaitForSeconds(0.1f);
                    waited += 0.1f;
                    continue;
                }
                PlayerFarming owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(podium, slot, owner, forceInteractable: true);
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
            if (TryGetPodiumOwnerSlot(__instance, out var slot))
            {
                PlayerFarming owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(__instance, slot, owner, forceInteractable: true);
            }
        }
        /// <summary>
        /// Always returns true, so the original OnInteract always runs, after ownership has been
        /// reset.
        /// </summary>
        public static bool WeaponPodium_OnInteract_Prefix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            if (__instance == null)
            {
                return true;
            }
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            if (!TryGetPodiumOwnerSlot(__instance, out var slot))
            {
                return true;
            }
            if (state == null)
            {
                return true;
            }
            PlayerFarming component = ((Component)state).GetComponent<PlayerFarming>();
            if (component == null)
            {
                return true;
            }
            EnsurePodiumCloneOwner(__instance, slot, component, forceInteractable: true);
            return true;
        }
        /// <summary>
        /// Clears the restrictions again after the original method has run.
        /// </summary>
        public static void WeaponPodium_OnInteract_Postfix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
        }
    }
}
