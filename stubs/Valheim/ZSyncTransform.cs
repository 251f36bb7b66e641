// Stand-in for Valheim's ZSyncTransform: the owner writes its object's position and rotation into the ZDO, other peers
// place their copy where the ZDO says.
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        if (z.IsOwner()) OwnerSync();
        else { transform.position = z.GetPosition(); transform.rotation = z.GetRotation(); }
    }
    void OwnerSync() { ZDO z = m_nview.GetZDO(); z.SetPosition(transform.position); z.SetRotation(transform.rotation); }
}
