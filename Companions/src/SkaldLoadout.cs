using UnityEngine;

namespace Companions
{

    /// Weapon choice. Bow+melee inventory + estimated target distance + terrain check.
    /// Rules:
    ///  - bow switch happens at the configured distance, but the companion also stays on the bow
    ///    while the target runs away or flees, and a boss is fought with the bow until it is within 6 m.
    ///  - broken equipment (needs repair at a workbench): not picked, a note is shown once.
    ///  - terrain: different level or flying target -> bow priority.
    ///  - sight: wide only if not in melee stance AND at least 1 usable bow is there.
    ///    otherwise short vision 20 m.
    internal static class SkaldLoadout
    {
        // weapon things - broken + damage count + bow + melee check
        internal static bool Broken(ItemDrop.ItemData it) => it != null && it.m_shared != null && it.m_shared.m_useDurability && it.m_durability <= 0.0f;

        /// <summary>
        /// Only the Bow item type counts, so crossbows or other ranged types never count as bows
        /// here.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData it) => it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

        internal static bool IsMelee(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // A weapon whose AI attack range is over 10 is left out, so only short-reach
                    // weapons count as melee.
                    if (it.m_shared.m_aiAttackRange > 10f) return false;  // polearm
                    HitData.DamageTypes d = it.GetDamage();
                    // Tools are left out: any pickaxe damage, or chop damage with no slash, blunt
                    // or pierce.
                    if (d.m_pickaxe > 0f) return false;
                    if (d.m_chop > 0f && d.m_slash == 0f && d.m_blunt == 0f && d.m_pierce == 0f) return false;  // if its an axe it's chopping
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Chop and pickaxe damage are not counted, so tools do not outrank weapons. Example: slash
        /// 20 + fire 5 = 25.
        /// </summary>
        internal static float Damage(ItemDrop.ItemData it) { HitData.DamageTypes d = it.GetDamage(); return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit; }

        // ammo check + 1 bow - if no arrows, not usable
        internal static int Arrows(Humanoid h, ItemDrop.ItemData bow)
        {
            // A bow without an ammo type gives 0, so BestBow never picks it.
            if (h == null || bow == null || string.IsNullOrEmpty(bow.m_shared.m_ammoType) || h.GetInventory() == null) return 0;
            int n = 0;
            // Adds up every Ammo stack with the bow's ammo type. Example: stacks of 50 and 30 give
            // 80.
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems()) if (it != null && it.m_shared.m_ammoType == bow.m_shared.m_ammoType && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) n += it.m_stack;
            return n;
        }

