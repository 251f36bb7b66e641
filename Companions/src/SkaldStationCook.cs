/*
 * Runs a companion's cooking at nearby cooking stations as a small state machine that Tick polls.
 * Plan picks the nearest station in range that needs work. Collecting finished food comes first,
 * then relighting the fire under a station, adding fuel, and putting raw food on. Plan records a
 * Job and sends her toward the chest or the station. Walk moves her there and calls AtChest or
 * AtStation on arrival; these do the work and reset her to idle. The game's private CookingStation
 * and Container methods are called through reflection wrappers that return fixed fallbacks when a
 * method is not found. After a collection, Tick spends a short window gathering the dropped cooked
 * food. All instances share static prefab tables that are built lazily from the scene prefabs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Companion COOKING at a member-built campfire / oven / beehive.
    /// <para>
    /// The game's interaction (CookingStation.Interact) is local-owner only, but the RPCs and the
    /// private methods behind the buttons run perfectly well for a companion - so she puts food ON
    /// and feeds the station without the client path, and collecting the finished food is the
    /// ordinary item-pickup path.
    /// </para>
    /// <para>
    /// Raw food comes out of HER OWN bag or a chest she may use.
    /// </para></summary>
    internal sealed class SkaldStationCook
    {
        // CookingStation.CookItem is PRIVATE (puts the item on and starts roasting) - the very
        // button the player presses.
        private static readonly MethodInfo _cookItem = AccessTools.Method(typeof(CookingStation), "CookItem");
        /// <summary>
        /// These reflected handles are looked up once for the type and stay null if the game has no
        /// such method; the wrappers near the end of the class then return fixed fallback values
        /// instead of invoking them.
        /// </summary>
        private static readonly MethodInfo _haveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo _freeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo _fireLit  = AccessTools.Method(typeof(CookingStation), "IsFireLit");    // private
        private static readonly MethodInfo _getFuel  = AccessTools.Method(typeof(CookingStation), "GetFuel");      // private
        /// <summary>
        /// The string overload of IsItemAllowed is asked for explicitly, so items are checked by
        /// prefab name throughout.
        /// </summary>
        private static readonly MethodInfo _allowed  = AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new Type[] { typeof(string) });
        private static readonly MethodInfo _access   = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });

        /// <summary>
        /// Components are cached once in the constructor; _name is used only to prefix log lines.
        /// </summary>
        private readonly CompanionAI _ai;
        private readonly Humanoid    _hum;
        private readonly CompanionSetup _setup;
        private readonly Transform   _tr;
        private readonly string      _name;

        /// <summary>
        /// Step says where she is heading and Job what she does on arrival; Reset returns both to
        /// Idle/None, except that Collect sets Idle itself so that _station survives for the pickup
        /// window.
        /// </summary>
        private Step _step = Step.Idle;
        private Job  _job  = Job.None;
        /// <summary>
        /// Also kept after a collection so Tick knows where to gather drops; Tick clears it just
        /// before that window ends.
        /// </summary>
        private CookingStation _station;
        private Container _chest;
        private Fireplace _fire;
        private string _wantPrefab;   // raw item to fetch from a chest
        /// <summary>
        /// _scanTimer paces Plan while idle; _stepTime is when the current leg of walking began,
        /// and it feeds the 25 s give-up in Walk.
        /// </summary>
        private float _scanTimer, _stepTime;
        /// <summary>
        /// Until this time Tick only gathers dropped food, and Busy stays true.
        /// </summary>
        private float _waitDropsUntil;

        /// <summary>
        /// Keyed by Unity instance ID, holding the Time.time until which that object is ignored;
        /// entries are overwritten, never removed.
        /// </summary>
        private readonly Dictionary<int, float> _skipUntil = new Dictionary<int, float>();

        // Raw and cooked item prefabs, read from the cooking stations' conversion lists.
        private static HashSet<string> _rawPrefabs;
        private static HashSet<string> _cookedPrefabs;
        /// <summary>
        /// -1 means the "item" layer mask has not been resolved yet.
        /// </summary>
        private static int _mask = -1;
        /// <summary>
        /// A shared buffer for the overlap query, so one scan sees at most 64 colliders.
        /// </summary>
        private static readonly Collider[] _buf = new Collider[64];

        private static void BuildTables()
        {
            // A non-null raw table means the tables are already built.
            if (_rawPrefabs != null) return;
            _rawPrefabs = new HashSet<string>(); _cookedPrefabs = new HashSet<string>();
            // Without the scene there are no prefabs yet - try again next time.
            if (ZNetScene.instance == null) { _rawPrefabs = null; return; }
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                var cs = p.GetComponent<CookingStation>();
                if (cs == null || cs.m_conversion == null) continue;
                foreach (var cv in cs.m_conversion)
                {
                    // Game object names are stored, so lookups must use prefab names, as Prefab
                    // and PickUpCooked do.
                    if (cv?.m_from != null) _rawPrefabs.Add(cv.m_from.gameObject.name);
                    if (cv?.m_to   != null) _cookedPrefabs.Add(cv.m_to.gameObject.name);
                }
                // Over-cooked output counts as cooked, so burnt results are gathered too.
                if (cs.m_overCookedItem != null) _cookedPrefabs.Add(cs.m_overCookedItem.gameObject.name);
            }
            CompanionsPlugin.Log.LogInfo("[Cook] cooking stations know " + _rawPrefabs.Count + " raw foods");
        }

        /// <summary>
        /// Gives the item's drop prefab name, or null when it has none; every raw and allowed check
        /// compares by this name.
        /// </summary>
        private static string Prefab(ItemDrop.ItemData it)
        {
            return it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
        }

        /// <summary>
        /// A static check that needs no instance; it also answers false while the tables cannot be
        /// built yet.
        /// </summary>
        internal static bool HasRawFood(Humanoid h)
        {
            BuildTables();
            var inv = h?.GetInventory();
            if (inv == null || _rawPrefabs == null) return false;
            foreach (var it in inv.GetAllItems())
            {
                var p = Prefab(it);
                if (p != null && _rawPrefabs.Contains(p)) return true;
            }
            return false;
        }

        internal SkaldStationCook(UnityEngine.Component c)
        {
            _ai = c.GetComponent<CompanionAI>(); _hum = c.GetComponent<Humanoid>();
            _setup = c.GetComponent<CompanionSetup>(); _tr = c.transform;
            _name = (c.GetComponent<Character>()?.m_name) ?? "?";
        }

        /// <summary>
        /// True while walking to a target or while the drop-gathering window is still open.
        /// </summary>
        internal bool Busy => _step != Step.Idle || UnityEngine.Time.time < _waitDropsUntil;

        private void Log(string s) { CompanionsPlugin.Log.LogInfo("[Cook|" + _name + "] " + s); }

        /// <summary>
        /// Clears the job and its targets but keeps _skipUntil and _scanTimer; callers set
        /// _scanTimer afterwards to pace the next Plan.
        /// </summary>
        internal void Reset(string why)
        {
            if (_step != Step.Idle) Log("station cooking stopped - " + why);
            _step = Step.Idle; _job = Job.None; _station = null; _chest = null; _fire = null;
            _waitDropsUntil = 0f;
        }

        /// <summary>
        /// When she stays home and a home position exists, searches centre on that position;
        /// otherwise they centre on where she stands.
        /// </summary>
        private Vector3 Center()
        {
            return (_setup != null && _setup.GetStayHome() && _setup.HasHomePosition())
                ? _setup.GetHomePosition() : _tr.position;
        }

        /// <summary>
        /// The home radius stored on her ZDO is clamped: 80 gives 60, 5 gives 10, and a missing
        /// value or ZDO gives 30; without a home the range is 25 m.
        /// </summary>
        private float Range()
        {
            if (_setup != null && _setup.GetStayHome() && _setup.HasHomePosition())
            {
                float r = _setup.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(CompanionSetup.HomeRadiusHash, 30f) ?? 30f;
                return Mathf.Clamp(r, 10f, 60f);
            }
            return 25f;
        }

        /// <summary>
        /// The owner ID is stored as a string; a missing or unparsable value yields 0, which makes
        /// ChestWithRaw skip the CheckAccess test.
        /// </summary>
        private long OwnerPid()
        {
            var z = _setup?.GetComponent<ZNetView>()?.GetZDO();
            long pid; long.TryParse(z?.GetString(CompanionSetup.OwnerHash, "") ?? "", out pid); return pid;
        }

        /// <summary>
        /// A skip expires on its own once Time.time passes the stored time.
        /// </summary>
        private bool Skipped(UnityEngine.Object o) { float t; return _skipUntil.TryGetValue(o.GetInstanceID(), out t) && UnityEngine.Time.time < t; }
        private void Skip(UnityEngine.Object o, float secs) { if (o != null) _skipUntil[o.GetInstanceID()] = UnityEngine.Time.time + secs; }

        /// <summary>
        /// Returns true while cooking has control of her this tick, and false when it is switched
        /// off, has no tables yet, or finds nothing to do.
        /// </summary>
        internal bool Tick(float dt)
        {
            try
            {
                if (!SkaldGuard.On("Cooking")) return false;
                BuildTables();
                if (_rawPrefabs == null) return false;

                // During the drop window she gathers loose cooked food around the station every
                // tick instead of planning.
                if (UnityEngine.Time.time < _waitDropsUntil)
                {
                    if (_station != null) PickUpCooked(_station.transform.position);
                    // The station is dropped slightly before the window closes, so the next Plan
                    // starts without a stale target.
                    if (UnityEngine.Time.time >= _waitDropsUntil - 0.05f) _station = null;
                    return true;
                }

                switch (_step)
                {
                    case Step.Idle:
                        _scanTimer -= dt;
                        // _scanTimer starts at 0, so the first idle tick plans at once and later
                        // idle ticks plan every 3 s.
                        if (_scanTimer > 0f) return false;
                        _scanTimer = 3f;
                        return Plan();

                    case Step.ToChest:
                        // Vector3.zero is passed only when the chest is gone, and Walk resets on
                        // the null target before using the position.
                        return Walk(dt, _chest != null ? _chest.transform.position : Vector3.zero, _chest, AtChest);

                    case Step.ToStation:
                        Vector3 p = (_job == Job.Fire && _fire != null) ? _fire.transform.position
                                  : (_station != null ? _station.transform.position : Vector3.zero);
                        // For a Fire job the fireplace is both the destination and what gets
                        // skipped if it cannot be reached.
                        return Walk(dt, p, _job == Job.Fire ? (UnityEngine.Object)_fire : _station, AtStation);
                }
            }
            catch (Exception ex) { SkaldGuard.Fail("Cooking", ex); Reset("error"); }
            // Any exception is reported under "Cooking" and the job is reset, so the next idle
            // scan starts over.
            return false;
        }

        /// <summary>
        /// Arrives within 2.4 m, moves with a 2 m stop distance, and runs when more than 10 m away.
        /// </summary>
        private bool Walk(float dt, Vector3 pos, UnityEngine.Object target, Action arrive)
        {
            if (target == null) { Reset("target gone"); return false; }
            float dist = Vector3.Distance(_tr.position, pos);
            if (dist <= 2.4f)
            {
                _ai?.StopMoving(); _ai?.LookAtPoint(pos); arrive();
                return true;
            }
            // Each leg has its own 25 s budget, because AtChest restarts _stepTime before the walk
            // to the station.
            if (UnityEngine.Time.time - _stepTime > 25f)
            {
                // Never strand an item with an unreachable chest / unwalkable tile: skip, give up, move on.
                Log("can't reach it (" + dist.ToString("F1") + " m) - skipping it for 2 minutes");
                Skip(target, 120f); Reset("stuck");
                return false;
            }
            _ai?.MoveToPoint(dt, pos, 2f, dist > 10f);
            return true;
        }

        /// <summary>
        /// Keeps stations with a valid ZNetView that are within Range of Center and not skipped,
        /// then sorts them by distance from her rather than from Center.
        /// </summary>
        private List<CookingStation> Stations()
        {
            var list = new List<CookingStation>();
            Vector3 c = Center(); float r = Range();
            foreach (var s in SkaldCache.All<CookingStation>(5f))
            {
                if (s == null || Skipped(s)) continue;
                var nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                if (Vector3.Distance(c, s.transform.position) > r) continue;
                list.Add(s);
            }
            list.Sort((a, b) => Vector3.Distance(_tr.position, a.transform.position)
                .CompareTo(Vector3.Distance(_tr.position, b.transform.position)));
            return list;
        }

        /// <summary>
        /// Done food on any listed station wins first; after that, each station is tried in
        /// nearest-first order and the first task that applies is chosen.
        /// </summary>
        private bool Plan()
        {
            var stations = Stations();
            if (stations.Count == 0) return false;

            // 1) Something is cooked and done - take it off first.
            foreach (var s in stations)
            {
                if (!(HaveDone(s))) continue;
                Go(s, Job.Collect, "food is done on the " + Loc(s.m_name) + " - taking it off");
                return true;
            }

            var inv = _hum.GetInventory();
            foreach (var s in stations)
            {
                // A station with no free slot gets no fire, fuel or cooking task.
                if (FreeSlot(s) < 0) continue;

                bool wants = false;
                // 2) A fireplace under it that went out -> feed it, otherwise leave this station.
                if (s.m_requireFire && !FireLit(s))
                {
                    var fire = FireUnder(s);
                    if (fire != null && FuelInBag(fire.m_fuelItem) != null)
                    {
                        _fire = fire;
                        Go(s, Job.Fire, "the fire under the " + Loc(s.m_name) + " is out - adding wood");
                        return true;
                    }
                    // A station whose fire is out and cannot be fed is passed over, never cooked
                    // on.
                    continue;
                }

                // 3) Fuel: a station that burns fuel gets fed from the bag.
                if (s.m_useFuel && Fuel(s) < 1f)
                {
                    if (FuelInBag(s.m_fuelItem) != null)
                    { Go(s, Job.Fuel, "the " + Loc(s.m_name) + " has no fuel - adding some"); return true; }
                    // Without fuel in her bag the station is passed over rather than cooked on.
                    continue;
                }

                // 4) Food to put on - from MY bag first, then from a chest I may use.
                if (RawInBag(s) != null)
                {
                    Go(s, Job.Cook, "putting raw food on the " + Loc(s.m_name));
                    return true;
                }
                string pre;
                // Reached only when her bag holds nothing the station allows.
                var box = ChestWithRaw(s, out pre);
                if (box != null)
                {
                    // State is set directly instead of through Go, because the first leg leads to
                    // the chest and Go would send her to the station.
                    _station = s; _chest = box; _wantPrefab = pre; _job = Job.Cook;
                    _step = Step.ToChest; _stepTime = UnityEngine.Time.time;
                    Log("fetching raw " + pre + " from a chest for the " + Loc(s.m_name));
                    return true;
                }
            }
            return false;
        }

        private static string Loc(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }

        private void Go(CookingStation cs, Job job, string why)
        {
            _station = cs; _job = job; _step = Step.ToStation; _stepTime = UnityEngine.Time.time;
            Log(why);
        }

        /// <summary>
        /// bestDist starts at 4, so only a fireplace closer than 4 m can be chosen.
        /// </summary>
        private Fireplace FireUnder(CookingStation cs)
        {
            // Only a fireplace within 4 m of the station counts, and not one she could not reach lately. The nearest
            // one wins.
            Fireplace best = null; float bestDist = 4f;
            foreach (var f in SkaldCache.All<Fireplace>(5f))
            {
                if (f == null || Skipped(f)) continue;
                float d = Vector3.Distance(f.transform.position, cs.transform.position);
                if (d < bestDist) { bestDist = d; best = f; }
            }
            return best;
        }

        private ItemDrop.ItemData FuelInBag(ItemDrop fuel)
        {
            // Fuel is found by its shared item name, so any stack of that item in her bag matches.
            if (fuel == null || fuel.m_itemData?.m_shared == null) return null;
            return _hum.GetInventory().GetItem(fuel.m_itemData.m_shared.m_name);
        }

        private ItemDrop.ItemData RawInBag(CookingStation cs)
        {
            // Returns the first item in bag order whose prefab the station allows.
            foreach (var it in _hum.GetInventory().GetAllItems())
            {
                var p = Prefab(it);
                if (p != null && Allowed(cs, p)) return it;
            }
            return null;
        }

        /// <summary>A chest I may use, in range of the station, with a matching raw item inside.</summary>
        private Container ChestWithRaw(CookingStation cs, out string prefab)
        {
            prefab = null;
            long pid = OwnerPid();
            foreach (var ch in SkaldCache.All<Container>(5f))
            {
                if (ch == null || Skipped(ch)) continue;
                // Containers on companions and tombstones are never used.
                if (ch.GetComponent<CompanionSetup>() != null) continue;
                if (ch.GetComponent<TombStone>() != null) continue;
                // Distance is measured from the station, not from her.
                if (Vector3.Distance(ch.transform.position, cs.transform.position) > 20f) continue;
                if (ch.IsInUse()) continue;                                            // someone is at that chest now
                // With owner 0 the CheckAccess test is skipped, but SkaldChestRule.CanUse still
                // applies.
                if (pid != 0 && !Access(ch, pid)) continue;
                string why; if (!SkaldChestRule.CanUse(ch, pid, out why)) continue;
                var inv = ch.GetInventory(); if (inv == null) continue;
                foreach (var it in inv.GetAllItems())
                {
                    var p = Prefab(it);
                    if (p == null || !Allowed(cs, p)) continue;
                    // The first matching chest and item win; AtChest then takes only that prefab.
                    prefab = p; return ch;
                }
            }
            return null;
        }

        // ── doing the cooking ────────────────────────────────────────────────────
        private void AtChest()
        {
            var chestInv = _chest.GetInventory();
            var mine = _hum.GetInventory();
            // Takes up to 4 of _wantPrefab across stacks; with stacks of 3 and 5 it takes all 3,
            // then 1 from the second.
            int want = 4, got = 0;
            var zv = _chest.GetComponent<ZNetView>();
            // She claims the chest's network object before changing its inventory.
            if (zv != null && !zv.IsOwner()) zv.ClaimOwnership();
            // Iterates a copy because RemoveItem changes the chest's item list.
            foreach (var it in new List<ItemDrop.ItemData>(chestInv.GetAllItems()))
            {
                if (got >= want) break;
                if (Prefab(it) != _wantPrefab) continue;
                int n = Mathf.Min(it.m_stack, want - got);
                var piece = it.Clone(); piece.m_stack = n;
                // Stops at the first piece that does not fit her bag.
                if (!mine.CanAddItem(piece, n)) break;
                if (mine.AddItem(piece)) { chestInv.RemoveItem(it, n); got += n; }
            }
            Log(got > 0 ? "took " + got + "x " + _wantPrefab + " from the chest" : "the chest had nothing I could take");
            // A chest that yielded nothing is ignored for 60 s.
            if (got == 0) { Skip(_chest, 60f); Reset("chest empty"); return; }
            // Restarting _stepTime gives the walk to the station its own 25 s budget.
            _chest = null; _step = Step.ToStation; _stepTime = UnityEngine.Time.time;
            // next Tick walks to the station
        }

        private void AtStation()
        {
            // The station can be destroyed between ticks, so it is checked again on arrival.
            var cs = _station;
            if (cs == null) { Reset("station gone"); return; }
            var nv = cs.GetComponent<ZNetView>();

            switch (_job)
            {
                case Job.Collect:
                {
                    // The RPC drops the finished item next to the station; PickUpCooked gathers it
                    // while Tick waits for the drops.
                    int taken = 0;
                    // The loop breaks after the first RPC, so each visit removes one finished
                    // item; later Plans come back for the rest.
                    while (HaveDone(cs) && taken < 6)
                    {
                        // Passes her position and a count of 1 to the station's remove RPC.
                        nv.InvokeRPC("RPC_RemoveDoneItem", new object[] { _tr.position, 1 });
                        taken++;
                        if (taken >= 1) break;   // one per visit keeps animations readable
                    }
                    // Let the dropped item land, then the following ticks pick it up.
                    _waitDropsUntil = UnityEngine.Time.time + 1.5f;
                    // Planning resumes 1.6 s later, just after the 1.5 s drop window.
                    _step = Step.Idle; _scanTimer = 1.6f;
                    return;
                }
                case Job.Cook:
                {
                    // Puts UP TO FOUR items — whatever fits — then ONE walk back.
                    int put = 0;
                    // Stops when no slot is free, no allowed raw item is left, four have been
                    // placed, or CookItem reports failure.
                    for (ItemDrop.ItemData raw; FreeSlot(cs) >= 0 && (raw = RawInBag(cs)) != null && put < 4;)
                    {
                        string was = Prefab(raw);
                        if (!CookItem(cs, raw)) break;   // CookItem refused (no fire, not allowed...): don't spin
                        put++;
                        Log("put " + was + " on the " + Loc(cs.m_name));
                    }
                    // A visit that placed nothing sets the station aside for 30 s, so Plan does
                    // not return at once.
                    if (put == 0) Skip(cs, 30f);
                    Reset("done"); _scanTimer = 2f;
                    return;
                }
                case Job.Fuel:
                {
                    // The fuel is taken from HER inventory and credited through the station's RPC,
                    // staying below the station's m_maxFuel.
                    var fuelItem = FuelInBag(cs.m_fuelItem);
                    int fed = 0;
                    // Feeds at most 5 units per visit and stops once Fuel plus units fed reaches
                    // m_maxFuel - 1; with m_maxFuel 10 and a reading of 7, at most 2 are fed.
                    while (fuelItem != null && Fuel(cs) + fed < cs.m_maxFuel - 1f && fed < 5)
                    {
                        // One unit leaves her bag before each RPC credits the station.
                        _hum.GetInventory().RemoveItem(fuelItem.m_shared.m_name, 1);
                        nv.InvokeRPC("RPC_AddFuel");
                        fed++;
                        // The item is looked up again because the old stack may be used up.
                        fuelItem = FuelInBag(cs.m_fuelItem);
                    }
                    Log("added " + fed + " fuel to the " + Loc(cs.m_name));
                    Reset("done"); _scanTimer = 1f;
                    return;
                }
                case Job.Fire:
                {
                    var fire = _fire;
                    int added = 0;
                    var wood = fire != null ? FuelInBag(fire.m_fuelItem) : null;
                    // Fireplace.UseItem takes the wood from her bag and feeds the fire.
                    while (wood != null && added < 3 && fire.UseItem(_hum, wood))
                    {
                        added++;
                        wood = FuelInBag(fire.m_fuelItem);
                    }
                    Log("added " + added + " wood to the fire");
                    // When no wood went in, the station (not the fireplace) is set aside for 60 s.
                    if (added == 0) Skip(cs, 60f);
                    Reset("done"); _scanTimer = 1f;
                    return;
                }
            }
            // Reached for Job.None, which has no work at a station.
            Reset("nothing to do");
        }

        // ── calling the game ─────────────────────────────────────────────────────

        private static bool HaveDone(CookingStation cs)
        { return _haveDone != null && (bool)_haveDone.Invoke(cs, null); }

        /// <summary>
        /// A missing method gives -1, so no station is ever treated as having a free slot.
        /// </summary>
        private static int FreeSlot(CookingStation cs)
        { return _freeSlot != null ? (int)_freeSlot.Invoke(cs, null) : -1; }

        /// <summary>
        /// A missing method counts the fire as lit.
        /// </summary>
        private static bool FireLit(CookingStation cs)
        { return _fireLit == null || (bool)_fireLit.Invoke(cs, null); }

        /// <summary>
        /// A missing method reads as zero fuel.
        /// </summary>
        private static float Fuel(CookingStation cs)
        { return _getFuel != null ? (float)_getFuel.Invoke(cs, null) : 0f; }

        /// <summary>
        /// A missing method allows nothing.
        /// </summary>
        private static bool Allowed(CookingStation cs, string prefab)
        { return _allowed != null && (bool)_allowed.Invoke(cs, new object[] { prefab }); }

        /// <summary>
        /// A missing method grants access.
        /// </summary>
        private static bool Access(Container c, long pid)
        { return _access == null || (bool)_access.Invoke(c, new object[] { pid }); }

        private bool CookItem(CookingStation cs, ItemDrop.ItemData raw)
        {
            if (_cookItem == null) { CompanionsPlugin.Log.LogWarning("[Cook] CookingStation.CookItem not found - game update?"); return false; }
            // Calls the game's cook method as the player's button would, with her as the user and
            // the chosen item.
            object r = _cookItem.Invoke(cs, new object[] { _hum, raw });
            // A non-bool result, such as null from a void method, counts as success.
            return r is bool b ? b : true;
        }

        /// <summary>
        /// The Step values for the stages of a walk.
        /// </summary>
        private enum Step { Idle, ToChest, ToStation }
        /// <summary>
        /// The Job values for the work done on arrival.
        /// </summary>
        private enum Job  { None, Collect, Cook, Fuel, Fire }

        // ── pick-up of the cooked food dropped by the station ──

        /// <summary>
        /// Finds loose cooked ItemDrops near the station and puts their own m_itemData into the bag.
        /// CanAddItem is consulted FIRST so a full bag leaves the food on the ground; a taken item's
        /// network object is destroyed.
        /// </summary>
        private void PickUpCooked(Vector3 center)
        {
            // The layer mask is resolved once and then reused by every instance.
            if (_mask < 0) _mask = LayerMask.GetMask("item");
            var inv = _hum.GetInventory();
            // Looks only on the item layer within 4 m of the station.
            int n = UnityEngine.Physics.OverlapSphereNonAlloc(center, 4f, _buf, _mask);
            for (int i = 0; i < n; i++)
            {
                // The hit collider may sit on a child object, so the ItemDrop is found up the
                // hierarchy.
                var drop = _buf[i] != null ? _buf[i].GetComponentInParent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null) continue;
                string pref = Utils.GetPrefabName(drop.gameObject);
                // Only prefabs listed as station outputs are picked up, so other loose items
                // nearby are left alone.
                if (!_cookedPrefabs.Contains(pref)) continue;                      // cooked output only
                var nview = drop.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null) continue;
                if (!inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                { Log("my bag is full - leaving " + pref + " on the ground"); continue; }   // CanAddItem before ANY mutation
                inv.AddItem(drop.m_itemData);                                      // the item itself, as picking it up does
                // Ownership is claimed before Destroy so that this client can remove the network
                // object.
                nview.ClaimOwnership();
                nview.Destroy();                                                   // pickup removes item AND network object
                Log("took " + drop.m_itemData.m_stack + "x " + pref + " off the station");
            }
        }
    }
}
