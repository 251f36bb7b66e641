using System;

namespace Companions
{
    /// <summary>What another player may do with a companion; stored as an int in "Skald_Perms".</summary>
    [Flags]
    internal enum SkaldPerm
    {
        None = 0,
        Inventory = 1,
        Grave = 2,
        Commands = 4,
        Talk = 8,
    }
}
