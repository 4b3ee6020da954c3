// Stand-in for the CustomSpineLoader plug-in (with its CultTweaker part): the fleece the first player
// chose, which its SetSkin patch puts on every player but the second.
using BepInEx;
using HarmonyLib;
using Spine;

namespace CustomSpineLoader
{
    [BepInPlugin("InfernoDragon0.cotl.CustomSpineLoader", "Custom Spine Loader", "1.0.0")]
    [BepInDependency("io.github.xhayper.COTL_API")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("InfernoDragon0.cotl.CustomSpineLoader").Patch(AccessTools.Method(typeof(PlayerFarming), "SetSkin"),
                postfix: new HarmonyMethod(typeof(SpineLoaderHelper.PlayerSpineLoader), "PlayerFarming_SetSkin"));
        }
    }
}

namespace CustomSpineLoader.SpineLoaderHelper
{
    public static class PlayerSpineLoader
    {
        // -1: no fleece chosen.
        public static int currentFleeceIndexP1 = -1;

        public static void PlayerFarming_SetSkin(PlayerFarming __instance, Skin __result)
        {
            if (currentFleeceIndexP1 == -1 || __instance.playerID == 1 || __result == null) return;
            Skeleton skeleton = __instance.Spine.skeleton;
            Skin fleece = skeleton.Data.FindSkin("Fleece" + currentFleeceIndexP1);
            if (fleece == null) return;
            __result.AddSkin(fleece);
            skeleton.SetSkin(__result);
        }
    }
}
