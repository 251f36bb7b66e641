// Stand-in for Valheim's WearNTear (building pieces) and Destructible (rocks, trees): health that hits wear down,
// removed at 0.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject); }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 50f;
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject); }
}
