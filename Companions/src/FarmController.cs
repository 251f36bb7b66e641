using UnityEngine;

namespace Companions
{
    /// <summary>Tending her farm zones (mode 8): she picks the ripe crops in her zones and carries the harvest. The job
    /// itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class FarmController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        private Pickable _crop;
        private float _nextScan;

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 8;
        }

        private static bool InZone(ZDO z, Vector3 p)
        {
            foreach (Vector4 zone in FarmZonePlacer.Zones(z))
                if (new Vector2(p.x - zone.x, p.z - zone.z).magnitude <= zone.w) return true;
            return false;
        }

        private void Update()
        {
            ZDO z = IsActive ? SkaldWork.Mine(this) : null;
            if (z == null) return;
            if (_crop == null)
            {
                if (Time.time < _nextScan) return;
                _nextScan = Time.time + 2f;
                Pickable best = null;
                foreach (Pickable p in FindObjectsOfType<Pickable>())
                    if (p.CanBePicked() && p.m_itemPrefab != null && InZone(z, p.transform.position)
                        && (best == null || Vector3.Distance(transform.position, p.transform.position) < Vector3.Distance(transform.position, best.transform.position))) best = p;
                _crop = best;
                return;
            }
            if (!SkaldWork.Walk(GetComponent<CompanionAI>(), Time.deltaTime, _crop.transform.position)) return;
            string item = _crop.m_itemPrefab.name;
            Vector3 at = _crop.transform.position;
            if (_crop.Interact(GetComponent<Humanoid>(), false, false))
            {
                int got = SkaldWork.Collect(GetComponent<Humanoid>(), at, d => Utils.GetPrefabName(d.gameObject) == item);
                SkaldWork.Log(this, "Farm", "harvested " + got + " " + item);
                SkaldWork.Practise(this, Skills.SkillType.Farming);
            }
            _crop = null;
        }
    }
}
