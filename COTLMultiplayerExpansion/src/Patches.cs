/*
 * Extends the game's co-op from two players to four, using static state shared by all the patch
 * methods in this class. CoopManager_Awake widens AllPlayerGameObjects to four entries. The
 * controller-connect handler and the assign-menu confirm move Rewired joysticks between slots 0 to
 * 3 and spawn goats through CoopManager. The menu-driven removal path and the assign-menu dropout
 * path clear the removed slot's pending-spawn entries, render caches and extra heart bar. Both
 * raise _removingPlayer, and a two-second delayed callback lowers it again. OnCoopButtonPressed
 * must set _manualRemoveRequested before it calls RemovePlayerFromMenu, which reads that flag once
 * to tell manual removals from automatic ones. The OnEnable prefix hides slot 2 and 3 meshes in
 * dungeons unless _pendingSpawnUseAnimation holds true for that slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using DG.Tweening;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using I2.Loc;
using Lamb.UI;
using Lamb.UI.FollowerSelect;
using Lamb.UI.FollowerSelect.Templates;
using Lamb.UI.PauseMenu;
using Lamb.UI.SozoSelector;
using MMBiomeGeneration;
using MMRoomGeneration;
using MMTools;
using Rewired;
using src.Extensions;
using Spine.Unity;
using TMPro;
using Unify;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
	/// <summary>
	/// Raised when a goat removal starts and lowered by a delayed callback two seconds later; while
	/// it is true, RemovePlayerFromMenu returns at once, so repeated removal requests inside that
	/// window are dropped.
	/// </summary>
	private static bool _removingPlayer;
	/// <summary>
	/// Set by OnCoopButtonPressed just before it calls CoopManager.RemovePlayerFromMenu;
	/// RemovePlayerFromMenu reads it once and resets it, so any removal that does not follow that
	/// button press counts as automatic.
	/// </summary>
	private static bool _manualRemoveRequested;
	/// <summary>
	/// Unscaled-time deadline that blocks automatic removals only. After each automatic removal it
	/// is set to now plus AutoRemoveSuppressSeconds, e.g. a removal at t=100 blocks further
	/// automatic removals until t=108, while manual removals ignore it.
	/// </summary>
	private static float _autoRemoveSuppressedUntil;
	private const float AutoRemoveSuppressSeconds = 8f;
	private static int _savedExtraSlotCount;
	private static bool _autoRespawnRoutineRunning;
	private static float _nextAutoRespawnAttemptAt;
	private static float _nextAutoRespawnHeartbeatAt;
	private static float _nextControllerHealHeartbeatAt;
	private static float _nextRumbleCleanupAt;
	/// <summary>
	/// Slots 2 and 3 are added here just before SpawnCoopPlayer; slot 1 never is, and both removal
	/// paths take the removed slot back out.
	/// </summary>
	private static readonly HashSet<int> _pendingSpawnSlots = new HashSet<int>();
	/// <summary>
	/// Per-slot flag read by PlayerFarming_OnEnable_Prefix: true keeps the goat's mesh visible, and
	/// a missing entry reads as false, so the mesh is hidden.
	/// </summary>
	private static readonly Dictionary<int, bool> _pendingSpawnUseAnimation = new Dictionary<int, bool>();
	private static readonly Dictionary<int, float> _pendingSpawnFirstSeenAt = new Dictionary<int, float>();
	/// <summary>
	/// RemovePlayerFromMenu clears the whole set once no goat remains; other paths change single
	/// slots through MarkDesiredExtraSlot.
	/// </summary>
	private static readonly HashSet<int> _desiredExtraSlots = new HashSet<int>();
	private static int _startupExtraRespawnDepth;
	private static float _dungeonIntroProtectUntil;
	private static float _nextPendingBlockLogAt;
	private static string _lastLoggedDungeonRoomPath;
	private static bool _p2EntranceGuardRunning = false;
	private static bool _dungeonRoomStabilizeRunning = false;
	private static int _lastStabilizedDungeonRoomId;
	private static float _nextDungeonRoomStabilizeCheckAt;
	private static float _roomEntryDistanceRepositionGraceUntil;
	private static readonly HashSet<int> _warnedOrphanSlotObjects = new HashSet<int>();
	private static readonly HashSet<int> _postReviveHardResetSlots = new HashSet<int>();
	private static float _lastObservedWakeHealth;
	private static float _lastObservedSacrificialWakeHealth;
	private static float _sacrificialReviveWindowUntil;
	private const float SacrificialReviveWindowSeconds = 7f;
	private const float BoostedWakeHealthThreshold = 2.01f;
	private static readonly Dictionary<int, float> _nextExtraFalseDownedWatchdogAt = new Dictionary<int, float>();
	private static readonly Dictionary<int, float> _postReviveRaceGuardUntil = new Dictionary<int, float>();
	private static readonly Dictionary<int, float> _nextPostReviveForceApplyAt = new Dictionary<int, float>();
	private static float _nextPostReviveRaceGuardHeartbeatAt;
	private const float PostReviveRaceGuardSeconds = 4f;
	private const float PostReviveRaceGuardPollInterval = 0.18f;
	private static Image _p2Widget;
	private static Image _p3Widget;
	private static Image _p4Widget;
	private static RectTransform _p2Arrow;
	private static RectTransform _p3Arrow;
	private static RectTransform _p4Arrow;
	/// <summary>
	/// Render caches keyed by slot number; both removal paths drop the removed slot's entry from
	/// this and the next three dictionaries, and from _haloLogged, so a goat that later reuses the
	/// slot starts without the old entries.
	/// </summary>
	private static readonly Dictionary<int, Sprite> _cachedSprites = new Dictionary<int, Sprite>();
	private static readonly Dictionary<int, Image> _cachedTextImages = new Dictionary<int, Image>();
	private static readonly Dictionary<int, SpriteRenderer> _cachedHaloSR = new Dictionary<int, SpriteRenderer>();
	private static readonly HashSet<int> _haloLogged = new HashSet<int>();
	private static readonly Dictionary<int, Sprite> _cachedHaloSprites = new Dictionary<int, Sprite>();
	private static readonly Dictionary<int, string> _haloSpriteNames;
	private static int _podiumExtraCount;
	private static readonly Vector3[] SpawnOffsets;
	private static readonly FieldInfo _playerControllerUntouchableTimerField;
	private static readonly FieldInfo _playerControllerInvincibleTimerField;
	private static readonly FieldInfo _playerControllerImmuneToProjectilesTimerField;
	private static readonly FieldInfo _playerControllerUntouchableTimerFlashField;
	private static Type _cachedHealthReflectionType;
	private static FieldInfo _healthInvincibleField;
	private static FieldInfo _healthUntouchableField;
	private static FieldInfo _healthIgnoreProjectilesField;
	private static FieldInfo _healthMaxHpField;
	private static FieldInfo _healthTotalHpField;
	private static PropertyInfo _healthIgnoreProjectilesProperty;
	private static PropertyInfo _healthMaxHpProperty;
	private static PropertyInfo _healthTotalHpProperty;
	private static MethodInfo _healthClearAllStasisEffectsMethod;
	private static bool _faithAmmoDumped;
	private static bool _delayedRespawnAfterReviveQueued;
	private const float DelayedReviveRespawnInitialDelay = 0.35f;
	private const float DelayedReviveRespawnPollInterval = 0.2f;
	private const float DelayedReviveRespawnMaxDuration = 15f;
	private static readonly Vector3[] _teleporterOffsets;
	private static readonly FieldInfo _teleporterStencilField;
	private static readonly FieldInfo _clearRubbleButtonDownField;
	private static readonly FieldInfo _clearRubbleActivatingPlayersField;
	private static readonly FieldInfo _interactionPlayerFarmingField;
	private static readonly FieldInfo _dlcShrinePlayerAnimsSetField;
	private static readonly FieldInfo _templeAltarActivatedField;
	private static readonly FieldInfo _templeAltarActivatingField;
	private static readonly FieldInfo _templeAltarCoopPlayerFrozenField;
	private static readonly FieldInfo _templeAltarInteractedField;
	private static readonly FieldInfo _templeAltarColliderField;
	private static readonly FieldInfo _templeAltarForceRitualField;
	private static bool _templeExtraReleaseQueued;
	private static bool _loggedFishingBoundsSuppressed;
	private static readonly Stack<PlayerListScopeState> _twoPlayerListScopes = new Stack<PlayerListScopeState>();
	private static bool _spawnedExtraWeaponPodiums = false;
	private static bool _spawnedExtraSpellPodiums = false;
	private static readonly FieldInfo _twinPodiumField;
	private static readonly Dictionary<int, List<Interaction_WeaponSelectionPodium>> _podiumClones = new Dictionary<int, List<Interaction_WeaponSelectionPodium>>();
	private static readonly Dictionary<int, int> _podiumOwnerSlotByInstanceId = new Dictionary<int, int>();
	private static bool _positioningDeferred;
	/// <summary>
	/// Extra heart bar objects keyed by slot; removal destroys the slot's object and then drops its
	/// key even when the stored object is already null.
	/// </summary>
	private static readonly Dictionary<int, GameObject> _extraHeartBars = new Dictionary<int, GameObject>();
	private static readonly HashSet<int> _suppressedHeartEffectLogs = new HashSet<int>();
	private static readonly HashSet<int> _suppressedFaithAmmoLogs = new HashSet<int>();
	private static readonly HashSet<int> _suppressedTrinketHudLogs = new HashSet<int>();
	private static readonly HashSet<int> _missingDamageIconLogs = new HashSet<int>();
	private static readonly MethodInfo _hudHeartsClearHealthEvents;
	private static readonly MethodInfo _faithAmmoUpdateBar;
	private static readonly FieldInfo _coopIndicatorAnimateOnDamagedField;
	private static bool _reroutingFaithAmmoUse;
	private static int _safeBiomeClearPatchCountLog;
	private static readonly Dictionary<char, int[]> _digitBitmaps;

	////////////////////////////////////////////////////////////////////
	//                 COOP MANAGER AWAKE EXPAND                      //
	////////////////////////////////////////////////////////////////////
	public static void CoopManager_Awake()
	{
		// AllPlayerGameObjects must hold 4 slots.
		GameObject[] old = CoopManager.AllPlayerGameObjects;
		// Widens the array only when it is shorter than four. Existing entries keep their indices
		// and the new ones stay null, e.g. a length-2 array becomes [p0, p1, null, null].
		if (old.Length < 4)
		{
			GameObject[] expanded = new GameObject[4];
			for (int i = 0; i < old.Length; i++)
			{
				expanded[i] = old[i];
			}

			// Writes the new array back through the public static field, so later reads of
			// CoopManager.AllPlayerGameObjects see four entries.
			typeof(CoopManager).GetField("AllPlayerGameObjects", BindingFlags.Static | BindingFlags.Public).SetValue(null, expanded);
			Plugin.Log.LogInfo(string.Format("AllPlayerGameObjects expanded to {0}", 4));
		}
	}

	////////////////////////////////////////////////////////////////////
	//                COOP MANAGER CONTROLLER CONNECT                //
	////////////////////////////////////////////////////////////////////
	// Auto-assigns a newly connected controller to the next free slot
	// and spawns a goat for it. Only acts when CoopActive && slots <4.
	public static void OnControllerConnected(ControllerStatusChangedEventArgs args)
	{
		// The handler only adds to a co-op session that is already running, with a free slot, an
		// existing manager and no spawn or removal in progress; if any check fails, the controller
		// stays wherever Rewired put it.
		if (!CoopManager.CoopActive) return;
		if (GetNextAvailableCoopSlot() >= 4) return;
		if (CoopManager.Instance == null) return;
		if (CoopManager.Instance.IsSpawningOrRemovingPlayer) return;

		// Resolve the freshly connected Controller via the joysticks list.
		Joystick controller = null;
		// Finds the joystick whose id matches the event; an id with no matching joystick ends the
		// method at the null check below.
		foreach (Joystick j in ReInput.controllers.Joysticks)
		{
			if (j.id == args.controllerId)
			{
				controller = j;
				break;
			}
		}
		if (controller == null) return;

		// Already in one of our slots? skip.
		for (int i = 0; i < 4; i++)
		{
			// A pad that any of the four Rewired players already holds is left alone, so a
			// reconnect does not spawn a second goat.
			Rewired.Player rip = Unify.Input.RewiredInputManager.GetPlayer(i);
			if (rip != null && rip.controllers.ContainsController(controller))
			{
				Plugin.Log.LogInfo($"OnControllerConnected: already assigned to slot {i}, skipping");
				return;
			}
		}

		// The free slot is read again here; the guard above already ensured it is below 4.
		int target = GetNextAvailableCoopSlot();
		Plugin.Log.LogInfo($"OnControllerConnected: auto-assigning to slot {target}");
		// Strips the pad from every slot before adding it to the target, so one physical pad never
		// drives two players.
		for (int k = 0; k < 4; k++)
		{
			Unify.Input.RewiredInputManager.GetPlayer(k).controllers.RemoveController(controller);
		}
		Unify.Input.RewiredInputManager.GetPlayer(target).controllers.AddController(controller, true);
		MarkDesiredExtraSlot(target, true);
		// Only slots 2 and 3 go into the pending-spawn set; a goat spawned into slot 1 is not
		// tracked there.
		if (target >= 2)
		{
			_pendingSpawnSlots.Add(target);
		}
		CoopManager.Instance.SpawnCoopPlayer(target, true, -1f);
		CoopManager.CoopActive = true;
		CoopManager.RefreshCoopPlayerRewired();
		TryStopAllRumble("OnControllerConnected");
		Plugin.Log.LogInfo($"Auto-spawned goat at slot {target}");
	}

	////////////////////////////////////////////////////////////////////
	//         ADD PLAYER WITHOUT MENU (templeAddCoopPLayer)          //
	////////////////////////////////////////////////////////////////////
	public static bool AddPlayerFromMenu()
	{
		// Opens the assign menu only below four players. When the menu closes, AddtionalUser is
		// set to Rewired player 1 if co-op is active. The method returns false whether or not the
		// menu opened.
		if (PlayerFarming.playersCount < 4)
		{
			Plugin.Log.LogInfo(string.Format("AddPlayerFromMenu: players={0}, opening assign menu", PlayerFarming.playersCount));
			var ctrl = MonoSingleton<UIManager>.Instance.ShowCoopAssignMenu();
			ctrl.OnHidden += delegate
			{
				if (CoopManager.CoopActive)
				{
					CoopManager.AddtionalUser = UserHelper.GetPlayer(1);
				}
			};
		}
		return false;
	}

	////////////////////////////////////////////////////////////////////
	//                    PAUSE MENU CO-OP BUTTON                    //
	////////////////////////////////////////////////////////////////////
	public static bool OnCoopButtonPressed(UIPauseMenuController __instance)
	{
		Plugin.Log.LogInfo(string.Format("OnCoopButtonPressed: players={0}, coopActive={1}", PlayerFarming.playersCount, CoopManager.CoopActive));
		// Below four players the button always adds, so removal is reachable only at four players
		// with co-op active; e.g. with 3 players a press opens the add menu, and with 4 it removes
		// a goat.
		if (PlayerFarming.playersCount < 4)
		{
			__instance.Hide(true);
			CoopManager.AddPlayerFromMenu();
			return false;
		}
		if (CoopManager.CoopActive)
		{
			__instance.Hide(false);
			// Must be set before the call so RemovePlayerFromMenu treats this removal as manual
			// and skips the auto-remove cooldown.
			_manualRemoveRequested = true;
			CoopManager.RemovePlayerFromMenu();
			return false;
		}
		// Returning true lets the game's own handler run, which happens only at four players with
		// co-op inactive.
		return true;
	}

	/// <summary>
	/// Relabels the pause menu's co-op button with the current count out of four, e.g. "Add Player
	/// (2/4)" or "Remove Player (4/4)", and keeps the button interactable in both cases.
	/// </summary>
	public static void RefreshCoopText(UIPauseMenuController __instance)
	{
		FieldInfo fieldText = typeof(UIPauseMenuController).GetField("_coopButtonText", BindingFlags.Instance | BindingFlags.NonPublic);
		FieldInfo fieldBtn = typeof(UIPauseMenuController).GetField("_coopButton", BindingFlags.Instance | BindingFlags.NonPublic);
		FieldInfo fieldDeny = typeof(UIPauseMenuController).GetField("DenyCoop", BindingFlags.Instance | BindingFlags.NonPublic);

		// The text and button fields are required; if the DenyCoop field is missing, it reads as
		// not denied.
		if (fieldText == null || fieldBtn == null) return;

		TextMeshProUGUI text = fieldText.GetValue(__instance) as TextMeshProUGUI;
		MMButton btn = fieldBtn.GetValue(__instance) as MMButton;
		bool deny = fieldDeny != null && (bool)fieldDeny.GetValue(__instance);

		// When DenyCoop is true, the label and the interactable state are left as the game set
		// them.
		if (text == null || btn == null || deny)
		{
			return;
		}

		if (PlayerFarming.playersCount < 4)
		{
			text.text = $"Add Player ({PlayerFarming.playersCount}/{4})";
			btn.Interactable = true;
		}
		else
		{
			text.text = $"Remove Player ({PlayerFarming.playersCount}/{4})";
			btn.Interactable = true;
		}
	}

	////////////////////////////////////////////////////////////////////
	//                CO-OP ASSIGN MENU (CONTROLLERS)                //
	////////////////////////////////////////////////////////////////////
	public static bool ConfirmSpawnButtonPress(UICoopAssignController __instance)
	{
		// Reads four private members of the assign controller through reflection; the gamepad
		// widgets and keyboard option are required, while the buffer time and confirm lock are
		// used only when they exist.
		FieldInfo fieldDGP = typeof(UICoopAssignController).GetField("displayedConnectedGamepads",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo fieldKBO = typeof(UICoopAssignController).GetField("keyboardInputOption",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo fieldBuffer = typeof(UICoopAssignController).GetField("preventSpawnBufferTime",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo fieldLock = typeof(UICoopAssignController).GetField("confirmLock",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

		// When a required field is missing, returning true leaves the confirm to the game's own
		// logic.
		if (fieldDGP == null || fieldKBO == null)
		{
			Plugin.Log.LogError("Reflection failed");
			return true;
		}

		// Time-based dedup against repeated confirm presses.
		if (fieldBuffer != null)
		{
			// Drops presses within 0.25 s of the stored time, e.g. a stored 10.0 rejects presses
			// until 10.25 on the realtime clock.
			float lastConfirm = (float)fieldBuffer.GetValue(__instance);
			if (Time.realtimeSinceStartup < lastConfirm + 0.25f)
			{
				return false;
			}
		}
		if (fieldLock != null)
		{
			if ((bool)fieldLock.GetValue(__instance))
			{
				return false; // ya hay un confirm en curso
			}
			// Taken before any controller changes, so a confirm that arrives while the lock is
			// true returns without acting.
			fieldLock.SetValue(__instance, true);
		}

		CoopAssignInputOption[] dgp =
			fieldDGP.GetValue(__instance) as CoopAssignInputOption[];
		if (dgp == null)
		{
			return true;
		}

		int nextSlot = GetNextAvailableCoopSlot();
		if (nextSlot < 1)
		{
			nextSlot = 1;
		}
		Plugin.Log.LogInfo(string.Format("ConfirmSpawnButtonPress: nextSlot={0}, players={1}", nextSlot, PlayerFarming.playersCount));

		// NOTE: keyboard always stays on Lamb (slot 0), coop never takes keyboard.
		EnforceKeyboardOwnership();

		// Widget i is paired with joystick i by position, and both passes stop at the shorter of
		// the two lists.
		List<Joystick> joysticks =
			new List<Joystick>(ReInput.controllers.Joysticks);

		// Pass 1: remove goats whose joystick switched back to Lamb side
		for (int i = 0; i < dgp.Length && i < joysticks.Count; i++)
		{
			CoopAssignInputOption opt = dgp[i];
			if (opt == null || !opt.gameObject.activeSelf)
			{
				continue;
			}
			// Pass 1 only handles widgets set to the Lamb side; CoOp-side widgets wait for pass 2.
			if (opt.selection != -1) // -1 = Lamb
			{
				continue;
			}

			Joystick joystick = joysticks[i];
			if (joystick == null)
			{
				continue;
			}

			// Find active goat (slot 1-3) owned by this joystick — dropout to Lamb side
			for (int rid = 1; rid < 4; rid++)
			{
				// Goat slots are checked in order 1 to 3; a slot that holds the pad but has no
				// active goat is skipped.
				if (!Unify.Input.RewiredInputManager.GetPlayer(rid).controllers.ContainsController(joystick))
				{
					continue;
				}

				PlayerFarming target = null;
				foreach (PlayerFarming p in PlayerFarming.players)
				{
					if (!p.isLamb && p.playerID == rid && p.gameObject.activeSelf)
					{
						target = p;
						break;
					}
				}

				if (target == null)
				{
					continue;
				}

				Plugin.Log.LogInfo($"Joystick [{i}] moved to Lamb side — removing goat slot {rid} (dropout)");

				// NOTE: clear ANTES de RemoveCoopPlayer.
				int removedSlot = target.playerID;
				// The desired-slot and pending-spawn entries are cleared before RemoveCoopPlayer
				// runs, as the existing note requires.
				MarkDesiredExtraSlot(removedSlot, false);
				_pendingSpawnSlots.Remove(removedSlot);
				_pendingSpawnUseAnimation.Remove(removedSlot);

				// Limpiar caches de rendering para que el slot reciclado no herede
				// sprites o halos stale del goat removido.
				if (_cachedSprites.ContainsKey(removedSlot)) _cachedSprites.Remove(removedSlot);
				if (_cachedTextImages.ContainsKey(removedSlot)) _cachedTextImages.Remove(removedSlot);
				if (_cachedHaloSR.ContainsKey(removedSlot)) _cachedHaloSR.Remove(removedSlot);
				if (_cachedHaloSprites.ContainsKey(removedSlot)) _cachedHaloSprites.Remove(removedSlot);
				_haloLogged.Remove(removedSlot);

				// Raising the guard here also blocks RemovePlayerFromMenu until the delayed
				// release below runs.
				_removingPlayer = true;
				CoopManager.AddtionalUser = null;
				UnhookVanillaCoopDelegates();
				// Vanilla co-op delegates are unhooked first, and RemoveCoopPlayer is told to skip
				// its own removal callbacks.
				CoopManager.Instance.RemoveCoopPlayer(target, handleCameraFocus: true, handleBuildings: false, ignoreOnPlayerRemoved: true);

				// Limpiar heart bar extra mientras siguen vivos los demás
				if (_extraHeartBars.TryGetValue(removedSlot, out GameObject goatHeartBar) && goatHeartBar != null)
					UnityEngine.Object.Destroy(goatHeartBar);
				// The key is dropped even if the stored bar was already destroyed, so the next
				// goat in this slot gets a new lookup.
				_extraHeartBars.Remove(removedSlot);

				// Refrescar corazones de los goats restantes.
				if (PlayerFarming.playersCount > 1 && HUD_Manager.Instance != null)
				{
					// Re-initialises the health display for every non-Lamb player still listed, so
					// the remaining heart bars match the new roster.
					foreach (PlayerFarming remaining in PlayerFarming.players)
					{
						if (!remaining.isLamb)
						{
							HUD_Manager.Instance.healthManager.Init(remaining);
						}
					}
				}

				// Counts listed non-Lamb players after the removal; zero switches the game back to
				// solo input and turns co-op off.
				int livingGoats = 0;
				foreach (PlayerFarming pf in PlayerFarming.players)
				{
					if (!pf.isLamb) livingGoats++;
				}

				if (livingGoats <= 0)
				{
					Lamb.UI.UICoopAssignController.SetInputForSoloPlay();
					UserHelper.DisengagePlayer(1);
					CoopManager.CoopActive = false;
					CoopManager.EnableCoopBlockers(false, true);
					DifficultyManager.LoadCurrentDifficulty();
				}
				else
				{
					// With goats still present, every joystick is stripped from the freed slot so
					// a stale pad cannot drive it, and then keyboard ownership and co-op input are
					// re-applied.
					Rewired.Player remainingRip = Unify.Input.RewiredInputManager.GetPlayer(removedSlot);
					if (remainingRip != null)
					{
						foreach (Joystick j in new List<Joystick>(remainingRip.controllers.Joysticks))
						{
							remainingRip.controllers.RemoveController(j);
						}
					}

					EnforceKeyboardOwnership();
					CoopManager.RefreshCoopPlayerRewired();
				}

				// Lowers the guard after two seconds, the same delay RemovePlayerFromMenu uses.
				GameManager.GetInstance().WaitForSeconds(2f, delegate
				{
					_removingPlayer = false;
					Plugin.Log.LogInfo("Dropout remove guard released");
				});

				// At most one goat is removed per joystick, even if several slots hold it.
				break;
			}

			// Unless only the Lamb (slot 0) holds this joystick already, hand it to the Lamb.
			bool alreadyLamb = Unify.Input.RewiredInputManager.GetPlayer(0).controllers.ContainsController(joystick);
			// The flag is cleared when a goat slot 1-3 still holds the pad, so the pad is taken
			// from that slot too.
			for (int r = 1; r < 4; r++)
			{
				if (Unify.Input.RewiredInputManager.GetPlayer(r).controllers.ContainsController(joystick))
				{
					alreadyLamb = false;
					break;
				}
			}

			if (!alreadyLamb)
			{
				for (int r = 1; r < 4; r++)
				{
					Unify.Input.RewiredInputManager.GetPlayer(r).controllers.RemoveController(joystick);
				}
				// The pad is added to slot 0 only when missing, so the Lamb does not get a
				// duplicate entry.
				if (!Unify.Input.RewiredInputManager.GetPlayer(0).controllers.ContainsController(joystick))
				{
					Unify.Input.RewiredInputManager.GetPlayer(0).controllers.AddController(joystick, true);
				}
				Plugin.Log.LogInfo(string.Format("Joystick [{0}] assigned to Lamb (slot 0)", i));
			}
		}

		// Pass 2: spawn new goats for joysticks on the CoOp side
		nextSlot = GetNextAvailableCoopSlot();
		// Recomputed because pass 1 may have removed goats and freed slots; clamped so slot 0 is
		// never handed to a new goat.
		if (nextSlot < 1)
		{
			nextSlot = 1;
		}

		for (int i = 0; i < dgp.Length && i < joysticks.Count; i++)
		{
			// Stops handing out pads once the free slot reaches 4; any other CoOp-side widgets get
			// no goat.
			if (nextSlot >= 4)
			{
				break;
			}

			CoopAssignInputOption opt = dgp[i];
			if (opt == null || !opt.gameObject.activeSelf)
			{
				continue;
			}
			// Only widgets set to the CoOp side spawn goats; Lamb-side pads were handled in pass
			// 1.
			if (opt.selection != 1) // 1 = CoOp
			{
				continue;
			}

			// Reset inputLock in case a dropout left it stuck
			opt.inputLock = false;

			Joystick joystick = joysticks[i];
			if (joystick == null)
			{
				continue;
			}

			// Skip if an active goat already owns this joystick — prevents double-spawn
			// on repeated Confirm presses while the assign menu remains open.
			bool alreadyActive = false;
			// The pad counts as in use only when it belongs to a slot with an active goat; a pad
			// held by a slot whose goat is inactive falls through and is reassigned.
			for (int r = 1; r < 4; r++)
			{
				if (Unify.Input.RewiredInputManager.GetPlayer(r).controllers.ContainsController(joystick))
				{
					PlayerFarming ap = null;
					foreach (PlayerFarming p in PlayerFarming.players)
					{
						if (!p.isLamb && p.playerID == r && p.gameObject.activeSelf)
						{
							ap = p;
							break;
						}
					}
					if (ap != null)
					{
						alreadyActive = true;
						Plugin.Log.LogInfo($"Joystick [{i}] already active goat slot {r}, skipping");
						break;
					}
				}
			}
			if (alreadyActive)
			{
				continue;
			}

			// Remove from all slots first, then assign to target — prevents the same
			// physical controller from ending up in two slots simultaneously.
			for (int r = 0; r < 4; r++)
			{
				// Includes slot 0, so a pad taken from the Lamb side moves fully to the new goat.
				Unify.Input.RewiredInputManager.GetPlayer(r).controllers.RemoveController(joystick);
			}

			Unify.Input.RewiredInputManager.GetPlayer(nextSlot).controllers.AddController(joystick, true);

			Plugin.Log.LogInfo(string.Format("Joystick [{0}] -> new goat slot {1}", i, nextSlot));

			MarkDesiredExtraSlot(nextSlot, true);
			if (nextSlot >= 2)
			{
				_pendingSpawnSlots.Add(nextSlot);
			}

			CoopManager.Instance.SpawnCoopPlayer(nextSlot, true, -1f);

			CoopManager.CoopActive = true;

			// Re-queried after each spawn, so the next CoOp-side pad goes to the slot that is now
			// free.
			nextSlot = GetNextAvailableCoopSlot();
		}

		Plugin.Log.LogInfo("Spawn complete");

		// Always hides the menu and returns false here, so the game's own confirm never runs after
		// the reflection fields are found.
		__instance.Hide(false);
		return false;
	}

	////////////////////////////////////////////////////////////////////
	//                ASSIGN MENU REFRESH FIX                        //
	////////////////////////////////////////////////////////////////////
	// Al abrir el menu, restaurar los selectores segun el slot al que
	// pertenece cada controller AHORA.
	public static void CoopAssign_OnShowStarted(UICoopAssignController __instance)
	{
		// Outside co-op the widgets keep whatever selection the game restored.
		if (!CoopManager.CoopActive) return;

		FieldInfo fieldDGP = typeof(UICoopAssignController).GetField("displayedConnectedGamepads",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo fieldKBO = typeof(UICoopAssignController).GetField("keyboardInputOption",
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (fieldDGP == null || fieldKBO == null) return;

		CoopAssignInputOption[] dgp = fieldDGP.GetValue(__instance) as CoopAssignInputOption[];
		CoopAssignInputOption keyboardOpt = fieldKBO.GetValue(__instance) as CoopAssignInputOption;
		if (dgp == null) return;

		// Keyboard widget: -1 = Lamb side, 1 = CoOp side.
		FieldInfo fieldKBOPrev = typeof(UICoopAssignController).GetField("keyboardInputOptionPreviousSelection",
			BindingFlags.Static | BindingFlags.NonPublic);
		if (keyboardOpt != null)
		{
			// The keyboard widget mirrors whether Rewired player 0 owns the keyboard: owned shows
			// the Lamb side, otherwise the CoOp side.
			bool kbOnLamb = Unify.Input.RewiredInputManager.GetPlayer(0).controllers.hasKeyboard;
			int kboValue = kbOnLamb ? -1 : 1;
			// The previous-selection field is static, so it is written with a null instance.
			fieldKBOPrev?.SetValue(null, kboValue);
			keyboardOpt.SetSelection(kboValue, true);
		}

		// Joystick widgets: -1 = stays with Lamb, 1 = goes to CoOp side.
		List<Joystick> joysticks = new List<Joystick>(ReInput.controllers.Joysticks);
		for (int i = 0; i < dgp.Length && i < joysticks.Count; i++)
		{
			// Determinar a que slot pertenece este joystick (0-3) o -1 si ninguno.
			Joystick j = joysticks[i];
			// Stays -1 when none of the four slots holds the pad; the first owning slot found is
			// used.
			int ownerSlot = -1;
			for (int s = 0; s < 4; s++)
			{
				Rewired.Player rip = Unify.Input.RewiredInputManager.GetPlayer(s);
				if (rip != null && rip.controllers.ContainsController(j))
				{
					ownerSlot = s;
					break;
				}
			}
			// Every owner other than slot 0 maps to the CoOp side, including no owner, e.g. an
			// unassigned pad shows 1 and a pad on slot 2 also shows 1.
			int selection = (ownerSlot == 0) ? -1 : 1;
			// The static previous-selection array uses the same index as the widget and joystick
			// lists.
			Lamb.UI.UICoopAssignController.displayedConnectedGamepadsPreviousSelection[i] = selection;
			dgp[i].SetSelection(selection, true);
			Plugin.Log.LogInfo($"CoopAssign_OnShowStarted: joystick[{i}] ownerSlot={ownerSlot} → selection={selection}");
		}
	}

	////////////////////////////////////////////////////////////////////
	//                    REMOVE COOP PLAYER                         //
	////////////////////////////////////////////////////////////////////
	public static bool RemovePlayerFromMenu()
	{
		// Reads and resets the flag before the guard check, so a manual request that hits the
		// guard is still used up.
		bool automatic = !_manualRemoveRequested;
		_manualRemoveRequested = false;

		if (_removingPlayer)
		{
			Plugin.Log.LogInfo("Remove guard active, skipping");
			return false;
		}

		// With one player or co-op inactive, the method does nothing and returns false.
		if (PlayerFarming.playersCount > 1 && CoopManager.CoopActive)
		{
			if (automatic && Time.unscaledTime < _autoRemoveSuppressedUntil)
			{
				float suppressionLeft = Math.Max(0f, _autoRemoveSuppressedUntil - Time.unscaledTime);
				Plugin.Log.LogInfo($"Auto remove suppressed ({suppressionLeft:0.00}s left)");
				return false;
			}

			PlayerFarming goatToRemove = null;
			// Scans from the end of the player list. A manual removal takes the last active goat
			// found, and an automatic one takes the last goat whose slot 1 to 3 no longer has a
			// joystick.
			for (int idx = PlayerFarming.players.Count - 1; idx >= 0; idx--)
			{
				PlayerFarming p = PlayerFarming.players[idx];
				if (p == null || p.isLamb || p.gameObject == null || !p.gameObject.activeSelf)
				{
					continue;
				}

				if (!automatic)
				{
					goatToRemove = p;
					break;
				}

				int slotId = p.playerID;
				if (slotId > 0 && slotId < 4 && !SlotHasJoystick(slotId))
				{
					goatToRemove = p;
					break;
				}
			}

			// No candidate means nothing changes and no cooldown is armed.
			if (goatToRemove == null)
			{
				if (automatic)
				{
					Plugin.Log.LogInfo("Auto remove ignored: no goat slot lost joystick ownership");
				}
				else
				{
					Plugin.Log.LogWarning("No Goat found to remove");
				}
				return false;
			}

			// Guard and AddtionalUser reset come before any slot cleanup, matching the dropout
			// path in ConfirmSpawnButtonPress.
			_removingPlayer = true;
			CoopManager.AddtionalUser = null;

			int goatSlotId = goatToRemove.playerID;
			MarkDesiredExtraSlot(goatSlotId, false);
			_pendingSpawnSlots.Remove(goatSlotId);
			_pendingSpawnUseAnimation.Remove(goatSlotId);

			// Limpiar caches de rendering para que el slot no herede estado stale.
			if (_cachedSprites.ContainsKey(goatSlotId)) _cachedSprites.Remove(goatSlotId);
			if (_cachedTextImages.ContainsKey(goatSlotId)) _cachedTextImages.Remove(goatSlotId);
			if (_cachedHaloSR.ContainsKey(goatSlotId)) _cachedHaloSR.Remove(goatSlotId);
			if (_cachedHaloSprites.ContainsKey(goatSlotId)) _cachedHaloSprites.Remove(goatSlotId);
			_haloLogged.Remove(goatSlotId);

			Plugin.Log.LogInfo($"Removing playerID {goatSlotId} ({(automatic ? "auto-disconnect" : "manual")})");

			UnhookVanillaCoopDelegates();
			// Vanilla delegates are unhooked before the removal, and the removal skips its own
			// removal callbacks, as in the dropout path.
			CoopManager.Instance.RemoveCoopPlayer(goatToRemove, handleCameraFocus: true, handleBuildings: false, ignoreOnPlayerRemoved: true);

			// Limpiar heart bar extra
			if (_extraHeartBars.TryGetValue(goatSlotId, out GameObject goatHeartBar) && goatHeartBar != null)
				UnityEngine.Object.Destroy(goatHeartBar);
			// Removes the extra heart bar's key after destroying the bar, so a goat that later
			// takes this slot looks up its bar afresh.
			_extraHeartBars.Remove(goatSlotId);

			int livingGoatsRemaining = 0;
			foreach (PlayerFarming p in PlayerFarming.players)
			{
				if (!p.isLamb) livingGoatsRemaining++;
			}

			// Unlike the dropout path, this branch also empties _desiredExtraSlots once no goat
			// remains, before switching input back to solo.
			if (livingGoatsRemaining <= 0)
			{
				_desiredExtraSlots.Clear();
				Lamb.UI.UICoopAssignController.SetInputForSoloPlay();
				UserHelper.DisengagePlayer(1);
			}
			else
			{
				// Strips every joystick from the freed slot so a stale pad cannot drive it, then
				// re-applies keyboard ownership and co-op input.
				Rewired.Player remainingRip = Unify.Input.RewiredInputManager.GetPlayer(goatSlotId);
				if (remainingRip != null)
				{
					foreach (Joystick j in new List<Joystick>(remainingRip.controllers.Joysticks))
					{
						remainingRip.controllers.RemoveController(j);
					}
				}

				EnforceKeyboardOwnership();
				CoopManager.RefreshCoopPlayerRewired();
			}

			// Co-op shutdown depends on the total player count, not on the goat count above; at
			// one player or fewer, blockers are turned off and difficulty is reloaded.
			if (PlayerFarming.playersCount <= 1)
			{
				CoopManager.CoopActive = false;
				CoopManager.EnableCoopBlockers(false, true);
				DifficultyManager.LoadCurrentDifficulty();
			}

			TryStopAllRumble($"RemovePlayerFromMenu(slot={goatSlotId})");

			// Only automatic removals arm the cooldown, so a manual removal never delays the next
			// automatic one.
			if (automatic)
			{
				_autoRemoveSuppressedUntil = Time.unscaledTime + AutoRemoveSuppressSeconds;
				Plugin.Log.LogInfo($"Auto remove cooldown armed for {AutoRemoveSuppressSeconds:0.0}s");
			}

			// Lowers the removal guard after two seconds, whichever way the goat was removed.
			GameManager.GetInstance().WaitForSeconds(2f, delegate
			{
				_removingPlayer = false;
				Plugin.Log.LogInfo("Remove guard released");
			});
		}
		return false;
	}

	////////////////////////////////////////////////////////////////////
	//              HIDE EXTRA GOAT MESH ON DUNGEON ENABLE           //
	////////////////////////////////////////////////////////////////////
	public static void PlayerFarming_OnEnable_Prefix(PlayerFarming __instance)
	{
		// Skips the Lamb and player ids 0 and 1, so only goats above slot 1 in a dungeon location
		// are handled.
		if (__instance == null || __instance.isLamb || __instance.playerID <= 1) return;
		if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
		if (__instance.Spine == null) return;

		int slot = __instance.playerID;
		// playerID is already above 1 here, so this branch runs only for ids of 4 or more and
		// resolves the slot by matching the object against AllPlayerGameObjects entries 2 and 3.
		if (slot < 2 || slot >= 4)
		{
			// Resolve the slot from the player object table.
			for (int s = 2; s < 4; s++)
			{
				if (CoopManager.AllPlayerGameObjects != null && s < CoopManager.AllPlayerGameObjects.Length && CoopManager.AllPlayerGameObjects[s] == __instance.gameObject)
				{
					slot = s;
					break;
				}
			}
		}
		// An object found in neither entry is left unchanged.
		if (slot < 2 || slot >= 4) return;

		// A slot with no entry leaves useAnimation false, so its mesh is hidden.
		_pendingSpawnUseAnimation.TryGetValue(slot, out bool useAnimation);
		if (useAnimation)
		{
			Plugin.Log.LogInfo($"[MP] PlayerFarming_OnEnable_Prefix: keeping mesh visible for animated spawn slot {slot}");
			return;
		}

		MeshRenderer mesh = __instance.Spine.GetComponent<MeshRenderer>();
		if (mesh != null)
		{
			// Only the Spine mesh renderer is disabled; nothing in this method turns it back on.
			mesh.enabled = false;
		}
		Plugin.Log.LogInfo($"[MP] PlayerFarming_OnEnable_Prefix: hid mesh for slot {slot}");
	}
}
