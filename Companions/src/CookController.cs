using UnityEngine;

namespace Companions
{
    /// <summary>Cooking at a station (mode 17), as SkaldStationCook does it. The job itself runs in Update; it is gated
    /// by SkaldDirectorGate while she must leave the water.</summary>
    public class CookController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        private SkaldStationCook _cook;

        // A companion loaded into the world goes on with the job she had.
        private void Start() { NotifyActionModeChanged(); }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 17;
            if (!IsActive) _cook?.Reset("job changed");
        }

        private void Update()
        {
            if (!IsActive || SkaldWork.Mine(this) == null) return;
            if (_cook == null) _cook = new SkaldStationCook(this);
            _cook.Tick(Time.deltaTime);
        }
    }
}
