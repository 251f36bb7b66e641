/*
 * Runs her gathering jobs: the mode stored in her ZDO picks trees, stone, ore or forage. While she
 * has no target, Update searches at most once a second. Once she has a target she walks to it and
 * strikes or picks it at most once a second. On the first frame after the target is gone, she
 * collects the drops at the spot where it stood. NotifyActionModeChanged must run whenever her
 * mode changes; Start runs it once for a companion that loads in already on a job.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>Wood, stone, ore and forage (modes 1, 2, 3, 5): she finds the nearest tree (its fallen log first), rock
    /// or bush in her work range, walks there, works it with her axe or pickaxe (or picks it) and carries what it drops.
    /// The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class HarvestController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }
        /// <summary>
        /// True only while she is walking toward a target; it is cleared whenever the target is
        /// dropped.
        /// </summary>
        internal bool IsMoving;
        /// <summary>Her job has found nothing to work for a few seconds (Live Your Life sets such a job aside).</summary>
        internal bool SkaldIdle { get { return !IsActive || (_target == null && Time.time - _foundAt > 3f); } }

        /// <summary>
        /// The mode as of the last NotifyActionModeChanged, kept so that a change of job can be
        /// detected.
        /// </summary>
        private int _mode;
        private Component _target;
        /// <summary>
        /// The target's last position, kept after the target breaks so its drops can be collected
        /// there.
        /// </summary>
        private Vector3 _site;
        /// <summary>
        /// Set by a strike or a pick; the next frame without a target collects the drops and clears
        /// it.
        /// </summary>
        private bool _worked;
        /// <summary>
        /// _foundAt is refreshed on every frame she has a target, so SkaldIdle turns true 3 s after
        /// the target is gone. _toolCue starts far in the past, so the first missing-tool message
        /// logs at once; after a message at t=10 the next can come at t=70 at the earliest.
        /// </summary>
        private float _nextScan, _nextHit, _foundAt = -999f, _toolCue = -999f;

        internal void SkaldAbandonTarget(string why)
        {
            if (_target != null) SkaldWork.Log(this, "Harvest", "left " + _target.name + " - " + why);
            _target = null;
            IsMoving = false;
        }

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 1 || mode == 2 || mode == 3 || mode == 5;
            // A new job drops the old target and restarts the idle clock, which gives the new job
            // 3 s before it counts as idle. _mode starts at 0, so a first call with mode 0 resets
            // nothing.
            if (mode != _mode) { _target = null; IsMoving = false; _foundAt = Time.time; }
            _mode = mode;
        }

        /// <summary>
        /// Any ore drop makes the rock "ore". Otherwise the first drop that has a kind decides. For
        /// example, drops of stone then ore give "ore", and stone alone gives "stone". A rock with
        /// no drops gives null, so neither job takes it.
        /// </summary>
        private static string RockKind(MineRock r)
        {
            string kind = null;
            foreach (var d in r.m_dropItems.m_drops)
            {
                string k = d.m_item != null ? SkaldLearn.GatherKind(d.m_item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : null;
                if (k == "ore" || kind == null) kind = k;
            }
            return kind;
        }

        private ItemDrop.ItemData ToolFor(Humanoid h)
        {
            // Forage needs no tool. Mode 1 looks for an axe, and modes 2 and 3 look for a pickaxe.
            if (_mode == 5) return null;
            ItemDrop.ItemData tool = SkaldWork.Tool(h, _mode == 1 ? Skills.SkillType.Axes : Skills.SkillType.Pickaxes);
            if (tool == null && Time.time - _toolCue > 60f) { _toolCue = Time.time; SkaldWork.Log(this, "Harvest", "no " + (_mode == 1 ? "axe" : "pickaxe") + " in my bag"); }
            return tool;
        }

        private Component Find(CompanionSetup c, Humanoid h)
        {
            // Without her tool she does not search at all, so the target stays null and SkaldIdle
            // soon turns true.
            if (_mode != 5 && ToolFor(h) == null) return null;
            switch (_mode)
            {
                // A fallen log is taken before any standing tree, so she finishes a felled tree
                // before she cuts another.
                case 1: return (Component)SkaldWork.Nearest<TreeLog>(c, t => true) ?? SkaldWork.Nearest<TreeBase>(c, t => true);
                case 2: return SkaldWork.Nearest<MineRock>(c, r => RockKind(r) == "stone");
                case 3: return SkaldWork.Nearest<MineRock>(c, r => RockKind(r) == "ore");
                default:
                    return SkaldWork.Nearest<Pickable>(c, p => p.CanBePicked() && p.m_itemPrefab != null
                        && SkaldLearn.GatherKind(p.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == "forage");
            }
        }

        private void Update()
        {
            ZDO z = IsActive ? SkaldWork.Mine(this) : null;
            if (z == null) return;
            var c = GetComponent<CompanionSetup>();
            var h = GetComponent<Humanoid>();
            if (_target == null)
            {
                IsMoving = false;
                // What she broke lies where it stood: she carries it.
                if (_worked) { _worked = false; int got = SkaldWork.Collect(h, _site, SkaldWork.Gathered); if (got > 0) SkaldWork.Log(this, "Harvest", "carried " + got + " items"); }
                if (Time.time < _nextScan) return;
                _nextScan = Time.time + 1f;
                _target = Find(c, h);
                if (_target == null) return;
                _foundAt = Time.time;
                SkaldWork.Log(this, "Harvest", "going to " + _target.name + " (" + Vector3.Distance(transform.position, _target.transform.position).ToString("F0") + " m)");
            }
            _foundAt = Time.time;
            _site = _target.transform.position;
            // IsMoving is the opposite of Walk's result, so a true from Walk means she has arrived
            // and may strike.
            IsMoving = !SkaldWork.Walk(GetComponent<CompanionAI>(), Time.deltaTime, _site);
            if (IsMoving || Time.time < _nextHit) return;
            _nextHit = Time.time + 1f;
            _worked = true;
            var pick = _target as Pickable;
            if (pick != null)
            {
                pick.Interact(h, false, false);
                z.Set(SkaldHome.LastForageHash, pick.m_itemPrefab.name);
                // A bush gives one pick, so the target is dropped and the next scan finds another.
                _target = null;
                return;
            }
            ItemDrop.ItemData tool = ToolFor(h);
            // The tool is checked again because it may have left her bag since the target was
            // chosen.
            if (tool == null) { SkaldAbandonTarget("no tool"); return; }
            Skills.SkillType skill = _mode == 1 ? Skills.SkillType.WoodCutting : Skills.SkillType.Pickaxes;
            var hit = new HitData();
            // Her skill factor raises the damage of each hit: with a factor of 0.5, f is 1.5, and
            // a tool with 30 chop damage hits for 45.
            float f = 1f + SkaldWork.Factor(this, skill);
            hit.m_damage.m_chop = tool.m_shared.m_damages.m_chop * f;
            hit.m_damage.m_pickaxe = tool.m_shared.m_damages.m_pickaxe * f;
            hit.m_point = _site;
            hit.m_dir = (_site - transform.position).normalized;
            hit.SetAttacker(h);
            // Only trees, logs and rocks take damage; a target of any other type gets no hit, but
            // she still practises the skill.
            if (_target is TreeBase tree) tree.Damage(hit);
            else if (_target is TreeLog log) log.Damage(hit);
            else if (_target is MineRock rock) rock.Damage(hit);
            SkaldWork.Practise(this, skill);
        }
    }
}
