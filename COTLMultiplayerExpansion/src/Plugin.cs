/*
 * Places this mod's Harmony patches on game methods when the plugin loads, and holds per-slot
 * colour tables and a logger for other code to read. Awake assigns the logger, creates one Harmony
 * instance, then sends each target through PatchIfFound, which looks up the named patch methods on
 * Patches and logs a skip or a failure instead of stopping. Targets come from explicit AccessTools
 * lookups, from the [HarmonyPatch] attributes on Patches methods, and from the MoveNext that
 * Patches.FindNestedMoveNext finds for each DoBuild iterator. Once all of these are placed, Awake
 * subscribes to Rewired controller connections and hands the same Harmony instance to
 * CustomSpineCompatibility.Initialize.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using MMBiomeGeneration;
using Rewired;
using Spine;
using UnityEngine;

namespace COTLMultiplayerExpansion;

/// <summary>
/// The GUID here is the same string used as the Harmony id in Awake, so the plugin and its patches
/// share one identifier.
/// </summary>
[BepInPlugin("com.cotlmp.multiplayerexpansion", "Multiplayer Expansion", "1.0.0")]
// Soft: loaded first when present, so CustomSpineCompatibility.Initialize finds them.
[BepInDependency("io.github.xhayper.COTL_API", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("InfernoDragon0.cotl.CustomSpineLoader", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Static so static code can log without a plugin reference; it stays null until Awake assigns
	/// it.
	/// </summary>
	internal static ManualLogSource Log;

	// Body tint per slot. Slots 0 and 1 keep the game's own look; only 2 and 3 are read.
	internal static readonly Color[] GoatColors =
	{
		Color.white,
		Color.white,
		new Color(0.7f, 0.85f, 1f, 1f),
		new Color(0.75f, 1f, 0.7f, 1f),
	};

	// Marker, icon and number colour per slot.
	internal static readonly Color[] IndicatorColors =
	{
		new Color(1f, 0.35f, 0.35f, 1f),
		new Color(0.35f, 0.6f, 1f, 1f),
		new Color(0.35f, 1f, 0.45f, 1f),
		new Color(1f, 0.85f, 0.25f, 1f),
	};

	// The four work interactions share the per-player buttonDown pattern and a DoBuild(player)
	// coroutine.
	private static readonly Type[] WorkInteractionTypes =
	{
		typeof(Interaction_Woodcutting),
		typeof(Interaction_WoodcuttingRubble),
		typeof(Interaction_Berries),
		typeof(Interaction_ClearToxicWaste),
	};

	/// <summary>
	/// The one Harmony instance for the mod: PatchIfFound patches through it, and it is passed on
	/// to CustomSpineCompatibility so those patches carry the same owner id.
	/// </summary>
	private Harmony _harmony;

	/// <summary>
	/// Unity calls Awake once when the plugin component is created. All patching happens here,
	/// before the controller event is hooked and before the Spine compatibility setup runs.
	/// </summary>
	private void Awake()
	{
		// Set first so the static Log is assigned before any patch below can run and log.
		Log = Logger;
		// Uses the plugin GUID as the Harmony id, so every patch placed below is grouped under
		// that one owner.
		_harmony = new Harmony("com.cotlmp.multiplayerexpansion");

		// Co-op manager, menus and players.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "Awake"), "CoopManager.Awake()", postfix: nameof(Patches.CoopManager_Awake));
		// A prefix, so it runs before the game's AddPlayerFromMenu and can change what that method
		// sees.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "AddPlayerFromMenu"), "CoopManager.AddPlayerFromMenu()", prefix: nameof(Patches.AddPlayerFromMenu));
		PatchIfFound(AccessTools.Method(typeof(UIPauseMenuController), "OnCoopButtonPressed"), "UIPauseMenuController.OnCoopButtonPressed()", prefix: nameof(Patches.OnCoopButtonPressed));
		PatchIfFound(AccessTools.Method(typeof(UIPauseMenuController), "RefreshCoopText"), "UIPauseMenuController.RefreshCoopText()", postfix: nameof(Patches.RefreshCoopText));
		PatchIfFound(AccessTools.Method(typeof(UICoopAssignController), "ConfirmSpawnButtonPress"), "UICoopAssignController.ConfirmSpawnButtonPress()", prefix: nameof(Patches.ConfirmSpawnButtonPress));
		PatchIfFound(AccessTools.Method(typeof(UICoopAssignController), "OnShowStarted"), "UICoopAssignController.OnShowStarted()", postfix: nameof(Patches.CoopAssign_OnShowStarted));
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "RemovePlayerFromMenu"), "CoopManager.RemovePlayerFromMenu()", prefix: nameof(Patches.RemovePlayerFromMenu));
		PatchIfFound(AccessTools.Method(typeof(PlayerFarming), "OnEnable"), "PlayerFarming.OnEnable()", prefix: nameof(Patches.PlayerFarming_OnEnable_Prefix));
		// The explicit parameter list selects only the (int,bool,float) overload of
		// SpawnCoopPlayer. If that exact signature is absent, the lookup returns null and the
		// patch is logged as missing.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "SpawnCoopPlayer", new[] { typeof(int), typeof(bool), typeof(float) }),
			"CoopManager.SpawnCoopPlayer(int,bool,float)", postfix: nameof(Patches.SpawnCoopPlayer_Postfix));
		PatchIfFound(AccessTools.Method(typeof(GameManager), "NewRun"), "GameManager.NewRun", prefix: nameof(Patches.NewRun_Prefix));
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "Start"), "CoopManager.Start()", postfix: nameof(Patches.CoopManager_Start_Postfix));
		PatchIfFound(AccessTools.Method(typeof(HUD_Manager), "Update"), "HUD_Manager.Update()", postfix: nameof(Patches.HUD_Update));
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "RefreshCoopPlayerRewired"), "CoopManager.RefreshCoopPlayerRewired()", postfix: nameof(Patches.RefreshCoopPlayerRewired));

		// Revive flow.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayers"), "CoopManager.WakeAllKnockedOutPlayers",
			postfix: nameof(Patches.CoopManager_WakeAllKnockedOutPlayers_Postfix));
		// WakeAllKnockedOutPlayersWithHealth is looked up by name alone, so any single method of
		// that name matches.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayersWithHealth"), "CoopManager.WakeAllKnockedOutPlayersWithHealth(float)",
			postfix: nameof(Patches.CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix));
		// Pinned to the three-parameter overload, so a WakeKnockedOutPlayer with a different
		// signature is not patched.
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "WakeKnockedOutPlayer", new[] { typeof(PlayerFarming), typeof(float), typeof(PlayerFarming) }),
			"CoopManager.WakeKnockedOutPlayer(PlayerFarming,float,PlayerFarming)", postfix: nameof(Patches.CoopManager_WakeKnockedOutPlayer_Postfix));
		PatchIfFound(AccessTools.Method(typeof(CoopManager), "ResetMainPlayerOnConversationEnd", new[] { typeof(bool), typeof(bool) }),
			"CoopManager.ResetMainPlayerOnConversationEnd(bool,bool)", postfix: nameof(Patches.CoopManager_ResetMainPlayerOnConversationEnd_Postfix));

		// Camera, indicators and markers.
		PatchIfFound(AccessTools.Method(typeof(PlayerFarming), "Update"), "PlayerFarming.Update()", postfix: nameof(Patches.PlayerFarming_Update_Camera));
		// This prefix runs before the game's icon damage animation for the given player.
		PatchIfFound(AccessTools.Method(typeof(CoopIndicatorIcon), "AnimateDamageOnIcons", new[] { typeof(PlayerFarming) }),
			"CoopIndicatorIcon.AnimateDamageOnIcons(PlayerFarming)", prefix: nameof(Patches.CoopIndicatorIcon_AnimateDamageOnIcons_Prefix));
		// The postfix runs after SetUsername(int) has finished, so it sees the name the game has
		// just set.
		PatchIfFound(AccessTools.Method(typeof(CoopIndicatorIcon), "SetUsername", new[] { typeof(int) }),
			"CoopIndicatorIcon.SetUsername(int)", postfix: nameof(Patches.SetUsername_Postfix));
		PatchIfFound(AccessTools.Method(typeof(PlayerFarming), "RefreshPlayersCount"), "PlayerFarming.RefreshPlayersCount", postfix: nameof(Patches.RefreshPlayersCount_Postfix));

		// Teleporter: the Spine event handler is the method taking (TrackEntry, Spine.Event).
		MethodInfo teleporterEvent = AccessTools.GetDeclaredMethods(typeof(Interaction_BaseTeleporter)).FirstOrDefault(m =>
			m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(TrackEntry), typeof(Spine.Event) }));
		// If no declared method on the teleporter takes exactly (TrackEntry, Spine.Event), the
		// search above yields null and PatchIfFound logs it as missing. The finalizer runs after
		// the handler whether or not the handler throws.
		PatchIfFound(teleporterEvent, "Interaction_BaseTeleporter Spine event handler(TrackEntry,Spine.Event)",
			prefix: nameof(Patches.TeleporterAnimEvent_Prefix), finalizer: nameof(Patches.TeleporterAnimEvent_Finalizer));

		// Fishing stays two-player.
		PatchIfFound(AccessTools.Method(typeof(Interaction_Fishing), "OnInteract", new[] { typeof(StateMachine) }), "Interaction_Fishing.OnInteract(StateMachine)",
			prefix: nameof(Patches.InteractionFishing_BlockExtraPlayers_Prefix), transpiler: nameof(Patches.FishingTwoPlayerCount_Transpiler),
			finalizer: nameof(Patches.FishingBounds_Finalizer));
		// Type.EmptyTypes matches only the parameterless Update. The same count transpiler is
		// applied here and to OnInteract above, each with a different prefix and finalizer.
		PatchIfFound(AccessTools.Method(typeof(Interaction_Fishing), "Update", Type.EmptyTypes), "Interaction_Fishing.Update()",
			prefix: nameof(Patches.FishingTwoPlayerScope_Prefix), transpiler: nameof(Patches.FishingTwoPlayerCount_Transpiler),
			finalizer: nameof(Patches.FishingTwoPlayerScope_Finalizer));

		// Temple altar presentation runs with the list scoped to two players.
		PatchIfFound(AccessTools.Method(typeof(Interaction_TempleAltar), "PositionPlayersForSermon", Type.EmptyTypes), "Interaction_TempleAltar.PositionPlayersForSermon()",
			prefix: nameof(Patches.TempleAltarTwoPlayerScope_Prefix), finalizer: nameof(Patches.TempleAltarTwoPlayerScope_Finalizer));

		// Every [HarmonyPatch] target of every attributed method (PlayerClearRubble_*, PlayerWork_*,
		// SpawnPlayerIE_Prefix, TempleAltar_*). Harmony's own class processor would keep only one
		// target per method. [HarmonyPriority] is read by HarmonyMethod itself.
		foreach (MethodInfo patch in typeof(Patches).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
		{
			// Each attribute counts as one target, so a method with three [HarmonyPatch]
			// attributes is placed on three methods. inherit is false, and a method without the
			// attribute is skipped.
			foreach (HarmonyPatch target in patch.GetCustomAttributes(typeof(HarmonyPatch), false))
			{
				// info holds the declaring type, method name and argument types taken from the
				// attribute. With no argument types, the AccessTools lookup matches by name alone.
				HarmonyMethod info = target.info;
				// Each patch kind is filled in only when the method carries that marker attribute,
				// so one method can be placed as more than one kind. The ?. keeps the label from
				// throwing when the attribute names no declaring type.
				PatchIfFound(AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes), info.declaringType?.Name + "." + info.methodName,
					prefix: patch.IsDefined(typeof(HarmonyPrefix), false) ? patch.Name : null,
					postfix: patch.IsDefined(typeof(HarmonyPostfix), false) ? patch.Name : null,
					transpiler: patch.IsDefined(typeof(HarmonyTranspiler), false) ? patch.Name : null,
					finalizer: patch.IsDefined(typeof(HarmonyFinalizer), false) ? patch.Name : null);
			}
		}

		// Work interactions: the DoBuild coroutines and the bounds finalizers. DoBuild is an iterator:
		// its IndexOf calls live in MoveNext, so the index transpiler goes there too.
		MethodInfo clearRubbleMoveNext = Patches.FindNestedMoveNext(typeof(Interaction_PlayerClearRubble), "DoBuild");
		// MoveNext runs once for each step of the coroutine, not once per DoBuild call. The prefix
		// and finalizer therefore fire on every resume, and the transpiler rewrites the body that
		// holds the IndexOf calls.
		PatchIfFound(clearRubbleMoveNext, "Interaction_PlayerClearRubble.DoBuild MoveNext",
			prefix: nameof(Patches.PlayerClearRubble_DoBuildMoveNext_Prefix), transpiler: nameof(Patches.PlayerClearRubblePlayerIndex_Transpiler),
			finalizer: nameof(Patches.PlayerClearRubble_Finalizer));
		// The same finalizer is placed on Update, OnInteract and the DoBuild step above, covering
		// the interaction's three entry points.
		PatchIfFound(AccessTools.Method(typeof(Interaction_PlayerClearRubble), "Update", Type.EmptyTypes), "Interaction_PlayerClearRubble.Update()",
			finalizer: nameof(Patches.PlayerClearRubble_Finalizer));
		// Pinned to the StateMachine overload of OnInteract.
		PatchIfFound(AccessTools.Method(typeof(Interaction_PlayerClearRubble), "OnInteract", new[] { typeof(StateMachine) }), "Interaction_PlayerClearRubble.OnInteract(StateMachine)",
			finalizer: nameof(Patches.PlayerClearRubble_Finalizer));
		// Each type gets three patches: the DoBuild MoveNext with a prefix and finalizer, Update
		// with a finalizer, and OnInteract with a finalizer. Unlike rubble clearing, no index
		// transpiler is applied here.
		foreach (Type work in WorkInteractionTypes)
		{
			// A null from FindNestedMoveNext reaches PatchIfFound and is logged as missing for
			// that type only; the loop goes on to the next type.
			PatchIfFound(Patches.FindNestedMoveNext(work, "DoBuild"), work.Name + ".DoBuild MoveNext",
				prefix: nameof(Patches.PlayerWork_MoveNext_Prefix), finalizer: nameof(Patches.PlayerWork_Finalizer));
			// Update is matched with no parameters only.
			PatchIfFound(AccessTools.Method(work, "Update", Type.EmptyTypes), work.Name + ".Update()", finalizer: nameof(Patches.PlayerWork_Finalizer));
			PatchIfFound(AccessTools.Method(work, "OnInteract", new[] { typeof(StateMachine) }), work.Name + ".OnInteract(StateMachine)",
				finalizer: nameof(Patches.PlayerWork_Finalizer));
		}

		// Podiums and positioning.
		PatchIfFound(AccessTools.Method(typeof(BiomeGenerator), "Generate"), "BiomeGenerator.Generate", postfix: nameof(Patches.ResetPodiumFlag));
		// Pinned to the (Vector3,bool) overload.
		PatchIfFound(AccessTools.Method(typeof(PlayerFarming), "PositionAllPlayers", new[] { typeof(Vector3), typeof(bool) }),
			"PlayerFarming.PositionAllPlayers(Vector3,bool)", prefix: nameof(Patches.PositionAllPlayers_Prefix));
		// SetWeapon is looked up by name alone.
		PatchIfFound(AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetWeapon"), "Interaction_WeaponSelectionPodium.SetWeapon",
			postfix: nameof(Patches.WeaponPodium_SetWeapon_Postfix));
		// SetCurse is looked up by name alone.
		PatchIfFound(AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetCurse"), "Interaction_WeaponSelectionPodium.SetCurse",
			postfix: nameof(Patches.WeaponPodium_SetCurse_Postfix));
		// The postfix runs after the podium's own OnEnable.
		PatchIfFound(AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnEnable"), "Interaction_WeaponSelectionPodium.OnEnable()",
			postfix: nameof(Patches.WeaponPodium_OnEnable_Postfix));
		// Patched with both a prefix and a postfix, which run around the game's OnInteract.
		PatchIfFound(AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnInteract", new[] { typeof(StateMachine) }),
			"Interaction_WeaponSelectionPodium.OnInteract(StateMachine)",
			prefix: nameof(Patches.WeaponPodium_OnInteract_Prefix), postfix: nameof(Patches.WeaponPodium_OnInteract_Postfix));

		// HUD guards.
		PatchIfFound(AccessTools.Method(typeof(HUD_Hearts), "SetWeapon", new[] { typeof(EquipmentType), typeof(int), typeof(PlayerFarming) }),
			"HUD_Hearts.SetWeapon(EquipmentType,int,PlayerFarming)", prefix: nameof(Patches.HUDHearts_SetWeapon_Prefix));
		// Pinned to the (EquipmentType,int,PlayerFarming) overload, matching the SetWeapon patch
		// just above.
		PatchIfFound(AccessTools.Method(typeof(HUD_Hearts), "SetCurse", new[] { typeof(EquipmentType), typeof(int), typeof(PlayerFarming) }),
			"HUD_Hearts.SetCurse(EquipmentType,int,PlayerFarming)", prefix: nameof(Patches.HUDHearts_SetCurse_Prefix));
		// SetSprite is looked up by name alone.
		PatchIfFound(AccessTools.Method(typeof(HUD_Heart), "SetSprite"), "HUD_Heart.SetSprite", prefix: nameof(Patches.HUDHeart_SetSprite_Prefix));
		// Activate is looked up by name alone.
		PatchIfFound(AccessTools.Method(typeof(HUD_Heart), "Activate"), "HUD_Heart.Activate", prefix: nameof(Patches.HUDHeart_Activate_Prefix));
		// Pinned to the PlayerFarming overload of OnTrinketsChanged.
		PatchIfFound(AccessTools.Method(typeof(HUD_ActiveTrinketsCoOp), "OnTrinketsChanged", new[] { typeof(PlayerFarming) }),
			"HUD_ActiveTrinketsCoOp.OnTrinketsChanged(PlayerFarming)", prefix: nameof(Patches.HUDActiveTrinketsCoOp_OnTrinketsChanged_Prefix));
		// Pinned to the bool overload of OnRomanNumeralSettingChanged.
		PatchIfFound(AccessTools.Method(typeof(HUD_ActiveTrinketsCoOp), "OnRomanNumeralSettingChanged", new[] { typeof(bool) }),
			"HUD_ActiveTrinketsCoOp.OnRomanNumeralSettingChanged(bool)", prefix: nameof(Patches.HUDActiveTrinketsCoOp_OnRomanNumeralSettingChanged_Prefix));
		// The prefix runs before the game's FaithAmmo.OnEnable.
		PatchIfFound(AccessTools.Method(typeof(FaithAmmo), "OnEnable"), "FaithAmmo.OnEnable()", prefix: nameof(Patches.FaithAmmo_OnEnable_Prefix));

		// Ranch and DLC shrine.
		PatchIfFound(AccessTools.Method(typeof(Interaction_Ranchable), "Update", Type.EmptyTypes), "Interaction_Ranchable.Update()",
			prefix: nameof(Patches.RanchFollowingCapacity_Prefix), transpiler: nameof(Patches.Ranchable_FurnaceNullSafety_Transpiler));
		// Uses the same capacity prefix as Update, so both entry points see the same adjustment.
		PatchIfFound(AccessTools.Method(typeof(Interaction_Ranchable), "OnInteract", new[] { typeof(StateMachine) }), "Interaction_Ranchable.OnInteract(StateMachine)",
			prefix: nameof(Patches.RanchFollowingCapacity_Prefix));
		// GetLabel is looked up by name alone.
		PatchIfFound(AccessTools.Method(typeof(Interaction_Ranchable), "GetLabel"), "Interaction_Ranchable.GetLabel", prefix: nameof(Patches.Ranchable_GetLabelOwner_Prefix));
		// Update on the shrine is patched with a prefix only.
		PatchIfFound(AccessTools.Method(typeof(Interaction_DLCShrine), "Update", Type.EmptyTypes), "Interaction_DLCShrine.Update()",
			prefix: nameof(Patches.DLCShrine_PlayerCapacity_Prefix));
		// Shares the prefix used on Update just above.
		PatchIfFound(AccessTools.Method(typeof(Interaction_DLCShrine), "OnInteract", new[] { typeof(StateMachine) }), "Interaction_DLCShrine.OnInteract(StateMachine)",
			prefix: nameof(Patches.DLCShrine_PlayerCapacity_Prefix));
		// A transpiler only, which rewrites the IL of Hide.
		PatchIfFound(AccessTools.Method(typeof(AnimalAdorationUI), "Hide"), "AnimalAdorationUI.Hide", transpiler: nameof(Patches.AnimalAdorationUI_Hide_Transpiler));

		// Water.
		PatchIfFound(AccessTools.Method(typeof(WaterInteraction), "Update", Type.EmptyTypes), "WaterInteraction.Update()",
			prefix: nameof(Patches.WaterInteraction_Update_Prefix), finalizer: nameof(Patches.WaterInteraction_Finalizer));
		// Pinned to the Collider2D overload, with a finalizer only.
		PatchIfFound(AccessTools.Method(typeof(WaterInteraction), "OnTriggerEnter2D", new[] { typeof(Collider2D) }), "WaterInteraction.OnTriggerEnter2D(Collider2D)",
			finalizer: nameof(Patches.WaterInteraction_Finalizer));
		// OnTriggerExit2D gets a postfix as well as the water finalizer shared with Update and
		// OnTriggerEnter2D.
		PatchIfFound(AccessTools.Method(typeof(WaterInteraction), "OnTriggerExit2D", new[] { typeof(Collider2D) }), "WaterInteraction.OnTriggerExit2D(Collider2D)",
			postfix: nameof(Patches.WaterInteraction_OnTriggerExit2D_Postfix), finalizer: nameof(Patches.WaterInteraction_Finalizer));

		// Rewired raises this event when a controller connects. The handler is a static method, so
		// no plugin instance is captured.
		ReInput.ControllerConnectedEvent += Patches.OnControllerConnected;
		// Runs after every patch above has been placed, and receives the same Harmony instance.
		CustomSpineCompatibility.Initialize(this, _harmony);
		// Four player slots, matching the four entries in each colour table.
		Log.LogInfo("Multiplayer expansion loaded (4 player slots).");
	}

	/// <summary>
	/// The patch names are methods on Patches; a null name places no patch of that kind. A missing
	/// target, or a patch Harmony refuses, is logged and the other patches are still placed.
	/// </summary>
	private void PatchIfFound(MethodBase original, string label, string prefix = null, string postfix = null, string transpiler = null, string finalizer = null)
	{
		// Null arrives when an AccessTools lookup, the teleporter search or FindNestedMoveNext
		// found nothing; this logs a warning and places nothing.
		if (original == null)
		{
			Log.LogWarning("[MP] Skipped patch (missing): " + label);
			return;
		}

		// Building the HarmonyMethod objects is inside the try as well, so a failure there is
		// caught together with errors from Harmony.Patch.
		try
		{
			// A null name becomes a null HarmonyMethod, which Harmony treats as no patch of that
			// kind.
			_harmony.Patch(original,
				prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
				postfix: postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null,
				transpiler: transpiler != null ? new HarmonyMethod(typeof(Patches), transpiler) : null,
				finalizer: finalizer != null ? new HarmonyMethod(typeof(Patches), finalizer) : null);
			// Logged only after Patch returns without throwing.
			Log.LogInfo("[MP] Patched: " + label);
		}
		catch (Exception e)
		{
			// Only the exception type and message are logged, not the stack trace. Awake then goes
			// on to its next PatchIfFound call.
			Log.LogError("[MP] Failed patch " + label + ": " + e.GetType().Name + ": " + e.Message);
		}
	}
}
