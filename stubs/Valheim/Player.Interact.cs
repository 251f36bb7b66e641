// Stand-in for Valheim's Player looking at things and pressing Use: the hovered object (the nearest creature or
// interactable ahead within reach), E (tap, hold, with alt) on it, and whether the player takes input at all.
using UnityEngine;

public partial class Player
{
    public float m_maxInteractDistance = 3.5f;
    GameObject m_hovering;
    float m_useHeld;

    public GameObject GetHoverObject() { return m_hovering; }

    public bool TakeInput()
    {
        return !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());
    }

    // Called from Update for the local player.
    void UpdateInteract(float dt)
    {
        m_hovering = null;
        float best = 45f;
        foreach (Component c in Object.FindObjectsOfType<Component>())
        {
            if (c.gameObject == gameObject || !(c is Interactable || c is Character)) continue;
            Vector3 to = c.transform.position - transform.position;
            float ang = Vector3.Angle(transform.forward, new Vector3(to.x, 0f, to.z));
            if (to.magnitude <= m_maxInteractDistance && ang < best) { best = ang; m_hovering = c.gameObject; }
        }
        if (!TakeInput() || m_hovering == null) { m_useHeld = 0f; return; }
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use")) { m_useHeld = 0f; Interact(m_hovering, false, alt); }
        else if (ZInput.GetButton("Use")) { m_useHeld += dt; if (m_useHeld > 0.2f) Interact(m_hovering, true, alt); }
        else m_useHeld = 0f;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable i = go.GetComponentInParent<Interactable>();   // the first one only, as in the game
        if (i != null) i.Interact(this, hold, alt);
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { maxRange = d; best = p; }
        }
        return best;
    }
}

public partial class Character
{
    public ZDOID GetZDOID() { ZNetView nv = GetComponent<ZNetView>(); return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None; }
}

/// <summary>Stand-in for Valheim's PlayerController: walks the local player by the movement keys while it takes input.</summary>
public partial class PlayerController : MonoBehaviour
{
    Player m_character;
    void Awake() { m_character = GetComponent<Player>(); }
    bool TakeInput() { return m_character == Player.m_localPlayer && m_character.TakeInput(); }
    void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        Vector3 dir = Vector3.zero;
        if (TakeInput())
        {
            if (ZInput.GetButton("Forward")) dir += m_character.transform.forward;
            if (ZInput.GetButton("Backward")) dir -= m_character.transform.forward;
            if (ZInput.GetButton("Right")) dir += m_character.transform.right;
            if (ZInput.GetButton("Left")) dir -= m_character.transform.right;
        }
        m_character.SetMoveDir(dir);
        m_character.SetRun(ZInput.GetButton("Run"));
    }
}
