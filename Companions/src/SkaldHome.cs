using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // === Idle life (a lived-in home) ============================================================
    // While YOU were away he works out how long it has been (capped at 8 in-game hours) and does its
    // worth - chopping, mining or foraging - straight into nearby home chests (else his bag), eats a
    // little, and says "While you were away I chopped 18 wood". Near home he also builds his OWN fire
    // pit, cooking station and chest, paid from his bag and his home chests.
    internal static class SkaldHome
    {
        internal static readonly int SeenHash = "Skald_LifeSeen".GetStableHashCode();        // long: game time (ms) he was last seen alive
        internal static readonly int SeenJobHash = "Skald_LifeSeenJob".GetStableHashCode();  // the job setting at that time
        internal static readonly int BuildHash = "Skald_LifeBuild".GetStableHashCode();      // bool: may he build at home

        /// <summary>
        /// Per-companion throttles keyed by ZDO id. They hold local Time.time values, so they are
        /// not saved and start empty each session.
        /// </summary>
        static readonly Dictionary<long, float> _nextSeenWrite = new Dictionary<long, float>();
        static readonly Dictionary<long, float> _nextBuild = new Dictionary<long, float>();

        /// <summary>
        /// A missing ZDO counts as allowed, and so does an unset flag (default true).
        /// </summary>
        internal static bool BuildOn(ZDO z) { return z == null || z.GetBool(BuildHash, true); }
        internal static readonly int LastForageHash = "Skald_LastForage".GetStableHashCode();

        /// <summary>
        /// Returns 0 with no ZNet, and Tick treats that as "not ready" and does nothing.
        /// </summary>
        static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }

        /// <summary>
        /// Runs per companion: first credits any away time, then at most once every 60 s tries one
        /// home build step.
        /// </summary>
        internal static void Tick(CompanionSetup c, ZDO z)
        {
            long id = z.m_uid.ID;
            double now = Now();
            if (now <= 0.0) return;

            // --- how long have they really been away? (ALWAYS the game time we last saved,
            //     every 30 s, never a per-tick delta) ---
            double lastLife = z.GetLong(SeenHash, 0L) / 1000.0;
            // Only gaps over 120 s count as being away. The time is re-saved every 30 s while he
            // is seen, so ordinary play never gets near that limit; sleeping does (the night's hours
            // are skipped), so a gap while the player is in bed is no absence (SkaldLife ticks only
            // with a local player).
            bool slept = Player.m_localPlayer.InBed() || Player.m_localPlayer.IsSleeping();
            if (lastLife > 0.0 && (now - lastLife) > 120.0 && !slept)
                CatchUp(c, z, now - lastLife, z.GetInt(SeenJobHash, 0));
            // Saves when nothing is saved yet, right after a catch-up or a night slept (so the
            // same gap is never credited), on this id's first tick, or when the 30 s timer is due.
            if (lastLife <= 0.0 || (now - lastLife) > 120.0 || !_nextSeenWrite.TryGetValue(id, out float nextWrite) || Time.time >= nextWrite)
            {
                _nextSeenWrite[id] = Time.time + 30f;
                // Stored in milliseconds as a long, e.g. 5025.5 s is saved as 5025500.
                z.Set(SeenHash, (long)(now * 1000.0));
                // The job is saved with the time, so the catch-up uses the job he had when last
                // seen, not the current one.
                z.Set(SeenJobHash, z.GetInt(CompanionSetup.ActionModeHash, 0));
            }

            // --- self-sufficiency: near home, build their own kitchen (firepit + cooking station)
            //     when they lack one, or a chest for home ---
            if (BuildOn(z) && SkaldGuard.On("Home") && (!_nextBuild.TryGetValue(id, out float nextBuild) || Time.time >= nextBuild))
            {
                // The timer is set before trying, so a build that throws is retried only after
                // another 60 s.
                _nextBuild[id] = Time.time + 60f;
                try { TryBuild(c, z); } catch (Exception e) { SkaldGuard.Fail("Home", e); }
            }
        }

        /// <summary>Clears the last-seen time, so no away time is credited from before this point.</summary>
        internal static void ForgetSeen(ZDO z)
        {
            // A zero time reads as "never seen". The next Tick therefore credits nothing and just
            // saves a fresh time.
            if (z != null) z.Set(SeenHash, 0L);
        }

        // === While you were away (work + food) ======================================================

        static float Skill(CompanionSetup c, Skills.SkillType t)
        {
            // No skill component, or an error, gives 0, which means the base rate.
            try { var cs = c.GetComponent<CompanionSkills>(); return cs != null ? cs.GetSkillFactor(t) : 0f; }
            catch { return 0f; }
        }
        /// <summary>
        /// Any carried item whose skill type equals the given number counts. It does not have to be
        /// equipped.
        /// </summary>
        static bool HasTool(Inventory inv, int skill)
        {
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_shared != null && (int)it.m_shared.m_skillType == skill) return true;
            return false;
        }

        static void CatchUp(CompanionSetup c, ZDO z, double gap, int job)
        {
            string nm = z.GetString(CompanionSetup.NameHash, "");
            if (nm.Length == 0) nm = "Your companion";
            // Away time is capped for the work, e.g. 12000 s gives 3.33 h, while 30 h gives 8 h.
            double hours = Math.Min(gap / 3600.0, 8.0);   // what THEY would have got through, max 8 h
            var inv = c.GetComponent<Humanoid>()?.GetInventory();
            if (inv == null) return;

            string item = null; float perHour = 0f; string verb = null;
            // Any other job value leaves item null, so nothing is produced.
            switch (job)
            {
                case 1: // chop - wood into chests
                    if (HasTool(inv, (int)Skills.SkillType.Axes)) { item = "Wood"; perHour = 60f * (1f + Skill(c, Skills.SkillType.WoodCutting)); verb = "chopped"; }
                    break;
                case 2: // mine - stone into chests
                    if (HasTool(inv, (int)Skills.SkillType.Pickaxes)) { item = "Stone"; perHour = 50f * (1f + Skill(c, Skills.SkillType.Pickaxes)); verb = "mined"; }
                    break;
                case 5: // forage - what they forage, steadily
                {
                    // Foraging repeats whatever item name was last stored. An empty name means
                    // nothing to forage.
                    item = z.GetString(LastForageHash, "");
                    if (item.Length == 0) item = null;
                    perHour = 25f;
                    verb = "foraged";
                    break;
                }
            }

            int made = 0; string where = "";
            if (item != null && perHour > 0f)
            {
                // Credits two thirds of the hourly rate. For example, chopping at skill factor 0.5
                // for 4 h gives 60×1.5×4×0.66 = 237.6, which rounds to 238. The cap of 300 already
                // applies at skill 0 over 8 h (316.8).
                int amount = Mathf.Clamp(Mathf.RoundToInt((float)(perHour * hours * 0.66)), 0, 300);
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                if (prefab != null && amount > 0)
                {
                    // Fills chests in list order and asks each one only for what is still missing.
                    foreach (var chest in HomeChests(c))
                    {
                        int added = Give(chest.GetInventory(), prefab, amount - made, chest.GetComponent<ZNetView>());
                        if (added > 0) { made += added; where = "in my chest at home"; }
                        if (made >= amount) break;
                    }
                    if (made < amount)
                    {
                        // The bag gets only what the chests did not take. Anything neither can
                        // hold is not given at all.
                        int added = Give(inv, prefab, amount - made, null);
                        if (added > 0) { made += added; where = where.Length > 0 ? where + " and my bag" : "in my bag"; }
                    }
                }
            }
            // he ate while away too: one food per 2 hours, at most 4
            int ate = 0;
            // One meal per full 2 hours, e.g. 7.9 h gives 3. Each meal takes one item from the
            // first consumable with food or stamina value.
            for (int i = 0; i < (int)(hours / 2.0) && i < 4; i++)
            {
                ItemDrop.ItemData food = null;
                foreach (var it in inv.GetAllItems())
                    if (CompanionFood.IsFood(it)) { food = it; break; }
                if (food == null) break;
                inv.RemoveItem(food, 1); ate++;
            }

            // The text shows the real gap, not the capped hours, e.g. 12000 s shows as "3h 20m".
            string gapTxt = gap >= 3600.0
                ? $"{(int)(gap / 3600.0)}h {(int)((gap % 3600.0) / 60.0)}m" : $"{(int)(gap / 60.0)}m";
            string msg = made > 0
                ? $"While you were away ({gapTxt}) I {verb} {made} {item.ToLowerInvariant()} - it's {where}."
                : "You were away " + gapTxt + "." + (item == null && job != 0 ? " I couldn't do my job without the right tool." : "");
            if (ate > 0) msg += $" I ate {ate} food.";
            CompanionsPlugin.Log.LogInfo($"[Home] catch-up: away {gap / 60.0:F0} min (counted {hours:F1} h), job mode{job}, made {made}x {item ?? "-"} ({where}), ate {ate}");
            // With nothing made and nothing eaten, the report goes only to the log.
            if (made > 0 || ate > 0)
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap(nm + ": " + msg));
        }

        /// <summary>
        /// Adds whole stacks of at most max stack size, e.g. 238 at a stack of 50 goes in as 50,
        /// 50, 50, 50, 38. It stops at the first stack that does not fit and returns how many went
        /// in.
        /// </summary>
        static int Give(Inventory inv, GameObject prefab, int amount, ZNetView owner)
        {
            if (inv == null || amount <= 0) return 0;
            var itemDrop = prefab.GetComponent<ItemDrop>(); if (itemDrop == null) return 0;
            if (owner != null && !owner.IsOwner()) owner.ClaimOwnership();   // only the owner's client may change a chest
            // Max(1, …) keeps a zero max stack size from looping forever.
            int done = 0; int stackMax = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            while (done < amount)
            {
                int n = Mathf.Min(stackMax, amount - done);
                // Each pass clones, so every added stack is its own ItemData.
                var stack = itemDrop.m_itemData.Clone();
                stack.m_dropPrefab = prefab; stack.m_stack = n;
                if (!inv.CanAddItem(stack, n) || !inv.AddItem(stack)) break;
                done += n;
            }
            return done;
        }

        // === Self-building home =====================================================================

        static long OwnerPid(ZDO z)
        {
            // The owner is stored as text. Missing or unparsable text gives 0, and HomeChests then
            // skips its access check.
            long.TryParse(z?.GetString(CompanionSetup.OwnerHash, "") ?? "", out long p);
            return p;
        }

        /// <summary>
        /// Looked up by reflection. If it is not found this is null and the access check is
        /// skipped.
        /// </summary>
        static readonly MethodInfo _access = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        /// <summary>
        /// Empty when he has no home.
        /// </summary>
        static List<Container> HomeChests(CompanionSetup c)
        {
            var list = new List<Container>();
            if (!c.HasHomePosition()) return list;
            Vector3 home = c.GetHomePosition();
            long owner = OwnerPid(c.GetComponent<ZNetView>()?.GetZDO());
            foreach (var container in SkaldCache.All<Container>(5.0f))   // built chests near home that his owner may open
            {
                // Skips companion inventories, tombstones and any container that is not a built
                // piece.
                if (container == null || container.GetComponent<CompanionSetup>() != null || container.GetComponent<TombStone>() != null || container.GetComponent<Piece>() == null) continue;
                // Only within 12 m of home, and not while someone has it open.
                if (Vector3.Distance(container.transform.position, home) > 12f || container.IsInUse()) continue;
                if (_access != null && owner != 0L && !(bool)_access.Invoke(container, new object[] { owner })) continue;
                if (SkaldChestRule.CanUse(container, c)) list.Add(container);
            }
            return list;
        }

        static GameObject PiecePrefab(string pieceName)
        {
            if (ZNetScene.instance == null) return null;
            foreach (var pf in ZNetScene.instance.m_prefabs)
            {
                var p = pf != null ? pf.GetComponent<Piece>() : null;
                if (p != null && p.m_name == pieceName) return pf;
            }
            return null;
        }

        /// <summary>
        /// Distance on the flat: FindSpot places a piece by its distance across the ground, at any
        /// height, so the checks for what is already built measure it that way too.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

        /// <summary>
        /// Returns the nearest one strictly closer than r on the flat, or null if there is none.
        /// Given a piece name, only that piece counts (a torch is a Fireplace too, but no fire pit).
        /// </summary>
        static T Near<T>(Vector3 at, float r, string pieceName = null) where T : Component
        {
            T best = null; float bd = r;
            foreach (var f in SkaldCache.All<T>(5.0f))
            {
                if (f == null || (pieceName != null && f.GetComponent<Piece>()?.m_name != pieceName)) continue;
                float d = Flat(f.transform.position, at);
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        /// <summary>
        /// Builds at most one piece per call, in order: fire pit, then cooking station, then chest.
        /// Each later step waits for the earlier one, so a full kitchen takes at least three 60 s
        /// turns.
        /// </summary>
        static void TryBuild(CompanionSetup c, ZDO z)
        {
            if (!c.HasHomePosition()) return;
            Vector3 home = c.GetHomePosition();
            var me = c.GetComponent<Character>();
            if (me == null || Vector3.Distance(me.transform.position, home) > 30f) return;   // only at home
            // not while an enemy is right there
            foreach (var ch in Character.GetAllCharacters())
                if (ch != null && !ch.IsPlayer() && !ch.IsTamed() && !ch.IsDead() && BaseAI.IsEnemy(me, ch) && Vector3.Distance(ch.transform.position, home) < 25f)
                    return;

            var firepit = Near<Fireplace>(home, 8f, "$piece_firepit");
            if (firepit == null) { Build(c, z, "$piece_firepit", null); return; }
            // Prefers a station right at the fire pit, and otherwise accepts any station within 8
            // m of home.
            var kitchen = Near<CookingStation>(firepit.transform.position, 2.5f);
            if (kitchen == null) kitchen = Near<CookingStation>(home, 8f);
            // Passing the fire pit's transform places the station at the same position and
            // rotation.
            if (kitchen == null) { Build(c, z, "$piece_cookingstation", firepit.transform); return; }
            var chestHere = false;
            // Unlike HomeChests, this ignores access rules, so anyone's chest within its 12 m
            // counts, his own too, which FindSpot may put on its outer ring at 8 m.
            foreach (var ch in SkaldCache.All<Container>(5.0f))   // anyone's chest close gives him one already
            {
                if (ch != null && ch.GetComponent<Piece>() != null && Flat(ch.transform.position, home) < 12f) { chestHere = true; break; }
            }
            if (!chestHere) Build(c, z, "$piece_chestwood", null);
        }

        /// <summary>
        /// Checks the whole bill across bag and home chests before placing or paying, so nothing is
        /// taken unless everything is there.
        /// </summary>
        static void Build(CompanionSetup c, ZDO z, string pieceName, Transform over)
        {
            var prefab = PiecePrefab(pieceName);
            if (prefab == null) { CompanionsPlugin.Log.LogWarning("[Home] no piece called " + pieceName + " in this game - skipped"); return; }
            var piece = prefab.GetComponent<Piece>();
            var inv = c.GetComponent<Humanoid>()?.GetInventory(); if (inv == null) return;
            var chests = HomeChests(c);
            string pieceLabel = pieceName.Replace("$piece_", "");

            // the bill first - without it there is nothing to build and nothing to say
            string lacking = null;
            foreach (var r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int have = inv.CountItems(name);
                foreach (var ch in chests) have += ch.GetInventory().CountItems(name);
                // Only the first short resource is reported.
                if (have < r.m_amount) { lacking = $"{r.m_amount}x {name.Replace("$item_", "")} (have {have})"; break; }
            }
            if (lacking != null) { CompanionsPlugin.Log.LogInfo("[Home] want to build a " + pieceLabel + " at home - need " + lacking); return; }

            Vector3 spot; Quaternion rot;
            Vector3 home = c.GetHomePosition();
            rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            if (over != null) { spot = over.position; rot = over.rotation; }
            else if (!FindSpot(home, piece.GetComponent<Fireplace>() != null ? 3f : 4f, out spot))
            { CompanionsPlugin.Log.LogInfo("[Home] no flat dry free spot for a " + pieceLabel + " near home"); return; }

            if (!PrivateArea.CheckAccess(spot, 0f, false, false))
            { CompanionsPlugin.Log.LogInfo("[Home] " + pieceLabel + ": that spot is inside someone else's ward - not building"); return; }

            var paid = new Dictionary<string, int>();
            foreach (var r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int need = r.m_amount;
                // Pays from the bag first, then from the chests in list order.
                int fromBag = Mathf.Min(need, inv.CountItems(name));
                if (fromBag > 0) { inv.RemoveItem(name, fromBag); need -= fromBag; }
                foreach (var ch in chests)
                {
                    if (need <= 0) break;
                    int take = Mathf.Min(need, ch.GetInventory().CountItems(name));
                    if (take <= 0) continue;
                    var chestView = ch.GetComponent<ZNetView>();
                    if (chestView != null && !chestView.IsOwner()) chestView.ClaimOwnership();   // only the owner's client may change a chest
                    ch.GetInventory().RemoveItem(name, take); need -= take;
                }
            }

            var go = UnityEngine.Object.Instantiate(prefab, spot, rot);
            var made = go.GetComponent<Piece>();
            long owner = OwnerPid(z);
            // Makes the owner the creator. If the local platform user cannot be read, the default
            // id is used, and any failure is swallowed.
            try { made.SetCreator(owner, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID); }
            catch { try { made.SetCreator(owner, default(Splatform.PlatformUserID)); } catch { } }
            try { go.GetComponent<WearNTear>()?.OnPlaced(); } catch { }
            try { made.m_placeEffect?.Create(spot, rot, go.transform, 1f, -1, default(ZDOID)); } catch { }

            // a fresh firepit gets a little fuel right away
            var placedFire = go.GetComponent<Fireplace>();
            if (placedFire != null && placedFire.m_fuelItem != null)
            {
                var hum = c.GetComponent<Humanoid>();
                // Up to two fuel items from his bag. It stops when he has none or the fire refuses
                // one.
                for (int i = 0; i < 2; i++)
                {
                    var wood = inv.GetItem(placedFire.m_fuelItem.m_itemData.m_shared.m_name);
                    if (wood == null || !placedFire.UseItem(hum, wood)) break;
                }
            }
            string cname = z.GetString(CompanionSetup.NameHash, "");
            CompanionsPlugin.Log.LogInfo($"[Home] built a {pieceLabel} at {spot:F1} (owner {owner} is the creator)");
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, SkaldWrap.Wrap((cname.Length > 0 ? cname + ": " : "") + "I built a " + Localization.instance.Localize(piece.m_name).ToLowerInvariant() + " at home."));
        }

        /// A free, dry, reasonably flat spot near home (at most 30 raycasts - keep it bounded).
        static bool FindSpot(Vector3 home, float minDist, out Vector3 spot)
        {
            // Three rings of 10 probes each, at minDist, +2 and +4 m (a fire pit gets 3, 5 and 7
            // m).
            int ground = LayerMask.GetMask("terrain", "Default", "static_solid");
            int blocked = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default", "character", "vehicle");
            for (int ring = 0; ring < 3; ring++)
            {
                float dist = minDist + ring * 2f;
                for (int i = 0; i < 10; i++)
                {
                    // Each ring turns by 0.05 of a circle (18°), so its probes fall between the
                    // previous ring's.
                    float a = (i / 10f + ring * 0.05f) * Mathf.PI * 2f;
                    Vector3 probe = home + new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist) + Vector3.up * 20f;
                    // Casts from 20 m up over 40 m, so it finds ground down to 20 m below home
                    // height.
                    if (!Physics.Raycast(probe, Vector3.down, out var hit, 40f, ground)) continue;
                    // A normal with y below 0.92 means a slope steeper than about 23°.
                    if (hit.normal.y < 0.92f || SkaldDirector.IsWet(hit.point)) continue;
                    // A 1 m sphere centred 1.1 m up clears the ground by 0.1 m and catches
                    // anything standing on the spot.
                    if (Physics.CheckSphere(hit.point + Vector3.up * 1.1f, 1.0f, blocked)) continue;
                    spot = hit.point; return true;
                }
            }
            spot = Vector3.zero; return false;
        }
    }
}
