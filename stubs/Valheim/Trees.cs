// Stand-in for Valheim's TreeBase (a standing tree: chopped down, it falls as a log) and TreeLog (the fallen log:
// chopped, it breaks into wood), and ZSyncAnimation (the animator's values written to the owner's ZDO).
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_trunk;
    public GameObject m_logPrefab;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        // Only the chop damage counts here, unlike the game's tree, which also checks the tool
        // tier and applies its damage modifiers.
        float hp = (m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - hit.m_damage.m_chop;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", hp);
        if (hp > 0f) return;
        SpawnLog(hit.m_dir);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }

    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab == null) return;
        Quaternion fall = Quaternion.LookRotation(new Vector3(hitDir.x, 0f, hitDir.z).sqrMagnitude > 0.001f ? new Vector3(hitDir.x, 0f, hitDir.z) : Vector3.forward);
        Instantiate(m_logPrefab, transform.position, fall);
    }
}

public partial class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_dropWhenDestroyed;
    public int m_dropCount = 5;
    public GameObject m_subLogPrefab;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        float hp = (m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - hit.m_damage.m_chop;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("health", hp);
        if (hp <= 0f) Destroy(hit);
    }

    private void Destroy(HitData hitData)
    {
        // The drops here are m_dropCount copies of one prefab set in a row, where the game's log
        // takes them from a drop table.
        if (m_subLogPrefab != null) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        else if (m_dropWhenDestroyed != null)
            for (int i = 0; i < m_dropCount; i++) Instantiate(m_dropWhenDestroyed, transform.position + new Vector3(i * 0.3f, 0.5f, 0f), Quaternion.identity);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Object.Destroy(gameObject);
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private readonly System.Collections.Generic.Dictionary<string, float> m_values = new System.Collections.Generic.Dictionary<string, float>();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void FixedUpdate() { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SyncParameters(false); }

    public void SetFloat(string name, float value) { m_values[name] = value; }
    public void SetBool(string name, bool value) { m_values[name] = value ? 1f : 0f; }

    private void SyncParameters(bool init)
    {
        ZDO zdo = m_nview.GetZDO();
        foreach (var kv in m_values) zdo.Set("anim_" + kv.Key, kv.Value);
    }
}
