/*
 * Lets a companion humanoid wear up to two extra utility items besides its real utility slot, and
 * keeps its ammo matched to the current weapon. Extra items are marked in their custom data, and
 * their equip status effects are applied by hand. Tick throttles this to once every two seconds
 * per instance and isolates each step's failures. MaxFor derives the carry limit from the worn
 * gear. On death, KeepOnDeath moves worn items into a serialized bag in the local player's custom
 * data, keyed by world, and RestoreSoon later puts them into the revived body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal static class SkaldSlots
    {
        /// <summary>
        /// Only the presence of this custom-data key marks an item as worn in an extra slot; its
        /// value is never read.
        /// </summary>
        internal const string WornKey = "skald_worn";

        /// <summary>
        /// Belt prefab names treated as one family: at most one of them counts across the real slot
        /// and the extra slots.
        /// </summary>
        private static readonly HashSet<string> OneBelt = new HashSet<string>
        {
            "BeltStrength", "BeltYmir_TW", "InfusedBeltStrength",
        };

        /// <summary>
        /// Accessors for the humanoid's real utility and ammo slots; this class reads them but
        /// never assigns them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _utilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _ammoItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");

        internal static bool IsWorn(ItemDrop.ItemData it) => it != null && it.m_customData != null && it.m_customData.ContainsKey(WornKey);

        /// <summary>
        /// Name used to tell items apart: the drop prefab's name if there is one, else the shared
        /// item name, else empty.
        /// </summary>
        private static string Prefab(ItemDrop.ItemData it) =>
            it != null && it.m_dropPrefab != null ? it.m_dropPrefab.name : it?.m_shared?.m_name ?? "";

        /// <summary>
        /// Only a stats effect yields a carry bonus; any other effect, or none, gives 0.
        /// </summary>
        private static float CarryBonus(ItemDrop.ItemData it) =>
            it?.m_shared?.m_equipStatusEffect is SE_Stats s ? s.m_addMaxCarryWeight : 0f;

        /// <summary>
        /// One-entry cache holding the last inventory asked about, the frame it was computed in and
        /// the result.
        /// </summary>
        private static Inventory _cacheInv;
        private static int _cacheFrame = -1;
        private static float _cacheMax;

        /// <summary>
        /// Example with a base of 300: a worn +150 belt weighing 1 and armour weighing 10 give 300
        /// + 150 + 0.5 + 5 = 455.5. A null inventory returns the base without touching the cache.
        /// </summary>
        internal static float MaxFor(Inventory inv)
        {
            float v = CompanionTierData.MaxCarryWeight;
            if (inv == null) return v;
            // Repeated calls for the same inventory within one frame scan its items only once.
            if (ReferenceEquals(inv, _cacheInv) && Time.frameCount == _cacheFrame) return _cacheMax;
            float bonus = 0f, halfWeight = 0f;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it != null && (it.m_equipped || IsWorn(it)))
                {
                    bonus += CarryBonus(it);
                    // Half of each worn item's own weight is added to the limit, so worn gear
                    // costs only half its weight.
                    halfWeight += it.GetWeight() * 0.5f;
                }
            _cacheInv = inv; _cacheFrame = Time.frameCount; _cacheMax = v + bonus + halfWeight;
            return _cacheMax;
        }

        internal static void Tick(Humanoid h)
        {
            if (h == null) return;
            int id = h.GetInstanceID();
            float next;
            // The next allowed time is stored before the work runs, so a step that throws still
            // waits the full two seconds.
            if (_next.TryGetValue(id, out next) && Time.time < next) return;
            _next[id] = Time.time + 2f;
            // Each step has its own try, so a failure while wearing belts does not skip the ammo
            // check.
            try { WearExtras(h); } catch (Exception e) { SkaldGuard.Fail("Slots", e); }
            try { Ammo(h); } catch (Exception e) { SkaldGuard.Fail("Slots", e); }
        }

        /// <summary>
        /// Next allowed tick time, keyed by the humanoid's instance ID.
        /// </summary>
        private static readonly Dictionary<int, float> _next = new Dictionary<int, float>();

        /// <summary>
        /// Ranks the candidate belts and takes at most two with distinct names. A second pass over
        /// the inventory then brings each item's marker, equipped flag and effect into line with
        /// that choice.
        /// </summary>
        internal static void WearExtras(Humanoid h)
        {
            Inventory inv = h.GetInventory();
            if (inv == null) return;
            SEMan se = h.GetSEMan();
            ItemDrop.ItemData util = _utilityItem(h);
            // True when the real slot already holds a member of the one-belt family.
            bool haveOneBelt = util != null && OneBelt.Contains(Prefab(util));
            HashSet<string> names = new HashSet<string>();
            // Reserves the real slot's name, so an extra slot never repeats it.
            if (util != null) names.Add(Prefab(util));
            List<ItemDrop.ItemData> belts = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && it != util) belts.Add(it);
            // Sorts in descending order of score: carry bonus, plus 1 for any equip effect, plus
            // quality / 100. For example, a +150 belt of quality 2 scores 151.02, while an
            // effect-less item of quality 4 scores 0.04.
            belts.Sort((a, b) => (CarryBonus(b) + (b.m_shared.m_equipStatusEffect != null ? 1f : 0f) + b.m_quality * 0.01f)
                .CompareTo(CarryBonus(a) + (a.m_shared.m_equipStatusEffect != null ? 1f : 0f) + a.m_quality * 0.01f));
            var chosen = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in belts)
            {
                if (chosen.Count >= 2) break;
                string pn = Prefab(it);
                // Any item whose name is already taken, by the real slot or an earlier pick, is
                // skipped.
                if (names.Contains(pn)) continue;
                if (OneBelt.Contains(pn))
                {
                    if (haveOneBelt) continue;        // a second of THIS family adds nothing
                    haveOneBelt = true;
                }
                names.Add(pn);
                chosen.Add(it);
            }
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null) continue;
                // There are three cases: newly chosen, no longer chosen, or still chosen and
                // already marked. An item that is neither chosen nor marked is left alone.
                bool want = chosen.Contains(it);
                bool worn = IsWorn(it);
                if (want && !worn)
                {
                    // The marker is stored with the item's custom data. Setting m_equipped makes
                    // MaxFor and KeepOnDeath count the item.
                    it.m_customData[WornKey] = "1";
                    it.m_equipped = true;
                    if (se != null && it.m_shared.m_equipStatusEffect != null)
                        se.AddStatusEffect(it.m_shared.m_equipStatusEffect, false, 0, 0f, -1);
                    CompanionsPlugin.Log.LogInfo("[Slots] wearing " + it.m_shared.m_name.Replace("$item_", "") + " in an extra utility slot");
                }
                else if (!want && worn)
                    Unwear(h, it);
                else if (want && worn)
                {
                    // worn since before a restart - only the runtime effect needs to be back
                    it.m_equipped = true;
                    // The effect is re-added only when the manager lacks it by name hash, so no
                    // second copy is stacked.
                    StatusEffect effect = it.m_shared.m_equipStatusEffect;
                    if (se != null && effect != null && !se.HaveStatusEffect(effect.NameHash()))
                        se.AddStatusEffect(effect, false, 0, 0f, -1);
                }
            }
        }

        /// <summary>
        /// Removes the marker and its effect. m_equipped stays as it is on the real slot's item, and
        /// the effect stays while the real slot's item gives it.
        /// </summary>
        private static void Unwear(Humanoid h, ItemDrop.ItemData it)
        {
            it.m_customData.Remove(WornKey);
            if (!ReferenceEquals(it, _utilityItem(h))) it.m_equipped = false; // the real utility slot belongs to vanilla unequip logic
            SEMan se = h.GetSEMan();
            // The effect stays when the real utility item gives the same one, because removal by
            // name hash would strip that as well.
            if (se != null && it.m_shared.m_equipStatusEffect != null && it.m_shared.m_equipStatusEffect != _utilityItem(h)?.m_shared.m_equipStatusEffect)
                se.RemoveStatusEffect(it.m_shared.m_equipStatusEffect.NameHash(), false);
            CompanionsPlugin.Log.LogInfo("[Slots] took off " + it.m_shared.m_name.Replace("$item_", "") + " (extra utility slot)");
        }

        /// <summary>
        /// Does nothing when the weapon uses no ammo, or when the current ammo is still stacked, in
        /// the inventory and of the weapon's type. Otherwise it picks the ammo of that type with
        /// the highest total damage; ties keep the first one found.
        /// </summary>
        private static void Ammo(Humanoid h)
        {
            ItemDrop.ItemData w = h.GetCurrentWeapon();
            if (w == null || string.IsNullOrEmpty(w.m_shared.m_ammoType)) return;
            ItemDrop.ItemData cur = _ammoItem(h);
            Inventory inv = h.GetInventory();
            if (cur != null && cur.m_stack > 0 && inv.ContainsItem(cur) && cur.m_shared.m_ammoType == w.m_shared.m_ammoType) return;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it != null && it.m_shared.m_ammoType == w.m_shared.m_ammoType && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    && (best == null || it.m_shared.m_damages.GetTotalDamage() > best.m_shared.m_damages.GetTotalDamage()))
                    best = it;
            // Equips only when a different item wins.
            if (best != null && !ReferenceEquals(best, cur))
            {
                h.EquipItem(best, false);
                CompanionsPlugin.Log.LogInfo("[Slots] ammo: " + best.m_shared.m_name.Replace("$item_", "") + " x" + best.m_stack);
            }
        }

        /// <summary>
        /// A per-world key into the player's custom data. It is null without a network instance,
        /// and both callers then stop.
        /// </summary>
        private static string Key()
        { return ZNet.instance != null ? "Skald_Kept_" + ZNet.instance.GetWorldUID() : null; }

        /// <summary>
        /// Returns how many worn items left the body, or 0 on a mismatch or failure. It acts only
        /// when the local player's ID, as a string, equals ownerId.
        /// </summary>
        internal static int KeepOnDeath(Humanoid h, string ownerId)
        {
            try
            {
                Player p = Player.m_localPlayer;
                string key = Key();
                if (p == null || key == null || h?.GetInventory() == null) return 0;
                if (p.GetPlayerID().ToString() != ownerId) return 0;
                Inventory bag = new Inventory("SkaldKept", null, 8, 4);
                List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                    if (it != null && (it.m_equipped || IsWorn(it) || h.IsItemEquiped(it))) worn.Add(it);
                if (worn.Count == 0) return 0;
                // Items kept at an earlier death are loaded first, so this death adds to them
                // instead of replacing them.
                if (p.m_customData.TryGetValue(key, out string got) && got.Length > 0) Load(bag, got);
                int kept = 0;
                foreach (ItemDrop.ItemData it in worn)
                {
                    // A clone with its equipped flag and marker cleared goes into the 8×4 bag. The
                    // original is removed only if the bag accepted the clone, so items that do not
                    // fit stay in the inventory.
                    ItemDrop.ItemData c = it.Clone();
                    c.m_equipped = false;
                    c.m_customData.Remove(WornKey);
                    if (bag.AddItem(c))
                    {
                        h.GetInventory().RemoveItem(it);
                        kept++;
                    }
                }
                ZPackage pkg = new ZPackage();
                bag.Save(pkg);
                // The serialized bag is stored as base64, and the profile is saved at once.
                p.m_customData[key] = Convert.ToBase64String(pkg.GetArray());
                Game.instance?.SavePlayerProfile(false, false);
                CompanionsPlugin.Log.LogInfo($"[Slots] {kept} worn item(s) kept with her soul - not in the grave");
                return kept;
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogError("[Slots] keeping her worn items failed (they go to the grave): " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reverses the serialization done in KeepOnDeath.
        /// </summary>
        private static void Load(Inventory into, string b64) { into.Load(new ZPackage(Convert.FromBase64String(b64))); }

        /// <summary>
        /// Coroutine: waits 1.5 s, barks, then hands the saved items back, but only if the body's
        /// ZDO owner equals the local player's ID.
        /// </summary>
        internal static IEnumerator RestoreSoon(GameObject go)
        {
            yield return new WaitForSeconds(1.5f);
            CompanionTalk.Bark(go, "revived");
            try
            {
                Player p = Player.m_localPlayer;
                string key = Key();
                if (go == null || p == null || key == null) yield break;
                if (!p.m_customData.TryGetValue(key, out string got) || got.Length == 0) yield break;
                CompanionSetup cs = go.GetComponent<CompanionSetup>();
                Humanoid h = go.GetComponent<Humanoid>();
                ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
                if (h == null || z == null || z.GetString(CompanionSetup.OwnerHash, "") != p.GetPlayerID().ToString()) yield break;
                Inventory bag = new Inventory("SkaldKept", null, 8, 4);
                Load(bag, got);
                Inventory inv = h.GetInventory();
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(bag.GetAllItems());
                int given = 0, dropped = 0;
                foreach (ItemDrop.ItemData it in items)
                {
                    if (inv.AddItem(it)) { given++; continue; }
                    // Items that do not fit are dropped one unit above the body.
                    ItemDrop.DropItem(it, it.m_stack, go.transform.position + Vector3.up, Quaternion.identity);
                    dropped++;
                }
                // The key is removed only after every item was given or dropped; an exception
                // before this point leaves the saved data in place.
                p.m_customData.Remove(key);
                Game.instance?.SavePlayerProfile(false, false);
                cs?.SyncEquipmentToInventory();
                CompanionsPlugin.Log.LogInfo($"[Slots] gave back {given} worn item(s) to her new body" + (dropped > 0 ? $" ({dropped} dropped at her feet - bag full)" : ""));
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogError("[Slots] giving back her worn items failed - they are still saved on your character: " + e.Message);
            }
        }
    }
}
