/*
 * Declares the mod's config entries, which Bind fills in from the plugin's ConfigFile. Until Bind
 * runs, every field is null, which is why ConfigPanel checks ConfigPanelKey before reading it.
 * Each entry's current value is read through .Value. The settings panel can flip the boolean ones
 * while the game runs.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The mod's settings, bound once from the plugin's Awake. Sections and keys are the ones
    /// SkaldUpgrade's steps name.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<float> SightRange;
        internal static ConfigEntry<float> IdleFightRange;
        internal static ConfigEntry<float> ShootRange;
        internal static ConfigEntry<float> ShootRangeMax;
        internal static ConfigEntry<bool> LearnShots;
        internal static ConfigEntry<float> BowDrawTime;
        internal static ConfigEntry<float> BowSwitchDistance;
        internal static ConfigEntry<float> MeleeSwitchDistance;
        internal static ConfigEntry<float> StaminaRetreatPct;
        internal static ConfigEntry<float> StaminaRecoverPct;
        internal static ConfigEntry<bool> BossCallsCompanion;
        internal static ConfigEntry<bool> Practice;
        internal static ConfigEntry<KeyCode> DirectTargetKey;
        internal static ConfigEntry<KeyCode> FarmZoneKey;
        internal static ConfigEntry<KeyCode> ConfigPanelKey;
        internal static ConfigEntry<bool> ShowMinimapHudPanel;
        internal static ConfigEntry<bool> ShowOtherCompanionBars;
        internal static ConfigEntry<string> QuickHints;
        internal static ConfigEntry<bool> MapPinBlue;
        internal static ConfigEntry<bool> OpenBagWithMine;
        internal static ConfigEntry<float> OpenBagRange;
        internal static ConfigEntry<float> NetUpdatesPerSecond;

        internal static void Bind(ConfigFile cfg)
        {
            // Distances in these settings are in metres.
            SightRange = cfg.Bind("Combat", "SightRange", 190f, "How far she sees enemies (m).");
            IdleFightRange = cfg.Bind("Combat", "IdleFightRange", 30f, "While idle she only fights enemies this close (m).");
            ShootRange = cfg.Bind("Combat", "ShootRange", 30f, "The distance she starts shooting from (m); learned per enemy when LearnShots is on.");
            ShootRangeMax = cfg.Bind("Combat", "ShootRangeMax", 60f, "The longest shot she takes (m).");
            LearnShots = cfg.Bind("Combat", "LearnShots", true, "She learns from her hits and misses which distance works per enemy.");
            BowDrawTime = cfg.Bind("Combat", "BowDrawTime", 1.2f, "Seconds she draws the bow before a shot.");
            // With the defaults, she takes the bow beyond 12 m and melee inside 6 m. Neither
            // description covers the range from 6 to 12 m.
            BowSwitchDistance = cfg.Bind("Combat", "BowSwitchDistance", 12f, "Farther than this she takes the bow (m).");
            MeleeSwitchDistance = cfg.Bind("Combat", "MeleeSwitchDistance", 6f, "Closer than this she takes the melee weapon (m).");
            // The two stamina shares form a gap. For example, with 100 maximum stamina she steps
            // back below 25 and comes back above 60.
            StaminaRetreatPct = cfg.Bind("Combat", "StaminaRetreatPct", 0.25f, "She steps back from a fight below this share of her stamina.");
            StaminaRecoverPct = cfg.Bind("Combat", "StaminaRecoverPct", 0.6f, "She comes back to the fight above this share of her stamina.");
            BossCallsCompanion = cfg.Bind("Combat", "BossCallsCompanion", true, "A boss near you calls your companion to fight (HELP).");
            Practice = cfg.Bind("Practice", "Practice", true, "She practises her skills by herself when there is nothing to do.");
            DirectTargetKey = cfg.Bind("Controls", "DirectTargetKey", KeyCode.Semicolon, "Order key: attack what you look at.");
            // This has the same default key as DirectTargetKey. The farm zone placer only reacts
            // to it while Left Alt is held and placing mode is on.
            FarmZoneKey = cfg.Bind("Controls", "FarmZoneKey", KeyCode.Semicolon, "Key that places a farm zone corner while placing zones.");
            ConfigPanelKey = cfg.Bind("Controls", "ConfigPanelKey", KeyCode.F9, "Opens the companion settings (admins).");
            ShowMinimapHudPanel = cfg.Bind("UI", "ShowMinimapHudPanel", true, "Her bars under the minimap.");
            ShowOtherCompanionBars = cfg.Bind("UI", "ShowOtherCompanionBars", true, "Other players' companions get bars too.");
            // The AcceptableValueList limits the setting to "Always" or "Off".
            QuickHints = cfg.Bind("UI", "QuickHints", "Always", new ConfigDescription("Hints when you look at your companion.", new AcceptableValueList<string>("Always", "Off")));
            // Unlike the other keys, this key name contains a space.
            MapPinBlue = cfg.Bind("UI", "Pin blue", true, "Your companion's map marker is blue.");
            OpenBagWithMine = cfg.Bind("UI", "OpenBagWithMine", true, "Her bag opens together with yours when she is close.");
            OpenBagRange = cfg.Bind("UI", "OpenBagRange", 8f, "How close she must be for her bag to open with yours (m).");
            // The default is 4 updates per second.
            NetUpdatesPerSecond = cfg.Bind("Network", "NetUpdatesPerSecond", 4f, "How often her state is sent to the others.");
        }
    }
}
