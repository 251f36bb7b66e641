using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Her body's driver: follows her follow target, walks back to her patrol point (home), walks to a
    /// point she was sent to, looks at things and stops. Jobs, drills and birds steer her through the
    /// Skald* and *Point calls; while one of them moved her this frame or the last, her own follow step rests.
    /// </summary>
    public class CompanionAI : BaseAI
    {
        internal const float WalkSpeed = 2f, RunSpeed = 7f, FollowDistance = 3f;

        private GameObject _followTarget;
        private Vector3? _patrolPoint;
        private int _drivenFrame = -1;
        private bool _crouch;

        /// <summary>A point she was sent to (drills, orders); cleared when she gets there.</summary>
        internal Vector3? PendingMoveTarget { get; private set; }

        internal GameObject FollowTarget { get { return _followTarget; } }

        internal void SetFollowTarget(GameObject go) { _followTarget = go; }
        internal void SetPatrolPointAt(Vector3 pos) { _patrolPoint = pos; }
        internal void SetMoveTarget(Vector3 pos) { PendingMoveTarget = pos; }
        internal void CancelMoveTarget() { PendingMoveTarget = null; }
        internal void SkaldCrouch(bool on) { _crouch = on; }
        internal bool IsCrouching { get { return _crouch; } }

        // Job and repair state belongs to the job controllers; a mode change drops what they kept here.
        internal void CancelTombstoneRecovery() { GetComponent<ZNetView>()?.GetZDO()?.Set(CompanionSetup.TombstoneIdHash, 0L); }
        internal void ResetRepairBuildState() { }
        internal void ResetRestockState() { }

        /// <summary>One step towards to; true once she is within stopDist.</summary>
        internal bool MoveToPoint(float dt, Vector3 to, float stopDist, bool run)
        {
            _drivenFrame = Time.frameCount;
            return Step(dt, to, stopDist, run);
        }

        private bool Step(float dt, Vector3 to, float stopDist, bool run)
        {
            run = run && !Overweight();
            Vector3 d = to - transform.position;
            float dist = d.magnitude;
            if (dist <= stopDist) return true;
            float step = Mathf.Min((run ? RunSpeed : WalkSpeed) * (_crouch ? 0.5f : 1f) * dt, dist - stopDist);
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
            transform.position += d / dist * step;
            return dist - step <= stopDist;
        }

        // Over her carry weight (worn belts raise it) she walks, as an overloaded player does, and says so now and then.
        private bool Overweight()
        {
            Inventory inv = GetComponent<Humanoid>()?.GetInventory();
            bool over = inv != null && inv.GetTotalWeight() > SkaldSlots.MaxFor(inv);
            if (over && Time.time >= _nextOverweightLine) { _nextOverweightLine = Time.time + 60f; CompanionTalk.Bark(gameObject, "Overweight"); }
            return over;
        }
        private float _nextOverweightLine;

        internal bool SkaldMoveTo(float dt, Vector3 to, float stopDist, bool run) { return MoveToPoint(dt, to, stopDist, run); }

        internal void StopMoving() { _drivenFrame = Time.frameCount; }
        internal void SkaldStop() { StopMoving(); PendingMoveTarget = null; }

        internal void LookAtPoint(Vector3 pos)
        {
            Vector3 flat = pos - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        }
        internal void SkaldLookAt(Vector3 pos) { _drivenFrame = Time.frameCount; LookAtPoint(pos); }

        /// <summary>A quick side step away from something falling or swinging at pos along dir.</summary>
        internal void EvadeFrom(Vector3 pos, Vector3 dir)
        {
            Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);
            if (Vector3.Dot(transform.position - pos, side) < 0f) side = -side;
            SetMoveTarget(transform.position + side * 4f);
        }

        private void Update()
        {
            ZNetView nv = GetComponent<ZNetView>();
            // Only the owner of her network object moves her; the others see her position come in.
            if (nv != null && nv.GetZDO() != null && !nv.IsOwner()) return;
            SkaldSlots.Tick(GetComponent<Humanoid>());
            // Her Director: Survive while she must leave the water or stay out of it; in the water she makes for the nearest dry ground.
            string why;
            bool leave = SkaldDirector.ShouldLeaveWater(this, Time.deltaTime, out why);
            SkaldDirector.Set(this, leave ? SkaldDirector.Mode.Survive : SkaldDirector.Mode.Normal, why ?? "no need to leave the water");
            if (leave) { Vector3? dry = SkaldDirector.IsWet(transform.position) ? DryGround() : null; if (dry.HasValue) Step(Time.deltaTime, dry.Value, 0f, true); return; }
            if (_drivenFrame >= Time.frameCount - 1) return;   // her jobs may run after her in the frame
            float dt = Time.deltaTime;
            if (PendingMoveTarget.HasValue)
            {
                if (Step(dt, PendingMoveTarget.Value, 1f, Vector3.Distance(transform.position, PendingMoveTarget.Value) > 10f)) PendingMoveTarget = null;
                return;
            }
            CompanionCombatAI combat = GetComponent<CompanionCombatAI>();
            if (Rescue(dt, combat != null && combat.IsEngaged)) return;
            int was = _drivenFrame;   // her fight and her birds steer her from here: they don't rest her next frame
            if ((combat != null && combat.Fight(this, dt)) || SkaldBirds.Drive(this, dt)) { _drivenFrame = was; return; }
            CompanionSetup c = GetComponent<CompanionSetup>();
            // A follower whose owner came into the world after her finds him again.
            if (_followTarget == null && c != null && c.GetFollow() && !c.GetStayHome() && Mode() == CompanionActionMode.Follow) c.ApplyFollowMode(CompanionActionMode.Follow, true);
            // asleep, she stays in her bed till morning or till an order wakes her (SkaldOrders.Wake)
            if (GetComponent<CompanionRest>() is CompanionRest rest && rest.IsResting) return;
            if (_followTarget != null)
            {
                // asked to sneak (SkaldIntents), she follows at a crouch until that minute is over
                _crouch = Time.time < SkaldIntents.SneakUntil;
                float d = Vector3.Distance(transform.position, _followTarget.transform.position);
                if (d > FollowDistance) Step(dt, _followTarget.transform.position, FollowDistance, d > 10f);
                return;
            }
            if (_patrolPoint.HasValue && c != null && c.GetStayHome())
            {
                float d = Vector3.Distance(transform.position, _patrolPoint.Value);
                if (d > 2f) Step(dt, _patrolPoint.Value, 2f, d > 10f);
            }
        }

        // The nearest dry ground (SkaldDirector.IsWet): rings of 16 points every 4 m, out to 60 m.
        private Vector3? DryGround()
        {
            for (float r = 4f; r <= 60f; r += 4f)
                for (int i = 0; i < 16; i++)
                {
                    Vector3 q = transform.position + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * r;
                    if (!SkaldDirector.IsWet(q)) return q;
                }
            return null;
        }

        private float _rescueIn;

        // Every half second while she follows: left behind on the other side of a dungeon's door, or
        // stuck inside, she is brought to a clear spot beside her owner.
        private bool Rescue(float dt, bool fighting)
        {
            if ((_rescueIn -= dt) > 0f || _followTarget == null) return false;
            _rescueIn = 0.5f;
            Vector3 owner = _followTarget.transform.position;
            float dist = Vector3.Distance(transform.position, owner);
            if (!SkaldDungeon.NeedsRescue(this, transform.position, owner, dist, fighting, 0.5f)) return false;
            transform.position = SkaldDungeon.SafeSpot(_followTarget.transform, false);
            CompanionsPlugin.Log.LogInfo($"[Brain] rescue from {dist:F0} m away to a clear spot beside my owner");
            SkaldStop();
            return true;
        }

        private int Mode() { ZDO z = GetComponent<ZNetView>()?.GetZDO(); return z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0; }
    }
}
