using UnityEngine;

namespace Companions
{
    /// <summary>Fishing (mode 9): with a rod in her bag she goes to the shore within a cast of the nearest fish, casts,
    /// and reels it in when it bites (sooner as her Fishing grows). The job itself runs in Update; it is gated by
    /// SkaldDirectorGate while she must leave the water.</summary>
    public class FishController : MonoBehaviour
    {
        internal const float Cast = 8f;

        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        private Fish _fish;
        private float _nextScan, _biteAt;

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 9;
            _biteAt = 0f;
        }

        private void Update()
        {
            ZDO z = IsActive ? SkaldWork.Mine(this) : null;
            if (z == null) return;
            var h = GetComponent<Humanoid>();
            if (_fish == null)
            {
                _biteAt = 0f;
                if (Time.time < _nextScan) return;
                _nextScan = Time.time + 1f;
                var c = GetComponent<CompanionSetup>();
                _fish = SkaldLife.MissingTool(c, 9) == null ? SkaldWork.Nearest<Fish>(c, f => true) : null;
                return;
            }
            if (!SkaldWork.Walk(GetComponent<CompanionAI>(), Time.deltaTime, _fish.transform.position, Cast)) return;
            if (_biteAt <= 0f)
            {
                _biteAt = Time.time + 4f / (1f + SkaldWork.Factor(this, Skills.SkillType.Fishing));
                SkaldWork.Log(this, "Fish", "casting at a " + _fish.m_name);
                return;
            }
            if (Time.time < _biteAt) return;
            if (h.Pickup(_fish.gameObject, false, false)) SkaldWork.Log(this, "Fish", "caught a " + _fish.m_name);
            SkaldWork.Practise(this, Skills.SkillType.Fishing);
            _fish = null;
        }
    }
}
