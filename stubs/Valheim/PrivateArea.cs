// Stand-in for Valheim's PrivateArea (the ward): it keeps its builder's name; inside its radius only its builder has access.
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>Placed: the ward keeps its builder's name.</summary>
    public void Setup(string name) { GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creatorName, name); }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return new Vector2(d.x, d.z).magnitude < m_radius + radius;
    }

    private bool HaveLocalAccess() { return m_piece == null || m_piece.IsCreator(); }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}
