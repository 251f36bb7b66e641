// Stand-in for the game's prefabs that 007's jobs use by name: a tameable creature that is no pet (Lox), its young
// (LoxCalf) and the ward.
using System.Collections.Generic;
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    static List<GameObject> Tames()
    {
        var lox = Creature("Lox", 1000f, Character.Faction.PlainsMonsters, 0f, typeof(Character), typeof(Tameable));
        var calf = Creature("LoxCalf", 200f, Character.Faction.PlainsMonsters, 0f, typeof(Character), typeof(Growup), typeof(Tameable));
        calf.GetComponent<Growup>().m_grownPrefab = lox;
        var ward = Engine.Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        return new List<GameObject> { lox, calf, ward };
    }
}
