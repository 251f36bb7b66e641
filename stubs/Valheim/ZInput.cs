// Stand-in for Valheim's ZInput: named buttons over the keyboard and mouse state (Stubs.Inputs) and pad buttons a
// test holds by name.
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    public static ZInput instance = new ZInput();
    internal static readonly HashSet<string> heldButtons = new HashSet<string>(), heldBefore = new HashSet<string>();
    static readonly Dictionary<string, KeyCode> keys = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "Use", KeyCode.E },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift }, { "Inventory", KeyCode.Tab },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Map", KeyCode.M },
        { "Hide", KeyCode.R }, { "AutoRun", KeyCode.Q }
    };

    static bool Held(string name) { KeyCode k; return heldButtons.Contains(name) || PadHeld(name, Stubs.Pad.held) || (keys.TryGetValue(name, out k) && Input.GetKey(k)); }
    static bool Before(string name) { KeyCode k; return heldBefore.Contains(name) || PadHeld(name, Stubs.Pad.before) || (keys.TryGetValue(name, out k) && Input.before.Contains(k)); }

    public static bool GetButton(string name) { return Held(name); }
    public static bool GetButtonDown(string name) { return Held(name) && !Before(name); }
    public static bool GetButtonUp(string name) { return !Held(name) && Before(name); }

    /// <summary>A test or the host holds or lets go of a named button (pad buttons have no key).</summary>
    public static void Hold(string name) { heldButtons.Add(name); }
    public static void Release(string name) { heldButtons.Remove(name); }
    internal static void EndFrame() { heldBefore.Clear(); heldBefore.UnionWith(heldButtons); }
}
