/*
 * Entry point loaded by BepInEx, which requires LethalLib. Awake binds the settings, registers the
 * doll content and applies the Harmony patches. The patches then finish setup when StartOfRound
 * wakes and rescale item values before each scrap spawn. Registration and each patch catch and log
 * their own exceptions instead of passing them on.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using WoodenDollScrap.Geometry;

namespace WoodenDollScrap
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id; BepInEx names the config file after it, so changing it
        /// starts a fresh config.
        /// </summary>
        public const string Guid = "jalribex.woodendollscrap";
        public const string Name = "WoodenDollScrap";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;
        internal static DollConfig Settings;

        private void Awake()
        {
            Log = Logger;
            // Settings must exist before Register, which reads every entry.
            Settings = new DollConfig(Config);
            try
            {
                DollContent.Register(Settings);
                new Harmony(Guid).PatchAll(typeof(Patches));
                Log.LogInfo($"{Name} {Version} loaded: wooden doll parts added as scrap.");
            }
            catch (System.Exception e)
            {
                Log.LogError($"{Name} failed to load: {e}");
            }
        }
    }

    /// <summary>Harmony patches wired by Plugin.Awake via PatchAll.</summary>
    internal static class Patches
    {
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRoundAwake(StartOfRound __instance)
        {
            try { DollContent.OnStartOfRoundAwake(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError($"Setup in StartOfRound.Awake failed: {e}"); }
        }

        /// <summary>Rescales the item values to the round's scrap value multiplier before scrap spawns.</summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        private static void SpawnScrapPrefix(RoundManager __instance)
        {
            // Reads scrapValueMultiplier as the round holds it before SpawnScrapInLevel runs its
            // body.
            try { DollContent.ApplyValueMultiplier(__instance.scrapValueMultiplier); }
            catch (System.Exception e) { Plugin.Log.LogError($"Value scaling failed: {e}"); }
        }
    }
}
