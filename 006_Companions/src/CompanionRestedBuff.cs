using UnityEngine;

namespace Companions
{
    /// <summary>Her rested state, shown on her HUD panel.</summary>
    public class CompanionRestedBuff : MonoBehaviour
    {
        internal bool IsRested;
        internal StatusEffect DisplaySE;
    }
}
