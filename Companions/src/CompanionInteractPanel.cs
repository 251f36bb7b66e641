using UnityEngine;

namespace Companions
{
    /// <summary>Her interaction window; while it shows, J is not a hotkey.</summary>
    internal sealed class CompanionInteractPanel : MonoBehaviour
    {
        internal static CompanionInteractPanel Instance;
        internal bool IsVisible;
    }
}
