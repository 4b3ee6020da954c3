/*
 * Keeps WaterInteraction usable with larger player counts. PlayerOldPosition is grown before each
 * Update and after any out-of-range exception. The in-water state and footstep sound are kept
 * while other players remain inside the trigger.
 */
using System;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        // -- WaterInteractionPatches --
        public static void WaterInteraction_Update_Prefix(WaterInteraction __instance)
        {
            EnsureWaterInteractionCapacity(__instance);
        }
        public static void WaterInteraction_OnTriggerExit2D_Postfix(WaterInteraction __instance)
        {
            if (__instance == null || __instance.playerColliders == null)
            {
                return;
            }
            // Recomputed from the remaining colliders, so when one player leaves, the water
            // footstep sound stays for those still inside.
            __instance.inTrigger = __instance.playerColliders.Count > 0;
            if (__instance.inTrigger && AudioManager.Instance != null)
            {
                AudioManager.Instance.playerFootstepOverride = __instance.footstepSound;
            }
        }
        public static Exception WaterInteraction_Finalizer(Exception __exception, WaterInteraction __instance)
        {
            // Harmony finalizer: returning null swallows the exception, and returning it rethrows.
            if (__exception == null)
            {
                return null;
            }
            if (!(__exception is IndexOutOfRangeException))
            {
                return __exception;
            }
            // Only index errors are suppressed, after the array is grown so the next call has
            // room; all other exceptions pass through.
            EnsureWaterInteractionCapacity(__instance);
            Plugin.Log.LogWarning("[MP] Suppressed WaterInteraction player-slot bounds exception");
            return null;
        }
        private static void EnsureWaterInteractionCapacity(WaterInteraction waterInteraction)
        {
            if (waterInteraction == null)
            {
                return;
            }
            int requiredPlayerCapacity = GetRequiredPlayerCapacity();
            if (waterInteraction.playerColliders != null)
            {
                // The live collider count can raise the capacity above the player count.
                requiredPlayerCapacity = Mathf.Max(requiredPlayerCapacity, waterInteraction.playerColliders.Count);
            }
            Vector3[] playerOldPosition = waterInteraction.PlayerOldPosition;
            if (playerOldPosition != null && playerOldPosition.Length >= requiredPlayerCapacity)
            {
                return;
            }
            Vector3[] expanded = new Vector3[requiredPlayerCapacity];
            if (playerOldPosition != null)
            {
                Array.Copy(playerOldPosition, expanded, Mathf.Min(playerOldPosition.Length, expanded.Length));
            }
            waterInteraction.PlayerOldPosition = expanded;
            Plugin.Log.LogInfo(string.Format("[MP] Expanded WaterInteraction.PlayerOldPosition to {0}", expanded.Length));
        }
        private static int GetRequiredPlayerCapacity()
        {
            // Never below 4; for example, 3 entries in players with playersCount 5 gives 5.
            int required = 4;
            if (PlayerFarming.players != null)
            {
                required = Mathf.Max(required, PlayerFarming.players.Count);
            }
            return Mathf.Max(required, PlayerFarming.playersCount);
        }
    }
}