        internal static ItemDrop.ItemData BestBow(Humanoid h)
        {
            ItemDrop.ItemData best = null;
            if (h?.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                if (IsBow(it) && !Broken(it) && Arrows(h, it) > 0 && (best == null || Damage(it) > Damage(best))) best = it;
            return best;
        }

        internal static ItemDrop.ItemData BestMelee(Humanoid h)
        {
            ItemDrop.ItemData best = null;
            if (h?.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                if (IsMelee(it) && !Broken(it) && (best == null || Damage(it) > Damage(best))) best = it;
            return best;
        }

        /// <summary>
        /// Holds item references and is never cleared here, so each broken item object is announced
        /// once per session.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<ItemDrop.ItemData> _brokenTold = new System.Collections.Generic.HashSet<ItemDrop.ItemData>();

        private static bool Pinned(CompanionSetup c, ItemDrop.ItemData it) { return c != null && it != null && c.IsPinnedByOwner(it); }

        // the decision itself - "why" string says what happened (log + debug)
        // target = combatTarget. stance 2 = ranged, 3 = melee. hunt = hunt order
        // (treated like ranged stance). c = used for pinned items and the name.
        internal static ItemDrop.ItemData Choose(CompanionSetup c, Humanoid h, Character me, Character target, int stance, bool hunt, out string why)
        {
            // Returns the item to switch to, or null to keep what is in hand. why can be set even
            // when null is returned, for a ranged order with no usable bow.
            why = "";
            if (h == null) return null;
            ItemDrop.ItemData current = h.GetCurrentWeapon();
            // The `c ?` test uses Unity's bool conversion, so a destroyed component counts as
            // missing.
            string nm = c ? c.GetComponent<ZNetView>()?.GetZDO()?.GetString(CompanionSetup.NameHash, "") ?? "" : "";
            if (nm.Length == 0) nm = "Your companion";

            // broken equipment (needs repair at a workbench): not usable
            if (Broken(current))
            {
                TellBroken(nm, current);
                // Melee is preferred as the replacement. The result is null when nothing else is
                // usable.
                ItemDrop.ItemData instead = BestMelee(h);
                if (instead == null) instead = BestBow(h);
                why = SkaldKnow.Localize(current.m_shared.m_name) + " is broken"; return instead;
            }
            // True only when the bow in hand has matching ammo.
            bool bowReady = IsBow(current) && Arrows(h, current) > 0;

            // if pinned, keep it (unless it is a bow without arrows)
            if (current != null && (Pinned(c, current) && (!IsBow(current) || bowReady))) return null;

            ItemDrop.ItemData bow = BestBow(h), melee = BestMelee(h);

            // hunt order or ranged stance -> bow.
            if (hunt || stance == 2)
            {
                if (bowReady) return null;                                            // bow already in hand
                // With no usable bow the current weapon is kept and the note is shown at most
                // every 120 s.
                why = hunt ? "Hunt" : "Ranged stance"; if (bow == null) { NoArrowsNote(c, nm, h); return null; } return bow;
            }
            // melee stance: melee, regardless of range
            if (stance == 3)
            {
                if (IsMelee(current)) return null;
                why = "Melee stance";
                // Can be null when there is no melee weapon. That means no switch.
                return melee;
            }
            if (target == null || me == null) return null;

            Vector3 here = me.transform.position, t = target.transform.position;
            // Example: 10 m between centres and a target radius of 1.5 gives 8.5.
            float dist = Vector3.Distance(here, t) - target.GetRadius();                           // rough distance (minus target radius)
            // target is running away: velocity and distance is same
            Vector3 vel = target.GetVelocity(); vel.y = 0f; Vector3 away = t - here; away.y = 0f;
            // Flat plane only. It needs more than 2 speed and a heading within 60 degrees of
            // straight away from the companion. The sqrMagnitude test keeps a zero vector from
            // being normalized.
            bool running = vel.magnitude > 2f && away.sqrMagnitude > 0.01f && Vector3.Dot(vel.normalized, away.normalized) > 0.5f;
            // running fast
            bool fleeing = vel.magnitude > 6f;
            // different terrain level or flying target.
            bool elevChange = Mathf.Abs(t.y - here.y) > 3f || target.IsFlying();

            float bowSw = ModConfig.BowSwitchDistance.Value;     // farther than this -> bow
            float meleeSw = ModConfig.MeleeSwitchDistance.Value;  // closer than this -> melee

            bool pressRanged, pressMelee;
            if (target.IsBoss())
            {
                // boss: bow down to 6 m - if no bow it keeps melee
                pressRanged = dist > 6f; pressMelee = dist <= 6f || bow == null;
            }
            else
            {
                // Running and fleeing only add pressure beyond 6 m.
                pressRanged = dist > bowSw || (running && dist > 6f) || (fleeing && dist > 6f) || elevChange;
                // Between the two distances neither flag is set, so the learned record decides. If
                // the melee distance is set above the bow distance both can hold, and ranged is
                // checked first.
                pressMelee = dist < meleeSw && !elevChange;
            }

            // after learning: what kind of enemy this is. Only when the distance did not
            // decide and the record is trusted enough.
            SkaldLearn.Enemy learned = SkaldLearn.For(c ? c.GetComponent<ZNetView>()?.GetZDO() : null, target);
            if (!pressRanged && !pressMelee && learned != null && SkaldLearn.Trust(learned) >= 0.3f)
            {
                // Example: Ranged 7, Melee 3 gives ranged, since 7 > 6. Ranged 5, Melee 3 decides
                // nothing.
                if (learned.Ranged > learned.Melee * 2) { pressRanged = true; }
                else if (learned.Melee > learned.Ranged * 2) { pressMelee = true; }
            }

            // logs
            string label = target.m_name.Replace("$enemy_", "") + (running ? " running away " : " ") + dist.ToString("F0") + " m";

            // Switches only when the bow is not already ready in hand.
            if (pressRanged && bow != null && !bowReady)
            {
                why = label + " (Balanced)"; return bow;
            }
            if (pressMelee && melee != null && !IsMelee(current))
            {
                why = label + " (Balanced)"; return melee;
            }
            // hands were empty - take what fits
            if (current == null)
            {
                // Order: bow if ranged is pressed, then melee, then bow.
                ItemDrop.ItemData pick = pressRanged ? bow : null; if (pick == null) pick = melee ?? bow;
                if (pick != null) why = label + " - empty hands"; return pick;
            }
            return null;
        }

        // a switch is written to the log: name, new item, old item, reason.
        internal static void Switched(CompanionSetup c, ItemDrop.ItemData from, ItemDrop.ItemData to, string why)
        {
            CompanionsPlugin.Log.LogInfo("[Loadout] " + SkaldSight.Name(c) + ": " + (to != null ? SkaldKnow.Localize(to.m_shared.m_name) : "nothing") + " <- " + (from != null ? SkaldKnow.Localize(from.m_shared.m_name) : "nothing") + ": " + why);
        }

        // Broken = one message only (shown once)
        private static void TellBroken(string nm, ItemDrop.ItemData it)
        {
            // Add returns false when the item was already announced.
            if (!_brokenTold.Add(it)) return;
            string itemName = SkaldKnow.Localize(it.m_shared.m_name);
            CompanionsPlugin.Log.LogInfo("[Loadout] " + itemName + " is BROKEN - not used until repaired");
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, nm + "'s " + itemName + " is broken - it needs a workbench.");
        }

        static float _arrowNoteAt = -999f;
        private static void NoArrowsNote(CompanionSetup c, string nm, Humanoid h)
        {
            // The timer is static, so the note shows at most once per 120 s across all companions.
            if (Time.time - _arrowNoteAt < 120f) return;
            _arrowNoteAt = Time.time;
            // Tells apart having no bow from having a bow that lacks arrows or is broken.
            bool hasBow = false; foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems()) if (IsBow(it)) { hasBow = true; break; }
            string text = hasBow ? (nm + " has no arrows (or the bow is broken) - using what they have.") : (nm + " has no bow.");
            CompanionsPlugin.Log.LogInfo("[Loadout] " + text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }

        // sight - bow + melee + arrows. no bow = 20 m. check once around 2 s per companion.
        static readonly System.Collections.Generic.Dictionary<int, float> _sightAt = new System.Collections.Generic.Dictionary<int, float>();
        internal static void UpdateSight(BaseAI ai, CompanionSetup c)
        {
            try
            {
                if (ai == null) return;
                int id = ai.GetInstanceID();
                // Keyed by instance id. Entries are never removed.
                float at; if (_sightAt.TryGetValue(id, out at) && Time.time - at < 2f) return;   // once per 2 s per companion
                _sightAt[id] = Time.time;
                Humanoid h = ai.GetComponent<Humanoid>();
                bool ranged = c != null && c.GetCombatStance() != 3 && BestBow(h) != null;
                // Sight is never under 20 m. Hearing is 60% of sight, at least 20. Example: 50 m
                // sight gives 30 m hearing.
                float want = ranged ? Mathf.Max(20f, ModConfig.SightRange.Value) : 20f;
                // The 0.5 m tolerance avoids rewriting and re-logging the same range every check.
                if (Mathf.Abs(ai.m_viewRange - want) > 0.5f) { ai.m_viewRange = want; ai.m_hearRange = Mathf.Max(20f, want * 0.6f); CompanionsPlugin.Log.LogInfo(string.Format("[Loadout] {0} sight {1:F0} m ({2})", SkaldSight.Name(c), want, ranged ? "bow + arrows" : "no usable bow / Melee")); }
            }
            catch (System.Exception) {}
        }

        // have to wait for the bow: support fight (Help on) or boss.
        internal static bool Tough(CompanionSetup c, Character target)
        {
            return SkaldOrders.HelpActive(c) || (target != null && target.IsBoss());
        }

        static readonly System.Collections.Generic.Dictionary<int, float> _lastSwitch = new System.Collections.Generic.Dictionary<int, float>();
    }
}
