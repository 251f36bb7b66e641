using System.Collections.Generic;
using UnityEngine;

namespace Rensatec.LanmeNex
{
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
