// Stand-in for Valheim's Tameable: a creature that is tamed (Tame), named, petted with E, and fed toward taming.
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable
{
    public EffectList m_petEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    public float m_tamingTime = 1800f;
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }

    protected void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
        Stubs.Inputs.Print("[Game] " + m_character.GetHoverName() + " is tamed");
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
    }

    public string GetHoverText()
    {
        if (m_character == null) return "";
        string text = m_character.GetHoverName();
        if (IsTamed()) text += " ( $hud_tame )\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Alt does nothing here, unlike the game, where alt on a tamed creature opens the dialog
        // to name it.
        if (hold || !IsTamed()) return false;
        m_petEffect.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tamelove");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>Stand-in for Valheim's Interactable: what E acts on.</summary>
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Stand-in for Valheim's EffectList: the effect prefabs made at a spot.</summary>
public partial class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceZDO = default(ZDOID))
    {
        // The parent, scale, variant and source arguments are ignored in this stub, while the
        // game's effect entries can attach to the parent, scale and be chosen by variant.
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++) if (m_effectPrefabs[i] != null) made[i] = Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
        return made;
    }
}
