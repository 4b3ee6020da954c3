/*
 * Grows fixed-size per-player arrays used by ranch animals and the DLC shrine to the capacity from
 * GetRequiredPlayerCapacity. It also fills in a missing owner for ranch animals that are following
 * or leaving a player. Arrays are only ever enlarged: existing entries are copied across and new
 * entries keep their default value.
 */
using System;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        // -- RanchAnimalFollowPatches --
        public static void RanchFollowingCapacity_Prefix()
        {
            EnsureRanchFollowingCapacity();
        }
        public static void Ranchable_GetLabelOwner_Prefix(Interaction_Ranchable __instance)
        {
            if (__instance == null || _interactionPlayerFarmingField == null)
            {
                return;
            }
            Interaction_Ranchable.State currentState = __instance.CurrentState;
            // Only animals tied to a player need an owner; other states keep their current value.
            if (currentState != Interaction_Ranchable.State.LeavingPlayer && currentState != Interaction_Ranchable.State.Following)
            {
                return;
            }
            // An owner that is already set is kept; otherwise it is taken from the PlayerFarming
            // on the animal's state object.
            if (_interactionPlayerFarmingField.GetValue(__instance) as PlayerFarming != null || __instance.state == null)
            {
                return;
            }
            PlayerFarming player = __instance.state.GetComponent<PlayerFarming>();
            if (player != null)
            {
                _interactionPlayerFarmingField.SetValue(__instance, player);
            }
        }
        private static void EnsureRanchFollowingCapacity()
        {
            DataManager instance;
            try
            {
                // An exception while reading DataManager.Instance, like a null instance, skips the
                // check.
                instance = DataManager.Instance;
            }
            catch
            {
                return;
            }
            if (instance == null)
            {
                return;
            }
            int requiredPlayerCapacity = GetRequiredPlayerCapacity();
            StructuresData.Ranchable_Animal[] followingPlayerAnimals = instance.FollowingPlayerAnimals;
            // Example: with 2 entries and a required capacity of 4, a new 4-entry array gets the
            // first two animals and two default slots; an array of 4 or more is left alone.
            if (followingPlayerAnimals != null && followingPlayerAnimals.Length >= requiredPlayerCapacity)
            {
                return;
            }
            StructuresData.Ranchable_Animal[] expanded = new StructuresData.Ranchable_Animal[requiredPlayerCapacity];
            if (followingPlayerAnimals != null)
            {
                // Min always equals the old length here, since this point is reached only when the
                // new array is larger.
                Array.Copy(followingPlayerAnimals, expanded, Mathf.Min(followingPlayerAnimals.Length, expanded.Length));
            }
            instance.FollowingPlayerAnimals = expanded;
            Plugin.Log.LogInfo(string.Format("[MP] Expanded FollowingPlayerAnimals from {0} to {1}", followingPlayerAnimals != null ? followingPlayerAnimals.Length : 0, expanded.Length));
        }
        public static void DLCShrine_PlayerCapacity_Prefix(Interaction_DLCShrine __instance)
        {
            if (__instance == null || _dlcShrinePlayerAnimsSetField == null)
            {
                return;
            }
            int[] current = _dlcShrinePlayerAnimsSetField.GetValue(__instance) as int[];
            int requiredPlayerCapacity = GetRequiredPlayerCapacity();
            // Same growth rule as the ranch array; the added entries are 0.
            if (current != null && current.Length >= requiredPlayerCapacity)
            {
                return;
            }
            int[] expanded = new int[requiredPlayerCapacity];
            if (current != null)
            {
                Array.Copy(current, expanded, Mathf.Min(current.Length, expanded.Length));
            }
            _dlcShrinePlayerAnimsSetField.SetValue(__instance, expanded);
            Plugin.Log.LogInfo(string.Format("[MP] Expanded Interaction_DLCShrine.playerAnimsSet to {0}", expanded.Length));
        }
    }
}
