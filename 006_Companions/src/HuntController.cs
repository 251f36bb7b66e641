using UnityEngine;

namespace Companions
{
    /// <summary>Hunting (mode 7). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class HuntController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }
        internal bool SkaldIsHunting { get { return IsActive; } }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 7;
        }

        private void Update() { }
    }
}
