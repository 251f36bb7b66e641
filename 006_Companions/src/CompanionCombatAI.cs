using UnityEngine;

namespace Companions
{
    /// <summary>Her fight: the enemy she is engaged with.</summary>
    public class CompanionCombatAI : MonoBehaviour
    {
        internal Character TargetCreature { get; private set; }
        internal bool IsEngaged { get { return TargetCreature != null && !TargetCreature.IsDead(); } }

        internal void Engage(Character target) { TargetCreature = target; }
        internal void Disengage() { TargetCreature = null; }
    }
}
