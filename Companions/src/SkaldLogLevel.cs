namespace Companions
{
    /// <summary>Logging/Level: Off = nothing, Normal = decisions and problems, Full = every action.</summary>
    public enum SkaldLogLevel
    {
        Off,
        Normal,
        Full,
    }
}
