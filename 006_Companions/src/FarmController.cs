using UnityEngine;

namespace Companions
{
    /// <summary>Tending her farm zones (mode 8). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class FarmController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 8;
        }

        private void Update() { }
    }
}
