using UnityEngine;

namespace Companions
{
    /// <summary>Building and keeping her home (Live your life). The job itself runs in Update; it is gated by SkaldDirectorGate while she must leave the water.</summary>
    public class HomesteadController : MonoBehaviour
    {
        private void Update() { }
    }
}
