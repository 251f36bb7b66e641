// Stand-in for the game's boss and boss stone prefabs that 002 and 005 use (Eikthyr is in Prefabs.Pets.cs, the ward in
// Prefabs.Tames.cs).
using System.Collections.Generic;
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    static GameObject BossStone(string name, string power)
    {
        var go = Engine.Prefab(name, typeof(ItemStand));
        go.GetComponent<ItemStand>().m_guardianPower = new StatusEffect { name = power, m_name = "$se_" + power.Substring(3).ToLowerInvariant() + "_name" };
        return go;
    }

    static List<GameObject> Bosses()
    {
        var elder = Engine.Prefab("gd_king", typeof(ZNetView), typeof(Character));
        var c = elder.GetComponent<Character>();
        c.m_name = "The Elder"; c.m_boss = true; c.m_health = 500f; c.m_defeatSetGlobalKey = "defeated_gdking";
        return new List<GameObject> { elder, BossStone("BossStone_Eikthyr", "GP_Eikthyr"), BossStone("BossStone_TheElder", "GP_TheElder") };
    }
}
