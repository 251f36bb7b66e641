using UnityEngine;

namespace Companions
{
    /// <summary>Hunting (mode 7): she finds the nearest game animal in her work range, runs it down, strikes it with
    /// what she holds and carries what it leaves (meat, hide). The job itself runs in Update; it is gated by
    /// SkaldDirectorGate while she must leave the water.</summary>
    public class HuntController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }
        /// <summary>She is out after an animal right now.</summary>
        internal bool SkaldIsHunting { get { return IsActive && _prey != null; } }

        private Character _prey;
        private Vector3 _site;
        private bool _struck;
        private float _nextScan;

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 7;
            if (!IsActive || SkaldDirector.Suppressed(gameObject)) _prey = null;
        }

        private bool Game(Character ch)
        {
            return ch != null && !ch.IsDead() && !ch.IsPlayer() && !ch.IsTamed() && ch.m_faction == Character.Faction.AnimalsVeg
                && ch.GetComponent<CompanionSetup>() == null;
        }

        private void Update()
        {
            ZDO z = IsActive ? SkaldWork.Mine(this) : null;
            if (z == null) return;
            var h = GetComponent<Humanoid>();
            if (_prey == null || _prey.IsDead())
            {
                _prey = null;
                if (_struck) { _struck = false; int got = SkaldWork.Collect(h, _site, SkaldWork.Gathered); SkaldWork.Log(this, "Hunt", "the kill is down - carried " + got + " items"); }
                if (Time.time < _nextScan) return;
                _nextScan = Time.time + 1f;
                _prey = SkaldWork.Nearest<Character>(GetComponent<CompanionSetup>(), Game);
                if (_prey != null) SkaldWork.Log(this, "Hunt", "after a " + _prey.m_name + " (" + Vector3.Distance(transform.position, _prey.transform.position).ToString("F0") + " m)");
                return;
            }
            _site = _prey.transform.position;
            if (!SkaldWork.Walk(GetComponent<CompanionAI>(), Time.deltaTime, _site, 1.8f) || h.InAttack()) return;
            if (!h.StartAttack(_prey, false)) return;
            _struck = true;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            SkaldWork.Practise(this, weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed);
        }
    }
}
