using UnityEngine;

namespace Companions
{
    /// <summary>Her own stamina (the game gives only players stamina) and her swim bar.</summary>
    public class CompanionStamina : MonoBehaviour
    {
        internal float MaxStamina = 100f;
        internal float Stamina = 100f;
        internal float SwimBarMax = 100f;
        internal float SwimBar = 100f;
        internal float SwimFrac { get { return SwimBarMax > 0f ? SwimBar / SwimBarMax : 0f; } }
    }
}
