/*
 * Turns the loader's start into a running mod. Awake binds every setting into a static entry, then
 * gives the plug-in's own GameObject a WeakSpotManager, and only then patches the game. Later,
 * each TreeLog.Damage call first passes the hit to WeakSpotManager.OnAxeHit and then runs the
 * game's own body on that same hit. Each DamageText.ShowText call first asks the manager whether
 * its position belongs to a recent crit. Binding comes before patching, so no patched method runs
 * while an entry is still unbound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TreeWeakSpots
{
    /// <summary>
    /// The start the mod loader calls: binds the settings, creates the manager and applies the
    /// patches.
    /// </summary>
    [BepInPlugin(Guid, "TreeWeakSpots", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "treeweakspots";

        /// <summary>
        /// Set in Awake from the plug-in's logger so that static code can log. It stays null until
        /// Awake runs.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// Static so that code without a reference to the plug-in, such as the patches below, can
        /// read the values. Each entry is null until Awake binds it.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<int> SpotCount;
        public static ConfigEntry<float> SpotLifetime;
        public static ConfigEntry<float> BandWidth;
        public static ConfigEntry<float> HitTolerance;
        public static ConfigEntry<float> CritMultiplier;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> MinSpacing;
        public static ConfigEntry<float> ActiveDuration;
        public static ConfigEntry<float> SoundVolume;
        public static ConfigEntry<SpotColorOption> SpotColor;
        public static ConfigEntry<CritSoundOption> CritSound;
        public static ConfigEntry<CritNumberColorOption> CritNumberColor;

        /// <summary>
        /// Shared by every Plugin instance, so a second instance sees the one made first. Its ID is
        /// the Guid, under which Harmony registers the patches.
        /// </summary>
        private static Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Show weak spots on tree logs and let hits on them crit.");
            DebugLog = Config.Bind("General", "DebugLog", false, "Log why each hit was accepted or ignored, and the crit's damage.");
            SpotCount = Config.Bind("Spots", "SpotCount", 3, "Bands shown on a log at once.");
            SpotLifetime = Config.Bind("Spots", "SpotLifetime", 10f, "Seconds a band stays before it moves.");
            BandWidth = Config.Bind("Spots", "BandWidth", 0.15f, "Width of a band in metres.");
            MinSpacing = Config.Bind("Spots", "MinSpacing", 0.6f, "Least distance in metres between two bands along the log.");
            MaxDistance = Config.Bind("Spots", "MaxDistance", 3f, "Bands are placed within this many metres of the player's eye.");
            ActiveDuration = Config.Bind("Spots", "ActiveDuration", 8f, "Seconds the bands stay with no aim at the log or hit on it.");
            SpotColor = Config.Bind("Spots", "SpotColor", SpotColorOption.Gold, "Colour of the bands, their light and the crit flash.");
            HitTolerance = Config.Bind("Crit", "HitTolerance", 0.3f, "Metres along the log within which a hit counts as on a band.");
            CritMultiplier = Config.Bind("Crit", "CritMultiplier", 2f, "Chop damage multiplier of a crit.");
            CritNumberColor = Config.Bind("Crit", "CritNumberColor", CritNumberColorOption.Yellow, "Colour of a crit's damage number.");
            CritSound = Config.Bind("Sound", "CritSound", CritSoundOption.All, "Crit sound: All (files, else game clips, else the tone), File, Game, Mod (the tone) or None.");
            SoundVolume = Config.Bind("Sound", "SoundVolume", 0.8f, "Crit sound volume, 0 to 1.");

            // Every setting is already bound at this point, so code that the manager runs inside
            // AddComponent, such as its Awake, sees the entries.
            gameObject.AddComponent<WeakSpotManager>();

            // The loader may start the plug-in again; the game's methods are patched only once.
            if (_harmony == null)
            {
                _harmony = new Harmony(Guid);
                // Applies every HarmonyPatch class in this assembly, including the two prefixes
                // below.
                _harmony.PatchAll(typeof(Plugin).Assembly);
            }
        }
    }

    // Hands every hit on a tree log to the mod before the game applies it, so a crit's
    // multiplied chop damage is what the log takes.
    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    internal static class TreeLogDamagePatch
    {
        /// <summary>
        /// Harmony fills __instance with the log being damaged and hit with the call's HitData.
        /// Because the prefix returns void, the game's Damage always runs afterwards with the same
        /// HitData object.
        /// </summary>
        private static void Prefix(TreeLog __instance, HitData hit)
        {
            WeakSpotManager.OnAxeHit(__instance, hit);
        }
    }

    // Shows the damage number of a recent crit in the chosen colour.
    [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText))]
    internal static class CritNumberPatch
    {
        /// <summary>
        /// type is taken by ref so that the changed kind reaches the game's ShowText. Numbers at
        /// positions that the manager doesn't report as a recent crit keep their kind.
        /// </summary>
        private static void Prefix(ref DamageText.TextType type, Vector3 pos)
        {
            if (!WeakSpotManager.IsRecentCrit(pos)) return;
            // Yellow maps to the game's Weak kind and Red to Resistant. Any other option leaves
            // the kind as the game passed it.
            if (Plugin.CritNumberColor.Value == CritNumberColorOption.Yellow) type = DamageText.TextType.Weak;
            else if (Plugin.CritNumberColor.Value == CritNumberColorOption.Red) type = DamageText.TextType.Resistant;
        }
    }
}
