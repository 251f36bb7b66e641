/*
 * Runs a tame companion creature, and only the peer that owns its ZNetView does any of the work.
 * Update steers the hare every frame and gathers time into a half-second Tick. Tick reads the
 * pet's ZDO keys for owner, follow, mode, knock-out, food and stay-put, then drives the creature's
 * own AI, ship seating, teleports and food-based health. Wheel commands enter through Send on the
 * local peer or through the "mhc_cmd" RPC, which checks the sender before Run changes the ZDO.
 * Lasting state lives in the ZDO, while the fields hold only per-instance timers, cached
 * components and the current deck seat.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Rensatec.LanmeNex
{
    // Lives on every companion (wild animal or a character you tamed in-game) and does all the work:
    // follow, stay, attack / defend / passive, go home, go ship-side, feed-to-heal.
    public class PetBrain : MonoBehaviour
    {
        /// <summary>
        /// Components cached in Awake, and any of them may be null. Update returns before Tick when
        /// ch is missing, so Tick and the helpers it calls use ch without checking it.
        /// </summary>
        Character ch;
        ZNetView nv;
        MonsterAI ai;
        /// <summary>
        /// ai is the MonsterAI and bai is whatever BaseAI the object carries. bai is what gets
        /// enabled and disabled; ai is used for targets and the follow target.
        /// </summary>
        BaseAI bai;
        Rigidbody rb;
        Tameable tm;
        /// <summary>
        /// Set once in Awake from CompanionsPlugin.IsHare. It switches on per-frame steering, the
        /// speed boost, the tamed look, carrot taming and Distract.
        /// </summary>
        bool hare;
        /// <summary>
        /// Compared with the local Time.time, so it lives only in this instance and is not stored
        /// in the ZDO.
        /// </summary>
        float distractUntil;              // the hare taunts nearby monsters until this time
        /// <summary>
        /// Keeps the speed multiply to once per component instance. A newly spawned instance
        /// multiplies again from whatever speeds its Character starts with.
        /// </summary>
        bool speedSet;
        /// <summary>
        /// Seconds summed from Tick's dt inside ApplyFood and reset each time they reach
        /// FoodRegenSeconds. Calls that pass dt 0 never advance it.
        /// </summary>
        float regenAcc;
        // wheel commands
        internal const int C_Follow = 1, C_Stay = 2, C_ModeAttack = 3, C_ModeDefend = 4, C_ModePassive = 5;
        internal const int C_Home = 6, C_SetHome = 7, C_Board = 8, C_Ashore = 9, C_Give = 10, C_Accept = 11, C_Release = 12, C_Distract = 13, C_Claim = 14, C_StayPut = 15;

        /// <summary>
        /// Reflection handles to non-public AI members; each is null if the member is not found, so
        /// every use checks for null first. fTarget and mAlert are also used by Taunt on other
        /// creatures' MonsterAI.
        /// </summary>
        internal static readonly FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        internal static readonly MethodInfo mAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// Resolved by signature to the Vector3 overload; StayPut uses this pair to pin and release
        /// the wander centre.
        /// </summary>
        static readonly MethodInfo mSetPatrol = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });
        static readonly MethodInfo mResetPatrol = AccessTools.Method(typeof(BaseAI), "ResetPatrolPoint");
        /// <summary>
        /// A value of -1 means nothing is saved yet. The first active StayPut stores the brain's
        /// m_randomMoveRange here so it can be restored when stay-put ends.
        /// </summary>
        float origRange = -1f;
        bool putApplied;                 // stay-put patrol point is applied on this spawn
        /// <summary>
        /// A static buffer shared by every FindDeck cast. Each raycast keeps at most 16 hits, and
        /// any further hits are not seen.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Caches components and registers the RPCs, but only if the view is already valid when
        /// Awake runs.
        /// </summary>
        void Awake()
        {
            ch = GetComponent<Character>(); nv = GetComponent<ZNetView>(); ai = GetComponent<MonsterAI>();
            rb = GetComponent<Rigidbody>(); tm = GetComponent<Tameable>();
            bai = GetComponent<BaseAI>();
            hare = CompanionsPlugin.IsHare(gameObject);
            if (nv != null && nv.IsValid())
            {
                // "mhc_cmd" carries (player id, command) to RPC_Cmd and then Run; "mhc_xp" carries
                // experience points to RPC_Xp.
                nv.Register<long, int>("mhc_cmd", RPC_Cmd);
                nv.Register<int>("mhc_xp", RPC_Xp);
            }
        }
        // what last hit me - saved with the knock-out
        internal string LastHitBy = "";
        // Seat point is per pet: a raft seats 1, a karve 2, bigger ships 3.
        Ship seatShip; Vector3 seatLocal; float leftShipT;   // seatShip is read by a sibling brain

        // ---- tick ----
        void Update()
        {
            // Without a valid view or a Character there is nothing to drive, so the frame is
            // skipped.
            if (nv == null || !nv.IsValid() || ch == null) { return; }
            // Only the owning peer simulates; every other peer skips both the hare steering and
            // Tick.
            if (!nv.IsOwner()) { return; }
            // hare follow/taunt runs every frame, not at the 0.5 s tick
            if (hare) { try { HareSteer(); } catch (Exception e) { Server.ErrOnce("hare steer", e); } }
            // Frame times add up until they reach 0.5 s. For example, 31 frames of 0.0165 s give
            // about 0.51 s, and that whole sum becomes Tick's dt, so dt can be a little over 0.5
            // and is larger after long frames.
            acc += Time.deltaTime; if (acc < 0.5f) { return; }
            float dt = acc; acc = 0f;
            // Exceptions go to Server.ErrOnce under a fixed key instead of leaving Update, so the
            // next tick still runs.
            try { Tick(dt); } catch (Exception e) { Server.ErrOnce("pet tick", e); }
        }

        // a seated pet rides its deck spot
        void LateUpdate()
        {
            // Runs after the frame's Update calls, so pinning the pet here overrides any movement
            // the AI made this frame.
            if (seatShip == null || nv == null || !nv.IsValid() || !nv.IsOwner()) { return; }
            // seatLocal is in ship space, so the pet moves and turns with the ship. Only the
            // ship's yaw is copied, which keeps the pet upright on a rolling deck.
            Vector3 p = seatShip.transform.TransformPoint(seatLocal);
            transform.position = p;
            transform.rotation = Quaternion.Euler(0f, seatShip.transform.eulerAngles.y, 0f);
            if (rb != null)
            {
                rb.position = p;
                // The rigidbody is kinematic while seated (set in Seat); zeroing its velocity
                // stops leftover motion when the pet is later unseated.
                rb.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// stuckT counts the seconds the pet has stayed far from its leader without moving. lastPos
        /// is the position sampled at the previous tick.
        /// </summary>
        float acc, stuckT;
        Vector3 lastPos;
        internal bool Seated { get { return seatShip != null; } }

        /// <summary>
        /// Resolved on the first SetTamedSafe call and then shared by all instances.
        /// </summary>
        static MethodInfo mSetTamed;
        float nextPoisonSay;
        float nextKeptSay;
        float nextScared;
        /// <summary>
        /// Reset only when the server save fails; otherwise the object is destroyed soon after
        /// EnterDown.
        /// </summary>
        bool leaving;                       // anti-double-fire when a hit brings us to 0
        float nextTaunt;
        /// <summary>
        /// Calls Character.SetTamed(bool) through reflection, caching the MethodInfo on first use.
        /// If the method is missing or throws, the error goes to ErrOnce and the tamed state is
        /// left as it is.
        /// </summary>
        void SetTamedSafe(bool v)
        {
            try
            {
                if (mSetTamed == null) { mSetTamed = AccessTools.Method(typeof(Character), "SetTamed", new[] { typeof(bool) }); }
                if (mSetTamed == null) { Server.ErrOnce("SetTamed missing", new Exception("Character.SetTamed(bool) not found - the hare stays wild-looking")); return; }
                mSetTamed.Invoke(ch, new object[] { v });
            }
            catch (Exception e) { Server.ErrOnce("SetTamed", e); }
        }
        // off the wheel the hare drops the tamed look; back on it, tame
        void Tick(float dt)
        {
            ZDO z;
            // IsPet also fills z. When the creature is no longer a pet, it leaves any deck so it
            // is not left pinned.
            if (!CompanionsPlugin.IsPet(ch, out z))
            {
                if (seatShip != null) { Unseat(false); }
                if (hare && ch.IsTamed()) { SetTamedSafe(false); }
                return;
            }
            if (hare && !ch.IsTamed()) { SetTamedSafe(true); }
            // Food runs even while knocked out, so expired slots are cleared and max health keeps
            // matching the level.
            try { ApplyFood(z, dt); } catch (Exception e) { Server.ErrOnce("pet food", e); }
            // knocked out wins over everything - no following, no attacking until first aid / the timer
            float down = z.GetFloat("mhc_down", 0f);
            // mhc_down holds the total knock-out seconds and mhc_downms holds the start time. For
            // example, with down 90 started 30 000 ms ago, left is 90 - 30 = 60 s. FirstAid
            // shortens this by lowering mhc_down.
            if (down > 0f)
            {
                // A missing start time defaults to now, which makes the elapsed time zero.
                long when = z.GetLong("mhc_downms", CompanionsPlugin.NowMs());
                float left = down - (CompanionsPlugin.NowMs() - when) / 1000f;
                // The brain is switched off so the vanilla AI cannot move the pet, and the move
                // input is cleared on every tick until WakeUp.
                if (bai != null && bai.enabled) { bai.enabled = false; }
                ch.SetMoveDir(Vector3.zero); ch.SetRun(false);
                if (left <= 0f) { WakeUp(z); }
                return;
            }
            // the hare is a small animal: +50% run/walk speed, applied once
            if (hare && !speedSet)
            {
                speedSet = true;
                // Both speeds are multiplied by HareSpeed, guarded by speedSet.
                ch.m_runSpeed *= CompanionsPlugin.HareSpeed;
                ch.m_speed *= CompanionsPlugin.HareSpeed;
            }
            // re-enable the vanilla brain, unless the hare is being steered behind its owner
            if (bai != null && !bai.enabled && seatShip == null)
            {
                if (!hare || !HareDriving()) { bai.enabled = true; }
            }
            // A value of 0 means the pet follows no one; otherwise it is the id of the player it
            // follows.
            long follow = z.GetLong("mhc_follow", 0L);
            Player leader = CompanionsPlugin.PlayerById(follow);
            // Called on every tick with whether the pet is staying, because StayPut both applies
            // the stay-put spot and undoes it.
            try { StayPut(z, follow == 0L); } catch (Exception e) { Server.ErrOnce("stay put", e); }
            // leader is null when PlayerById finds no such player. Either way the pet is unseated
            // and the rest of the tick is skipped.
            if (follow == 0L || leader == null)
            {
                if (seatShip != null) { Unseat(false); }   // released while still aboard must not stay frozen
                return;
            }
            int mode = z.GetInt("mhc_mode", 0);
            // The follow target is set only when it differs and the pet is not seated. Seat clears
            // the follow target, and setting it again here would pull the pet off the deck.
            if (ai != null && ai.GetFollowTarget() != leader.gameObject && seatShip == null) { ai.SetFollowTarget(leader.gameObject); }
            // While distracting, everything below is skipped, including target filtering and ship
            // handling.
            if (hare && Time.time < distractUntil) { return; }     // taunting - HareSteer is running it

            Character target = ai != null ? ai.GetTargetCreature() : null;
            // A boss target is always dropped, whatever the mode, and the scared line is throttled
            // inside Scared.
            if (target != null && target.IsBoss())
            {
                ClearTarget();
                Scared(target, leader);
                target = null;
            }
            else if (mode != CompanionsPlugin.ModePassive)
            {
                // Outside passive mode, a living boss within 25 m only brings the scared message;
                // the current target is not cleared in this branch.
                Character boss = BossNear(25f);
                if (boss != null) { Scared(boss, leader); }
            }
            try
            {
                if (target != null && mode != CompanionsPlugin.ModePassive)
                {
                    // PetWeak.Danger returns a reason string, or null when the fight is judged
                    // fine.
                    string why = PetWeak.Danger(ch, z, target);
                    if (why != null)
                    {
                        PetWeak.WarnOnce(ch, z, target, leader);
                        BaseAI enemyAi = target.GetBaseAI();
                        Character enemyTarget = enemyAi != null ? enemyAi.GetTargetCreature() : null;
                        // keep back unless the enemy is already on us or our owner
                        if (enemyTarget != leader && enemyTarget != ch)
                        {
                            ClearTarget();
                            KeptBack(target, why, leader);
                            target = null;
                        }
                    }
                }
                // Below half health while poisoned, the pet drops its target. The message is shown
                // at most once every 60 s, and only on the leader's own client.
                if (ch.GetHealthPercentage() < 0.5f && ch.GetSEMan() != null && ch.GetSEMan().HaveStatusEffect(PetWeak.PoisonHash))
                {
                    if (target != null) { ClearTarget(); target = null; }
                    if (Time.time > nextPoisonSay && leader == Player.m_localPlayer)
                    {
                        nextPoisonSay = Time.time + 60f;
                        CompanionsPlugin.Say(CompanionsPlugin.PetName(ch) + " is poisoned and falling back to you.");
                    }
                }
            }
            catch (Exception e) { Server.ErrOnce("pet weakness", e); }
            // Passive never keeps a target. Attack mode drops its target once the leader is more
            // than 30 m away, so the pet does not chase far from its leader. Defend mode is not
            // filtered here.
            if (mode == CompanionsPlugin.ModePassive && target != null) { ClearTarget(); }
            else if (mode == CompanionsPlugin.ModeAttack && target != null && Vector3.Distance(leader.transform.position, transform.position) > 30f) { ClearTarget(); }

            // With the leader on a ship, the pet is seated if it is not already on this ship and a
            // seat is free. Returning early keeps the teleport logic from running while the leader
            // is aboard.
            Ship ship = leader.GetStandingOnShip();
            if (ship != null)
            {
                leftShipT = 0f;
                if (seatShip != ship && CanBoard(ship)) { Seat(ship, false); }
                return;
            }
            if (seatShip != null)
            {
                // Time adds up whenever the leader is over 6 m from the ship's origin, and it
                // resets only when the leader stands on a ship again. Four ticks of 0.5 s reach 2
                // s, which unseats the pet and teleports it behind the leader.
                if (Vector3.Distance(leader.transform.position, seatShip.transform.position) > 6f) { leftShipT += dt; }
                if (leftShipT >= 2f)
                {
                    Unseat(false);
                    TeleportBehind(leader);
                }
                return;
            }
            float dist = Vector3.Distance(leader.transform.position, transform.position);
            // The pet counts as moved if it travelled more than 0.5 m since the last tick, because
            // 0.25 is compared with the squared distance.
            bool moved = (transform.position - lastPos).sqrMagnitude > 0.25f;
            lastPos = transform.position;
            // Time counts only while the pet is over 12 m away, not moving and has no target; any
            // other case resets it to zero.
            stuckT = dist > 12f && !moved && target == null ? stuckT + dt : 0f;
            // Over 50 m away teleports at once. When stuck, 17 ticks of 0.5 s make 8.5 s, which is
            // over 8 and triggers the teleport.
            if (dist > 50f || stuckT > 8f)
            {
                TeleportBehind(leader);
                stuckT = 0f;
            }
        }

        // SET DOWN HERE: keep the pet near a saved spot while it is not following
        void StayPut(ZDO z, bool staying)
        {
            // Prefers bai and falls back to the MonsterAI.
            BaseAI brain = bai != null ? bai : ai;
            if (brain == null) { return; }
            if (!staying || !z.GetBool("mhc_put", false))
            {
                if (putApplied)
                {
                    putApplied = false;
                    if (mResetPatrol != null) { mResetPatrol.Invoke(brain, null); }
                    if (origRange >= 0f) { brain.m_randomMoveRange = origRange; }
                }
                return;
            }
            // Defaults to the current position when no spot is saved. The radius is clamped to
            // 0..PutMax, and the move range is at least 0.5, so a radius of 0 still gives 0.5 m of
            // wandering.
            Vector3 spot = z.GetVec3("mhc_putpos", transform.position);
            float radius = Mathf.Clamp(z.GetFloat("mhc_putr", 5f), 0f, CompanionsPlugin.PutMax);
            if (origRange < 0f) { origRange = brain.m_randomMoveRange; }
            brain.m_randomMoveRange = Mathf.Max(0.5f, radius);
            if (!putApplied)
            {
                putApplied = true;
                if (mSetPatrol != null) { mSetPatrol.Invoke(brain, new object[] { spot }); }
            }
            Character target = ai != null ? ai.GetTargetCreature() : null;
            // Stops a chase that drifts too far. With a radius of 5, the target is dropped once
            // the pet is more than 15 m from the spot.
            if (target != null && Vector3.Distance(transform.position, spot) > radius + 10f) { ClearTarget(); }
        }

        /// <summary>
        /// Writes to the log, not to chat. It runs only on the leader's own client and at most
        /// every 90 s per pet.
        /// </summary>
        void KeptBack(Character enemy, string why, Player leader)
        {
            if (leader == null || leader != Player.m_localPlayer || Time.time < nextKeptSay) { return; }
            nextKeptSay = Time.time + 90f;
            CompanionsPlugin.Log.LogInfo("Companions: " + CompanionsPlugin.PetName(ch) + " keeps back from " + enemy.m_name + " (" + why + ")");
        }

        /// <summary>
        /// Runs only on the owner and only for positive amounts. The level is read before and after
        /// adding xp, and nothing more happens unless the level went up.
        /// </summary>
        void RPC_Xp(long sender, int xp)
        {
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || xp <= 0) { return; }
            ZDO z;
            if (!CompanionsPlugin.IsPet(ch, out z)) { return; }
            int before = PetLevels.LevelOf(z.GetFloat("mhc_xp", 0f));
            PetLevels.NaturalHp(ch, z);
            z.Set("mhc_xp", z.GetFloat("mhc_xp", 0f) + xp);
            int level = PetLevels.LevelOf(z.GetFloat("mhc_xp", 0f));
            if (level <= before) { return; }
            // Passing dt 0 recomputes max health from the new level base without advancing the
            // regen timer. Errors are ignored.
            try { ApplyFood(z, 0f); } catch { }
            // LevelBase is the level's health without the food bonus, which is why the message
            // says "before food".
            int maxHp = Mathf.RoundToInt(PetLevels.LevelBase(ch, z));
            CompanionsPlugin.Log.LogInfo("Companions: " + CompanionsPlugin.PetName(ch) + " reached level " + level + " (max health " + maxHp + " before food)");
            CompanionsPlugin.Tell(CompanionsPlugin.PlayerById(z.GetLong("mhc_owner", 0L)),
                CompanionsPlugin.PetName(ch) + " reached level " + level + "!  Max health " + maxHp + (level >= PetLevels.MaxLevel ? " - the highest level" : ""));
        }

        /// <summary>
        /// Runs only on the leader's client, at most once every 120 s per pet. The boss name is
        /// localized when Localization is available.
        /// </summary>
        void Scared(Character boss, Player leader)
        {
            if (leader == null || leader != Player.m_localPlayer || Time.time < nextScared) { return; }
            nextScared = Time.time + 120f;
            string bossName = Localization.instance != null ? Localization.instance.Localize(boss.m_name) : boss.m_name;
            CompanionsPlugin.Say(CompanionsPlugin.PetName(ch) + " is too scared of " + bossName + " to fight!");
        }

        /// <summary>
        /// Returns the first living boss within r in GetAllCharacters order, not necessarily the
        /// nearest one.
        /// </summary>
        Character BossNear(float r)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && c.IsBoss() && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < r) { return c; }
            }
            return null;
        }

        /// <summary>
        /// Writes the AI's private target field and un-alerts it. Each step has its own try, so a
        /// failure in one does not skip the other.
        /// </summary>
        internal void ClearTarget()
        {
            try { if (fTarget != null && ai != null) { fTarget.SetValue(ai, null); } } catch { }
            try { if (mAlert != null && ai != null) { mAlert.Invoke(ai, new object[] { false }); } } catch { }
        }

        /// <summary>
        /// The mirror of ClearTarget: it sets the target and alerts the AI.
        /// </summary>
        internal void AttackTarget(Character target)
        {
            try { if (fTarget != null && ai != null) { fTarget.SetValue(ai, target); } } catch { }
            try { if (mAlert != null && ai != null) { mAlert.Invoke(ai, new object[] { true }); } } catch { }
        }

        // knocked out: the pet is saved server-side and comes back healed
        internal void EnterDown()
        {
            ZDO z = nv.GetZDO();
            if (leaving) { ch.SetHealth(1f); return; }
            leaving = true;
            if (LastHitBy.Length > 0)
            {
                z.Set("mhc_downby", LastHitBy);
                z.Set("mhc_downbyms", CompanionsPlugin.NowMs());
            }
            // The count shown is "n / 3". The extra warning appears once downs reaches MaxDowns.
            int downs = CompanionsPlugin.Downs(z) + 1;
            z.Set("mhc_downs", downs);
            z.Set("mhc_downsms", CompanionsPlugin.NowMs());
            // The pet leaves the world here, so the timed down state is cleared; only the fallback
            // uses mhc_down.
            z.Set("mhc_down", 0f);
            ch.SetHealth(1f);
            ch.SetMoveDir(Vector3.zero); ch.SetRun(false);
            ClearTarget();
            if (seatShip != null) { Unseat(true); }
            long owner = z.GetLong("mhc_owner", 0L);
            string name = CompanionsPlugin.PetName(ch);
            try { Server.SendKnockout(owner, Return.Snapshot(ch, z)); }
            catch (Exception e)
            {
                // If the server save throws, leaving is cleared and the pet instead lies down
                // where it is.
                Server.ErrOnce("knock-out save", e);
                leaving = false;
                EnterDownOld();
                return;
            }
            CompanionsPlugin.Tell(CompanionsPlugin.PlayerById(owner), name + " is knocked out (" + downs + " / 3) - it comes back to you in 90 s, healed." + (downs >= CompanionsPlugin.MaxDowns ? " One more knock-out within the hour KILLS it!" : ""));
            Server.Forget(z);
            CompanionsPlugin.Instance.StartCoroutine(Return.DestroySoon(nv));
        }

        // fallback when the server save fails: the pet lies down on the spot
        void EnterDownOld()
        {
            ZDO z = nv.GetZDO();
            // A pet that is already down is only held at 1 health.
            if (z.GetFloat("mhc_down", 0f) > 0f) { ch.SetHealth(1f); return; }
            int downs = CompanionsPlugin.Downs(z);
            z.Set("mhc_down", CompanionsPlugin.KnockoutSeconds);
            z.Set("mhc_downms", CompanionsPlugin.NowMs());
            ch.SetHealth(1f);
            ch.SetMoveDir(Vector3.zero); ch.SetRun(false);
            ClearTarget();
            // The follow target is cleared and the brain disabled so the pet stays put until
            // Tick's knock-out branch wakes it.
            if (ai != null) { ai.SetFollowTarget(null); }
            if (bai != null) { bai.enabled = false; }
            if (seatShip != null) { Unseat(true); }
            CompanionsPlugin.Tell(CompanionsPlugin.PlayerById(z.GetLong("mhc_owner", 0L)),
                CompanionsPlugin.PetName(ch) + " is knocked out (" + downs + " / 3) - it wakes in 90 s. " + (downs >= CompanionsPlugin.MaxDowns ? "One more knock-out within the hour KILLS it!" : "E on it for first aid."));
        }

        /// <summary>
        /// Called by Tick when the knock-out time runs out. Health becomes max health times
        /// WakeHealthPct, with a minimum of 1.
        /// </summary>
        void WakeUp(ZDO z)
        {
            z.Set("mhc_down", 0f);
            ch.SetHealth(Mathf.Max(1f, ch.GetMaxHealth() * CompanionsPlugin.WakeHealthPct));
            try { ch.SetMoveDir(Vector3.zero); ch.SetRun(false); } catch { }
            try
            {
                Animator anim = GetComponentInChildren<Animator>();
                // Rebinding and updating the Animator at time 0 resets its state so the pet leaves
                // its knocked-out pose.
                if (anim != null) { anim.Rebind(); anim.Update(0f); }
            }
            catch (Exception e) { Server.ErrOnce("wake animator", e); }
            if (bai != null) { bai.enabled = true; }
            // Clears the "mhc_butcher" ZDO flag when the pet wakes.
            z.Set("mhc_butcher", false);
        }

        // halves the time left until the pet wakes
        internal void FirstAid()
        {
            ZDO z = nv.GetZDO();
            float down = z.GetFloat("mhc_down", 0f);
            if (down <= 0f) { return; }
            // For example, with down 90 and 40 s elapsed, left is 50 and cut is 25. Down becomes
            // 65, so 25 s remain, which is also the number shown in the message.
            float left = down - (CompanionsPlugin.NowMs() - z.GetLong("mhc_downms", CompanionsPlugin.NowMs())) / 1000f;
            float cut = Mathf.Max(0f, left) * 0.5f;
            z.Set("mhc_down", down - cut);
            CompanionsPlugin.Say("First aid - " + CompanionsPlugin.PetName(ch) + " wakes in " + Mathf.CeilToInt(cut) + " s.");
        }

        /// <summary>
        /// True when the pet follows someone, is not distracting, is not seated and is not knocked
        /// out.
        /// </summary>
        bool HareDriving()
        {
            ZDO z = nv.GetZDO();
            return z != null && z.GetLong("mhc_follow", 0L) != 0L && Time.time >= distractUntil && seatShip == null && z.GetFloat("mhc_down", 0f) <= 0f;
        }

        // the hare keeps a spot 2 m behind its owner, walking or running
        void HareSteer()
        {
            ZDO z = nv.GetZDO();
            if (z == null || z.GetLong("mhc_owner", 0L) == 0L) { return; }
            // During a distraction the brain is turned back on so the hare can flee, and Taunt
            // keeps monsters on it.
            if (Time.time < distractUntil)
            {
                if (bai != null && !bai.enabled) { bai.enabled = true; }
                Taunt();
                return;
            }
            if (!HareDriving()) { return; }
            Player leader = CompanionsPlugin.PlayerById(z.GetLong("mhc_follow", 0L));
            if (leader == null) { return; }
            // The brain is turned off so its own movement does not override SetMoveDir.
            if (bai != null && bai.enabled) { bai.enabled = false; }
            Vector3 fwd = leader.transform.forward;
            // The height part is dropped so a leader looking up or down does not move the spot
            // vertically.
            fwd.y = 0f;
            Vector3 to = leader.transform.position - fwd.normalized * 2f - transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            // A 1.2 m dead zone stops the hare jittering around the spot.
            if (dist < 1.2f)
            {
                ch.SetMoveDir(Vector3.zero);
                ch.SetRun(false);
                return;
            }
            ch.SetMoveDir(to.normalized);
            ch.SetRun(dist > 5f);
            ch.SetLookDir(to.normalized, 0f);
        }

        /// <summary>
        /// Throttled to once every 0.5 s. Every living, untamed, non-boss, non-player creature with
        /// MonsterAI within 25 m gets the hare as its target and is alerted.
        /// </summary>
        void Taunt()
        {
            if (Time.time < nextTaunt) { return; }
            nextTaunt = Time.time + 0.5f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead() || c.IsBoss()) { continue; }
                if (Vector3.Distance(c.transform.position, transform.position) > 25f) { continue; }
                MonsterAI mai = c.GetComponent<MonsterAI>();
                if (mai == null) { continue; }
                ZNetView cnv = c.GetComponent<ZNetView>();
                if (cnv == null || !cnv.IsValid()) { continue; }
                // The peer claims ownership of each monster so that this peer is the one writing
                // its AI state.
                if (!cnv.IsOwner()) { cnv.ClaimOwnership(); }
                try
                {
                    if (fTarget != null) { fTarget.SetValue(mai, ch); }
                    if (mAlert != null) { mAlert.Invoke(mai, new object[] { true }); }
                }
                catch { }
            }
        }

        /// <summary>
        /// The cooldown time is stored in the ZDO, so it holds across peers and respawns. If
        /// DistractCooldown were 60 and the last use was 45 s ago, it reports "ready in 15 s".
        /// </summary>
        internal bool Distract(ZDO z)
        {
            long last = z.GetLong("mhc_distractms", 0L);
            long now = CompanionsPlugin.NowMs();
            float since = (now - last) / 1000f;
            if (last != 0L && since < CompanionsPlugin.DistractCooldown)
            {
                CompanionsPlugin.Say("Distract is resting - ready in " + Mathf.CeilToInt(CompanionsPlugin.DistractCooldown - since) + " s.");
                return false;
            }
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && !c.IsBoss() && c.GetComponent<MonsterAI>() != null
                    && Vector3.Distance(c.transform.position, transform.position) <= CompanionsPlugin.DistractRadius) { count++; }
            }
            // When no monster is in range, the method returns before the time is stored, so no
            // cooldown is used up.
            if (count == 0)
            {
                CompanionsPlugin.Say("No monsters within 15 m to distract.");
                return false;
            }
            z.Set("mhc_distractms", now);
            distractUntil = Time.time + CompanionsPlugin.DistractSeconds;
            // Resetting nextTaunt makes the first taunt happen at once instead of waiting for the
            // throttle.
            nextTaunt = 0f;
            Taunt();
            CompanionsPlugin.Say(CompanionsPlugin.PetName(ch) + " distracts " + count + " monster(s)!");
            return true;
        }

        /// <summary>
        /// Counts as player food when it is a consumable with a positive food value.
        /// </summary>
        internal static bool IsPlayerFood(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && it.m_shared.m_food > 0f;
        }

        // 1 = eaten, 0 = all 3 food slots busy, -1 = the same food is still more than half left
        internal int EatFood(ZDO z, ItemDrop.ItemData it)
        {
            long now = CompanionsPlugin.NowMs();
            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            int free = -1;
            int slot = -1;
            // Finds the first empty or expired slot, and any slot already holding the same food. A
            // repeat is refused while more than half of its time is left.
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++)
            {
                string food = z.GetString("mhc_food" + i, "");
                long end = z.GetLong("mhc_foodend" + i, 0L);
                if (food.Length == 0 || end <= now)
                {
                    if (free < 0) { free = i; }
                }
                else if (food == name)
                {
                    float len = z.GetFloat("mhc_foodlen" + i, 1f);
                    // For a 30-minute food with 20 min left, 20 is over 15, so it returns -1. With
                    // 10 min left, that slot is reused and its timer restarts.
                    if ((end - now) / 1000f > len / 2f) { return -1; }
                    slot = i;
                }
            }
            // Refreshing the same food's slot takes priority over a free slot.
            if (slot < 0) { slot = free; }
            if (slot < 0) { return 0; }
            bool otherFood = false;
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++)
            {
                if (i != slot && z.GetString("mhc_food" + i, "").Length > 0 && z.GetLong("mhc_foodend" + i, 0L) > now) { otherFood = true; }
            }
            // mhc_basehp is recorded as the current max health only when no other food is active
            // and none is stored.
            if (!otherFood && z.GetFloat("mhc_basehp", 0f) <= 0f) { z.Set("mhc_basehp", ch.GetMaxHealth()); }
            // Every food lasts at least 60 s, however short its scaled burn time.
            float duration = Mathf.Max(60f, it.m_shared.m_foodBurnTime * CompanionsPlugin.FoodTimeFactor);
            z.Set("mhc_food" + slot, name);
            z.Set("mhc_foodhp" + slot, it.m_shared.m_food);
            z.Set("mhc_foodrg" + slot, it.m_shared.m_foodRegen);
            z.Set("mhc_foodend" + slot, now + (long)(duration * 1000f));
            z.Set("mhc_foodlen" + slot, duration);
            // The pet is healed by the rise in max health so the new capacity does not start
            // empty. For example, a max going from 200 to 260 heals 60.
            float before = ch.GetMaxHealth();
            ApplyFood(z, 0f);
            float gained = ch.GetMaxHealth() - before;
            if (gained > 0f) { ch.Heal(gained, false); }
            return 1;
        }

        // scaled food is part of the max health; regen ticks every 10 s
        void ApplyFood(ZDO z, float dt)
        {
            long now = CompanionsPlugin.NowMs();
            float bonus = 0f;
            float regen = 0f;
            bool fed = false;
            for (int i = 0; i < CompanionsPlugin.FoodSlots; i++)
            {
                if (z.GetString("mhc_food" + i, "").Length == 0) { continue; }
                if (z.GetLong("mhc_foodend" + i, 0L) > now)
                {
                    fed = true;
                    bonus += z.GetFloat("mhc_foodhp" + i, 0f);
                    regen += z.GetFloat("mhc_foodrg" + i, 0f);
                }
                else { z.Set("mhc_food" + i, ""); }
            }
            // baseHp is the level's health without food, from PetLevels.
            float baseHp = PetLevels.LevelBase(ch, z);
            // Unfed: the stored base is zeroed and max health snaps back to baseHp. A rise in max
            // health is healed unless the pet is down.
            if (!fed)
            {
                if (z.GetFloat("mhc_basehp", 0f) > 0f) { z.Set("mhc_basehp", 0f); }
                if (Mathf.Abs(ch.GetMaxHealth() - baseHp) > 0.5f)
                {
                    float diff = baseHp - ch.GetMaxHealth();
                    ch.SetMaxHealth(baseHp);
                    if (diff > 0f && !CompanionsPlugin.IsDown(z)) { ch.Heal(diff, false); }
                }
                return;
            }
            if (Mathf.Abs(z.GetFloat("mhc_basehp", 0f) - baseHp) > 0.5f) { z.Set("mhc_basehp", baseHp); }
            // The bonus values add up as percentages. A base of 200 with foods of 30 and 20 gives
            // 200 * 1.5 = 300.
            float max = baseHp * (1f + bonus / 100f);
            // The 0.5 tolerance avoids calling SetMaxHealth on every tick for rounding noise.
            if (Mathf.Abs(ch.GetMaxHealth() - max) > 0.5f) { ch.SetMaxHealth(max); }
            regenAcc += dt;
            if (regenAcc >= CompanionsPlugin.FoodRegenSeconds)
            {
                regenAcc = 0f;
                // Each regen period heals baseHp * regen / PlayerBaseHealth. For example, a base
                // of 200 with regen 2, if PlayerBaseHealth were 25, heals 16.
                if (regen > 0f && ch.GetHealth() < max && !CompanionsPlugin.IsDown(z)) { ch.Heal(baseHp * regen / CompanionsPlugin.PlayerBaseHealth, true); }
            }
        }

        /// <summary>
        /// A hare checks the prefab name against HareFood. Other creatures match it against the
        /// names of their MonsterAI consume items. A creature with neither gets false.
        /// </summary>
        internal static bool IsFood(Character c, ItemDrop.ItemData it)
        {
            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (CompanionsPlugin.IsHare(c.gameObject)) { return Array.IndexOf(CompanionsPlugin.HareFood, name) >= 0; }
            MonsterAI mai = c.GetComponent<MonsterAI>();
            if (mai == null || mai.m_consumeItems == null) { return false; }
            foreach (ItemDrop food in mai.m_consumeItems)
            {
                if (food != null && food.gameObject.name == name) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Counts as a mead when it is a consumable with a status effect and no food value, and its
        /// prefab name does not contain "Stamina" or "Eitr" in any letter case.
        /// </summary>
        internal static bool IsMead(ItemDrop.ItemData it)
        {
            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (it.m_shared == null || it.m_shared.m_consumeStatusEffect == null || it.m_shared.m_food > 0f) { return false; }
            if (name.IndexOf("Stamina", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Eitr", StringComparison.OrdinalIgnoreCase) >= 0) { return false; }
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>
        /// A wild hare goes through carrot taming. Otherwise only the owner can give items, and an
        /// item is tried as food first, then as a mead, then refused.
        /// </summary>
        internal void Give(Player me, ItemDrop.ItemData it)
        {
            ZDO z = nv.GetZDO();
            string name = CompanionsPlugin.PetName(ch);
            long owner = z.GetLong("mhc_owner", 0L);
            // a wild hare is tamed with 3 carrots
            if (hare && owner == 0L)
            {
                // The item must both be hare food and be named "Carrot".
                if (!IsFood(ch, it) || it.m_dropPrefab.name != "Carrot")
                {
                    CompanionsPlugin.Say("Wild hares only trust carrots.");
                    return;
                }
                if (CompanionsPlugin.PensFull(me.GetPlayerID()))
                {
                    CompanionsPlugin.Say(CompanionsPlugin.PensFullText());
                    return;
                }
                int count = z.GetInt("mhc_tamecount", 0) + 1;
                // The carrot is removed before the count is compared; the pens check above runs
                // again for every carrot.
                me.GetInventory().RemoveItem(it, 1);
                // The final carrot sets the owner, makes the current spot home and starts the hare
                // in passive mode.
                if (count >= CompanionsPlugin.HareTameCarrots)
                {
                    z.Set("mhc_tamecount", 0);
                    z.Set("mhc_owner", me.GetPlayerID());
                    z.Set("mhc_ownername", me.GetPlayerName());
                    z.Set("mhc_home", transform.position);
                    z.Set("mhc_hashome", true);
                    z.Set("mhc_mode", CompanionsPlugin.ModePassive);
                    Server.Report(z);
                    CompanionsPlugin.Say("The hare trusts you now - it is yours.");
                    return;
                }
                z.Set("mhc_tamecount", count);
                CompanionsPlugin.Say("The hare nibbles the carrot (" + count + " / 3).");
                return;
            }
            // Items from anyone but the owner are ignored without a message.
            if (owner != me.GetPlayerID()) { return; }
            bool petFood = IsFood(ch, it);
            bool playerFood = IsPlayerFood(it);
            if (petFood || playerFood)
            {
                // Player food goes to EatFood. Pet-only food leaves eaten at 0, and an item that
                // is also pet food is still eaten when the food slots refuse it.
                int eaten = playerFood ? EatFood(z, it) : 0;
                // Nothing is removed when player-only food is refused: -1 means the same food is
                // still over half left, 0 means the slots are full.
                if (!petFood && eaten <= 0)
                {
                    CompanionsPlugin.Say(eaten < 0 ? name + " already ate that - wait until it is half gone." : name + " is full (3 foods) - wait for one to wear off.");
                    return;
                }
                me.GetInventory().RemoveItem(it, 1);
                if (petFood)
                {
                    // Pet food heals a quarter of the current max health and writes the game's
                    // last-feeding time as ticks.
                    ch.Heal(ch.GetMaxHealth() * 0.25f, true);
                    try
                    {
                        if (ZNet.instance != null) { z.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); }
                    }
                    catch { }
                }
                string itemName = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                if (eaten > 0)
                {
                    // The minutes come from the raw burn time times FoodTimeFactor, not from the
                    // 60 s minimum EatFood applies.
                    CompanionsPlugin.Say(name + " eats " + itemName + ": +" + Mathf.RoundToInt(it.m_shared.m_food) + "% health for " + Mathf.RoundToInt(it.m_shared.m_foodBurnTime * CompanionsPlugin.FoodTimeFactor / 60f) + " min" + (petFood ? " (and fed)." : "."));
                    return;
                }
                CompanionsPlugin.Say(name + " eats - healed and fed.");
                return;
            }
            if (IsMead(it))
            {
                StatusEffect se = it.m_shared.m_consumeStatusEffect;
                me.GetInventory().RemoveItem(it, 1);
                // The mead's own status effect is applied to the pet by its name hash.
                ch.GetSEMan().AddStatusEffect(se.NameHash(), true, 0, 0f, -1);
                CompanionsPlugin.Say(name + ": " + (Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name) + ".");
                return;
            }
            CompanionsPlugin.Say(name + " can't use that.");
        }

        /// <summary>
        /// Aims 2.5 m behind the leader's flattened forward, using world forward when the leader
        /// looks nearly straight up or down. The spot sits 0.3 m above the ground or the water
        /// level, whichever is higher. It falls back to the leader's own position when that is more
        /// than 4 m from the leader's height.
        /// </summary>
        internal void TeleportBehind(Player leader)
        {
            Vector3 fwd = leader.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) { fwd = Vector3.forward; }
            Vector3 p = leader.transform.position - fwd.normalized * 2.5f;
            // For heights of 3000 or more, the ground lookup is skipped and the leader's position
            // is used.
            if (p.y < 3000f && ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(p);
                p.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 0.3f;
                if (Mathf.Abs(p.y - leader.transform.position.y) > 4f) { p = leader.transform.position + Vector3.up * 0.3f; }
            }
            else { p = leader.transform.position + Vector3.up * 0.3f; }
            Place(p, Quaternion.LookRotation(fwd));
        }

        /// <summary>
        /// The transform, the rigidbody and the ZDO position are all set together, so physics and
        /// the network agree on the new spot at once.
        /// </summary>
        internal void Place(Vector3 p, Quaternion r)
        {
            transform.position = p;
            transform.rotation = r;
            if (rb != null)
            {
                rb.position = p;
                rb.rotation = r;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            ZDO z = nv.GetZDO();
            if (z != null) { z.SetPosition(p); }
        }

        /// <summary>
        /// The names are checked in order, so a prefab name containing "Raft" gets 1 seat even if
        /// it also contains "Karve".
        /// </summary>
        int SeatsFor(Ship s)
        {
            string prefab = Utils.GetPrefabName(s.gameObject);
            if (prefab.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0) { return 1; }
            if (prefab.IndexOf("Karve", StringComparison.OrdinalIgnoreCase) >= 0) { return 2; }
            return 3;
        }

        /// <summary>
        /// Counts the other brains whose seatShip is this ship. seatShip is a local field, so only
        /// the brains on this peer are counted.
        /// </summary>
        bool CanBoard(Ship s)
        {
            int seated = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                PetBrain other = c.GetComponent<PetBrain>();
                if (other != null && other != this && other.seatShip == s) { seated++; }
            }
            return seated < SeatsFor(s);
        }

        /// <summary>
        /// forced is true for the board command, and only then is a failure reported to the player.
        /// A kinematic rigidbody and a disabled brain let LateUpdate pin the pet without physics or
        /// AI moving it.
        /// </summary>
        internal bool Seat(Ship s, bool forced)
        {
            Vector3 local;
            if (!FindDeck(s, out local))
            {
                if (forced) { CompanionsPlugin.Say("No free spot on this deck."); }
                return false;
            }
            seatShip = s;
            seatLocal = local;
            leftShipT = 0f;
            ClearTarget();
            if (ai != null) { ai.SetFollowTarget(null); }
            if (bai != null) { bai.enabled = false; }
            if (rb != null) { rb.isKinematic = true; }
            return true;
        }

        /// <summary>
        /// Gives the pet its physics and brain back; the position stays wherever LateUpdate last
        /// put it.
        /// </summary>
        internal void Unseat(bool keepThere)
        {
            seatShip = null;
            if (rb != null) { rb.isKinematic = false; }
            if (bai != null) { bai.enabled = true; }
        }

        // looks down onto the deck at a few fixed spots and takes the first one no other pet sits on
        bool FindDeck(Ship s, out Vector3 local)
        {
            local = Vector3.zero;
            // Spots in the ship's local space: 2 m either way along z, 0.9 m either way along x,
            // 3.5 m either way along z, then the centre, tried in that order.
            Vector3[] spots =
            {
                new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 2f), new Vector3(0.9f, 0f, 0f), new Vector3(-0.9f, 0f, 0f),
                new Vector3(0f, 0f, -3.5f), new Vector3(0f, 0f, 3.5f), new Vector3(0f, 0f, 0f)
            };
            foreach (Vector3 spot in spots)
            {
                // Casts down 8 m from 4 m above the spot, ignoring trigger colliders.
                int n = Physics.RaycastNonAlloc(s.transform.TransformPoint(spot + Vector3.up * 4f), Vector3.down, hits, 8f, -5, QueryTriggerInteraction.Ignore);
                float top = float.MinValue;
                bool found = false;
                Vector3 point = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    // Only hits on this ship's own colliders count, and the highest of them is
                    // taken as the deck.
                    if (hits[i].collider == null || hits[i].collider.GetComponentInParent<Ship>() != s) { continue; }
                    if (hits[i].point.y > top)
                    {
                        top = hits[i].point.y;
                        point = hits[i].point;
                        found = true;
                    }
                }
                if (!found) { continue; }
                // Lifted 0.15 m above the deck and stored in ship space so LateUpdate can follow
                // the ship.
                Vector3 candidate = s.transform.InverseTransformPoint(point + Vector3.up * 0.15f);
                bool taken = false;
                foreach (Character c in Character.GetAllCharacters())
                {
                    PetBrain other = c.GetComponent<PetBrain>();
                    // A spot counts as taken when another pet on this ship sits within about 0.89
                    // m of it, since 0.8 is the squared distance.
                    if (other != null && other != this && other.seatShip == s && (other.seatLocal - candidate).sqrMagnitude < 0.8f) { taken = true; }
                }
                if (!taken)
                {
                    local = candidate;
                    return true;
                }
            }
            return false;
        }

        // nearest dry ground within 30 m of the leader
        internal bool GoAshore(Player leader)
        {
            if (ZoneSystem.instance == null) { return false; }
            Vector3 center = leader.transform.position;
            // Rings of radius 4, 7, 10 and so on up to 28 m, 16 points each, 22.5 degrees apart.
            // The first point more than 0.5 m above the water level wins, so the nearest ring
            // comes first, not the nearest point.
            for (float r = 4f; r <= 30f; r += 3f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float angle = i * Mathf.PI * 2f / 16f;
                    Vector3 p = center + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                    float ground = ZoneSystem.instance.GetGroundHeight(p);
                    if (ground > ZoneSystem.instance.m_waterLevel + 0.5f)
                    {
                        if (seatShip != null) { Unseat(false); }
                        p.y = ground + 0.3f;
                        Place(p, transform.rotation);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The local path: it claims ownership and runs the command at once with the local player
        /// id, with no RPC and no sender check.
        /// </summary>
        internal static void Send(Character c, int cmd)
        {
            ZNetView cnv = c.GetComponent<ZNetView>();
            PetBrain brain = c.GetComponent<PetBrain>();
            if (cnv == null || !cnv.IsValid() || brain == null) { return; }
            if (!cnv.IsOwner()) { cnv.ClaimOwnership(); }
            brain.Run(CompanionsPlugin.LocalId(), cmd);
        }

        /// <summary>
        /// Remote commands run only on the owner, and only when SentBy confirms the sender.
        /// </summary>
        void RPC_Cmd(long sender, long playerId, int cmd)
        {
            if (!nv.IsOwner() || !SentBy(sender, playerId)) { return; }
            Run(playerId, cmd);
        }

        // the player id in a command must belong to the peer that controls that player
        static bool SentBy(long sender, long playerId)
        {
            // The sender passes only when the player's ZDO owner is the peer that sent the RPC.
            Player p = CompanionsPlugin.PlayerById(playerId);
            ZNetView pnv = p != null ? p.GetComponent<ZNetView>() : null;
            if (pnv == null || !pnv.IsValid()) { return false; }
            ZDO pz = pnv.GetZDO();
            return pz != null && pz.GetOwner() == sender;
        }

        /// <summary>
        /// Claim and Accept are handled before the owner check because the player does not own the
        /// pet yet. After that, only the owner can give commands, and a knocked-out pet accepts
        /// only Release. Cases that break fall through to Server.Report; cases that return skip it.
        /// </summary>
        internal void Run(long playerId, int cmd)
        {
            ZDO z = nv.GetZDO();
            if (z == null) { return; }
            long owner = z.GetLong("mhc_owner", 0L);
            Player player = CompanionsPlugin.PlayerById(playerId);
            string name = CompanionsPlugin.PetName(ch);
            if (cmd == C_Claim)
            {
                // A claim needs an ownerless, tamed pet that Claimable accepts. It starts in
                // attack mode, makes the current spot home, stays put and adds one to the player's
                // Owned count.
                if (owner != 0L || player == null || !CompanionsPlugin.Claimable(ch, z) || !ch.IsTamed()) { return; }
                if (CompanionsPlugin.PensFull(playerId))
                {
                    CompanionsPlugin.Say(CompanionsPlugin.PensFullText());
                    return;
                }
                z.Set("mhc_owner", playerId);
                z.Set("mhc_ownername", player.GetPlayerName());
                z.Set("mhc_released", false);
                z.Set("mhc_mode", CompanionsPlugin.ModeAttack);
                z.Set("mhc_home", transform.position);
                z.Set("mhc_hashome", true);
                SetStay(z);
                CompanionsPlugin.Owned[playerId] = CompanionsPlugin.OwnedCount(playerId) + 1;
                Server.Report(z);
                CompanionsPlugin.Say(name + " is now yours.");
                return;
            }
            if (cmd == C_Accept)
            {
                // Only the player named in the offer can accept, and the new owner starts with no
                // home.
                if (z.GetLong("mhc_offer", 0L) != playerId || player == null) { return; }
                if (CompanionsPlugin.PensFull(playerId))
                {
                    CompanionsPlugin.Say(CompanionsPlugin.PensFullText());
                    return;
                }
                z.Set("mhc_owner", playerId);
                z.Set("mhc_ownername", player.GetPlayerName());
                z.Set("mhc_offer", 0L);
                z.Set("mhc_offername", "");
                SetStay(z);
                z.Set("mhc_hashome", false);
                Server.Report(z);
                CompanionsPlugin.Say(name + " is now yours.");
                return;
            }
            if (owner != playerId || player == null) { return; }
            if (IsDownNow(z) && cmd != C_Release)
            {
                CompanionsPlugin.Say(name + " is knocked out.");
                return;
            }
            // These commands end stay-put before the switch runs.
            if (cmd == C_Follow || cmd == C_Stay || cmd == C_Home || cmd == C_Release) { z.Set("mhc_put", false); }
            switch (cmd)
            {
                case C_StayPut:
                    SetStay(z);
                    z.Set("mhc_put", true);
                    // Clearing putApplied makes StayPut send the patrol point again on the next
                    // tick.
                    putApplied = false;
                    CompanionsPlugin.Say("Saved: " + name + " stays within " + Mathf.RoundToInt(z.GetFloat("mhc_putr", 0f)) + " m of this spot.");
                    break;
                case C_Follow:
                    // The follower limit is checked only when the pet is not already following
                    // this player.
                    if (z.GetLong("mhc_follow", 0L) != playerId)
                    {
                        if (CompanionsPlugin.FollowerCount(playerId) >= CompanionsPlugin.MaxFollowers)
                        {
                            CompanionsPlugin.Say("You already have 2 pets following you.");
                            return;
                        }
                        z.Set("mhc_follow", playerId);
                        z.Set(ZDOVars.s_follow, player.GetPlayerName());
                        if (ai != null) { ai.SetFollowTarget(player.gameObject); }
                    }
                    CompanionsPlugin.Say(name + ": following you (" + ModeName(z.GetInt("mhc_mode", 0)) + ").");
                    break;
                case C_Stay:
                    SetStay(z);
                    CompanionsPlugin.Say(name + ": stays here.");
                    break;
                case C_ModeAttack:
                case C_ModeDefend:
                case C_ModePassive:
                    // If the pet is not yet following, Run calls itself with C_Follow, which
                    // reports the change and prints the follow line with the new mode.
                    z.Set("mhc_mode", cmd - C_ModeAttack);
                    if (cmd == C_ModePassive) { ClearTarget(); }
                    if (z.GetLong("mhc_follow", 0L) != playerId)
                    {
                        Run(playerId, C_Follow);
                        return;
                    }
                    CompanionsPlugin.Say(name + ": " + ModeName(cmd - C_ModeAttack) + ".");
                    break;
                case C_SetHome:
                    z.Set("mhc_home", player.transform.position);
                    z.Set("mhc_hashome", true);
                    CompanionsPlugin.Say(name + ": home set here.");
                    break;
                case C_Home:
                    if (!z.GetBool("mhc_hashome", false))
                    {
                        CompanionsPlugin.Say(name + " has no home yet - use Set Home first.");
                        return;
                    }
                    SetStay(z);
                    if (seatShip != null) { Unseat(false); }
                    // The pet is placed 0.3 m above the saved home.
                    Place(z.GetVec3("mhc_home", transform.position) + Vector3.up * 0.3f, transform.rotation);
                    CompanionsPlugin.Say(name + " went home.");
                    break;
                case C_Board:
                    {
                        Ship ship = player.GetStandingOnShip();
                        if (ship == null)
                        {
                            CompanionsPlugin.Say("Stand on a boat first.");
                            return;
                        }
                        if (Seat(ship, true)) { CompanionsPlugin.Say(name + " is aboard."); }
                        break;
                    }
                case C_Ashore:
                    if (GoAshore(player)) { CompanionsPlugin.Say(name + " is ashore."); }
                    else { CompanionsPlugin.Say("No dry land within 30 m - get closer to shore."); }
                    break;
                case C_Give:
                    {
                        // Picks the nearest other player strictly closer than 10 m to the giver.
                        Player nearest = null;
                        float best = 10f;
                        foreach (Player p in Player.GetAllPlayers())
                        {
                            if (p == null || p == player) { continue; }
                            float d = Vector3.Distance(p.transform.position, player.transform.position);
                            if (d < best)
                            {
                                best = d;
                                nearest = p;
                            }
                        }
                        if (nearest == null)
                        {
                            CompanionsPlugin.Say("Stand within 10 m of the player you want to give " + name + " to.");
                            return;
                        }
                        // Stores the offer for C_Accept to check later; ownership does not change
                        // yet.
                        z.Set("mhc_offer", nearest.GetPlayerID());
                        z.Set("mhc_offername", player.GetPlayerName());
                        CompanionsPlugin.Say(name + " offered to " + nearest.GetPlayerName() + " - they accept on their pet wheel.");
                        break;
                    }
                case C_Distract:
                    // Non-hares ignore the command, and Distract reports its own outcome, so
                    // Server.Report is skipped here.
                    if (!hare) { return; }
                    Distract(z);
                    return;
                case C_Release:
                    // Clears the owner, home, mode and any offer. A hare's taming count resets,
                    // while other pets get mhc_released set. The player's Owned count goes down
                    // but never below 0.
                    SetStay(z);
                    z.Set("mhc_owner", 0L);
                    z.Set("mhc_ownername", "");
                    z.Set("mhc_hashome", false);
                    z.Set("mhc_mode", CompanionsPlugin.ModeAttack);
                    z.Set("mhc_offer", 0L);
                    z.Set("mhc_offername", "");
                    if (hare) { z.Set("mhc_tamecount", 0); }
                    else { z.Set("mhc_released", true); }
                    if (CompanionsPlugin.OwnedCount(playerId) > 0) { CompanionsPlugin.Owned[playerId] = CompanionsPlugin.OwnedCount(playerId) - 1; }
                    Server.Report(z);
                    CompanionsPlugin.Say(hare ? name + " is released and runs wild again (carrots tame it again)." : name + " is released. It stays tame with no owner - anyone (you too) can claim it with E.");
                    return;
            }
            Server.Report(z);
        }

        static bool IsDownNow(ZDO z)
        {
            return z.GetFloat("mhc_down", 0f) > 0f;
        }

        /// <summary>
        /// Clears both the pet's own follow key and the game's s_follow name, drops the AI follow
        /// target and leaves any deck.
        /// </summary>
        internal void SetStay(ZDO z)
        {
            z.Set("mhc_follow", 0L);
            z.Set(ZDOVars.s_follow, "");
            if (ai != null) { ai.SetFollowTarget(null); }
            if (seatShip != null) { Unseat(false); }
        }

        /// <summary>
        /// Any value other than passive or defend reads as "follow + attack".
        /// </summary>
        internal static string ModeName(int m)
        {
            switch (m)
            {
                case CompanionsPlugin.ModePassive: return "passive";
                case CompanionsPlugin.ModeDefend: return "defend me";
            }
            return "follow + attack";
        }
    }
}
