using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Rensatec.PelroRen
{
    [BepInPlugin("rensatec.obleno.swim", "PelroRen", "0.1.5")]
    public class SwimPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only used in the log line; it is kept equal to the attribute's version by hand.
        /// </summary>
        internal const string Version = "0.1.5";
        // Your swim pool: a fixed base plus a bonus per level of the Swim skill,
        // recalculated every frame so a change in skill moves it straight away.
        internal const float BaseBar = 100f;
        internal const float BarPerSkillPoint = 1.5f;
        // While floating still in the water the bar refills at this fraction of
        // the player's (tiered) regen. It is also how long without a stroke
        // counts as floating.
        internal const float FloatRegenFactor = 0.25f;
        // The bar uses up this much faster while you are OVER-ENCUMBERED.
        internal const float EncumberedDrain = 3f;

        internal static SwimPlugin Instance;
        internal static float Bar = -1f;          // -1 = waiting to read the player
        /// <summary>
        /// Only a starting value; Update replaces it every frame while a player exists.
        /// </summary>
        internal static float Max = 50f;
        internal static bool Rough;
        internal static float ShowUntil;
        // Lowest fraction the bar has fallen to since it was last full. It picks
        // the regen tier (LevelFactor) and the word shown on the bar (LevelName).
        internal static float LowFrac = 1f;
        // Set when the bar runs empty and extended by every stroke while it stays
        // empty; until it passes, the bar does not refill.
        internal static float ExhaustedRestUntil;
        private static bool exhaustedTold;

        // The wind over the water, read through reflection and resolved once.
        private static MethodInfo mWind;

        internal static ConfigEntry<float> BarX;
        internal static ConfigEntry<float> BarY;
        private static bool errored;
        private GUIStyle num;
        private Texture2D tex;

        // Multiplier on the player's regen, by how low the bar has fallen.
        internal static float LevelFactor()
        {
            if (LowFrac >= 0.8f)  return 2f;
            if (LowFrac >= 0.6f)  return 1.5f;
            if (LowFrac >= 0.4f)  return 1f;
            if (LowFrac >= 0.2f)  return 0.7f;
            if (LowFrac >  0.0f)  return 0.5f;
            return 0.3f;
        }

        // The word shown on the bar for the current tier.
        internal static string LevelName()
        {
            if (LowFrac >= 0.8f)  return "FRESH";
            if (LowFrac >= 0.6f)  return "WARM";
            if (LowFrac >= 0.4f)  return "TIRED";
            if (LowFrac >= 0.2f)  return "WINDED";
            if (LowFrac >  0.0f)  return "SPENT";
            return "EXHAUSTED";
        }

        // Resets the low point when the bar is full, lowers it as the bar falls,
        // and tells the player once when the bar has run empty.
        private static void TrackLevel(Player p)
        {
            float frac = Max > 0f ? Bar / Max : 1f;
            // Full within 0.01 resets the tier and re-arms the empty warning. It returns early, so
            // the empty check below never runs on a full bar.
            if (Bar >= Max - 0.01f) { LowFrac = 1f; exhaustedTold = false; return; }
            if (frac < LowFrac) LowFrac = Mathf.Max(0f, frac);

            // The 0.01 margin lets a bar left with float residue still count as empty.
            if (Bar <= 0.01f) {
                LowFrac = 0f;
                if (!exhaustedTold) {
                    exhaustedTold = true;
                    ExhaustedRestUntil = Time.time + 5f;
                    try { p.Message(MessageHud.MessageType.Center,
                        "You are EXHAUSTED from swimming!\n" +
                        "Rest - float still or get out of the water.\n" +
                        "It will take a while to recover."); } catch { }
                }
            }
        }

        // True while the wind is strong; rough water halves the regen while
        // swimming and is shown on the bar.
        internal static bool IsRough()
        {
            try
            {
                if (EnvMan.instance == null) return false;
                // If the method is not found, mWind stays null and the lookup runs again on every
                // call.
                if (mWind == null)
                    mWind = AccessTools.Method(typeof(EnvMan), "GetWindIntensity");
                return mWind != null && (float)mWind.Invoke(EnvMan.instance, null) >= 0.6f;
            }
            catch { return false; }
        }

        void Awake()
        {
            Instance = this;
            BarX = Config.Bind("Display", "BarCenterX", 0.5f, "Horizontal position of the swim bar (0 = left edge, 1 = right edge).");
            BarY = Config.Bind("Display", "BarCenterY", 0.80f, "Vertical position of the swim bar (0 = top, 1 = bottom).");
            try
            {
                // If patching fails, the plugin keeps running; Update and OnGUI still work.
                new Harmony("rensatec.obleno.swim").PatchAll(typeof(SwimPlugin).Assembly);
                Logger.LogInfo("PelroRen " + Version + " loaded - swim bar " + BaseBar + " + " + BarPerSkillPoint + " per Swim skill level, floating refill " + (FloatRegenFactor * 100f) + "% of normal, over-encumbered drain x" + EncumberedDrain + ".");
            }
            catch (Exception e)
            {
                Logger.LogError("PelroRen failed to start: " + e);
            }
        }

        // Report a failure in one of the patched/loop code paths once to the log
        // and GO QUIET, rather than throwing every frame with nothing saying why
        // the visuals stopped.
        internal static void Err(string where, Exception e)
        {
            // A single flag covers every path: after the first error, later errors from any caller
            // are not logged.
            if (errored) return;
            errored = true;
            if (Instance != null) Instance.Logger.LogError("PelroRen error in " + where + " (shown once): " + e);
        }

        void Update()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // -1 makes the next live player start with a full bar.
                if (p == null || p.IsDead()) { Bar = -1f; return; }

                // Example: a skill factor of 0.4 gives 100 + 60 = 160. The bar is clamped to this
                // every frame, so losing skill trims it.
                Max = BaseBar + 150f * p.GetSkillFactor(Skills.SkillType.Swim);
                if (Bar < 0f) Bar = Max;
                if (Bar > Max) Bar = Max;
                TrackLevel(p);

                // Example: regen 6 at TIRED (x1) gives 6/s. Rough water makes it 3, and floating
                // refills 3 × 0.25 = 0.75/s.
                float regen = p.m_staminaRegen * LevelFactor();

                if (p.IsSwimming())
                {
                    ShowUntil = Time.time + 2f;
                    // Floating: no swim input from the player for a short moment.
                    bool floating = Time.time - P_OnSwimming.LastInputTime > FloatRegenFactor;
                    // Rough water halves the regen.
                    Rough = IsRough();
                    if (Rough) regen *= 0.5f;
                    // Every stroke while exhausted pushes the rest period back.
                    if (!floating && LowFrac <= 0f) ExhaustedRestUntil = Time.time + 5f;
                    // No regen at all until the rest period has passed.
                    if (LowFrac <= 0f && Time.time < ExhaustedRestUntil) regen = 0f;
                    // No refill while encumbered or with the head under water. During the rest
                    // period regen is 0, so nothing is added.
                    if (floating && !p.IsEncumbered() && !SwimApi.Submerged)
                    {
                        float add = regen * FloatRegenFactor * Time.deltaTime;
                        // Once the bar is full, the floating refill tops up the player's own
                        // stamina instead.
                        if (Bar < Max) Bar = Mathf.Min(Max, Bar + add);
                        else if (p.GetStamina() < p.GetMaxStamina()) p.AddStamina(add);
                    }
                }
                else if (LowFrac <= 0f && Time.time < ExhaustedRestUntil)
                {
                    // Out of the water: the bar waits for the rest period too.
                }
                else Bar = Mathf.Min(Max, Bar + regen * Time.deltaTime);
            }
            catch (Exception e) { Err("update", e); }
        }

        void OnGUI()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || Bar < 0f || Time.time > ShowUntil) return;
                // Built lazily here because GUI.skin can only be read inside OnGUI.
                if (tex == null) { tex = new Texture2D(1, 1); tex.SetPixel(0, 0, Color.white); tex.Apply(); }
                if (num == null) { num = new GUIStyle(GUI.skin.label); num.fontSize = 13; num.alignment = TextAnchor.MiddleCenter; num.normal.textColor = Color.white; num.fontStyle = FontStyle.Bold; }

                float w = 360f, h = 16f;
                float px = Screen.width * BarX.Value - w / 2f;
                float py = Screen.height * BarY.Value - h / 2f;
                float frac = Max > 0f ? Mathf.Clamp01(Bar / Max) : 0f;
                // Alpha stays at 1 until the last 0.5 s of the display, then fades linearly to 0.
                float a = Mathf.Clamp01((ShowUntil - Time.time) / 0.5f);

                Color bg = new Color(0, 0, 0, 0.55f * a);
                Color fill = frac > 0.3f ? new Color(0.25f, 0.62f, 1f, a)
                           : frac > 0f   ? new Color(1f, 0.6f, 0.15f, a) : new Color(1f, 0.2f, 0.2f, a * (0.5f + 0.5f * Mathf.Sin(Time.time * 8f)));

                Color old = GUI.color;
                GUI.color = bg;   GUI.DrawTexture(new Rect(px - 2f, py - 2f, w + 4f, h + 4f), tex);
                // An empty bar is drawn at full width, so the pulsing red fill stays visible.
                GUI.color = fill; GUI.DrawTexture(new Rect(px, py, frac > 0f ? w * frac : w, h), tex);
                GUI.color = new Color(1f, 1f, 1f, a);
                // All on one line: "...99 / 160  TIRED  ROUGH".
                GUI.Label(new Rect(px, py - 1f, w, h + 2f),
                    "SWIMMING STAMINA  " + Mathf.CeilToInt(Bar) + " / " + Mathf.RoundToInt(Max) + "  " + LevelName() + (Rough ? "  ROUGH" : ""), num);
                // Restored so later GUI drawing is not tinted.
                GUI.color = old;
            }
            catch (Exception e) { Err("draw", e); }
        }
    }

    // A small public seam for other mods to read, drain or show the bar.
    public static class SwimApi
    {
        // Set from outside while the local player's head is under the surface;
        // no floating refill happens then.
        public static bool Submerged;
        public static void SetSubmerged(bool v) { Submerged = v; }
        public static float GetBar() { return SwimPlugin.Bar; }
        public static float GetMax() { return SwimPlugin.Max; }
        public static void Show() { SwimPlugin.ShowUntil = Time.time + 2f; }
        // Take some stamina out of the bar. Returns what is still left over to
        // come out of the player's own.
        public static float Drain(float amount)
        {
            // A zero or negative amount returns 0. An empty bar passes the whole amount through.
            if (amount <= 0f || SwimPlugin.Bar <= 0f) return Mathf.Max(0f, amount);
            float take = Mathf.Min(SwimPlugin.Bar, amount);
            SwimPlugin.Bar -= take; return amount - take;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming")]
    internal static class P_OnSwimming
    {
        internal static bool Inside;
        internal static float LastInputTime = -10f;
        static void Prefix(Player __instance, object[] __args)
        {
            // Set outside the try so Inside always reflects the current call, even if the argument
            // check below fails.
            Inside = ReferenceEquals(__instance, Player.m_localPlayer);
            try
            {
                if (Inside && __args != null && __args.Length > 0 && __args[0] is Vector3 d && d.magnitude > 0.1f)
                    LastInputTime = Time.time;
            }
            catch { }
        }
        /// <summary>
        /// Runs even if OnSwimming throws, so Inside never stays true past the call; the exception
        /// is handed back and still propagates.
        /// </summary>
        static Exception Finalizer(Exception __exception) { Inside = false; return __exception; }
    }

    [HarmonyPatch(typeof(Player), "HaveStamina")]
    internal static class P_HaveStamina
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            try
            {
                // Only overrides inside the local player's OnSwimming, so stamina checks outside
                // swimming still see the player's real stamina.
                if (!__result && P_OnSwimming.Inside && ReferenceEquals(__instance, Player.m_localPlayer) && SwimPlugin.Bar > 0f)
                    __result = true;
            }
            catch (Exception e) { SwimPlugin.Err("HaveStamina", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class P_UseStamina
    {
        // While the local player swims, stamina use is taken from the bar first
        // (three times as much when over-encumbered); only what the bar cannot
        // cover reaches the player's own stamina. Out of the water nothing changes.
        static void Prefix(Player __instance, ref float __0)
        {
            try
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
                if (!__instance.IsSwimming() || SwimPlugin.Bar <= 0f) return;
                float baseDrain = __0;
                if (baseDrain <= 0f) return;
                float cost = baseDrain * (__instance.IsEncumbered() ? SwimPlugin.EncumberedDrain : 1f);
                if (SwimPlugin.Bar >= cost) { SwimPlugin.Bar -= cost; __0 = 0f; }
                else
                {
                    // Converts what is left in the bar back into the player's units before
                    // subtracting. Example, over-encumbered: Bar 6, cost 5 → 15 is needed, the bar
                    // covers 6 / 3 = 2, the bar drops to 0 and the player pays 3.
                    float left = SwimPlugin.Bar / (__instance.IsEncumbered() ? SwimPlugin.EncumberedDrain : 1f);
                    SwimPlugin.Bar = 0f; __0 = Mathf.Max(0f, baseDrain - left);
                }
            }
            catch (Exception e) { SwimPlugin.Err("UseStamina", e); }
        }
    }
}
