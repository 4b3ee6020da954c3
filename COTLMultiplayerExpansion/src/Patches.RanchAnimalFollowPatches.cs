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
        /// <summary>
        /// Only fills an empty owner while the animal is Following or LeavingPlayer. An owner that
        /// is already set is never overwritten.
        /// </summary>
        public static void Ranchable_GetLabelOwner_Prefix(Interaction_Ranchable __instance)
        {
            if (__instance == null || _interactionPlayerFarmingField == null)
            {
                return;
            }
            Interaction_Ranchable.State currentState = __instance.CurrentState;
            if (currentState != Interaction_Ranchable.State.LeavingPlayer && currentState != Interaction_Ranchable.State.Following)
            {
                return;
            }
            if (_interactionPlayerFarmingField.GetValue(__instance) as PlayerFarming != null || ((Interaction)__instance).state == null)
            {
                return;
            }
            PlayerFarming component = ((Component)((Interaction)__instance).state).GetComponent<PlayerFarming>();
            if (component != null)
            {
                _interactionPlayerFarmingField.SetValue(__instance, component);
            }
        }
        /// <summary>
        /// Reading DataManager.Instance may throw; that case is treated like a null instance.
        /// </summary>
        private static void EnsureRanchFollowingCapacity()
        {
            DataManager instance;
            try
            {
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
            // The array only ever grows. Existing entries keep their index and new slots start
            // null. Example: length 2 with 3 players becomes length 4.
            if (followingPlayerAnimals != null && followingPlayerAnimals.Length >= requiredPlayerCapacity)
            {
                return;
            }
            StructuresData.Ranchable_Animal[] array = new StructuresData.Ranchable_Animal[requiredPlayerCapacity];
            if (followingPlayerAnimals != null)
            {
                Array.Copy(followingPlayerAnimals, array, Mathf.Min(followingPlayerAnimals.Length, array.Length));
            }
            instance.FollowingPlayerAnimals = array;
            Plugin.Log.LogInfo(string.Format("[MP] Expanded FollowingPlayerAnimals from {0} to {1}", followingPlayerAnimals != null ? followingPlayerAnimals.Length : 0, array.Length));
        }
        /// <summary>
        /// Same grow-only rule for the shrine's per-player int array. New entries start at 0.
        /// </summary>
        public static void DLCShrine_PlayerCapacity_Prefix(Interaction_DLCShrine __instance)
        {
            if (__instance == null || _dlcShrinePlayerAnimsSetField == null)
            {
                return;
            }
            int[] array = _dlcShrinePlayerAnimsSetField.GetValue(__instance) as int[];
            int requiredPlayerCapacity = GetRequiredPlayerCapacity();
            if (array != null && array.Length >= requiredPlayerCapacity)
            {
                return;
            }
            int[] array2 = new int[requiredPlayerCapacity];
            if (array != null)
            {
                Array.Copy(array, array2, Mathf.Min(array.Length, array2.Length));
            }
            _dlcShrinePlayerAnimsSetField.SetValue(__instance, array2);
            Plugin.Log.LogInfo(string.Format("[MP] Expanded Interaction_DLCShrine.playerAnimsSet to {0}", array2.Length));
        }
    }
}
