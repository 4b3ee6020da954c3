/*
 * Rewrites the IL of an animal adoration UI hide method so that each Debug.LogError call fed by
 * the literal "Hide adoration" no longer runs. It then logs how many of those calls were
 * neutralised.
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
        // -- AnimalAdorationUIPatches --
        public static IEnumerable<CodeInstruction> AnimalAdorationUI_Hide_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo logError = AccessTools.Method(typeof(Debug), "LogError", new Type[] { typeof(object) }, null);
            int removed = 0;
            // Starts at 1 because each check also looks at the preceding instruction, which must
            // be the ldstr that pushes that exact message.
            for (int i = 1; i < list.Count; i++)
            {
                CodeInstruction instruction = list[i];
                CodeInstruction previous = list[i - 1];
                if (logError != null && instruction.Calls(logError) && previous.opcode == OpCodes.Ldstr && string.Equals(previous.operand as string, "Hide adoration", StringComparison.Ordinal))
                {
                    // The call becomes a pop, so the pushed string is still consumed and the stack
                    // stays balanced without removing any instruction.
                    instruction.opcode = OpCodes.Pop;
                    instruction.operand = null;
                    removed++;
                }
            }
            Plugin.Log.LogInfo(string.Format("[MP] Removed {0} vanilla animal adoration hide diagnostic call(s)", removed));
            return list;
        }
    }
}
