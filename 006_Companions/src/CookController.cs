using UnityEngine;

namespace Companions
{
    /// <summary>Cooking at a station (mode 17). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class CookController : MonoBehaviour
    {
        /// <summary>Her mode is this job's (ActionModeHash).</summary>
        internal bool IsActive { get; private set; }

        internal void NotifyActionModeChanged()
        {
            ZDO z = GetComponent<ZNetView>()?.GetZDO();
            int mode = z != null ? z.GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            IsActive = mode == 17;
        }

        private void Update() { }
    }
}
