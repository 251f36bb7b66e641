// Stand-in for Valheim's Procreation and Growup: a tamed creature makes a young one beside it; the young grows into
// its adult prefab, which keeps the tamed state, and the young is removed.
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public void Procreate()
    {
        Character c = GetComponent<Character>();
        if (m_offspring == null || c == null || !c.IsTamed()) return;
        GameObject young = Object.Instantiate(m_offspring, transform.position + transform.forward * 1.5f, Quaternion.identity);
        Character yc = young.GetComponent<Character>();
        if (yc != null) yc.SetTamed(true);
    }
}

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    float m_age;

    void Update() { m_age += Time.deltaTime; GrowUpdate(); }

    void GrowUpdate()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || m_age < m_growTime || m_grownPrefab == null) return;
        bool tamed = GetComponent<Character>() != null && GetComponent<Character>().IsTamed();
        GameObject adult = Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character ac = adult.GetComponent<Character>();
        if (ac != null && tamed) ac.SetTamed(true);
        nv.Destroy();
    }
}
