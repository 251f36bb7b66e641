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

    // Warnings about enemies whose weapons carry an elemental damage kind (at least 10 points, or 30% of the weapon's
    // total) that the pet is vulnerable to, pointing out which mead would help.
    internal static class PetWeak
    {
        /// <summary>
        /// This order is the order of kinds in a warning, and Danger returns the first match.
        /// </summary>
        private static readonly string[] Kinds = { "poison", "fire", "frost", "lightning", "spirit" };   // the elemental kinds an enemy weapon may carry
        private static readonly Dictionary<string, string[]> enemyKinds = new Dictionary<string, string[]>();
        internal static readonly int PoisonHash = "Poison".GetStableHashCode();

        private static float Of(HitData.DamageTypes d, string k)
        {
            switch (k)
            {
                case "poison": return d.m_poison;
                case "fire": return d.m_fire;
                case "frost": return d.m_frost;
                case "lightning": return d.m_lightning;
                // Any other name reads spirit.
                default: return d.m_spirit;
            }
        }

        // the pet's resistance to a damage kind
        private static HitData.DamageModifier Mod(Character c, string k)
        {
            HitData.DamageModifiers m = c.m_damageModifiers;
            switch (k)
            {
                case "poison": return m.m_poison;
                case "fire": return m.m_fire;
                case "frost": return m.m_frost;
                case "lightning": return m.m_lightning;
                case "spirit": return m.m_spirit;
                case "blunt": return m.m_blunt;
                case "slash": return m.m_slash;
                // Any other name reads pierce.
                default: return m.m_pierce;
            }
        }

        // Normal, Weak, VeryWeak and SlightlyWeak count; the resistances don't
        private static bool Vulnerable(HitData.DamageModifier m)
        {
            // Normal counts, so a pet with no resistance to a kind is warned about it too.
            return m == HitData.DamageModifier.Normal || m == HitData.DamageModifier.Weak || m == HitData.DamageModifier.VeryWeak || m == HitData.DamageModifier.SlightlyWeak;
        }

        // the kinds from the list that this enemy's weapons carry in earnest (humanoids only), cached per prefab
        internal static string[] EnemyKinds(Character e)
        {
            string prefab = Utils.GetPrefabName(e.gameObject);
            string[] cached;
            // The result, even an empty one, stays cached for good under the prefab name.
            if (enemyKinds.TryGetValue(prefab, out cached)) { return cached; }
            List<GameObject> drops = new List<GameObject>();
            Humanoid h = e as Humanoid;
            // Only humanoids' items are read, so for any other enemy the list stays empty.
            if (h != null)
            {
                if (h.m_defaultItems != null) { drops.AddRange(h.m_defaultItems); }
                if (h.m_randomWeapon != null) { drops.AddRange(h.m_randomWeapon); }
                try
                {
                    if (h.m_randomSets != null)
                    {
                        foreach (Humanoid.ItemSet s in h.m_randomSets) { if (s != null && s.m_items != null) { drops.AddRange(s.m_items); } }
                    }
                }
                catch { }
            }
            List<string> list = new List<string>();
            foreach (string k in Kinds)
            {
                foreach (GameObject go in drops)
                {
                    ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) { continue; }
                    HitData.DamageTypes d = id.m_itemData.m_shared.m_damages;
                    float v = Of(d, k);
                    float total = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                    // A kind counts at 10 points or at 30% of the weapon's total. 8 poison with 12
                    // blunt counts (30% of 20 is 6). 8 poison with 40 slash doesn't (30% of 48 is
                    // 14.4).
                    if (v <= 0f || (v < 10f && v < total * 0.3f)) { continue; }
                    list.Add(k);
                    // One weapon is enough, and each kind is added once.
                    break;
                }
            }
            string[] r = list.ToArray();
            enemyKinds[prefab] = r;
            return r;
        }

        // the damage kind of this enemy that the pet is vulnerable to, or a note when this kind of enemy knocked the pet
        // out within the last five minutes; null if neither
        internal static string Danger(Character pet, ZDO z, Character enemy)
        {
            foreach (string k in EnemyKinds(enemy))
            {
                if (Vulnerable(Mod(pet, k))) { return k; }
            }
            string by = z.GetString("mhc_downby", "");
            // 300000 ms is five minutes since this kind of enemy knocked the pet out.
            if (by.Length > 0 && by == Utils.GetPrefabName(enemy.gameObject) && CompanionsPlugin.NowMs() - z.GetLong("mhc_downbyms", 0L) < 300000L) { return "it knocked me out"; }
            return null;
        }

        // Tells the leader once per enemy type (remembered on the pet) which of the enemy's damage kinds the pet can't
        // resist, and which mead would help.
        internal static void WarnOnce(Character pet, ZDO z, Character enemy, Player leader)
        {
            string prefab = Utils.GetPrefabName(enemy.gameObject);
            string seen = z.GetString("mhc_warned", "");
            // Wrapped in commas so a prefab name that is only part of one already seen isn't taken
            // for it.
            if (("," + seen + ",").Contains("," + prefab + ",")) { return; }
            List<string> hits = new List<string>();
            foreach (string k in EnemyKinds(enemy))
            {
                if (Vulnerable(Mod(pet, k))) { hits.Add(k); }
            }
            if (hits.Count == 0) { return; }
            ZNetView nv = pet.GetComponent<ZNetView>();
            // Only the owner records it, so elsewhere the same warning may come again.
            if (nv != null && nv.IsOwner()) { z.Set("mhc_warned", (seen.Length > 0 ? seen + "," : "") + prefab); }
            string en = Localization.instance != null ? Localization.instance.Localize(enemy.m_name) : enemy.m_name;
            string pn = Localization.instance != null ? Localization.instance.Localize(pet.m_name) : pet.m_name;
            // suggest the matching resistance mead
            string brew = hits.Contains("poison") ? " A Poison Resistance mead would help." : hits.Contains("fire") ? " A Fire Resistance mead would help." : hits.Contains("frost") ? " A Frost Resistance mead would help." : "";
            // Kinds join as "poison and fire". The mead named is for the first of poison, fire and
            // frost that applies, and lightning or spirit alone get none.
            string text = CompanionsPlugin.PetName(pet) + ": " + en + " hits with " + string.Join(" and ", hits.ToArray()) + " - a " + pn + " can't resist it. I'll keep back unless it comes for us." + brew;
            CompanionsPlugin.Tell(leader, text);
            CompanionsPlugin.Log.LogInfo("Companions: weakness warning - " + text);
        }

        // the passport line: what the pet is weak to and what it resists
        internal static string Line(Character pet)
        {
            List<string> weak = new List<string>(), halved = new List<string>();
            string[] kinds = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
            foreach (string k in kinds)
            {
                HitData.DamageModifier m = Mod(pet, k);
                // Normal goes in neither list. Every other modifier that isn't a weakness,
                // immunity included, shows under Resists.
                if (m == HitData.DamageModifier.Weak || m == HitData.DamageModifier.VeryWeak || m == HitData.DamageModifier.SlightlyWeak) { weak.Add(k); }
                else if (m != HitData.DamageModifier.Normal) { halved.Add(k); }
            }
            return "Weak to: <color=#ff9f7f>" + (weak.Count > 0 ? string.Join(", ", weak.ToArray()) : "nothing special") + "</color>     Resists: <color=#9fe39f>" + (halved.Count > 0 ? string.Join(", ", halved.ToArray()) : "nothing") + "</color>  <color=#9a9a9a>(everything else hurts normally)</color>";
        }
    }
}
