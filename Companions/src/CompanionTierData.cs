namespace Companions
{
    /// <summary>Her body's limits.</summary>
    internal static class CompanionTierData
    {
        /// <summary>What she carries before she is overweight (as a player without belt).</summary>
        internal const float MaxCarryWeight = 300f;
    }
}
