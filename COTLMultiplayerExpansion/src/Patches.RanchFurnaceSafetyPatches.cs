/*
 * Makes a ranchable method's furnace code tolerate a missing furnace or drop-off item by sending
 * four kinds of instruction to static helpers that check for null first. The CanAddFuel call and
 * each load of dropOffAnimalFurnace are always redirected. A SetOnState or SetDropOffState call is
 * redirected only when a call to the redirected getter sits a few instructions before it. This
 * works because the pass runs forward, so the getter has already been rewritten by the time its
 * setter call is reached. Counts per rule are logged under the patched method's name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        // -- RanchFurnaceSafetyPatches --
        public static IEnumerable<CodeInstruction> Ranchable_FurnaceNullSafety_Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Each matched instruction is rewritten in place, which keeps its labels and exception
            // blocks. Every replacement is a static helper whose first parameter takes the
            // receiver the instance call or field load already had on the stack, so the stack
            // shape stays the same.
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // If any lookup below returns null, its rule is skipped and those instructions stay as
            // they are.
            MethodInfo canAddFuel = AccessTools.Method(typeof(Interaction_DLCFurnace), "CanAddFuel", Type.EmptyTypes, null);
            // A load of this instance field pops the furnace and pushes the item, just as a call
            // to a static method taking the furnace would. That is why an ldfld can become a call.
            FieldInfo dropOffField = AccessTools.Field(typeof(Interaction_DLCFurnace), nameof(Interaction_DLCFurnace.dropOffAnimalFurnace));
            // The replacement helpers take the receiver and then the same bools, so the receiver
            // and arguments already on the stack fit them unchanged.
            MethodInfo setOnState = AccessTools.Method(typeof(Interaction_DropOffItem), "SetOnState", new Type[] { typeof(bool) }, null);
            MethodInfo setDropOffState = AccessTools.Method(typeof(Interaction_DropOffItem), "SetDropOffState", new Type[] { typeof(bool), typeof(bool) }, null);
            MethodInfo canAddFuelSafe = AccessTools.Method(typeof(Patches), nameof(RanchFurnaceCanAddFuelSafe), null, null);
            MethodInfo dropOffGetterSafe = AccessTools.Method(typeof(Patches), nameof(GetRanchFurnaceDropOffSafe), null, null);
            MethodInfo setOnStateSafe = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetOnStateSafe), null, null);
            MethodInfo setDropOffStateSafe = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetDropOffStateSafe), null, null);
            int canAddFuelCount = 0;
            int dropOffFieldCount = 0;
            int setOnStateCount = 0;
            int setDropOffStateCount = 0;
            // The pass runs forward on purpose: a setter call checks for getter calls that an
            // earlier step of this same loop produced.
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction instruction = list[i];
                // The else-if chain lets each instruction match at most one rule.
                if (canAddFuel != null && canAddFuelSafe != null && instruction.Calls(canAddFuel))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = canAddFuelSafe;
                    canAddFuelCount++;
                }
                else if (dropOffField != null && dropOffGetterSafe != null && instruction.LoadsField(dropOffField))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = dropOffGetterSafe;
                    dropOffFieldCount++;
                }
                else if (setOnState != null && setOnStateSafe != null && instruction.Calls(setOnState) && HasRecentRanchDropOffGetter(list, i, dropOffGetterSafe, 2))
                {
                    // Two instructions back fits the getter call followed by one instruction
                    // pushing the bool. Example: call getter, ldc.i4.1, SetOnState finds the
                    // getter at i-2.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = setOnStateSafe;
                    setOnStateCount++;
                }
                else if (setDropOffState != null && setDropOffStateSafe != null && instruction.Calls(setDropOffState) && HasRecentRanchDropOffGetter(list, i, dropOffGetterSafe, 3))
                {
                    // Three instructions back leaves room for the two bool arguments pushed after
                    // the getter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = setDropOffStateSafe;
                    setDropOffStateCount++;
                }
            }
            // The object[] overload is used because there are more than three format arguments.
            Plugin.Log.LogInfo(string.Format("[MP] Ranch furnace safety rewrote {0}: CanAddFuel={1}, DropOffField={2}, SetOnState={3}, SetDropOffState={4}", new object[]
            {
                __originalMethod != null ? __originalMethod.Name : "unknown",
                canAddFuelCount,
                dropOffFieldCount,
                setOnStateCount,
                setDropOffStateCount
            }));
            return list;
        }
        /// <summary>
        /// Scans the maxDistance instructions just before callIndex, clamped at 0. Example:
        /// callIndex 1, maxDistance 3 scans only index 0.
        /// </summary>
        private static bool HasRecentRanchDropOffGetter(List<CodeInstruction> instructions, int callIndex, MethodInfo getter, int maxDistance)
        {
            if (instructions == null || getter == null)
            {
                return false;
            }
            // Example: callIndex 10 with maxDistance 2 checks indices 8 and 9.
            for (int i = Mathf.Max(0, callIndex - maxDistance); i < callIndex; i++)
            {
                if (instructions[i].Calls(getter))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A null furnace, or a NullReferenceException thrown inside CanAddFuel, counts as "cannot
        /// add fuel".
        /// </summary>
        public static bool RanchFurnaceCanAddFuelSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
            {
                return false;
            }
            try
            {
                // Only NullReferenceException is caught here; any other exception from CanAddFuel
                // still propagates.
                return furnace.CanAddFuel();
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }
        public static Interaction_DropOffItem GetRanchFurnaceDropOffSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
            {
                return null;
            }
            // The null returned for a null furnace reaches the two setter helpers below, which
            // skip it, so a setter call fed by this getter does nothing.
            return furnace.dropOffAnimalFurnace;
        }
        /// <summary>
        /// A null drop-off item is skipped silently, as it is in the next helper.
        /// </summary>
        public static void RanchDropOffSetOnStateSafe(Interaction_DropOffItem dropOffItem, bool on)
        {
            if (dropOffItem != null)
            {
                // Calls the game method that the redirected call site originally called, now only
                // on a non-null item.
                dropOffItem.SetOnState(on);
            }
        }
        public static void RanchDropOffSetDropOffStateSafe(Interaction_DropOffItem dropOffItem, bool inProximity, bool willAccept)
        {
            if (dropOffItem != null)
            {
                dropOffItem.SetDropOffState(inProximity, willAccept);
            }
        }
    }
}
