// Stand-in for Valheim's StatusEffect: a named effect with an icon and a running time.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class StatusEffect : Object
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public int NameHash() { return name.GetStableHashCode(); }
    public virtual string GetIconText() { return m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time) + "s" : ""; }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}
