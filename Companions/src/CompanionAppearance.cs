namespace Companions
{
    /// <summary>Her look, kept as one string in AppearanceHash.</summary>
    public class CompanionAppearance
    {
        internal string Serialized = "";

        internal static CompanionAppearance Deserialize(string s) { return new CompanionAppearance { Serialized = s ?? "" }; }
    }
}
