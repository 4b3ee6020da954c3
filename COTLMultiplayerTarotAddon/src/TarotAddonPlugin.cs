/*
 * Loads as a BepInEx plug-in that, in Awake, installs Harmony patches on several game methods: the
 * tarot interactions, shrines, tarot cards, chest reward selection, biome generation and
 * InventoryItem.Spawn. Each target is found with AccessTools.DeclaredMethod, with a parameter list
 * where one is given. It is then passed to PatchIfFound along with the names of patch methods on
 * TarotPatches. That helper places the prefix, the postfix or both in a single Harmony.Patch call
 * and logs each result. A target the game lacks is skipped with a warning, and the other patches
 * still go in.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MMBiomeGeneration;
using UnityEngine;

namespace COTLMultiplayerTarotAddon
{
    /// <summary>
    /// Hard dependency: the tarot queues serve players 3 and 4, which only the multiplayer expansion
    /// plugin brings.
    /// </summary>
    [BepInPlugin("com.cotlmp.tarotaddon", "COTL Multiplayer Tarot Addon", "1.0.0")]
    [BepInDependency("com.cotlmp.multiplayerexpansion", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class TarotAddonPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so code outside this instance can log through the plug-in's source; it stays null
        /// until Awake assigns it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Set first so the static Log is assigned before any patch below can run and log.
            Log = Logger;
            // The Harmony id equals the plug-in GUID, and every patch placed below is registered
            // under that id.
            _harmony = new Harmony("com.cotlmp.tarotaddon");

            // Declared methods only: patching an inherited one would hook every Interaction.
            PatchIfFound(AccessTools.DeclaredMethod(typeof(BiomeGenerator), "Generate"),
                "BiomeGenerator_Generate_Prefix", null, "BiomeGenerator.Generate()");

            // The parameter array picks the OnInteract(StateMachine) overload; DeclaredMethod
            // gives null when no declared method has that list, and PatchIfFound then skips the
            // patch.
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Tarot), "OnInteract", new[] { typeof(StateMachine) }),
                "InteractionTarot_OnInteract_Prefix", null, "Interaction_Tarot.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Tarot), "DelayEffectsRoutine", new[] { typeof(TarotCards.TarotCard), typeof(float), typeof(PlayerFarming) }),
                "InteractionTarot_DelayEffectsRoutine_Prefix", "InteractionTarot_DelayEffectsRoutine_Postfix", "Interaction_Tarot.DelayEffectsRoutine(TarotCard,float,PlayerFarming)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Tarot), "OnDisable"),
                null, "InteractionTarot_OnDisable_Postfix", "Interaction_Tarot.OnDisable()");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Tarot), "DoRoutine"),
                "InteractionTarot_DoRoutine_Prefix", null, "Interaction_Tarot.DoRoutine()");

            PatchIfFound(AccessTools.DeclaredMethod(typeof(Shrines), "OnInteract", new[] { typeof(StateMachine) }),
                "Shrines_OnInteract_Prefix", null, "Shrines.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Shrines), "DrawCardRoutine", new[] { typeof(PlayerFarming) }),
                "Shrines_DrawCardRoutine_Prefix", null, "Shrines.DrawCardRoutine(PlayerFarming)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Shrines), "DelayEffectsRoutine", new[] { typeof(TarotCards.TarotCard), typeof(float), typeof(PlayerFarming) }),
                "Shrines_DelayEffectsRoutine_Prefix", "Shrines_DelayEffectsRoutine_Postfix", "Shrines.DelayEffectsRoutine(TarotCard,float,PlayerFarming)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Shrines), "OnDisable"),
                null, "Shrines_OnDisable_Postfix", "Shrines.OnDisable()");

            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_TarotCard), "OnInteract", new[] { typeof(StateMachine) }),
                "InteractionTarotCard_OnInteract_Prefix", null, "Interaction_TarotCard.OnInteract(StateMachine)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_TarotCard), "DoRoutine"),
                "InteractionTarotCard_DoRoutine_Prefix", null, "Interaction_TarotCard.DoRoutine()");
            // Looked up by name alone, with no parameter types, so the signature written in the
            // label is not checked by this lookup.
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_TarotCard), "DelayEffectsRoutine"),
                "InteractionTarotCard_DelayEffectsRoutine_Prefix", null, "Interaction_TarotCard.DelayEffectsRoutine(TarotCard,float,PlayerFarming)");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_TarotCard), "OnDisable"),
                null, "InteractionTarotCard_OnDisable_Postfix", "Interaction_TarotCard.OnDisable()");

            // Postfix only, so the patch method runs after the game's SelectReward has returned.
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Chest), "SelectReward"),
                null, "InteractionChest_SelectReward_Postfix", "Interaction_Chest.SelectReward()");
            PatchIfFound(AccessTools.DeclaredMethod(typeof(Interaction_Chest), "OnDisableInteraction"),
                null, "InteractionChest_OnDisableInteraction_Postfix", "Interaction_Chest.OnDisableInteraction()");

            // All five parameter types must match for the lookup to succeed; if any of them
            // differs in the game's method, the lookup gives null and the patch is skipped with a
            // warning.
            PatchIfFound(AccessTools.DeclaredMethod(typeof(InventoryItem), "Spawn",
                    new[] { typeof(InventoryItem.ITEM_TYPE), typeof(int), typeof(Vector3), typeof(float), typeof(Action<PickUp>) }),
                "InventoryItem_Spawn_Prefix", null, "InventoryItem.Spawn(ITEM_TYPE,int,Vector3,float,Action<PickUp>)");

            // Logged once every lookup has been tried, whether or not all patches were placed; the
            // per-patch lines show which were skipped.
            Log.LogInfo("Tarot addon loaded.");
        }

        /// <summary>
        /// Prefix and postfix are method names on TarotPatches; a null name places no patch of that
        /// kind.
        /// </summary>
        private void PatchIfFound(MethodInfo original, string prefix, string postfix, string label)
        {
            // A null here comes from a DeclaredMethod lookup that found no method of that name and
            // parameter list declared on the type.
            if (original == null)
            {
                Log.LogWarning("[Tarot] Skipped patch (missing): " + label);
                return;
            }

            // Both patch kinds go in one Patch call, so a target with a prefix and a postfix is
            // patched once; a null name leaves that kind unset.
            _harmony.Patch(original,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(TarotPatches), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(TarotPatches), postfix));
            Log.LogInfo("[Tarot] Patched: " + label);
        }
    }
}
