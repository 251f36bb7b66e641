using UnityEngine;

namespace Companions
{
    /// <summary>Wood, stone, ore and forage (modes 1, 2, 3, 5). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class HarvestController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }
        internal bool IsMoving;
        internal bool SkaldIdle { get { return !IsActive || !IsMoving; } }

        internal void SkaldAbandonTarget(string why) { IsMoving = false; }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 1 || mode == 2 || mode == 3 || mode == 5;
        }

        private void Update() { }
    }
}
