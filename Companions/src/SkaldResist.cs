/*
 * Answers two questions about poison, fire and frost, which are passed as the lowercase strings
 * "poison", "fire" and "frost". EnemyKinds finds which of them an enemy's items deal. It inspects
 * a Humanoid's default items, random weapons and random item sets once per prefab name, then
 * caches the answer, so later calls for that prefab are dictionary lookups. Resists checks whether
 * a consumable's SE_Stats damage modifiers resist one of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>Which elemental damage an enemy deals, and whether a consumable resists it.</summary>
    internal static class SkaldResist
    {
        internal static readonly int PoisonSE = "Poison".GetStableHashCode();
        internal static readonly int BurningSE = "Burning".GetStableHashCode();
        internal static readonly int FrostSE = "Frost".GetStableHashCode();
        private static readonly Dictionary<string, string[]> _kinds = new Dictionary<string, string[]>();

        private static float Of(HitData.DamageTypes d, string kind)
        {
            // Any kind other than poison or fire reads the frost damage.
            if (kind == "poison") return d.m_poison;
            if (kind == "fire") return d.m_fire;
            return d.m_frost;
        }

        internal static string[] EnemyKinds(Character enemy)
        {
            string prefab = Utils.GetPrefabName(enemy.gameObject);
            string[] kinds;
            // Results are cached per prefab name, not per instance, so the first enemy of a prefab
            // decides the answer for all of them, an empty array included.
            if (_kinds.TryGetValue(prefab, out kinds)) return kinds;
            List<GameObject> items = new List<GameObject>();
            // Enemies that are not Humanoid have no item lists here, so they always get an empty
            // result.
            Humanoid humanoid = enemy as Humanoid;
            if (humanoid != null)
            {
                if (humanoid.m_defaultItems != null) items.AddRange(humanoid.m_defaultItems);
                if (humanoid.m_randomWeapon != null) items.AddRange(humanoid.m_randomWeapon);
                try
                {
                    if (humanoid.m_randomSets != null)
                    {
                        foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                        {
                            if (set != null && set.m_items != null) items.AddRange(set.m_items);
                        }
                    }
                }
                catch
                {
                }
            }
            List<string> found = new List<string>();
            foreach (string kind in new string[] { "poison", "fire", "frost" })
            {
                foreach (GameObject go in items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    HitData.DamageTypes damages = drop.m_itemData.m_shared.m_damages;
                    float part = Of(damages, kind);
                    float total = damages.m_blunt + damages.m_slash + damages.m_pierce + damages.m_fire + damages.m_frost + damages.m_lightning + damages.m_poison + damages.m_spirit;
                    // An item counts for a kind when that damage is positive and is either at
                    // least 10 or at least 30% of the item's total. For example, 6 fire out of a
                    // total of 14 is 43% and counts, while 6 fire out of 40 is 15% and does not.
                    if (part > 0f && (part >= 10f || part >= total * 0.3f))
                    {
                        found.Add(kind);
                        // One qualifying item is enough for a kind. The break moves on to the next
                        // kind, so each kind appears at most once, in the order poison, fire,
                        // frost.
                        break;
                    }
                }
            }
            kinds = found.ToArray();
            _kinds[prefab] = kinds;
            return kinds;
        }

        internal static bool Resists(ItemDrop.ItemData item, string kind)
        {
            // Only consumables whose status effect is an SE_Stats with modifiers can resist.
            // Anything else, including a null item, returns false.
            SE_Stats stats = (item != null ? item.m_shared?.m_consumeStatusEffect : null) as SE_Stats;
            if (stats == null || stats.m_mods == null) return false;
            // Unknown kind strings map to Frost, the same as in Of.
            HitData.DamageType type = kind == "poison" ? HitData.DamageType.Poison : kind == "fire" ? HitData.DamageType.Fire : HitData.DamageType.Frost;
            foreach (HitData.DamageModPair mod in stats.m_mods)
            {
                // m_type is tested as a bit flag, so a modifier that covers several damage types
                // also matches.
                if ((mod.m_type & type) == 0) continue;
                // Only Resistant, VeryResistant or Immune count; weaker or neutral modifiers do
                // not.
                if (mod.m_modifier == HitData.DamageModifier.Resistant || mod.m_modifier == HitData.DamageModifier.VeryResistant || mod.m_modifier == HitData.DamageModifier.Immune)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
