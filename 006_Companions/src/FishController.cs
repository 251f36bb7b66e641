using UnityEngine;

namespace Companions
{
    /// <summary>Fishing (mode 9). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class FishController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 9;
        }

        private void Update() { }
    }
}
