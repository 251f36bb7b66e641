using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>Her own stamina (the game gives only players stamina) and her swim bar: running and attacks use her
    /// stamina, which comes back while she does neither; swimming draws from the swim bar first, then from her
    /// stamina, and the bar refills out of the water.</summary>
    public class CompanionStamina : MonoBehaviour
    {
        internal const float RunDrain = 10f, SwimDrain = 5f, Regen = 6f;
        internal float MaxStamina = 100f;
        internal float Stamina = 100f;
        internal float SwimBarMax = 100f;
        internal float SwimBar = 100f;
        internal float SwimFrac { get { return SwimBarMax > 0f ? SwimBar / SwimBarMax : 0f; } }

        internal void Use(float v) { Stamina = Mathf.Max(0f, Stamina - v); }

        private void Update()
        {
            Humanoid h = GetComponent<Humanoid>();
            if (h == null || h.IsDead()) return;
            float dt = Time.deltaTime;
            if (h.IsSwimming())
            {
                float fromBar = Mathf.Min(SwimBar, SwimDrain * dt);
                SwimBar -= fromBar;
                Use(SwimDrain * dt - fromBar);
                return;
            }
            SwimBar = Mathf.Min(SwimBarMax, SwimBar + Regen * dt);
            if (h.IsRunning()) Use(RunDrain * dt);
            else if (!h.InAttack()) Stamina = Mathf.Min(MaxStamina, Stamina + Regen * dt);
        }
    }

    /// <summary>Her attack costs its weapon's attack stamina, as a player's does.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class CompanionStaminaAttack
    {
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            CompanionStamina st = __instance.GetComponent<CompanionStamina>();
            ItemDrop.ItemData w = __instance.GetCurrentWeapon();
            if (!__result || st == null || w == null) return;
            st.Use((secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack).m_attackStamina);
        }
    }
}
