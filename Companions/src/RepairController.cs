using UnityEngine;

namespace Companions
{
    /// <summary>The repair worker on her body, named by SkaldDirectorGate: nothing in the mod repairs her gear, so this has no frame loop for the gate to pause.</summary>
    public class RepairController : MonoBehaviour
    {
    }
}
