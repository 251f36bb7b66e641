// Stand-in for the game's prefabs that the jobs use by name: ZNetScene registers these at its Awake.
using System.Collections.Generic;
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    internal static List<GameObject> All()
    {
        var all = new List<GameObject>
        {
            Engine.Prefab("Player", typeof(ZNetView), typeof(ZSyncTransform), typeof(Skills), typeof(Player), typeof(PlayerController)),
            Grave(),
            Ore(),
        };
        all.AddRange(Pets());
        all.AddRange(Tames());
        all.AddRange(Bosses());
        all.AddRange(Gear());
        all.AddRange(Work(all));
        return all;
    }
}
