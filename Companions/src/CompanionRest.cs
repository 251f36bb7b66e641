using UnityEngine;

namespace Companions
{
    /// <summary>Her night's rest: the Go to bed order walks her to the nearest bed (60 m) at night, where she sleeps till morning
    /// and wakes rested.</summary>
    public class CompanionRest : MonoBehaviour
    {
        internal const float BedRange = 60f;
        private Bed _bed;

        internal bool IsNavigating { get; private set; }
        internal bool IsResting { get; private set; }
        internal bool IsSleeping { get { return IsResting; } }

        internal string GoToBedOrder()
        {
            string name = SkaldSight.Name(GetComponent<CompanionSetup>());
            if (!EnvMan.IsNight()) return name + " sleeps at night only.";
            Bed best = null;
            float bestDist = BedRange;
            foreach (Bed b in FindObjectsOfType<Bed>())
            {
                float d = Vector3.Distance(b.transform.position, transform.position);
                if (d < bestDist) { bestDist = d; best = b; }
            }
            if (best == null) return "No bed within " + BedRange.ToString("F0") + " m of " + name + ".";
            _bed = best;
            IsNavigating = true;
            IsResting = false;
            GetComponent<CompanionAI>()?.SetMoveTarget(best.transform.position);
            CompanionsPlugin.Log.LogInfo("[Rest] " + name + " goes to bed " + bestDist.ToString("F0") + " m away");
            return "Going to bed (" + bestDist.ToString("F0") + " m).";
        }

        internal void CancelDirected()
        {
            IsNavigating = IsResting = false;
            _bed = null;
            GetComponent<CompanionAI>()?.CancelMoveTarget();
        }

        private void Update()
        {
            if (IsResting && !EnvMan.IsNight()) { CancelDirected(); CompanionsPlugin.Log.LogInfo("[Rest] morning - awake"); GetComponent<CompanionRestedBuff>()?.Slept(); return; }
            if (!IsNavigating || _bed == null) return;
            if (Vector3.Distance(transform.position, _bed.transform.position) < 2f) { IsNavigating = false; IsResting = true; }
            // on her way she keeps walking to the bed (a drill that stops for her rest cancels her move target)
            else if (GetComponent<CompanionAI>() is CompanionAI ai && !ai.PendingMoveTarget.HasValue) ai.SetMoveTarget(_bed.transform.position);
        }
    }
}
