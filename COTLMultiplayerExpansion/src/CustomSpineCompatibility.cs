/*
 * Gives players 3 and 4 (playerID 2 and 3) their own custom spine when the COTL_API and Custom
 * Spine Loader plugins are both loaded, instead of leaving them on the API's two-player globals.
 * Initialize resolves the API's statics by reflection and installs Harmony patches. Most patches
 * use a prefix to swap a shared value to the extra player's value and a finalizer to put it back:
 * SelectedSpine, the loader's P1 fleece index, a bleat override entry or a skin override entry.
 * Dropdown choices are resolved into a registry key and asset kept in parallel per-slot arrays,
 * and a coroutine re-runs PlayerFarming.Start to apply a changed choice. Every patch returns early
 * unless _active was set by a complete initialization.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using Lamb.UI;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// Adds safe Custom Spine selection controls for players 3 and 4.
    /// The controls expose only concrete COTL_API player-spine assets and
    /// preserve the normal COTLMP identity for the clean Goat default.
    internal static class CustomSpineCompatibility
    {
        /// <summary>
        /// Both GUIDs serve twice: Initialize checks them against the loaded plugin table, and the
        /// patches use them as Harmony before/after ordering targets.
        /// </summary>
        private const string ApiGuid = "io.github.xhayper.COTL_API";
        private const string LoaderGuid = "InfernoDragon0.cotl.CustomSpineLoader";
        /// <summary>
        /// These three sentinels are not registry keys. They head the dropdown options and
        /// ResolveSelection compares them by value to choose how a slot is resolved.
        /// </summary>
        private const string MatchPlayerOne = "Match Player 1";
        private const string MatchPlayerTwo = "Match Player 2";
        private const string CotlmpDefault = "COTLMP default goat";

        /// <summary>
        /// The host is used only to start ApplySelectionDelayed coroutines. While it is null,
        /// ScheduleApply does nothing.
        /// </summary>
        private static Plugin _host;
        private static Type _skinManagerType;
        /// <summary>
        /// SelectedSpine is the static the API reads while it builds a player. The route prefix
        /// overwrites it for the call's duration, and SelectedSpine2 is only read, never written.
        /// </summary>
        private static FieldInfo _selectedSpineField;
        private static FieldInfo _selectedSpineTwoField;
        /// <summary>
        /// This is the API's player-spine registry. Keys are selection strings such as
        /// "Default/Goat", and values are compared by reference against
        /// player.Spine.skeletonDataAsset.
        /// </summary>
        private static IDictionary _customPlayerSpines;
        private static MethodInfo _playerStartMethod;
        private static MethodInfo _apiPlayerStartPatchMethod;
        private static MethodInfo _apiPlayerSetSkinPatchMethod;
        /// <summary>
        /// HasCompletedStart reads StartComplete. When the field cannot be found, every player
        /// counts as started.
        /// </summary>
        private static FieldInfo _startCompleteField;
        private static FieldInfo _dropdownDisplayTypeField;
        private static FieldInfo _cultTweakerFleeceIndexP1Field;
        private static MethodInfo _refreshAnimationFromStateMethod;
        private static PropertyInfo _playerBleatOverrideProperty;
        private static PropertyInfo _playerSkinOverrideProperty;

        /// <summary>
        /// The per-slot arrays are indexed by playerID. Only indexes 2 and 3 are ever written, and
        /// 0 and 1 stay at their defaults.
        /// </summary>
        private static readonly string[] SlotChoices = new string[4];
        /// <summary>
        /// ResolvedSelections and ResolvedAssets are written together only by
        /// RefreshResolvedSelection, so index n of each describes the same resolution.
        /// </summary>
        private static readonly string[] ResolvedSelections = new string[4];
        private static readonly object[] ResolvedAssets = new object[4];
        private static readonly object[] SlotDropdowns = new object[4];
        /// <summary>
        /// This flag is true while a slot already has a pending ApplySelectionDelayed coroutine. It
        /// collapses repeated requests into one.
        /// </summary>
        private static readonly bool[] ApplyScheduled = new bool[4];
        /// <summary>
        /// The options always start with the three sentinels, followed by the sorted registry keys.
        /// Settings indexes are mapped back through this array, or through the dropdown's own
        /// Options.
        /// </summary>
        private static string[] _dropdownOptions = Array.Empty<string>();
        /// <summary>
        /// _active is set only after the registry is found, and cleared again if installing the
        /// patches throws. Every patch checks it first.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Each warning flag makes its matching log fire at most once per session.
        /// </summary>
        private static bool _routeWarningLogged;
        private static bool _settingsWarningLogged;
        private static bool _onEnableWarningLogged;
        private static bool _fleeceWarningLogged;
        private static bool _animationWarningLogged;
        private static bool _bleatWarningLogged;
        private static bool _skinIdentityWarningLogged;
        private static bool _hurtSkinWarningLogged;
        /// <summary>
        /// This once-only flag is kept per slot, for the info line logged after the first hurt-skin
        /// correction.
        /// </summary>
        private static readonly bool[] HurtSkinGuardLogged = new bool[4];

        /// <summary>
        /// Harmony passes this object from the route prefix to its finalizer. Changed separates
        /// "swapped from null" from "nothing swapped".
        /// </summary>
        private sealed class SelectionRouteState
        {
            public bool Changed;
            public string PreviousSelection;
        }

        /// <summary>
        /// PreviousIndex is only meaningful when Changed is true. The finalizer restores it only
        /// then.
        /// </summary>
        private sealed class CultTweakerFleeceState
        {
            public bool Changed;
            public int PreviousIndex;
        }

        /// <summary>
        /// The removed dictionary, key object and value are kept so the finalizer can reinsert
        /// exactly the same entry.
        /// </summary>
        private sealed class CotlApiBleatState
        {
            public IDictionary Overrides;
            public object Key;
            public object Value;
            public bool Removed;
        }

        /// <summary>
        /// Identity (Player, OriginalIsGoat) is captured whenever the player is an extra slot, even
        /// when no override entry is removed. Removed and its fields track the dictionary entry
        /// separately.
        /// </summary>
        private sealed class CotlApiPlayerSkinState
        {
            public PlayerFarming Player;
            public bool OriginalIsGoat;
            public bool CapturedIdentity;
            public IDictionary Overrides;
            public object Key;
            public object Value;
            public bool Removed;
        }

        /// <summary>
        /// Initialize has to run once, before any player starts. Each early return happens before
        /// any patch is installed, so with missing plugins or members the game runs unpatched by
        /// this class.
        /// </summary>
        internal static void Initialize(Plugin host, Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(ApiGuid) ||
                !Chainloader.PluginInfos.ContainsKey(LoaderGuid))
            {
                Plugin.Log.LogInfo("[MP][CustomSpine] Optional COTL_API/CustomSpineLoader integration inactive");
                return;
            }

            _host = host;
            _skinManagerType = AccessTools.TypeByName("COTL_API.CustomSkins.CustomSkinManager");
            if (_skinManagerType == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] Installed API layout is unsupported; compatibility disabled without changing normal COTLMP behavior");
                return;
            }
            // Only SelectedSpine, SelectedSpine2, CustomPlayerSpines and PlayerFarming.Start are
            // required. Every other lookup may be null, and that only disables the feature that
            // uses it.
            _selectedSpineField = AccessTools.Field(_skinManagerType, "SelectedSpine");
            _selectedSpineTwoField = AccessTools.Field(_skinManagerType, "SelectedSpine2");
            var customSpinesField = AccessTools.Field(_skinManagerType, "CustomPlayerSpines");
            _playerStartMethod = AccessTools.Method(typeof(PlayerFarming), "Start");
            _apiPlayerStartPatchMethod =
                AccessTools.Method(_skinManagerType, "PlayerFarming_Start");
            _apiPlayerSetSkinPatchMethod =
                AccessTools.Method(_skinManagerType, "PlayerFarming_SetSkin");
            _startCompleteField = AccessTools.Field(typeof(PlayerFarming), "StartComplete");
            _dropdownDisplayTypeField = AccessTools.Field(typeof(MMDropdown), "_displayType");
            var loaderType = AccessTools.TypeByName("CustomSpineLoader.SpineLoaderHelper.PlayerSpineLoader");
            _cultTweakerFleeceIndexP1Field =
                loaderType != null ? AccessTools.Field(loaderType, "currentFleeceIndexP1") : null;
            _refreshAnimationFromStateMethod =
                AccessTools.Method(typeof(SimpleSpineAnimator), "UpdateAnimFromState");
            _playerBleatOverrideProperty =
                AccessTools.Property(_skinManagerType, "PlayerBleatOverride");
            _playerSkinOverrideProperty =
                AccessTools.Property(_skinManagerType, "PlayerSkinOverride");
            if (_selectedSpineField == null || _selectedSpineTwoField == null ||
                customSpinesField == null || _playerStartMethod == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] Installed API layout is unsupported; compatibility disabled without changing normal COTLMP behavior");
                return;
            }
            // The registry is read once as a static field. Later registrations mutate this same
            // dictionary object, and AddPlayerSpine_Postfix re-reads it through this reference.
            _customPlayerSpines = customSpinesField.GetValue(null) as IDictionary;
            if (_customPlayerSpines == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] COTL_API player-spine registry was unavailable; compatibility disabled");
                return;
            }

            // These are the defaults (P3 follows P1, P4 follows P2). LoadSavedDropdownChoice may
            // replace them with saved values.
            SlotChoices[2] = MatchPlayerOne;
            SlotChoices[3] = MatchPlayerTwo;
            // _active is set before patching so that the catch below can clear it. Patches
            // installed before a failure then return early.
            _active = true;

            try
            {
                PatchPlayerLifecycle(harmony, _playerStartMethod);
                // Only the SetSkin(bool) overload is targeted. Route, fleece and skin patches all
                // share this MethodInfo, and all skip themselves when it is null.
                var playerSetSkinMethod = AccessTools.Method(
                    typeof(PlayerFarming),
                    nameof(PlayerFarming.SetSkin),
                    new[] { typeof(bool) });
                PatchPlayerLifecycle(harmony, playerSetSkinMethod);
                PatchCultTweakerFleeceCompatibility(harmony, playerSetSkinMethod);
                PatchCotlApiPlayerSkinCompatibility(harmony, playerSetSkinMethod);
                PatchCotlApiBleatCompatibility(harmony);
                // Priority Last and after ApiGuid make the animation refresh run only after the
                // API's own Start postfix has swapped the skeleton.
                harmony.Patch(_playerStartMethod,
                    postfix: new HarmonyMethod(
                        typeof(CustomSpineCompatibility),
                        nameof(PlayerStart_RefreshCustomAnimation_Postfix))
                    {
                        priority = Priority.Last,
                        after = new[] { ApiGuid }
                    });

                // The prefix takes over requests for slots 2 and 3. The postfix reacts to slots 0
                // and 1, whose changes must propagate to the matching extra players.
                var changeMethod = AccessTools.Method(_skinManagerType, "ChangeSelectedPlayerSpine");
                if (changeMethod != null)
                {
                    harmony.Patch(changeMethod,
                        prefix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(ChangeSelectedPlayerSpine_Prefix)),
                        postfix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(ChangeSelectedPlayerSpine_Postfix)));
                }

                // The postfix on AddPlayerSpine rebuilds the dropdown options and re-resolves
                // slots, so a spine registered after startup becomes selectable and resolvable.
                var addMethod = AccessTools.Method(_skinManagerType, "AddPlayerSpine");
                if (addMethod != null)
                {
                    harmony.Patch(addMethod,
                        postfix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(AddPlayerSpine_Postfix)));
                }

                // COTL_API's raw OnEnable prefix lets a player dictionary persist from an
                // earlier grass/sheep character and invokes PlayerFarming.SetSkin before
                // the full player hierarchy has Head/Spine. Keep COTLMP gameplay setup, but
                // never let the COTL_API HUD patch override Custom Spine Loader's target.
                var playerOnEnableMethod =
                    AccessTools.Method(_skinManagerType, "PlayerFarming_OnEnable");
                // ApiPlayerOnEnable_Prefix invokes the API's PlayerFarming_Start patch, so the
                // guard is installed only when that method was found too.
                if (playerOnEnableMethod != null && _apiPlayerStartPatchMethod != null)
                {
                    harmony.Patch(playerOnEnableMethod,
                        prefix: new HarmonyMethod(
                            typeof(CustomSpineCompatibility),
                            nameof(ApiPlayerOnEnable_Prefix)));
                    Plugin.Log.LogInfo("[MP][CustomSpine] Guarded COTL_API player OnEnable from premature full Start/HUD initialization");
                }

                var dropdownOpen = AccessTools.Method(typeof(MMDropdown), nameof(MMDropdown.Open));
                if (dropdownOpen != null && _dropdownDisplayTypeField != null)
                {
                    harmony.Patch(dropdownOpen,
                        prefix: new HarmonyMethod(typeof(CustomSpineCompatibility), nameof(CustomSpineDropdown_Open_Prefix)));
                }

                // The dropdowns are created (and saved choices loaded) before the resolution, so
                // slots 2 and 3 resolve against their saved choices.
                CreateSettingsDropdowns();
                RefreshResolvedSelection(2);
                RefreshResolvedSelection(3);
                Plugin.Log.LogInfo("[MP][CustomSpine] P3/P4 full-spine compatibility enabled (P3 matches P1, P4 matches P2 by default)");
            }
            catch (Exception exception)
            {
                _active = false;
                Plugin.Log.LogWarning($"[MP][CustomSpine] Compatibility initialization failed safely: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// The prefix replaces the API's OnEnable patch for extra players. __0 is the player, and
        /// returning false skips the API method while __result reports true. A player that has
        /// started runs the API's Start logic inside a route window, then gets its animation
        /// refreshed.
        /// </summary>
        private static bool ApiPlayerOnEnable_Prefix(PlayerFarming __0, ref bool __result)
        {
            if (!_active || __0 == null)
            {
                return true;
            }

            // COTL_API expects an immediate bool, but the game can enable a freshly
            // instantiated player before its full Start has completed. Allow that
            // activation, but defer API/HUD patching until Start has finished.
            __result = true;
            // A player that has not finished Start is allowed to enable with nothing else done.
            // Its later Start runs the route patches and rebuilds the spine then.
            if (!HasCompletedStart(__0))
            {
                return false;
            }

            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 0 ||
                PlayerFarming.Instance == null)
            {
                return false;
            }

            SelectionRouteState state;
            // SelectedSpine must be swapped before the API code is invoked. The finally block
            // restores it even when the invoke throws.
            PlayerSpineRoute_Prefix(__0, out state);
            try
            {
                _apiPlayerStartPatchMethod.Invoke(null, new object[] { __0 });
                RefreshCustomSpineAnimation(__0, "OnEnable");
            }
            catch (Exception exception)
            {
                if (!_onEnableWarningLogged)
                {
                    _onEnableWarningLogged = true;
                    Plugin.Log.LogWarning($"[MP][CustomSpine] Safe OnEnable spine refresh failed; the next normal player Start/SetSkin will retry: {exception.GetBaseException().Message}");
                }
            }
            finally
            {
                // The finalizer is called by hand with a null exception. Its return value is not
                // needed here.
                PlayerSpineRoute_Finalizer(null, state);
            }

            return false;
        }

        /// <summary>
        /// PatchPlayerLifecycle gives the target a route window. The prefix runs first and before
        /// the API's patches, so they read the extra player's SelectedSpine. The finalizer runs
        /// last and after them, and Harmony finalizers run even when the method throws, so the
        /// global is always restored.
        /// </summary>
        private static void PatchPlayerLifecycle(Harmony harmony, MethodInfo target)
        {
            if (target == null)
            {
                return;
            }

            var prefix = new HarmonyMethod(typeof(CustomSpineCompatibility),
                nameof(PlayerSpineRoute_Prefix))
            {
                priority = Priority.First,
                before = new[] { ApiGuid }
            };
            var finalizer = new HarmonyMethod(typeof(CustomSpineCompatibility),
                nameof(PlayerSpineRoute_Finalizer))
            {
                priority = Priority.Last,
                after = new[] { ApiGuid }
            };
            harmony.Patch(target, prefix: prefix, finalizer: finalizer);
        }

        /// <summary>
        /// While an extra player's SetSkin runs, this patch sets the loader's currentFleeceIndexP1
        /// to -1 and restores it afterwards. The prefix goes before the loader's patches and the
        /// finalizer after them. When the SetSkin target or the field is missing, nothing is
        /// installed.
        /// </summary>
        private static void PatchCultTweakerFleeceCompatibility(Harmony harmony, MethodInfo target)
        {
            if (target == null || _cultTweakerFleeceIndexP1Field == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] CultTweaker fleece compatibility unavailable; P3/P4 fleece isolation was not installed");
                return;
            }

            var prefix = new HarmonyMethod(typeof(CultTweakerFleecePatch), nameof(CultTweakerFleecePatch.Prefix))
            {
                priority = 900,
                before = new[] { LoaderGuid }
            };
            var finalizer = new HarmonyMethod(typeof(CultTweakerFleecePatch), nameof(CultTweakerFleecePatch.Finalizer))
            {
                priority = Priority.Last,
                after = new[] { LoaderGuid }
            };
            harmony.Patch(target, prefix: prefix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP][CustomSpine] Isolated P3/P4 from CultTweaker's two-player fleece override");
        }

        // COTL_API broadcasts its bleat replacement to every dictionary in
        // PlayerBleatOverride. A P3 Lamb entry therefore corrupts P1's Lamb fwamp.
        // Keep any extra keys intact (including BHH_) and remove only the target
        // player's selected keys for the duration of the original BleatRoutine.
        private static void PatchCotlApiBleatCompatibility(Harmony harmony)
        {
            // The patch target is the MoveNext of BleatRoutine's iterator, so the prefix and
            // finalizer wrap every step of the coroutine rather than the whole bleat.
            var target = Patches.FindNestedMoveNext(typeof(PlayerFarming), "BleatRoutine");
            if (target == null || _playerBleatOverrideProperty == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] COTL_API bleat compatibility unavailable; P3/P4 bleat routing was not installed");
                return;
            }

            var prefix = new HarmonyMethod(typeof(CotlApiExtraPlayerBleatPatch),
                nameof(CotlApiExtraPlayerBleatPatch.Prefix))
            {
                priority = 900,
                before = new[] { ApiGuid }
            };
            var finalizer = new HarmonyMethod(typeof(CotlApiExtraPlayerBleatPatch),
                nameof(CotlApiExtraPlayerBleatPatch.Finalizer))
            {
                priority = Priority.Last,
                after = new[] { ApiGuid }
            };
            harmony.Patch(target, prefix: prefix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP][CustomSpine] Routed P3/P4 bleats to their own player instances");
        }

        // COTL_API's PlayerFarming_SetSkin postfix decides Lamb/Goat behavior from
        // the shared libraryPlayer and then replaces the Spine. P3/P4 use separate
        // player instances, so isolate the entire state window: identity, routed
        // visual replacement, UpdateSpine, and hurt cosmetics. Never mutate
        // PlayerFarming.Instance or any PlayerStats state.
        private static void PatchCotlApiPlayerSkinCompatibility(Harmony harmony, MethodInfo target)
        {
            if (target == null || _apiPlayerSetSkinPatchMethod == null)
            {
                Plugin.Log.LogWarning("[MP][CustomSpine] COTL_API player-skin compatibility unavailable; P3/P4 skin identity guards were not installed");
                return;
            }

            // Priority 850 places this prefix after the route prefix (First) and the fleece prefix
            // (900). The postfix comes after both plugins so the hurt correction sees their final
            // skin. The finalizer restores the removed override entry and IsGoat.
            var prefix = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch),
                nameof(CotlApiExtraPlayerSkinPatch.Prefix))
            {
                priority = 850,
                before = new[] { ApiGuid }
            };
            var postfix = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch),
                nameof(CotlApiExtraPlayerSkinPatch.Postfix))
            {
                priority = Priority.Last,
                after = new[] { ApiGuid, LoaderGuid }
            };
            var finalizer = new HarmonyMethod(typeof(CotlApiExtraPlayerSkinPatch),
                nameof(CotlApiExtraPlayerSkinPatch.Finalizer))
            {
                priority = Priority.Last,
                after = new[] { ApiGuid }
            };
            harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
            Plugin.Log.LogInfo("[MP][CustomSpine] Isolated P3/P4 skin, hurt, and player-type state from COTL_API's two-player globals");
        }

        // This postfix deliberately does not modify a player stat; it simply asks
        // the physical SimpleSpineAnimator to rebuild its `currentAnim` from that
        // player's own SpineState/HasWeapon fields.
        private static void PlayerStart_RefreshCustomAnimation_Postfix(PlayerFarming __instance)
        {
            RefreshCustomSpineAnimation(__instance, "Start");
        }

        // Refreshes only a routed P3/P4 instance already using its matched
        // custom skeleton. The native Start path remains the source of truth. No
        // astreal/ram/weapon animation is synthesized; normal forms use
        // IDLE/MOVE/SITTING/etc. plus the native Spawn track/setup pose.
        private static void RefreshCustomSpineAnimation(
            PlayerFarming player, string source, bool logSuccess = true)
        {
            if (!_active || player == null || player.playerID < 2 || player.playerID >= 4 ||
                !ShouldPreserveCustomSpineColor(player) ||
                _refreshAnimationFromStateMethod == null)
            {
                return;
            }

            try
            {
                var animator = player.simpleSpineAnimator;
                if (animator == null)
                {
                    // When the cached animator is missing it is looked up among the children and
                    // stored back on the player, so later calls reuse it.
                    animator = player.GetComponentInChildren<SimpleSpineAnimator>();
                    player.simpleSpineAnimator = animator;
                }
                if (animator == null)
                {
                    return;
                }

                // UpdateAnimFromState is invoked with no arguments. It rebuilds the animator's
                // current animation from the player's own state, as the comment on the Start
                // postfix describes.
                _refreshAnimationFromStateMethod.Invoke(animator, null);

                // Apply the setup/spawn pose immediately rather than waiting for
                // the character's first idle frame.
                if (player.Spine != null && player.Spine.AnimationState != null &&
                    player.Spine.skeleton != null)
                {
                    player.Spine.AnimationState.Apply(player.Spine.skeleton, true);
                    player.Spine.Update(0f, false);
                }

                // The hurt-skin path passes false, because it can run on every SetSkin and would
                // flood the log.
                if (logSuccess)
                {
                    Plugin.Log.LogInfo(
                        $"[MP][CustomSpine] Refreshed player {player.playerID + 1} animation after spine rebuild ({source})");
                }
            }
            catch (Exception exception)
            {
                if (!_animationWarningLogged)
                {
                    _animationWarningLogged = true;
                    Plugin.Log.LogWarning($"[MP][CustomSpine] Animation refresh failed safely: {exception.GetBaseException().Message}");
                }
            }
        }

        /// <summary>
        /// Each Log*Warning helper reports only the first failure of its kind, and later ones are
        /// swallowed. The patches call them so that a reflection failure never propagates into game
        /// code.
        /// </summary>
        private static void LogFleeceWarning(Exception exception)
        {
            if (!_fleeceWarningLogged)
            {
                _fleeceWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] CultTweaker fleece isolation failed safely: {exception.GetBaseException().Message}");
            }
        }

        private static void LogBleatWarning(Exception exception)
        {
            if (!_bleatWarningLogged)
            {
                _bleatWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] Extra-player bleat routing failed safely: {exception.GetBaseException().Message}");
            }
        }

        private static void LogSkinIdentityWarning(Exception exception)
        {
            if (!_skinIdentityWarningLogged)
            {
                _skinIdentityWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] Extra-player skin identity isolation failed safely: {exception.GetBaseException().Message}");
            }
        }

        private static void LogHurtSkinWarning(Exception exception)
        {
            if (!_hurtSkinWarningLogged)
            {
                _hurtSkinWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] Extra-player hurt-skin correction failed safely: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// The search compares each key's ToString case-insensitively, so it works whatever type
        /// the keys are. It returns the dictionary's own key object (the first match in enumeration
        /// order) so it can be removed and reinserted, or null when nothing matches.
        /// </summary>
        private static object FindDictionaryKey(IDictionary dictionary, string name)
        {
            foreach (var rawKey in dictionary.Keys)
            {
                if (rawKey != null &&
                    string.Equals(rawKey.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return rawKey;
                }
            }
            return null;
        }

        /// <summary>
        /// Hurt level comes from HP plus black, blue and spirit hearts. With a total other than 2:
        /// a sum of 1 gives 2, a sum of 2 gives 1, and 3 gives 0. With PLAYER_TOTAL_HEALTH at 2, a
        /// sum of 1 gives 1 and level 2 is never reached. A null player or health gives 0.
        /// </summary>
        private static int GetCustomHurtLevel(PlayerFarming player)
        {
            if (player == null || player.health == null)
            {
                return 0;
            }
            float hp = player.health.HP + player.health.BlackHearts +
                player.health.BlueHearts + player.health.SpiritHearts;
            bool oneHpOrigin = Mathf.Approximately(player.health.PLAYER_TOTAL_HEALTH, 2f);
            if (hp <= 1f && !oneHpOrigin)
            {
                return 2;
            }
            if ((hp <= 2f && !oneHpOrigin) || (hp <= 1f && oneHpOrigin))
            {
                return 1;
            }
            return 0;
        }

        private static string GetSelectionSkinName(string selection)
        {
            if (string.IsNullOrEmpty(selection))
            {
                return string.Empty;
            }
            // The split keeps at most two parts: "Default/Goat" gives "Goat", "A/B/C" gives "B/C",
            // and a name with no slash is returned whole.
            var parts = selection.Split(new[] { '/' }, 2);
            return parts.Length == 2 ? parts[1] : selection;
        }

        /// <summary>
        /// The CotlApiExtraPlayerSkinPatch postfix uses this test and applies no extra hurt
        /// correction to Lamb or Goat skins.
        /// </summary>
        private static bool IsVanillaHurtCompatibleSkin(string skinName)
        {
            return string.Equals(skinName, "Lamb", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(skinName, "Goat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Three naming patterns are tried in order. For skin "Wolf" at level 2 they are
        /// "Wolf_Hurt2", then "WolfHurt2", then "Wolf/Hurt2". The first skin found in the skeleton
        /// data is merged into the generated skin, and nothing changes when none exists.
        /// </summary>
        private static void ApplyMatchingHurtSkin(
            PlayerFarming player, Spine.Skin playerSkin, string skinName, int hurtLevel)
        {
            if (player.Spine == null || player.Spine.skeleton == null || playerSkin == null)
            {
                return;
            }

            var skeleton = player.Spine.skeleton;
            var data = skeleton.Data;
            if (data == null)
            {
                return;
            }

            string suffix = "Hurt" + hurtLevel;
            string[] candidates =
            {
                skinName + "_" + suffix,
                skinName + suffix,
                skinName + "/" + suffix
            };
            Spine.Skin hurtSkin = null;
            foreach (var candidate in candidates)
            {
                hurtSkin = data.FindSkin(candidate);
                if (hurtSkin != null)
                {
                    break;
                }
            }
            if (hurtSkin != null)
            {
                playerSkin.AddSkin(hurtSkin);
                // Reassign the same generated skin after adding its own named hurt
                // variant so the skeleton shows it right away.
                skeleton.SetSkin(playerSkin);
                // Resetting to the setup pose applies the merged skin's attachments to the slots
                // immediately.
                skeleton.SetToSetupPose();
            }
        }

        /// <summary>
        /// The prefix always creates a state, so the finalizer never sees null. The selection is
        /// re-resolved on every call, so a slot matching P1 or P2 follows their current
        /// SelectedSpine values. SelectedSpine is written only when it differs: with P1 on "A/B"
        /// and P3 matching P1, nothing is swapped.
        /// </summary>
        private static void PlayerSpineRoute_Prefix(
            PlayerFarming __instance, out SelectionRouteState __state)
        {
            __state = new SelectionRouteState();
            if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= 4)
            {
                return;
            }

            try
            {
                var selection = RefreshResolvedSelection(__instance.playerID);
                var current = _selectedSpineField.GetValue(null) as string;
                if (current != selection)
                {
                    __state.PreviousSelection = current;
                    // An unresolved slot writes the empty string here. ResolveInheritedSelection's
                    // comment notes this is the value the API uses for its stock default.
                    _selectedSpineField.SetValue(null, selection ?? string.Empty);
                    __state.Changed = true;
                }
            }
            catch (Exception exception)
            {
                LogRouteWarning(exception);
            }
        }

        /// <summary>
        /// The finalizer returns __exception unchanged, so any exception from the original call or
        /// other patches still propagates after the restore.
        /// </summary>
        private static Exception PlayerSpineRoute_Finalizer(
            Exception __exception, SelectionRouteState __state)
        {
            if (__state != null && __state.Changed)
            {
                try
                {
                    _selectedSpineField.SetValue(null, __state.PreviousSelection ?? string.Empty);
                }
                catch (Exception exception)
                {
                    LogRouteWarning(exception);
                }
            }
            return __exception;
        }

        /// <summary>
        /// __0 is the selection and __1 the player index. For slots 2 and 3 the API method is
        /// always skipped. Only a registered key is accepted here, because the sentinels are not
        /// registry keys, and it also updates the dropdown. Slots 0 and 1 pass through unchanged.
        /// </summary>
        public static bool ChangeSelectedPlayerSpine_Prefix(string __0, int __1)
        {
            if (!_active || __1 < 2 || __1 >= 4)
            {
                return true;
            }

            if (IsRegisteredSelection(__0))
            {
                SetSlotChoice(__1, __0, true);
            }
            else
            {
                Plugin.Log.LogWarning($"[MP][CustomSpine] Ignored unavailable spine '{__0}' for player {__1 + 1}");
            }
            return false;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, but it acts only
        /// for indexes 0 and 1. The extra slots were already handled by SetSlotChoice.
        /// </summary>
        public static void ChangeSelectedPlayerSpine_Postfix(int __1)
        {
            if (!_active)
            {
                return;
            }
            if (__1 == 0)
            {
                // P1 changed. Refresh every extra player that matches it.
                ScheduleMatchingPlayers(MatchPlayerOne);
            }
            else if (__1 == 1)
            {
                ScheduleMatchingPlayers(MatchPlayerTwo);
            }
        }

        /// <summary>
        /// A new registration can make a previously unresolved choice resolvable, so both slots are
        /// re-resolved after the options are rebuilt.
        /// </summary>
        public static void AddPlayerSpine_Postfix()
        {
            if (!_active)
            {
                return;
            }
            RefreshDropdownOptions();
            RefreshResolvedSelection(2);
            RefreshResolvedSelection(3);
        }

        private static void CustomSpineDropdown_Open_Prefix(MMDropdown __instance)
        {
            if (!_active || __instance == null || _dropdownDisplayTypeField == null)
            {
                return;
            }

            // The walk goes up through the parents looking for the labels that
            // CreateSettingsDropdowns gives the P3/P4 dropdowns. Other dropdowns keep their
            // display type.
            for (var transform = __instance.transform; transform != null; transform = transform.parent)
            {
                var name = transform.gameObject.name;
                if (name == "Player 3 custom spine" || name == "Player 4 custom spine")
                {
                    // The P3/P4 settings use a value display.
                    _dropdownDisplayTypeField.SetValue(
                        __instance, MMDropdown.Display.ValueDisplay);
                    return;
                }
            }
        }

        /// <summary>
        /// The result is true only for slots 2 and 3 that are not on the explicit COTLMP default,
        /// have a non-empty resolved selection, and whose live skeletonDataAsset is the very object
        /// resolved for that slot. Because one side is typed object, the comparison is by
        /// reference.
        /// </summary>
        internal static bool ShouldPreserveCustomSpineColor(PlayerFarming player)
        {
            if (!_active || player == null || player.playerID < 2 || player.playerID >= 4 ||
                SlotChoices[player.playerID] == CotlmpDefault || player.Spine == null)
            {
                return false;
            }
            var asset = ResolvedAssets[player.playerID];
            return asset != null && !string.IsNullOrEmpty(ResolvedSelections[player.playerID]) &&
                   player.Spine.skeletonDataAsset == asset;
        }

        private static void CreateSettingsDropdowns()
        {
            // The options are built first because CreateDropdown passes the current
            // _dropdownOptions array to the settings API.
            RefreshDropdownOptions();
            var settingsType = AccessTools.TypeByName("COTL_API.CustomSettings.CustomSettingsManager");
            var addMethod = settingsType != null
                ? AccessTools.Method(settingsType, "AddSavedDropdown")
                : null;
            if (addMethod == null)
            {
                // Without the settings API the slots keep the sentinel defaults from Initialize,
                // and SlotDropdowns stays null.
                LogSettingsWarning("COTL_API settings API was not found; using automatic P3/P4 matching");
                return;
            }

            SlotDropdowns[2] = CreateDropdown(addMethod, 2, "Player 3 custom spine", MatchPlayerOne);
            SlotDropdowns[3] = CreateDropdown(addMethod, 3, "Player 4 custom spine", MatchPlayerTwo);
            LoadSavedDropdownChoice(2, MatchPlayerOne);
            LoadSavedDropdownChoice(3, MatchPlayerTwo);
        }

        /// <summary>
        /// The arguments are passed positionally to AddSavedDropdown. The returned object is kept
        /// untyped and reached later only through its reflected Value and Options properties, and
        /// null is returned on failure. Each callback captures its own slot number.
        /// </summary>
        private static object CreateDropdown(
            MethodInfo addSavedDropdown, int slot, string label, string defaultValue)
        {
            try
            {
                Action<int> onChanged = index => OnDropdownChanged(slot, index);
                return addSavedDropdown.Invoke(null,
                    new object[] { "COTL Multiplayer", "com.cotlmp.multiplayerexpansion", label, defaultValue, _dropdownOptions, onChanged });
            }
            catch (Exception exception)
            {
                LogSettingsWarning($"Could not create P3/P4 spine settings: {exception.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>
        /// A saved value that is no longer available (for example a key that is not registered this
        /// session) is replaced by the fallback and written back. A dropdown without a Value
        /// property yields null, which also falls back.
        /// </summary>
        private static void LoadSavedDropdownChoice(int slot, string fallback)
        {
            var dropdown = SlotDropdowns[slot];
            if (dropdown == null)
            {
                SlotChoices[slot] = fallback;
                return;
            }

            var valueProperty = AccessTools.Property(dropdown.GetType(), "Value");
            var saved = valueProperty?.GetValue(dropdown, null) as string;
            if (!IsChoiceAvailable(saved))
            {
                saved = fallback;
                valueProperty?.SetValue(dropdown, saved, null);
            }
            SlotChoices[slot] = saved;
        }

        private static void OnDropdownChanged(int slot, int index)
        {
            // The index is mapped through the dropdown's own Options first, since indexes shift
            // when new registrations are inserted into the sorted list. An index out of range is
            // ignored.
            var options = GetDropdownOptions(SlotDropdowns[slot]) ?? _dropdownOptions;
            if (index >= 0 && index < options.Length)
            {
                // updateDropdown is false here because the dropdown already shows the value the
                // user picked.
                SetSlotChoice(slot, options[index], false);
            }
        }

        /// <summary>
        /// A slot outside 2 and 3, or a choice that is neither a sentinel nor registered, is
        /// ignored. The resolution is refreshed before the apply is scheduled, so the coroutine
        /// uses the new asset.
        /// </summary>
        private static void SetSlotChoice(int slot, string choice, bool updateDropdown)
        {
            if (slot < 2 || slot >= 4 || !IsChoiceAvailable(choice))
            {
                return;
            }
            SlotChoices[slot] = choice;
            RefreshResolvedSelection(slot);
            if (updateDropdown)
            {
                SetDropdownValue(SlotDropdowns[slot], choice);
            }
            ScheduleApply(slot);
            Plugin.Log.LogInfo($"[MP][CustomSpine] Player {slot + 1} selection set to '{choice}'");
        }

        /// <summary>
        /// Only slots whose choice is exactly the given sentinel are refreshed. A slot with an
        /// explicit spine or the default goat is left alone.
        /// </summary>
        private static void ScheduleMatchingPlayers(string matchChoice)
        {
            for (int slot = 2; slot < 4; slot++)
            {
                if (SlotChoices[slot] == matchChoice)
                {
                    RefreshResolvedSelection(slot);
                    ScheduleApply(slot);
                }
            }
        }

        /// <summary>
        /// Further requests for a slot that already has a pending coroutine are dropped. The
        /// pending coroutine reads the latest resolution when it runs, so the last change still
        /// takes effect.
        /// </summary>
        private static void ScheduleApply(int slot)
        {
            if (_host == null || ApplyScheduled[slot])
            {
                return;
            }
            ApplyScheduled[slot] = true;
            _host.StartCoroutine(ApplySelectionDelayed(slot));
        }

        /// <summary>
        /// The coroutine waits one frame, then up to 30 more frames for StartComplete, re-finding
        /// the player each frame. With no player the loop ends at once. Re-running Start goes
        /// through the route patches, which swap in this slot's selection.
        /// </summary>
        private static IEnumerator ApplySelectionDelayed(int slot)
        {
            yield return null;
            var player = FindPlayer(slot);
            for (int attempt = 0; attempt < 30 && player != null && !HasCompletedStart(player); attempt++)
            {
                yield return null;
                player = FindPlayer(slot);
            }
            // The flag is cleared before Start runs, so a change made during the rebuild schedules
            // a fresh apply instead of being lost.
            ApplyScheduled[slot] = false;
            if (player == null || !HasCompletedStart(player))
            {
                // A player that is absent or never completes Start is skipped. Its next spawn or
                // enable goes through the patched Start and picks up the selection then.
                yield break;
            }
            try
            {
                _playerStartMethod.Invoke(player, null);
                Plugin.Log.LogInfo($"[MP][CustomSpine] Applied full spine selection to player {slot + 1}");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"[MP][CustomSpine] Live player {slot + 1} spine refresh deferred until its next spawn/enable: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Returns the first non-null entry in PlayerFarming.players whose playerID equals the
        /// slot, or null.
        /// </summary>
        private static PlayerFarming FindPlayer(int slot)
        {
            if (PlayerFarming.players == null)
            {
                return null;
            }
            foreach (var player in PlayerFarming.players)
            {
                if (player != null && player.playerID == slot)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// When the field is missing every player counts as started. A value that is not a bool
        /// counts as not started.
        /// </summary>
        private static bool HasCompletedStart(PlayerFarming player)
        {
            if (_startCompleteField == null)
            {
                return true;
            }
            object value = _startCompleteField.GetValue(player);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// The resolved selection and its asset are updated as a pair. The asset is null whenever
        /// the selection is empty or not registered.
        /// </summary>
        private static string RefreshResolvedSelection(int slot)
        {
            var selection = ResolveSelection(slot);
            ResolvedSelections[slot] = selection;
            ResolvedAssets[slot] = GetRegisteredAsset(selection);
            return selection;
        }

        /// <summary>
        /// The sentinels are checked first, then a registered explicit key. Any other value falls
        /// back by slot: a saved "Old/Skin" that is no longer registered makes slot 2 follow
        /// SelectedSpine and slot 3 follow SelectedSpine2.
        /// </summary>
        private static string ResolveSelection(int slot)
        {
            var choice = SlotChoices[slot];
            if (choice == MatchPlayerOne)
            {
                return ResolveInheritedSelection(_selectedSpineField);
            }
            if (choice == MatchPlayerTwo)
            {
                return ResolveInheritedSelection(_selectedSpineTwoField);
            }
            if (choice == CotlmpDefault)
            {
                return ResolveDefaultGoat();
            }
            if (IsRegisteredSelection(choice))
            {
                return choice;
            }

            // Defensive migration/default behavior for older settings or any
            // future value outside the supported controls: bind P3 to P1 and P4 to P2.
            return ResolveInheritedSelection(slot == 2 ? _selectedSpineField : _selectedSpineTwoField);
        }

        /// <summary>
        /// A null field, or a value that is empty or unregistered, resolves to the empty string.
        /// </summary>
        private static string ResolveInheritedSelection(FieldInfo field)
        {
            string value = field?.GetValue(null) as string;
            // COTL_API publishes the empty string for its stock default goat.
            // P3/P4 should not match that value: COTLMP P1/P2 own the clean
            // default path; P3/P4 can still choose COTLMP default goat explicitly.
            return IsRegisteredSelection(value) ? value : string.Empty;
        }

        private static string ResolveDefaultGoat()
        {
            // CustomSpineLoader registers the vanilla goat like every exposed default.
            // Requiring that exact concrete asset keeps the menu and live state in
            // agreement while still making the explicit default selectable.
            return IsRegisteredSelection("Default/Goat") ? "Default/Goat" : string.Empty;
        }

        /// <summary>
        /// This defines the set of values the settings and SetSlotChoice accept: the three
        /// sentinels plus any registered key.
        /// </summary>
        private static bool IsChoiceAvailable(string choice)
        {
            return choice == MatchPlayerOne || choice == MatchPlayerTwo ||
                   choice == CotlmpDefault || IsRegisteredSelection(choice);
        }

        private static bool IsRegisteredSelection(string selection)
        {
            return !string.IsNullOrEmpty(selection) && GetRegisteredAsset(selection) != null;
        }

        /// <summary>
        /// The lookup uses the registry's own key comparison through Contains. An empty selection
        /// or a missing registry gives null.
        /// </summary>
        private static object GetRegisteredAsset(string selection)
        {
            if (_customPlayerSpines == null || string.IsNullOrEmpty(selection) ||
                !_customPlayerSpines.Contains(selection))
            {
                return null;
            }
            return _customPlayerSpines[selection];
        }

        /// <summary>
        /// Registry entries with empty keys, null values or the "Placeholder/" prefix are excluded.
        /// The rest are de-duplicated and sorted case-insensitively after the sentinels, so keys
        /// "b/X", "A/Y" and "Placeholder/Z" give the three sentinels, then "A/Y", then "b/X". Both
        /// dropdowns receive the new array.
        /// </summary>
        private static void RefreshDropdownOptions()
        {
            var options = new List<string> { MatchPlayerOne, MatchPlayerTwo, CotlmpDefault };
            if (_customPlayerSpines != null)
            {
                var concrete = new List<string>();
                foreach (DictionaryEntry entry in _customPlayerSpines)
                {
                    if (entry.Key is string key && !string.IsNullOrEmpty(key) &&
                        entry.Value != null && !key.StartsWith("Placeholder/", StringComparison.Ordinal))
                    {
                        concrete.Add(key);
                    }
                }
                options.AddRange(concrete.Distinct().OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            }
            _dropdownOptions = options.ToArray();
            SetDropdownOptions(SlotDropdowns[2], _dropdownOptions);
            SetDropdownOptions(SlotDropdowns[3], _dropdownOptions);
        }

        /// <summary>
        /// Options and Value are reached by property name. A dropdown without them, or a null
        /// dropdown, is a no-op for setters and null for the getter.
        /// </summary>
        private static string[] GetDropdownOptions(object dropdown)
        {
            if (dropdown == null)
            {
                return null;
            }
            var property = AccessTools.Property(dropdown.GetType(), "Options");
            return property?.GetValue(dropdown, null) as string[];
        }

        private static void SetDropdownOptions(object dropdown, string[] options)
        {
            if (dropdown != null)
            {
                AccessTools.Property(dropdown.GetType(), "Options")?.SetValue(dropdown, options, null);
            }
        }

        private static void SetDropdownValue(object dropdown, string value)
        {
            if (dropdown != null)
            {
                AccessTools.Property(dropdown.GetType(), "Value")?.SetValue(dropdown, value, null);
            }
        }

        private static void LogRouteWarning(Exception exception)
        {
            if (!_routeWarningLogged)
            {
                _routeWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] Selection routing failed safely; current player will use its normal appearance: {exception.GetBaseException().Message}");
            }
        }

        private static void LogSettingsWarning(string message)
        {
            if (!_settingsWarningLogged)
            {
                _settingsWarningLogged = true;
                Plugin.Log.LogWarning($"[MP][CustomSpine] {message}");
            }
        }

        private static class CultTweakerFleecePatch
        {
            /// <summary>
            /// The prefix records the loader's current P1 fleece index for an extra player. When it
            /// is an int other than -1, it writes -1 and marks the state changed. A non-int value,
            /// or -1 already, leaves nothing to restore.
            /// </summary>
            public static void Prefix(PlayerFarming __instance, out CultTweakerFleeceState __state)
            {
                __state = new CultTweakerFleeceState();
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= 4 ||
                    _cultTweakerFleeceIndexP1Field == null)
                {
                    return;
                }

                try
                {
                    var value = _cultTweakerFleeceIndexP1Field.GetValue(null);
                    if (value is int previousIndex)
                    {
                        __state.PreviousIndex = previousIndex;
                        if (__state.PreviousIndex != -1)
                        {
                            _cultTweakerFleeceIndexP1Field.SetValue(null, -1);
                            __state.Changed = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogFleeceWarning(exception);
                }
            }

            public static Exception Finalizer(Exception __exception, CultTweakerFleeceState __state)
            {
                if (__state != null && __state.Changed && _cultTweakerFleeceIndexP1Field != null)
                {
                    try
                    {
                        _cultTweakerFleeceIndexP1Field.SetValue(null, __state.PreviousIndex);
                    }
                    catch (Exception exception)
                    {
                        LogFleeceWarning(exception);
                    }
                }
                return __exception;
            }
        }

        private static class CotlApiExtraPlayerBleatPatch
        {
            /// <summary>
            /// Because the target is the iterator's MoveNext, __instance is usually not a
            /// PlayerFarming. The owner is read from the enumerator's "&lt;&gt;4__this" field, and
            /// the prefix acts only for playerID 2 or 3.
            /// </summary>
            public static void Prefix(object __instance, out CotlApiBleatState __state)
            {
                __state = new CotlApiBleatState();
                if (!_active || __instance == null || _playerBleatOverrideProperty == null)
                {
                    return;
                }

                try
                {
                    var player = __instance as PlayerFarming;
                    if (player == null)
                    {
                        player = AccessTools.Field(__instance.GetType(), "<>4__this")?.GetValue(__instance) as PlayerFarming;
                    }
                    if (player == null || player.playerID < 2 || player.playerID >= 4)
                    {
                        return;
                    }

                    var overrides = _playerBleatOverrideProperty.GetValue(null, null) as IDictionary;
                    if (overrides == null)
                    {
                        return;
                    }

                    // The key is "GOAT" for a player that is not a lamb or is flagged IsGoat, and
                    // "LAMB" otherwise. Only that one entry is removed, and every other key stays.
                    string keyName = !player.isLamb || player.IsGoat ? "GOAT" : "LAMB";
                    var key = FindDictionaryKey(overrides, keyName);
                    if (key == null || !overrides.Contains(key))
                    {
                        return;
                    }

                    __state.Overrides = overrides;
                    __state.Key = key;
                    __state.Value = overrides[key];
                    overrides.Remove(key);
                    __state.Removed = true;
                }
                catch (Exception exception)
                {
                    LogBleatWarning(exception);
                }
            }

            /// <summary>
            /// The indexer adds the entry back, or overwrites one added meanwhile, with the
            /// original key object and value.
            /// </summary>
            public static Exception Finalizer(Exception __exception, CotlApiBleatState __state)
            {
                if (__state != null && __state.Removed && __state.Overrides != null && __state.Key != null)
                {
                    try
                    {
                        __state.Overrides[__state.Key] = __state.Value;
                    }
                    catch (Exception exception)
                    {
                        LogBleatWarning(exception);
                    }
                }
                return __exception;
            }
        }

        private static class CotlApiExtraPlayerSkinPatch
        {
            /// <summary>
            /// IsGoat is captured before the API's postfix can change it, and the finalizer writes
            /// it back. The skin override entry is removed by the same LAMB/GOAT rule as the bleat
            /// patch. Identity capture happens even when the override property is missing.
            /// </summary>
            public static void Prefix(PlayerFarming __instance, out CotlApiPlayerSkinState __state)
            {
                __state = new CotlApiPlayerSkinState();
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= 4)
                {
                    return;
                }

                __state.Player = __instance;
                __state.OriginalIsGoat = __instance.IsGoat;
                __state.CapturedIdentity = true;
                if (_playerSkinOverrideProperty == null)
                {
                    return;
                }

                try
                {
                    var overrides = _playerSkinOverrideProperty.GetValue(null, null) as IDictionary;
                    if (overrides == null)
                    {
                        return;
                    }

                    string keyName = !__instance.isLamb || __instance.IsGoat ? "GOAT" : "LAMB";
                    var key = FindDictionaryKey(overrides, keyName);
                    if (key == null || !overrides.Contains(key))
                    {
                        return;
                    }

                    __state.Overrides = overrides;
                    __state.Key = key;
                    __state.Value = overrides[key];
                    overrides.Remove(key);
                    __state.Removed = true;
                }
                catch (Exception exception)
                {
                    LogSkinIdentityWarning(exception);
                }
            }

            /// <summary>
            /// The postfix corrects hurt visuals only for a routed custom skeleton whose skin is
            /// not Lamb or Goat and whose hurt level is above 0. It re-runs the API's SetSkin logic
            /// directly, then merges the skeleton's own matching hurt variant into the skin that
            /// the API returns through arguments[0].
            /// </summary>
            public static void Postfix(PlayerFarming __instance, bool BlackAndWhite)
            {
                if (!_active || __instance == null || __instance.playerID < 2 || __instance.playerID >= 4 ||
                    _apiPlayerSetSkinPatchMethod == null || !ShouldPreserveCustomSpineColor(__instance))
                {
                    return;
                }

                int hurtLevel = GetCustomHurtLevel(__instance);
                string skinName = GetSelectionSkinName(ResolvedSelections[__instance.playerID]);
                if (hurtLevel <= 0 || string.IsNullOrEmpty(skinName) || IsVanillaHurtCompatibleSkin(skinName))
                {
                    return;
                }

                var health = __instance.health;
                if (health == null)
                {
                    return;
                }

                float previousHealth = health.PLAYER_HEALTH;
                try
                {
                    // PLAYER_HEALTH is raised to at least 3 only for the API call (for example 1
                    // becomes 3). The finally block always restores the previous value.
                    health.PLAYER_HEALTH = Mathf.Max(previousHealth, 3f);
                    var arguments = new object[] { null, __instance, BlackAndWhite };
                    var result = _apiPlayerSetSkinPatchMethod.Invoke(null, arguments);
                    // Only a bool false result is accepted. True or a non-bool counts as a
                    // refusal, which is thrown so the once-only hurt warning is logged.
                    if (!(result is bool) || (bool)result)
                    {
                        throw new InvalidOperationException("COTL_API declined the routed custom-spine skin rebuild");
                    }

                    ApplyMatchingHurtSkin(__instance, arguments[0] as Spine.Skin, skinName, hurtLevel);
                    RefreshCustomSpineAnimation(__instance, "hurt skin", false);
                    if (!HurtSkinGuardLogged[__instance.playerID])
                    {
                        HurtSkinGuardLogged[__instance.playerID] = true;
                        Plugin.Log.LogInfo($"[MP][CustomSpine] Player {__instance.playerID + 1} now uses only '{skinName}'-compatible hurt visuals");
                    }
                }
                catch (Exception exception)
                {
                    LogHurtSkinWarning(exception);
                }
                finally
                {
                    health.PLAYER_HEALTH = previousHealth;
                }
            }

            /// <summary>
            /// The finalizer reinserts the removed override entry first, then restores IsGoat. It
            /// does this even when the API threw, and returns the original exception unchanged.
            /// </summary>
            public static Exception Finalizer(Exception __exception, CotlApiPlayerSkinState __state)
            {
                if (__state == null)
                {
                    return __exception;
                }

                try
                {
                    if (__state.Removed && __state.Overrides != null && __state.Key != null)
                    {
                        __state.Overrides[__state.Key] = __state.Value;
                    }
                    if (__state.CapturedIdentity && __state.Player != null)
                    {
                        __state.Player.IsGoat = __state.OriginalIsGoat;
                    }
                }
                catch (Exception exception)
                {
                    LogSkinIdentityWarning(exception);
                }
                return __exception;
            }
        }
    }
}
