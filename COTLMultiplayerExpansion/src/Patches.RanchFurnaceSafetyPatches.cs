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
            MethodInfo methodInfo = AccessTools.Method(typeof(Interaction_DLCFurnace), "CanAddFuel", Type.EmptyTypes, null);
            FieldInfo fieldInfo = AccessTools.Field(typeof(Interaction_DLCFurnace), nameof(Interaction_DLCFurnace.dropOffAnimalFurnace));
            MethodInfo methodInfo2 = AccessTools.Method(typeof(Interaction_DropOffItem), "SetOnState", new Type[] { typeof(bool) }, null);
            MethodInfo methodInfo3 = AccessTools.Method(typeof(Interaction_DropOffItem), "SetDropOffState", new Type[] { typeof(bool), typeof(bool) }, null);
            MethodInfo value = AccessTools.Method(typeof(Patches), nameof(RanchFurnaceCanAddFuelSafe), null, null);
            MethodInfo value2 = AccessTools.Method(typeof(Patches), nameof(GetRanchFurnaceDropOffSafe), null, null);
            MethodInfo value3 = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetOnStateSafe), null, null);
            MethodInfo value4 = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetDropOffStateSafe), null, null);
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            int num4 = 0;
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction codeInstruction = list[i];
                // The else-if chain lets each instruction match at most one rule.
                if (methodInfo != null && value != null && codeInstruction.Calls(methodInfo))
                {
                    codeInstruction.opcode = OpCodes.Call;
                    codeInstruction.operand = value;
                    num++;
                }
                else if (fieldInfo != null && value2 != null && codeInstruction.LoadsField(fieldInfo))
                {
                    codeInstruction.opcode = OpCodes.Call;
                    codeInstruction.operand = value2;
                    num2++;
                }
                else if (methodInfo2 != null && value3 != null && codeInstruction.Calls(methodInfo2) && HasRecentRanchDropOffGetter(list, i, value2, 2))
                {
                    codeInstruction.opcode = OpCodes.Call;
                    codeInstruction.operand = value3;
                    num3++;
                }
                else if (methodInfo3 != null && value4 != null && codeInstruction.Calls(methodInfo3) && HasRecentRanchDropOffGetter(list, i, value2, 3))
                {
                    codeInstruction.opcode = OpCodes.Call;
                    codeInstruction.operand = value4;
                    num4++;
                }
            }
            Plugin.Log.LogInfo(string.Format("[MP] Ranch furnace safety rewrote {0}: CanAddFuel={1}, DropOffField={2}, SetOnState={3}, SetDropOffState={4}", new object[]
            {
                __originalMethod != null ? __originalMethod.Name : "unknown",
                num,
                num2,
                num3,
                num4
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
            return furnace.dropOffAnimalFurnace;
        }
        /// <summary>
        /// A null drop-off item is skipped silently, as it is in the next helper.
        /// </summary>
        public static void RanchDropOffSetOnStateSafe(Interaction_DropOffItem dropOffItem, bool on)
        {
            if (dropOffItem != null)
            {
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
