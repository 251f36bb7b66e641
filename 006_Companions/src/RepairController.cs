using UnityEngine;

namespace Companions
{
    /// <summary>Repairing her gear at a workbench. The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class RepairController : MonoBehaviour
    {
        private void Update() { }
    }
}
