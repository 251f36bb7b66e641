/*
 * Lowers the stamina a bow costs to draw by overwriting the result of the item's draw-drain getter
 * with a value computed from a set of rules. Awake binds config entries, builds the Local rules,
 * rebuilds them whenever a setting changes, and applies the patches. A client registers a
 * receiving RPC on each new connection. The server invokes that RPC with its packed Local rules
 * when a peer's info arrives, and the client stores the unpacked copy in Server, which Active
 * prefers over Local. An exception in the drain patch or in registering the RPC sets Broken, after
 * which the drain result is left as the game computed it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Rensatec.Obleno.BowStamina
{
    // Makes drawing a bow cost less stamina as the local player's Bows skill rises, with a flat cut, a cap, per-bow
    // multipliers and a factor while holding a full draw. Two modes:
    //
    //  - Dedicated server: reads its [Bow Stamina] config and sends the rules to every player as they connect — one place
    //    to tune / turn it off for everyone.
    //  - Client: uses the rules it receives (the server's always win when connected), else its own config.
    [BepInPlugin("rensatec.obleno.bowstamina", "RendaTix", "0.2.0")]
    public class BowStaminaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This name must be the same on both sides, because the client registers it and the server
        /// invokes it.
        /// </summary>
        internal const string RPC = "RendaTix_Rules";

        internal static ManualLogSource Log;
        /// <summary>
        /// On clients only Enabled and DebugLog are bound, so the float and string entries below
        /// stay null there.
        /// </summary>
        internal static ConfigEntry<bool>   Enabled, DebugLog;
        internal static ConfigEntry<float>  SkillCutAt100, FlatCut, FullDrawHoldFactor, MaxTotalCut;
        internal static ConfigEntry<string> BowMultipliers;
        internal static bool IsDedicatedServer;

        /// <summary>
        /// Local is rebuilt from config at startup and on every setting change. On a client it
        /// holds the Rules defaults plus the Enabled switch.
        /// </summary>
        internal static Rules Local;            // my config
        internal static Rules Server;           // from the server (null until received / in single player)
        internal static Rules Active { get { return Server ?? Local; } }

        /// <summary>
        /// Only Fail assigns this, and only ever to true, so the drain patch stays inert for the
        /// rest of the session.
        /// </summary>
        internal static bool Broken;

        void Awake()
        {
            Log = Logger;
            // A null graphics device marks a headless process, which is treated as the dedicated
            // server.
            IsDedicatedServer = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

            if (IsDedicatedServer)
            {
                Enabled            = Config.Bind("Bow Stamina", "Enabled", true, "Use these rules for bow draw stamina. Sent to every player as they connect.");
                SkillCutAt100      = Config.Bind("Bow Stamina", "SkillCutAt100", 0.65f, "Share of bow draw stamina removed at Bows skill 100, scaling with skill (skill 50 = half of it), on top of FlatCut. Vanilla is 0.33.");
                FlatCut            = Config.Bind("Bow Stamina", "FlatCut", 0.15f, "Share removed for everyone at any skill (0.15 = 15%).");
                FullDrawHoldFactor = Config.Bind("Bow Stamina", "FullDrawHoldFactor", 0.5f, "Multiplier while the bow is fully drawn and you are aiming (vanilla already halves it; 0.5 = a quarter of the drawing rate; 1 = vanilla).");
                MaxTotalCut        = Config.Bind("Bow Stamina", "MaxTotalCut", 0.9f, "Cap on FlatCut + skill cut (0.9 = at most 90% off).");
                BowMultipliers     = Config.Bind("Bow Stamina", "BowMultipliers", "", "Per-bow cost, prefab name:multiplier, comma separated (e.g. BowDraugrFang:0.85, BowSpineSnap:0.8). 1 = normal. Empty = all bows equal.");
            }
            else
            {
                Enabled = Config.Bind("Bow Stamina", "Enabled", true, "Obleno's server sets the bow rules and sends them when you join. Set false to use normal Valheim bow stamina.");
            }
            DebugLog = Config.Bind("Debug", "DebugLog", false, "Log the bow drain about once a second while drawing (troubleshooting).");

            Local = Rules.FromConfig();
            // Any setting change rebuilds Local but leaves Server alone. A server therefore sends
            // the new rules only to players who join after the change.
            Config.SettingChanged += (s, e) => { Local = Rules.FromConfig(); };

            new Harmony("rensatec.obleno.bowstamina").PatchAll(typeof(Patches));
            Logger.LogInfo("RendaTix 0.2.0 loaded (" + (IsDedicatedServer ? "server - sends these rules to players" : "player - the server's rules apply when connected") + ") - " + Local.Describe());
        }

        internal static void Fail(Exception e)
        {
            // This guard makes only the first error get logged.
            if (Broken) return;
            Broken = true;
            if (Log != null) Log.LogError("RendaTix stood aside after an error (vanilla bow stamina from now on): " + e);
        }
    }

    // The negotiated values. Encodes as a ZPackage so the server can just send it (Unpack must read fields in the same
    // order Pack writes them).
    internal class Rules
    {
        internal bool   Enabled            = true;
        internal float  SkillCutAt100      = 0.65f;
        internal float  FlatCut            = 0.15f;
        internal float  FullDrawHoldFactor = 0.5f;
        internal float  MaxTotalCut        = 0.9f;
        internal string BowMultipliers     = "";

        /// <summary>
        /// Keys are prefab names matched without regard to case. Finish refills this dictionary
        /// from the BowMultipliers text.
        /// </summary>
        internal Dictionary<string, float> Multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        internal static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

        internal static Rules FromConfig()
        {
            var r = new Rules();
            r.Enabled = BowStaminaPlugin.Enabled.Value;
            // A null entry means a client, which keeps the class defaults for every value except
            // Enabled.
            if (BowStaminaPlugin.SkillCutAt100 != null)
            {
                r.SkillCutAt100      = BowStaminaPlugin.SkillCutAt100.Value;
                r.FlatCut            = BowStaminaPlugin.FlatCut.Value;
                r.FullDrawHoldFactor = BowStaminaPlugin.FullDrawHoldFactor.Value;
                r.MaxTotalCut        = BowStaminaPlugin.MaxTotalCut.Value;
                r.BowMultipliers     = BowStaminaPlugin.BowMultipliers.Value ?? "";
            }
            // Finish runs here and in Unpack, so config values and values from the network get the
            // same clamping.
            r.Finish();
            return r;
        }

        internal void Finish()
        {
            // The three cuts are capped at 0.95, so no cut can remove all of the drain.
            SkillCutAt100      = Clamp(SkillCutAt100, 0f, 0.95f);
            FlatCut            = Clamp(FlatCut, 0f, 0.95f);
            FullDrawHoldFactor = Clamp(FullDrawHoldFactor, 0f, 2f);
            MaxTotalCut        = Clamp(MaxTotalCut, 0f, 0.95f);
            Multipliers.Clear();
            foreach (var part in (BowMultipliers ?? "").Split(','))
            {
                // An entry without exactly one colon is skipped. An entry whose number does not
                // parse is skipped too. For example, "BowA:0.85, BowB:x" yields only BowA = 0.85.
                // When a name repeats, the last value wins.
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                float m;
                // InvariantCulture makes "0.85" parse the same on every system locale.
                if (float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m))
                    Multipliers[kv[0].Trim()] = Clamp(m, 0f, 3f);
            }
        }

        internal ZPackage Pack()
        {
            var p = new ZPackage();
            // Unpack reads this leading version number and discards it. The field order written
            // below must match the order Unpack reads.
            p.Write(1); // rules format version
            p.Write(Enabled);
            p.Write(SkillCutAt100);
            p.Write(FlatCut);
            p.Write(FullDrawHoldFactor);
            p.Write(MaxTotalCut);
            // Only the raw multiplier text is sent, and the receiver rebuilds the dictionary with
            // Finish.
            p.Write(BowMultipliers ?? "");
            return p;
        }

        internal static Rules Unpack(ZPackage p)
        {
            var r = new Rules();
            p.ReadInt(); // version (ignored)
            r.Enabled            = p.ReadBool();
            r.SkillCutAt100      = p.ReadSingle();
            r.FlatCut            = p.ReadSingle();
            r.FullDrawHoldFactor = p.ReadSingle();
            r.MaxTotalCut        = p.ReadSingle();
            r.BowMultipliers     = p.ReadString();
            r.Finish();
            return r;
        }

        internal string Describe()
        {
            if (!Enabled) return "off (vanilla bow stamina)";
            // The per-bow part is shown only when at least one entry parsed.
            return "skill 100 cuts " + (int)Math.Round(SkillCutAt100 * 100f) + "%, flat " + (int)Math.Round(FlatCut * 100f) + "%, aiming x" + FullDrawHoldFactor +
                   ", cap " + (int)Math.Round(MaxTotalCut * 100f) + "%" + (Multipliers.Count > 0 ? ", per-bow: " + BowMultipliers : "");
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// This holds the Time.time before which the next debug line is suppressed, which limits
        /// logging to about one line per second.
        /// </summary>
        static float nextLog;

        // Replaces vanilla's bow draw drain with the one computed from the active rules.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        [HarmonyPostfix]
        static void Drain(ItemDrop.ItemData __instance, ref float __result)
        {
            if (BowStaminaPlugin.Broken) return;
            try
            {
                var rules = BowStaminaPlugin.Active;
                var player = Player.m_localPlayer;
                // In any of these cases the game's own result is returned unchanged.
                if (rules == null || !rules.Enabled || player == null || __instance == null || __instance.m_shared == null) return;
                if (__instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
                float baseRate = __instance.m_shared.m_attack.m_drawStaminaDrain;
                // Only the weapon's base attack drain is used. The value the game computed is
                // never scaled, and it is only kept for the log.
                if (baseRate <= 0f) return;

                // The skill factor runs from 0 to 1 at skill 100. For example, at skill 50 with
                // FlatCut 0.15 and SkillCutAt100 0.65, the total cut is 0.15 + 0.325 = 0.475.
                float skillFactor = player.GetSkillFactor(Skills.SkillType.Bows);
                float total = rules.FlatCut + rules.SkillCutAt100 * skillFactor;
                // At skill 50 the floor is 0.165, so a configured cut below the skill-only share
                // of 0.33 is raised to it.
                float floor = 0.33f * skillFactor; // the cut is never less than vanilla's skill cut
                if (total < floor) total = floor;
                // The floor beats the cap. With MaxTotalCut 0.2 at skill 100, the total is first
                // 0.8, and it ends up at max(0.2, 0.33) = 0.33.
                if (total > rules.MaxTotalCut) total = Math.Max(rules.MaxTotalCut, floor);

                float per = 1f;
                // An item with no drop prefab gets an empty key and keeps a multiplier of 1.
                var key = __instance.m_dropPrefab != null ? __instance.m_dropPrefab.name : "";
                float m;
                if (key.Length > 0 && rules.Multipliers.TryGetValue(key, out m)) per = m;

                // Continuing the example with a base drain of 10 and no multiplier: 10 × 1 × (1 −
                // 0.475) = 5.25 per second.
                float after = baseRate * per * (1f - total);
                bool holding = player.GetAttackDrawPercentage() >= 1f;
                // At full draw the rate is multiplied by the factor, so 5.25 becomes 2.625 with a
                // factor of 0.5.
                if (holding) after *= rules.FullDrawHoldFactor;

                float before = __result;
                __result = after;

                // This reads DebugLog.Value without a null check, which relies on Awake having
                // bound it before any drain call.
                if (BowStaminaPlugin.DebugLog.Value && Time.time >= nextLog)
                {
                    nextLog = Time.time + 1f;
                    BowStaminaPlugin.Log.LogInfo("Bow " + key + " skill " + (int)Math.Round(skillFactor * 100f) + " | vanilla drain " + before.ToString("0.00") +
                        "/s -> " + after.ToString("0.00") + "/s" + (holding ? " (aiming at full draw)" : " (drawing)") +
                        " | rules: " + (BowStaminaPlugin.Server != null ? "server" : "local"));
                }
            }
            catch (Exception e) { BowStaminaPlugin.Fail(e); }
        }

        // -------- networking: clients register an RPC for incoming rules; when someone joins, the server sends its own --------

        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        static void NetAwake() { BowStaminaPlugin.Server = null; }

        // ZNet.OnNewConnection (client): register the RPC the server calls with its rules.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        static void NewConnection(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // The server sends rules rather than receiving them, so it registers nothing.
                if (__instance.IsServer()) return;
                if (peer == null || peer.m_rpc == null) return;
                // The handler is registered on each new peer connection, so every connection can
                // deliver its own rules.
                peer.m_rpc.Register<ZPackage>(BowStaminaPlugin.RPC, delegate(ZRpc rpc, ZPackage pkg)
                {
                    try
                    {
                        // A package that cannot be read only logs a warning. Server then keeps its
                        // previous value and Broken is not set.
                        BowStaminaPlugin.Server = Rules.Unpack(pkg);
                        BowStaminaPlugin.Log.LogInfo("Bow stamina rules from the server: " + BowStaminaPlugin.Server.Describe());
                    }
                    catch (Exception e) { BowStaminaPlugin.Log.LogWarning("Could not read the server's bow stamina rules (using your own): " + e.Message); }
                });
            }
            catch (Exception e) { BowStaminaPlugin.Fail(e); }
        }

        // ZNet.RPC_PeerInfo (server): a player has sent their details (just connected) — send them our rules.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
        static void PeerInfo(ZNet __instance, ZRpc rpc)
        {
            try
            {
                // A client also runs RPC_PeerInfo and must not send anything, so it returns here.
                if (!__instance.IsServer()) return;
                if (rpc == null) return;
                // This sends the server's current Local rules over the RPC of the peer that just
                // reported its info.
                rpc.Invoke(BowStaminaPlugin.RPC, BowStaminaPlugin.Local.Pack());
            }
            catch (Exception e) { BowStaminaPlugin.Log.LogWarning("Could not send bow stamina rules: " + e.Message); }
        }
    }
}
