// Stand-in for Valheim pieces the companion reads: liquid level (Floating), the HUD, hearing range, the chosen language,
// status effects given and taken by the object, a placed piece's wear, the pad's left stick and trigger, and the
// messages with their extra flags.
using UnityEngine;

public enum LiquidType { Water, Tar, All = 10 }

public partial class Floating : MonoBehaviour
{
    /// <summary>The water surface at a point (the stand-in's sea, Stubs.Sea).</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) { return Stubs.Sea.Level; }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class BaseAI
{
    public float m_hearRange = 10f;
}

public partial class Localization
{
    public string GetSelectedLanguage() { return "English"; }
}

public partial class SEMan
{
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = m_statusEffects.Find(s => s.NameHash() == statusEffect.NameHash());
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }
}

public partial class WearNTear
{
    /// <summary>A piece just placed starts at full health.</summary>
    public void OnPlaced() { m_health = Mathf.Max(m_health, 100f); }
}

public partial class ZInput
{
    public static float GetJoyLeftStickX(bool smooth = false) { return Stubs.Pad.LeftStick.x; }
    public static float GetJoyLeftStickY(bool smooth = true) { return Stubs.Pad.LeftStick.y; }
}

public partial class Character
{
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool toChat) { Message(type, msg, amount, icon); }
}

public partial class MessageHud
{
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool notify, bool toChat) { ShowMessage(type, text, amount, icon); }
}
