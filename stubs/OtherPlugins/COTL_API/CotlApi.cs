// Stand-in for the COTL_API plug-in: its registry of custom player spines for the two players it knows
// (P1 wears SelectedSpine, P2 SelectedSpine2), its own patches on the player's Start, SetSkin, OnEnable
// and bleat, the Lamb/Goat skin and bleat overrides, and its saved settings dropdowns.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Lamb.UI;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace COTL_API
{
    [BepInPlugin("io.github.xhayper.COTL_API", "COTL API", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            var harmony = new Harmony("io.github.xhayper.COTL_API");
            Type skins = typeof(CustomSkins.CustomSkinManager);
            harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "Start"), postfix: new HarmonyMethod(skins, "PlayerFarming_Start"));
            harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "SetSkin"), prefix: new HarmonyMethod(skins, "PlayerFarming_SetSkin"));
            harmony.Patch(AccessTools.Method(typeof(PlayerFarming), "OnEnable"), prefix: new HarmonyMethod(skins, "PlayerFarming_OnEnable"));
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerFarming), "BleatRoutine")),
                postfix: new HarmonyMethod(skins, "PlayerFarming_Bleat"));
        }
    }
}

namespace COTL_API.CustomSkins
{
    public static class CustomSkinManager
    {
        public static string SelectedSpine = "";
        public static string SelectedSpine2 = "";
        public static readonly Dictionary<string, SkeletonDataAsset> CustomPlayerSpines = new Dictionary<string, SkeletonDataAsset>();

        // Keyed "LAMB" / "GOAT": the skin or bleat sound that replaces that kind of player's own.
        public static Dictionary<string, string> PlayerSkinOverride { get; } = new Dictionary<string, string>();
        public static Dictionary<string, string> PlayerBleatOverride { get; } = new Dictionary<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddPlayerSpine(string name, SkeletonDataAsset asset) => CustomPlayerSpines[name] = asset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ChangeSelectedPlayerSpine(string spineName, int playerIndex)
        {
            if (playerIndex == 1) SelectedSpine2 = spineName;
            else SelectedSpine = spineName;
        }

        private static SkeletonDataAsset Selected(PlayerFarming player, out string selection)
        {
            selection = player.playerID == 1 ? SelectedSpine2 : SelectedSpine;
            return !string.IsNullOrEmpty(selection) && CustomPlayerSpines.TryGetValue(selection, out SkeletonDataAsset asset) ? asset : null;
        }

        private static string Kind(PlayerFarming player) => player.isLamb && !player.IsGoat ? "LAMB" : "GOAT";

        // Start: the player takes the skeleton of its selected spine and is dressed again.
        public static void PlayerFarming_Start(PlayerFarming __instance)
        {
            SkeletonDataAsset asset = Selected(__instance, out _);
            if (asset == null) return;
            __instance.Spine.skeletonDataAsset = asset;
            __instance.Spine.Initialize(true);
            __instance.SetSkin();
        }

        // SetSkin: a player on a selected spine wears the selection's skin ("Spine/Skin"), or its kind's
        // override; it plays the Lamb if it wears P1's selection, the Goat if P2's.
        public static bool PlayerFarming_SetSkin(ref Skin __result, PlayerFarming __instance, bool BlackAndWhite)
        {
            if (Selected(__instance, out string selection) == null) return true;
            if (!PlayerSkinOverride.TryGetValue(Kind(__instance), out string skinName))
                skinName = selection.Substring(selection.IndexOf('/') + 1);
            __instance.IsGoat = __instance.playerID == 1;
            Skeleton skeleton = __instance.Spine.skeleton;
            var skin = new Skin(skinName);
            Skin look = skeleton.Data.FindSkin(skinName);
            if (look != null) skin.AddSkin(look);
            skeleton.SetSkin(skin);
            __result = skin;
            return false;
        }

        // OnEnable: dresses the player at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PlayerFarming_OnEnable(PlayerFarming __instance)
        {
            PlayerFarming_Start(__instance);
            return true;
        }

        // A bleat plays its kind's override sound.
        public static void PlayerFarming_Bleat(object __instance)
        {
            var player = (PlayerFarming)AccessTools.Field(__instance.GetType(), "<>4__this").GetValue(__instance);
            if (PlayerBleatOverride.TryGetValue(Kind(player), out string sound)) player.LastBleatSound = sound;
        }
    }
}

namespace COTL_API.CustomSettings
{
    // A dropdown of the API's settings menu; its value is saved in the API's config file. Its row in the
    // menu is an object named by its label with the game's dropdown below it.
    public class Dropdown
    {
        private readonly ConfigEntry<string> _saved;
        private readonly Action<int> _onChanged;

        internal Dropdown(string category, string label, ConfigEntry<string> saved, string[] options, Action<int> onChanged)
        {
            Category = category;
            Label = label;
            var row = new GameObject(label);
            UnityEngine.Object.DontDestroyOnLoad(row);
            new GameObject("Dropdown", typeof(MMDropdown)).transform.SetParent(row.transform);
            _saved = saved;
            Options = options;
            _onChanged = onChanged;
        }

        public string Category { get; }
        public string Label { get; }
        public string[] Options { get; set; }

        public string Value
        {
            get => _saved.Value;
            set
            {
                _saved.Value = value;
                Plugin.Instance.Config.Save();
            }
        }

        // The user picks an option in the settings menu.
        public void Select(int index)
        {
            Value = Options[index];
            _onChanged?.Invoke(index);
        }
    }

    public static class CustomSettingsManager
    {
        public static readonly List<Dropdown> Settings = new List<Dropdown>();

        public static Dropdown AddSavedDropdown(string category, string guid, string text, string defaultValue, string[] options, Action<int> onChange)
        {
            ConfigEntry<string> saved = Plugin.Instance.Config.Bind(guid, text, defaultValue, category);
            var dropdown = new Dropdown(category, text, saved, options, onChange);
            Settings.Add(dropdown);
            return dropdown;
        }
    }
}
