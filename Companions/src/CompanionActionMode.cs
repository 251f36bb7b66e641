namespace Companions
{
    /// <summary>Her job modes as stored in ActionModeHash; 0 is following (no job).</summary>
    internal static class CompanionActionMode
    {
        internal const int Follow = 0;
    }
}
