using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MMTools;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
	private sealed class PlayerListScopeState
	{
		public int SavedPlayersCount;
		public List<PlayerFarming> HiddenPlayers;
	}

	static Patches()
	{
		_haloSpriteNames = new Dictionary<int, string> { { 2, "halo_p3.png" }, { 3, "halo_p4.png" } };
		// Index = slot. The Lamb's entry is never used as an offset.
		SpawnOffsets = new[] { Vector3.zero, new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, -1f, 0f) };
		_teleporterOffsets = new[] { new Vector3(-0.75f, 0f, 0f), new Vector3(0.75f, 0f, 0f), new Vector3(-0.75f, -0.75f, 0f), new Vector3(0.75f, -0.75f, 0f) };
		// 3x5 pixel digits for the floating marker of players 3 and 4: one row per entry, top row
		// first, bit 2 = left column.
		_digitBitmaps = new Dictionary<char, int[]>
		{
			{ '3', new[] { 7, 1, 7, 1, 7 } },
			{ '4', new[] { 5, 5, 7, 1, 1 } },
		};

		_playerControllerUntouchableTimerField = AccessTools.Field(typeof(PlayerController), "untouchableTimer");
		_playerControllerInvincibleTimerField = AccessTools.Field(typeof(PlayerController), "invincibleTimer");
		_playerControllerImmuneToProjectilesTimerField = AccessTools.Field(typeof(PlayerController), "immuneToProjectilesTimer");
		_playerControllerUntouchableTimerFlashField = AccessTools.Field(typeof(PlayerController), "untouchableTimerFlash");
		_teleporterStencilField = AccessTools.Field(typeof(Interaction_BaseTeleporter), "PlayerStencilRT");
		_clearRubbleButtonDownField = AccessTools.Field(typeof(Interaction_PlayerClearRubble), "buttonDown");
		_clearRubbleActivatingPlayersField = AccessTools.Field(typeof(Interaction_PlayerClearRubble), "activatingPlayers");
		_interactionPlayerFarmingField = AccessTools.Field(typeof(Interaction), "playerFarming");
		_dlcShrinePlayerAnimsSetField = AccessTools.Field(typeof(Interaction_DLCShrine), "playerAnimsSet");
		_templeAltarActivatedField = AccessTools.Field(typeof(Interaction_TempleAltar), "activated");
		_templeAltarActivatingField = AccessTools.Field(typeof(Interaction_TempleAltar), "activating");
		_templeAltarCoopPlayerFrozenField = AccessTools.Field(typeof(Interaction_TempleAltar), "coopPlayerFrozen");
		_templeAltarInteractedField = AccessTools.Field(typeof(Interaction_TempleAltar), "interacted");
		_templeAltarColliderField = AccessTools.Field(typeof(Interaction_TempleAltar), "Collider");
		_templeAltarForceRitualField = AccessTools.Field(typeof(Interaction_TempleAltar), "forceRitual");
		_twinPodiumField = AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "TwinPodium");
		_hudHeartsClearHealthEvents = AccessTools.Method(typeof(HUD_Hearts), "ClearHealthEvents", Type.EmptyTypes);
		_faithAmmoUpdateBar = AccessTools.Method(typeof(FaithAmmo), "UpdateBar", Type.EmptyTypes);
		_coopIndicatorAnimateOnDamagedField = AccessTools.Field(typeof(CoopIndicatorIcon), "animateOnDamaged");
	}

	/// <summary>
	/// The lowest goat slot (1..3) with no active player, no pending spawn and no pad of its own;
	/// 4 when all are taken.
	/// </summary>
	private static int GetNextAvailableCoopSlot()
	{
		for (int slot = 1; slot < 4; slot++)
		{
			if (FindActivePlayerBySlot(slot) == null && !_pendingSpawnSlots.Contains(slot) && !IsSlotReservedByController(slot))
				return slot;
		}
		return 4;
	}

	// In co-op an extra slot (2 or 3) whose Rewired player still holds a pad belongs to that pad: its
	// goat is spawning or will be respawned, and removals strip the pads of the slot they free. Slot 1
	// is never respawned, so a pad left there is moved on by the next spawn. Outside co-op pads sit
	// wherever Rewired put them.
	private static bool IsSlotReservedByController(int slot)
	{
		return CoopManager.CoopActive && slot >= 2 && slot < 4 && SlotHasJoystick(slot);
	}

	/// <summary>
	/// The knocked-out flag is set on a living player that nothing else shows as downed.
	/// </summary>
	private static bool IsFalseKnockedOutState(PlayerFarming player)
	{
		if (player == null) return false;
		try
		{
			if (!player.IsKnockedOut || player.health == null || player.health.CurrentHP <= 0f) return false;
		}
		catch { return false; }
		return !IsLikelyLegitDownedState(player);
	}

	private static void ClearFalseKnockedOutState(PlayerFarming player, string reason)
	{
		if (!IsFalseKnockedOutState(player)) return;
		player.IsKnockedOut = false;
		ForceReviveVisualState(player, reason);
		QueuePostReviveHardReset(player, reason);
		Plugin.Log.LogInfo($"[MP] Cleared false knocked-out flag for playerID={player.playerID} ({reason})");
	}

	private static void ClearFalseKnockedOutStatesForAll(string reason)
	{
		if (PlayerFarming.players == null) return;
		for (int i = 0; i < PlayerFarming.players.Count; i++)
		{
			PlayerFarming player = PlayerFarming.players[i];
			if (player != null && player.gameObject.activeInHierarchy) ClearFalseKnockedOutState(player, reason);
		}
	}

	/// <summary>
	/// A downed state on a living goat is always forced to Idle. Otherwise nothing is touched while a
	/// conversation or letterbox owns the players; a lock is released, and InActive (left over by a
	/// dungeon intro that only knows two players) is forced to Idle.
	/// </summary>
	private static void EnsureExtraSpawnStateUnlocked(PlayerFarming player, string reason)
	{
		if (player == null || player.isLamb || player.state == null) return;
		try
		{
			if (player.health == null || player.health.CurrentHP <= 0f) return;
			StateMachine.State st = player.state.CURRENT_STATE;
			bool forceIdle = ShouldForceIdleForSpawnUnlock(st);
			if (!forceIdle && (MMConversation.isPlaying || LetterBox.IsPlaying)) return;
			forceIdle |= st == StateMachine.State.InActive && IsDungeonContextLikely();
			if (!forceIdle && !player.state.LockStateChanges) return;

			player.state.LockStateChanges = false;
			if (forceIdle) player.state.CURRENT_STATE = StateMachine.State.Idle;
			Plugin.Log.LogInfo($"[MP] Unlocked spawn state for playerID={player.playerID} (was {st}, idle={forceIdle}) ({reason})");
		}
		catch { }
	}

	/// <summary>
	/// A lock the Lamb shares belongs to the game's own flow, so a locked P3/P4 is only released once
	/// the Lamb is free, or when it shows a stale downed presentation.
	/// </summary>
	private static void EnsureAllExtraPlayersUnlocked(string reason)
	{
		if (PlayerFarming.players == null) return;
		PlayerFarming lamb = PlayerFarming.Instance;
		bool leaderFree = lamb != null && lamb.state != null && !lamb.state.LockStateChanges && lamb.state.CURRENT_STATE != StateMachine.State.InActive;
		for (int i = 0; i < PlayerFarming.players.Count; i++)
		{
			PlayerFarming player = PlayerFarming.players[i];
			if (player == null || player.isLamb || player.playerID < 2 || !player.gameObject.activeInHierarchy) continue;
			if (leaderFree || IsLikelyStaleDownedPresentation(player)) EnsureExtraSpawnStateUnlocked(player, reason);
		}
	}

	/// <summary>
	/// Hides the revive prompt and restores normal Spine timing. A player at 0 HP keeps its prompt, so
	/// it can still be revived.
	/// </summary>
	private static void ForceReviveVisualState(PlayerFarming player, string reason)
	{
		if (player == null) return;
		try
		{
			if (player.health == null || player.health.CurrentHP <= 0f) return;
			var revive = player.GetComponent<Interaction_CoopRevive>();
			if (revive != null && revive.enabled) revive.enabled = false;
			if (player.Spine != null)
			{
				player.Spine.UseDeltaTime = true;
				player.Spine.timeScale = 1f;
			}
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"[MP] Revive visual reset failed for playerID={player.playerID} ({reason}): {e.Message}");
		}
	}

	private static void SnapSpawnedPlayerToAwakeIdle(PlayerFarming player, string reason)
	{
		if (player == null || player.state == null) return;
		try
		{
			player.IsKnockedOut = false;
			player.state.LockStateChanges = false;
			if (player.state.CURRENT_STATE != StateMachine.State.Idle) player.state.CURRENT_STATE = StateMachine.State.Idle;
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"[MP] Snap to idle failed for playerID={player.playerID} ({reason}): {e.Message}");
		}
	}

	/// <summary>
	/// Raises the health capacity (total and max HP, whichever exist as a float field or property) to
	/// at least target, so HP written next is not clamped. True when something was raised.
	/// </summary>
	private static bool TryRaiseHealthCapacity(Health health, float target)
	{
		if (health == null || !(target > 0f)) return false;
		CacheHealthReflection(health.GetType());
		bool raised = false;
		foreach (var (field, property) in new[] { (_healthTotalHpField, _healthTotalHpProperty), (_healthMaxHpField, _healthMaxHpProperty) })
		{
			try
			{
				object current = field != null ? field.GetValue(health) : property?.GetValue(health, null);
				if (current is float capacity && capacity < target)
					raised |= SetHealthMember(field, property, health, target);
			}
			catch { }
		}
		return raised;
	}

	// Health may be a subclass, so members are looked up again whenever the runtime type changes.
	private static void CacheHealthReflection(Type type)
	{
		if (type == null || type == _cachedHealthReflectionType) return;
		_cachedHealthReflectionType = type;
		_healthInvincibleField = AccessTools.Field(type, "invincible");
		_healthUntouchableField = AccessTools.Field(type, "untouchable");
		_healthIgnoreProjectilesField = AccessTools.Field(type, "IgnoreProjectiles");
		_healthIgnoreProjectilesProperty = AccessTools.Property(type, "IgnoreProjectiles");
		_healthMaxHpField = AccessTools.Field(type, "maxHP");
		_healthMaxHpProperty = AccessTools.Property(type, "MaxHP");
		_healthTotalHpField = AccessTools.Field(type, "totalHP");
		_healthTotalHpProperty = AccessTools.Property(type, "TotalHP");
		_healthClearAllStasisEffectsMethod = AccessTools.Method(type, "ClearAllStasisEffects", Type.EmptyTypes);
	}

	private static bool SetHealthMember(FieldInfo field, PropertyInfo property, Health health, object value)
	{
		try
		{
			if (field != null) field.SetValue(health, value);
			else if (property != null && property.CanWrite) property.SetValue(health, value, null);
			else return false;
			return true;
		}
		catch { return false; }
	}

	/// <summary>
	/// Waits until the slot's race guard (re-armed by later revives) has closed, so the game's own
	/// revive i-frames are over, then clears what a forced wake can leave behind.
	/// </summary>
	private static IEnumerator PostReviveHardResetRoutine(int slot, string reason)
	{
		try
		{
			yield return new WaitForSecondsRealtime(PostReviveRaceGuardPollInterval);
			while (_postReviveRaceGuardUntil.TryGetValue(slot, out float until) && Time.unscaledTime < until)
				yield return new WaitForSecondsRealtime(PostReviveRaceGuardPollInterval);
			ApplyPostReviveHardReset(FindActivePlayerBySlot(slot), reason);
		}
		finally
		{
			_postReviveHardResetSlots.Remove(slot);
		}
	}

	/// <summary>
	/// Stasis effects, invincible/untouchable/projectile immunity and the controller timers that
	/// would set them again are cleared, then the visuals and state are reset. A player who is down
	/// again is left alone.
	/// </summary>
	private static void ApplyPostReviveHardReset(PlayerFarming player, string reason)
	{
		if (player == null || player.health == null || player.health.CurrentHP <= 0f || IsLikelyLegitDownedState(player)) return;
		player.IsKnockedOut = false;

		Health health = player.health;
		CacheHealthReflection(health.GetType());
		try { _healthClearAllStasisEffectsMethod?.Invoke(health, null); } catch { }
		SetHealthMember(_healthInvincibleField, null, health, false);
		SetHealthMember(_healthUntouchableField, null, health, false);
		SetHealthMember(_healthIgnoreProjectilesField, _healthIgnoreProjectilesProperty, health, false);

		PlayerController controller = player.GetComponent<PlayerController>();
		if (controller != null)
		{
			foreach (FieldInfo timer in new[] { _playerControllerUntouchableTimerField, _playerControllerInvincibleTimerField,
				_playerControllerImmuneToProjectilesTimerField, _playerControllerUntouchableTimerFlashField })
			{
				try { timer?.SetValue(controller, 0f); } catch { }
			}
		}

		ForceReviveVisualState(player, reason);
		EnsureExtraSpawnStateUnlocked(player, reason);
		Plugin.Log.LogInfo($"[MP] Post-revive hard reset applied for playerID={player.playerID} ({reason})");
	}

	/// <summary>
	/// While a slot's guard is open, the game's revive flow may put the downed presentation back
	/// after our wake. It is undone again, at most every 0.5 s. Expired guards are dropped.
	/// </summary>
	private static void ProcessPostReviveRaceGuards(string reason)
	{
		if (_postReviveRaceGuardUntil.Count == 0) return;
		float now = Time.unscaledTime;
		foreach (int slot in new List<int>(_postReviveRaceGuardUntil.Keys))
		{
			if (now >= _postReviveRaceGuardUntil[slot])
			{
				_postReviveRaceGuardUntil.Remove(slot);
				_nextPostReviveForceApplyAt.Remove(slot);
				continue;
			}

			PlayerFarming player = FindActivePlayerBySlot(slot);
			if (player == null || !IsLikelyStaleDownedPresentation(player)) continue;
			if (_nextPostReviveForceApplyAt.TryGetValue(slot, out float next) && now < next) continue;
			_nextPostReviveForceApplyAt[slot] = now + 0.5f;

			string why = $"{reason}.RaceGuard(slot={slot})";
			ForceReviveVisualState(player, why);
			SnapSpawnedPlayerToAwakeIdle(player, why);
			Plugin.Log.LogInfo($"[MP] Post-revive race guard re-applied awake state for playerID={slot} ({reason})");
		}
	}

	/// <summary>
	/// Registers the HUD icon on the player's own hearts once it exists and colours it, then shows
	/// the slot number as a pixel digit beside the floating marker.
	/// </summary>
	private static void ApplyIndicator(PlayerFarming player, int slot)
	{
		if (player == null || slot < 0 || slot >= Plugin.IndicatorColors.Length) return;
		Color col = Plugin.IndicatorColors[slot];

		HUD_Hearts hearts = player.hudHearts;
		if (hearts != null && hearts.playerFarming == player)
		{
			if (hearts.coopIndicatorIcon == null)
				hearts.coopIndicatorIcon = hearts.GetComponentInChildren<CoopIndicatorIcon>(true);
			CoopIndicatorIcon icon = hearts.coopIndicatorIcon;
			if (icon != null && icon.GoatImage != null) icon.GoatImage.color = col;
			if (icon != null && icon.UserName != null) icon.UserName.text = (slot + 1).ToString();
		}

		if (player.CoopIndicatorGoat == null) return;
		Sprite digit = GetDigitSprite(slot);
		if (digit == null) return;

		if (!_cachedTextImages.TryGetValue(slot, out Image number) || number == null)
		{
			// Found by name first, so cleared caches don't stack a second number on the marker.
			const string numberName = "MP_SlotNumber";
			number = null;
			foreach (Image image in player.CoopIndicatorGoat.GetComponentsInChildren<Image>(true))
			{
				if (image.name == numberName) { number = image; break; }
			}
			if (number == null)
			{
				GameObject go = new GameObject(numberName, typeof(RectTransform));
				go.transform.SetParent(player.CoopIndicatorGoat.transform, false);
				number = go.AddComponent<Image>();
				number.rectTransform.sizeDelta = new Vector2(12f, 20f);
				number.transform.localPosition = new Vector3(28f, 0f, 0f);
			}
			_cachedTextImages[slot] = number;
		}
		if (number.sprite != digit) number.sprite = digit;
		number.color = col;
	}

	// White on clear, so the image colour tints it.
	private static Sprite GetDigitSprite(int slot)
	{
		if (_cachedSprites.TryGetValue(slot, out Sprite cached) && cached != null) return cached;
		if (!_digitBitmaps.TryGetValue((char)('1' + slot), out int[] rows)) return null;

		Texture2D tex = new Texture2D(3, rows.Length);
		tex.filterMode = FilterMode.Point;
		for (int y = 0; y < rows.Length; y++)
		{
			for (int x = 0; x < 3; x++)
				tex.SetPixel(x, rows.Length - 1 - y, new Color(1f, 1f, 1f, ((rows[y] >> (2 - x)) & 1) != 0 ? 1f : 0f));
		}
		tex.Apply();
		Sprite sprite = Sprite.Create(tex, new Rect(0, 0, 3, rows.Length), new Vector2(0.5f, 0.5f), 100f);
		_cachedSprites[slot] = sprite;
		return sprite;
	}

	/// <summary>
	/// The player's SpriteRenderer whose object name contains "halo". Whether it was found is logged
	/// once per slot.
	/// </summary>
	private static SpriteRenderer FindHaloSR(PlayerFarming player, int pid)
	{
		if (player == null) return null;
		if (_cachedHaloSR.TryGetValue(pid, out SpriteRenderer cached) && cached != null) return cached;

		SpriteRenderer found = null;
		foreach (SpriteRenderer sr in player.GetComponentsInChildren<SpriteRenderer>(true))
		{
			if (sr.name.IndexOf("halo", StringComparison.OrdinalIgnoreCase) >= 0) { found = sr; break; }
		}
		if (_haloLogged.Add(pid))
			Plugin.Log.LogInfo(found != null ? $"[MP] Halo renderer for slot {pid}: {found.name}" : $"[MP] No halo renderer on slot {pid}");
		if (found != null) _cachedHaloSR[pid] = found;
		return found;
	}

	/// <summary>
	/// A relative path is taken from the folder that holds the plugin DLL.
	/// </summary>
	private static Texture2D LoadPNG(string path)
	{
		if (!Path.IsPathRooted(path))
			path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), path);
		if (!File.Exists(path))
		{
			Plugin.Log.LogWarning("[MP] PNG not found: " + path);
			return null;
		}

		Texture2D tex = new Texture2D(2, 2);
		if (tex.LoadImage(File.ReadAllBytes(path))) return tex;
		Plugin.Log.LogWarning("[MP] PNG could not be decoded: " + path);
		return null;
	}
}
