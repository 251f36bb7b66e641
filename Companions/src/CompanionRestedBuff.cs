using UnityEngine;

namespace Companions
{
    /// <summary>Her rested state, shown on her HUD panel: after a night's sleep she is rested for a while, as a player
    /// is; the game's rested status effect, where ObjectDB has one, is what the panel shows.</summary>
    public class CompanionRestedBuff : MonoBehaviour
    {
        internal const float Duration = 480f;
        private float _until = -1f;
        internal bool IsRested { get { return Time.time < _until; } }
        internal StatusEffect DisplaySE;

        internal void Slept()
        {
            DisplaySE = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectRested);
            _until = Time.time + Duration;
            CompanionsPlugin.Log.LogInfo("[Rest] " + SkaldSight.Name(GetComponent<CompanionSetup>()) + " is rested");
        }
    }
}
