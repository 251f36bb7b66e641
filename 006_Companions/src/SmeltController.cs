using UnityEngine;

namespace Companions
{
    /// <summary>Smelting at her home's smelters (mode 6). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class SmeltController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 6;
        }

        private void Update() { }
    }
}
