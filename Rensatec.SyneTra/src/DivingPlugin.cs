/*
 * Lets the local player dive below the normal swim depth by adding an extra offset to the player's
 * swim depth every frame. The offset is steered by crouch and jump and capped by the Swim skill.
 * Update recomputes that offset and checks whether the head is under the liquid surface. While
 * diving, it drains stamina as breath, routing the cost first through an optional SwimApi type
 * found by reflection, and deals drowning damage each second once stamina runs out. OnGUI reads
 * the same extra and outOfAir fields to draw a depth label, and OnDestroy puts back the swim depth
 * captured on the first live frame.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.SyneTra
{
    [BepInPlugin("rensatec.obleno.diving", "SyneTra", "0.1.2")]
    public class DivingPlugin : BaseUnityPlugin
    {
        internal const string Version = "0.1.2";

        /// <summary>
        /// Max extra depth is BaseDepth + DepthPerSkill × Swim skill factor, so a factor of 0.5
        /// gives 4 + 4 × 0.5 = 6 m.
        /// </summary>
        internal const float BaseDepth = 4f;
        internal const float DepthPerSkill = 4f;

        internal const float DownSpeed = 1.5f;   // m/s while holding crouch
        internal const float UpSpeed = 2.5f;     // m/s while holding jump
        internal const float DriftUp = 0.6f;     // metres/sec drifting with no input
        internal const float ForcedUp = 3f;      // metres/sec surfacing when out of breath

        internal const float BreathFactor = 1f;  // drain = swim drain x this

        internal static DivingPlugin Instance;
        internal static ConfigEntry<float> LabelY;
        /// <summary>
        /// Shared latch: after the first logged exception, every later one from Update, OnGUI or
        /// the API lookup is dropped.
        /// </summary>
        private static bool errored;

        /// <summary>
        /// Kept between 0 and the skill cap, and added on top of origDepth each frame.
        /// </summary>
        private float extra;            // metres deeper than the native swim depth
        /// <summary>
        /// -1 marks "not captured yet"; it is reset whenever the local player object changes, so a
        /// new player's native depth is read again.
        /// </summary>
        private float origDepth = -1f;
        private float drownTimer;
        private float underFor;         // how long head has been below the surface level
        private bool outOfAir;
        private bool submerged;
        private Player lastPlayer;
        private GUIStyle st;

        private void Awake()
        {
            Instance = this;
            LabelY = Config.Bind("Display", "DepthLabelY", 0.84f, "Vertical position of the DEPTH label (0 = top, 1 = bottom).");
            Logger.LogInfo("SyneTra " + Version + " loaded - dive " + BaseDepth + " m at Swim 0, " +
                           (BaseDepth + DepthPerSkill) + " m at Swim 100; hold crouch to dive, jump to rise.");
        }

        internal static void Err(string where, Exception e)
        {
            if (errored) return;
            errored = true;
            if (Instance != null) Instance.Logger.LogError("SyneTra error in " + where + " (shown once): " + e);
        }

        // ---- optional PelroRen API: Drain for air, Show to claim the bar ----
        private static bool apiLooked;
        private static MethodInfo apiDrain;
        private static MethodInfo apiShow;
        private static MethodInfo apiSubmerged;
        private static FieldInfo fMin;
        private static FieldInfo fMax;

        /// <summary>
        /// Runs only once per session. If the type is not loaded, all three MethodInfos stay null
        /// and the plugin drains stamina by itself.
        /// </summary>
        private static void LookApi()
        {
            if (apiLooked) return;
            apiLooked = true;
            try
            {
                Type t = Type.GetType("Rensatec.PelroRen.SwimApi, PelroRen", false);
                // With throwOnError false, GetType returns null when the assembly is absent rather
                // than throwing.
                if (t == null) return;
                apiDrain = t.GetMethod("Drain", BindingFlags.Public | BindingFlags.Static);
                apiShow = t.GetMethod("Show", BindingFlags.Public | BindingFlags.Static);
                apiSubmerged = t.GetMethod("SetSubmerged", BindingFlags.Public | BindingFlags.Static);
                if (Instance != null) Instance.Logger.LogInfo("SyneTra: swim bar found - breath uses the swim bar first.");
            }
            catch (Exception e) { Err("swim api", e); }
        }

        /// <summary>
        /// Failures from the external call are swallowed so a broken API cannot stop the dive
        /// logic.
        /// </summary>
        private static void SetSubmerged(bool v)
        {
            try { if (apiSubmerged != null) apiSubmerged.Invoke(null, new object[] { v }); } catch { }
        }

        private void Update()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // A different Player instance means stale depth state, so it is cleared before
                // use.
                if (p != lastPlayer)
                {
                    lastPlayer = p;
                    origDepth = -1f;
                    extra = 0f;
                    outOfAir = false;
                }
                if (p == null || p.IsDead())
                {
                    if (submerged) { submerged = false; SetSubmerged(false); }
                    return;
                }

                LookApi();
                // Must be read before m_swimDepth is overwritten further down; otherwise the
                // captured value would already include extra.
                if (origDepth < 0f) origDepth = p.m_swimDepth;

                // where the surface is right now, and whether the head is under it
                float liquid = p.GetLiquidLevel();
                // The 0.05 m margin keeps the head from counting as under while it bobs right at
                // the surface.
                bool under = p.GetHeadPoint().y < liquid - 0.05f;
                underFor = under ? underFor + Time.deltaTime : 0f;
                // Requiring extra of at least 0.3 means swimming at native depth never counts as
                // diving and never costs breath.
                bool diving = under && extra >= 0.3f;
                bool swimming = p.IsSwimming();
                float dt = Time.deltaTime;
                float maxDepth = BaseDepth + DepthPerSkill * p.GetSkillFactor(Skills.SkillType.Swim);

                bool crouchHeld = false;
                bool jumpHeld = false;
                // If input lookup throws, both stay false and the player just drifts up.
                try { crouchHeld = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"); jumpHeld = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"); }
                catch { }

                // Encumbrance, an empty breath supply or an open menu all force the player to
                // surface, overriding any input.
                bool heavy = p.IsEncumbered() || outOfAir || InMenu();

                // ---- depth: always snaps back to the surface when you leave the water.
                // extra only grows while actually swimming underwater - so climbing up a
                // slope means you come out, and just walking on the bottom means you are too.
                if (!swimming && !diving)
                {
                    extra = 0f;
                }
                else if (heavy)
                {
                    extra -= ForcedUp * dt;
                }
                else if (crouchHeld && swimming)
                {
                    // Descending needs swimming as well, so standing on the bottom with crouch
                    // held does not push deeper.
                    extra += DownSpeed * dt;
                }
                else if (jumpHeld)
                {
                    extra -= UpSpeed * dt;
                }
                else
                {
                    extra -= DriftUp * dt;       // drifting back up anyway
                }
                // Example: at the 6 m cap, holding crouch at 1.5 m/s takes 4 s to hit the limit,
                // and drifting at 0.6 m/s takes 10 s to return.
                extra = Mathf.Clamp(extra, 0f, maxDepth);

                p.m_swimDepth = origDepth + extra;

                // The external flag is only sent when the state changes, not every frame.
                if (diving != submerged)
                {
                    submerged = diving;
                    SetSubmerged(diving);
                }

                // ---- breath (only down deep; surfaces are plenty of air) ----
                if (diving)
                {
                    if (apiShow != null) apiShow.Invoke(null, null);   // no second bar for breath
                    // Example: with the fallback drain of 5 and dt of 0.02 s, the cost is 0.1 per
                    // frame.
                    float amount = BreathFactor * SwimDrain(p) * dt;
                    // The API's return value is treated as the remainder still owed to stamina;
                    // without the API, the whole amount is owed.
                    float drained = (apiDrain != null) ? (float)apiDrain.Invoke(null, new object[] { amount }) : amount;
                    if (drained > 0f)
                    {
                        // Once stamina is zero, outOfAir turns heavy on for the next frame, which
                        // forces the player upward.
                        if (p.GetStamina() > 0f) p.UseStamina(drained);
                        else outOfAir = true;
                    }

                    if (outOfAir)
                    {
                        drownTimer += dt;
                        // Example: with 150 max health, each tick deals Ceil(150 / 20) = 8 damage,
                        // once per second of being out of air.
                        if (drownTimer >= 1f)
                        {
                            drownTimer = 0f;
                            HitData hit = new HitData();
                            hit.m_damage.m_damage = Mathf.Ceil(p.GetMaxHealth() / 20f);
                            hit.m_point = p.GetCenterPoint();
                            hit.m_dir = Vector3.down;
                            hit.m_hitType = HitData.HitType.Drowning;
                            p.Damage(hit);
                        }
                    }
                }
                else
                {
                    // Leaving the dive restores air at once and restarts the drowning clock.
                    outOfAir = false;
                    drownTimer = 0f;
                }
            }
            catch (Exception e)
            {
                Err("update", e);
            }
        }

        /// <summary>
        /// Lerps between the player's min-skill and max-skill swim drain fields by Swim skill, then
        /// scales by the game's move stamina rate. The fields are cached on first use, and any
        /// failure returns 5.
        /// </summary>
        private static float SwimDrain(Player p)
        {
            try
            {
                if (fMin == null) { fMin = AccessTools.Field(typeof(Player), "m_swimStaminaDrainMinSkill"); fMax = AccessTools.Field(typeof(Player), "m_swimStaminaDrainMaxSkill"); }
                float a = (float)fMin.GetValue(p);
                float b = (float)fMax.GetValue(p);
                return Mathf.Lerp(a, b, p.GetSkillFactor(Skills.SkillType.Swim)) * Game.m_moveStaminaRate;
            }
            catch { return 5f; }
        }

        /// <summary>
        /// Any exception counts as "no menu", so diving input keeps working.
        /// </summary>
        private static bool InMenu()
        {
            try
            {
                return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() ||
                       Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            }
            catch { return false; }
        }

        private void OnGUI()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Uses the same 0.3 threshold as diving, so the label is hidden near the surface.
                if (p == null || extra < 0.3f) return;

                if (st == null)
                {
                    // Built lazily here because GUI.skin can only be read inside OnGUI.
                    st = new GUIStyle(GUI.skin.label);
                    st.fontSize = 14;
                    st.alignment = TextAnchor.MiddleCenter;
                    st.fontStyle = FontStyle.Bold;
                }
                float maxDepth = BaseDepth + DepthPerSkill * p.GetSkillFactor(Skills.SkillType.Swim);
                // Shown depth is measured from the head to the surface, not from extra.
                float depth = Mathf.Max(0f, p.GetLiquidLevel() - p.GetHeadPoint().y);

                Color col = GUI.color;
                GUI.color = outOfAir ? new Color(1f, 0.3f, 0.3f, 1f) : new Color(0.75f, 0.9f, 1f, 1f);
                // just near the bottom of the screen, above the Obleno swim bar
                float y = Screen.height * LabelY.Value;
                // A 300 × 24 box centred horizontally on that y position.
                Rect r = new Rect(Screen.width / 2f - 150f, y - 12f, 300f, 24f);
                string txt = outOfAir ? "OUT OF AIR - SURFACE!" : ("DEPTH  " + depth.ToString("0.0") + " m   (max " + maxDepth.ToString("0") + " m)");
                GUI.Label(r, txt, st);
                // Restores the colour saved above so later GUI drawing is unaffected.
                GUI.color = col;
            }
            catch (Exception e)
            {
                Err("draw", e);
            }
        }

        private void OnDestroy()
        {
            // Only restores if a depth was captured, which leaves an untouched player as it was.
            try { if (Player.m_localPlayer != null && origDepth >= 0f) Player.m_localPlayer.m_swimDepth = origDepth; } catch { }
        }
    }
}
