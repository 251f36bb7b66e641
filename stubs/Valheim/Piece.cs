// Stand-in for Valheim's Piece: a built object that remembers who built it (on its ZDO).
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    private long m_creator;

    private ZDO Zdo()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (Zdo() != null) Zdo().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() { return Zdo() != null ? Zdo().GetLong(ZDOVars.s_creator) : m_creator; }

    public bool IsCreator() { return Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID(); }
}
