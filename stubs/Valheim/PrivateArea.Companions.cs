// Stand-in for Valheim's PrivateArea: whether a ward is on, and who it lets in (its builder and the players on its
// permitted list, kept in its ZDO as "permitted" and "pu_id<i>").
public partial class PrivateArea
{
    private bool IsEnabled()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview == null || nview.GetZDO() == null || nview.GetZDO().GetBool("enabled", true);
    }

    private bool IsPermitted(long playerID)
    {
        if (m_piece == null || m_piece.GetCreator() == playerID) return true;
        ZNetView nview = GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null) return false;
        int n = zdo.GetInt("permitted", 0);
        for (int i = 0; i < n; i++) if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }
}
