using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rensatec.LanmeNex
{
    /// <summary>
    /// Pet levels come from the XP stored on the pet. It also remembers which pets hit which enemy,
    /// for the XP share.
    /// </summary>
    internal static class PetLevels
    {
        internal const int MaxLevel = 20;
        /// <summary>
        /// Keyed by Unity instance ID, so it only covers enemies loaded here. Each pet keeps only
        /// the time of its latest hit.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<ZDOID, float>> hits = new Dictionary<int, Dictionary<ZDOID, float>>();  // enemy instance -> pets that struck it, when

        /// <summary>
        /// XP to go from this level to the next. Level 1 needs 10 + 20 = 30, and level 4 needs 10 *
        /// 8 + 20 = 100.
        /// </summary>
        internal static float Need(int level) { return 10f * Mathf.Pow(level, 1.5f) + 20f; }
        /// <summary>
        /// TotalFor(1) = 0, TotalFor(2) = 30, TotalFor(3) = 30 + 48.3 = 78.3.
        /// </summary>
        internal static float TotalFor(int level) { float t = 0f; for (int i = 1; i < level; i++) { t += Need(i); } return t; }     // total XP to reach a level
        /// <summary>
        /// Level 1 at 0 XP, 2 from 30 and 3 from about 78.3, never above MaxLevel.
        /// </summary>
        internal static int LevelOf(float xp) { int l = 1; while (l < MaxLevel && xp >= TotalFor(l + 1)) { l++; } return l; }

        // How many times its natural health a companion has at the top level, by kind
        internal static float Cap(Character c)
        {
            string n = c != null ? Utils.GetPrefabName(c.gameObject) : "";         // the prefab name, without any clone suffix
            if (n.StartsWith("Hare")) { return 6f; }                               // a hare: up to six times as durable
            if (n.StartsWith("Boar")) { return 10f; }                              // a boar: ten times
            if (n.StartsWith("Wolf")) { return 3f; }                               // three times
            if (n.StartsWith("Asksvin")) { return 2f; }                            // twice
            return 2f;                                                             // everything else: twice
        }

        // The kind's natural health, remembered on the pet once known (falls back to the stored base, then the current maximum)
        internal static float NaturalHp(Character c, ZDO z)
        {
            // "mhc_nathp" is only written by the pet's owner. Elsewhere the fallback is worked out
            // again on each call.
            float v = z.GetFloat("mhc_nathp", 0f);
            if (v > 0f) { return v; }
            float b = z.GetFloat("mhc_basehp", 0f);
            v = b > 0f ? b : c.GetMaxHealth();
            // A pet with no health reading still gets 1, never zero or less.
            if (v <= 0f) { v = 1f; }
            ZNetView n = c.GetComponent<ZNetView>();
            if (n != null && n.IsValid() && n.IsOwner()) { z.Set("mhc_nathp", v); }
            return v;
        }

        internal static float LevelBase(Character c, ZDO z)
        {
            int level = LevelOf(z.GetFloat("mhc_xp", 0f));
            // Linear from natural health at level 1 to Cap times it at level 20. A boar with
            // natural health 100 at level 10 gets 100 * (1 + 9 * 9 / 19) ≈ 526.
            return NaturalHp(c, z) * (1f + (Cap(c) - 1f) * (level - 1) / (MaxLevel - 1f));
        }

        internal static void PetHit(Character victim, Character pet)
        {
            // Players and tamed creatures are never tracked, so hits on them earn nothing.
            if (victim == null || pet == null || victim.IsPlayer() || victim.IsTamed()) { return; }
            ZNetView pn = pet.GetComponent<ZNetView>();
            if (pn == null || !pn.IsValid()) { return; }
            int key = victim.GetInstanceID();
            Dictionary<ZDOID, float> ws;
            if (!hits.TryGetValue(key, out ws))
            {
                ws = new Dictionary<ZDOID, float>();
                if (hits.Count >= 400) { hits.Clear(); }        // a cap, so nothing leaks; the new entry stays
                hits[key] = ws;
            }
            // A later hit by the same pet only refreshes its time.
            ws[pn.GetZDO().m_uid] = Time.time;
        }

        internal static void EnemyDied(Character victim)
        {
            if (victim == null) { return; }
            Dictionary<ZDOID, float> ws;
            if (!hits.TryGetValue(victim.GetInstanceID(), out ws)) { return; }
            // Removed first, so a second death call for the same enemy pays nothing.
            hits.Remove(victim.GetInstanceID());
            // An eighth of max health, tripled for bosses and clamped to 1..300. 200 health gives
            // 25, and a boss with 400 gives 150.
            int xp = Mathf.Clamp(Mathf.RoundToInt(victim.GetMaxHealth() / 8f * (victim.IsBoss() ? 3f : 1f)), 1, 300);
            foreach (KeyValuePair<ZDOID, float> w in ws)
            {
                if (Time.time - w.Value > 60f) { continue; }            // it had been left behind
                ZDO pz = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(w.Key) : null;    // sent to whoever owns the pet
                // Every pet that hit within the minute gets the full amount, not a split of it.
                if (pz != null && ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(pz.GetOwner(), w.Key, "mhc_xp", new object[] { xp }); }
            }
        }
    }

    // a pet's hit on an enemy is remembered for the XP share
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_RPC_Damage_Xp
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) { return; }
                Character src = hit.GetAttacker();
                ZDO z;
                if (src != null && CompanionsPlugin.IsPet(src, out z)) { PetLevels.PetHit(__instance, src); }
            }
            catch { }
        }
    }

    // When an enemy dies, the pets that hit it in the last minute get XP. OnDeath is patched on Character and, where it
    // declares its own, on Humanoid.
    [HarmonyPatch]
    internal static class P_EnemyDeath_Xp
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.DeclaredMethod(typeof(Character), "OnDeath");
            System.Reflection.MethodBase h = HarmonyLib.AccessTools.DeclaredMethod(typeof(Humanoid), "OnDeath");
            // Humanoid is patched as well only when it declares its own OnDeath.
            if (h != null) { yield return h; }
        }

        private static void Prefix(Character __instance)
        {
            try
            {
                ZDO z;
                // A prefix, so it runs before the death is handled. Deaths of players and pets
                // award nothing.
                if (__instance != null && !__instance.IsPlayer() && !CompanionsPlugin.IsPet(__instance, out z)) { PetLevels.EnemyDied(__instance); }
            }
            catch (Exception e) { Server.ErrOnce("pet xp", e); }
        }
    }
}
