// Stand-in for the game's prefabs that 006 uses by name: the player's grave.
using Stubs;
using UnityEngine;

internal static partial class Prefabs
{
    static GameObject Grave()
    {
        GameObject grave = Engine.Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone), typeof(Container));
        grave.GetComponent<ZNetView>().m_persistent = true;
        Container box = grave.GetComponent<Container>();
        box.m_name = "$piece_tombstone";
        box.m_width = 8;
        box.m_height = 4;
        return grave;
    }
}
