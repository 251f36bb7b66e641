using UnityEngine;

namespace Companions
{
    /// <summary>The home worker on her body (Live your life), named by SkaldDirectorGate: her home is built by SkaldHome, run from SkaldLife.Tick, so this has no frame loop for the gate to pause.</summary>
    public class HomesteadController : MonoBehaviour
    {
    }
}
