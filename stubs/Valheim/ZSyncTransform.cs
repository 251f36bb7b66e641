// Stand-in for Valheim's ZSyncTransform: the owner writes its object's position and rotation into the ZDO, other peers
// place their copy where the ZDO says; a game that has just taken an object over starts from the ZDO.
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;
    ushort m_ownerRevision;
    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview != null && m_nview.GetZDO() != null) m_ownerRevision = m_nview.GetZDO().OwnerRevision; }
    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        if (z.IsOwner() && z.OwnerRevision == m_ownerRevision) OwnerSync();
        else { transform.position = z.GetPosition(); transform.rotation = z.GetRotation(); }
        m_ownerRevision = z.OwnerRevision;
    }
    void OwnerSync() { ZDO z = m_nview.GetZDO(); z.SetPosition(transform.position); z.SetRotation(transform.rotation); }
}
