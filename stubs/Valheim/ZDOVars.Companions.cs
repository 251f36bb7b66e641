// Stand-in for Valheim's ZDOVars: the keys a grave keeps its owner under.
public static partial class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}
