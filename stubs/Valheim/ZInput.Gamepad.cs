// Stand-in for Valheim's ZInput pad actions: each reads its physical pad control (Stubs.Pad), so actions on the same
// control are held together; their action paths, the triggers, and the event for a changed controller layout.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    public static event Action OnInputLayoutChanged;
    static readonly Dictionary<string, string> padControls = new Dictionary<string, string>
    {
        { "JoyButtonA", "buttonSouth" }, { "JoyJump", "buttonSouth" }, { "JoyButtonB", "buttonEast" }, { "JoyDodge", "buttonEast" },
        { "JoyButtonX", "buttonWest" }, { "JoySit", "buttonWest" }, { "JoyButtonY", "buttonNorth" },
        { "JoyLBumper", "leftShoulder" }, { "JoyRBumper", "rightShoulder" },
        { "JoyLTrigger", "leftTrigger" }, { "JoyBlock", "leftTrigger" }, { "JoyRTrigger", "rightTrigger" }, { "JoyAttack", "rightTrigger" }
    };
    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef
    {
        public string Name;
        internal string m_keyPath, m_padPath;
        public string GetActionPath(bool gamepad) { return gamepad ? m_padPath : m_keyPath; }
    }

    public ButtonDef GetButtonDef(string name)
    {
        ButtonDef def;
        if (m_buttons.TryGetValue(name, out def)) return def;
        string pad; KeyCode key;
        bool isPad = padControls.TryGetValue(name, out pad), isKey = keys.TryGetValue(name, out key);
        if (!isPad && !isKey) return null;
        return m_buttons[name] = new ButtonDef { Name = name, m_padPath = isPad ? "<Gamepad>/" + pad : "", m_keyPath = isKey ? "<Keyboard>/" + key : "" };
    }

    static bool PadHeld(string name, HashSet<string> controls) { string c; return padControls.TryGetValue(name, out c) && controls.Contains(c); }

    /// <summary>
    /// Both trigger getters give only 0 or 1, by whether the stub's pad holds that trigger.
    /// Valheim's ZInput reports how far an analog trigger is pressed, anywhere between 0 and 1.
    /// </summary>
    public static float GetJoyLTrigger() { return Stubs.Pad.held.Contains("leftTrigger") ? 1f : 0f; }
    public static float GetJoyRTrigger() { return Stubs.Pad.held.Contains("rightTrigger") ? 1f : 0f; }
}
