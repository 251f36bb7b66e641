// Stand-in for Unity's Input System devices (Keyboard, Mouse, Gamepad and their controls), read from the same key
// state as Input (Stubs.Inputs) and a gamepad that a test plugs in and presses through Stubs.Pad.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard kb = new Keyboard();
        /// <summary>
        /// Always returns the one shared keyboard, so it is never null here, unlike Unity, where
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get { return kb; } }
        /// <summary>
        /// Every key property builds a new ButtonControl on each read, so two reads never give the
        /// same object, unlike Unity, where a device's controls are fixed instances.
        /// </summary>
        static ButtonControl K(KeyCode k) { return new ButtonControl(() => Input.held.Contains(k), () => Input.before.Contains(k)); }
        public ButtonControl aKey => K(KeyCode.A); public ButtonControl bKey => K(KeyCode.B); public ButtonControl cKey => K(KeyCode.C);
        public ButtonControl dKey => K(KeyCode.D); public ButtonControl eKey => K(KeyCode.E); public ButtonControl fKey => K(KeyCode.F);
        public ButtonControl gKey => K(KeyCode.G); public ButtonControl hKey => K(KeyCode.H); public ButtonControl iKey => K(KeyCode.I);
        public ButtonControl jKey => K(KeyCode.J); public ButtonControl kKey => K(KeyCode.K); public ButtonControl lKey => K(KeyCode.L);
        public ButtonControl mKey => K(KeyCode.M); public ButtonControl nKey => K(KeyCode.N); public ButtonControl oKey => K(KeyCode.O);
        public ButtonControl pKey => K(KeyCode.P); public ButtonControl qKey => K(KeyCode.Q); public ButtonControl rKey => K(KeyCode.R);
        public ButtonControl sKey => K(KeyCode.S); public ButtonControl tKey => K(KeyCode.T); public ButtonControl uKey => K(KeyCode.U);
        public ButtonControl vKey => K(KeyCode.V); public ButtonControl wKey => K(KeyCode.W); public ButtonControl xKey => K(KeyCode.X);
        public ButtonControl yKey => K(KeyCode.Y); public ButtonControl zKey => K(KeyCode.Z);
        public ButtonControl f1Key => K(KeyCode.F1); public ButtonControl f2Key => K(KeyCode.F2); public ButtonControl f3Key => K(KeyCode.F3);
        public ButtonControl f4Key => K(KeyCode.F4); public ButtonControl f5Key => K(KeyCode.F5); public ButtonControl f6Key => K(KeyCode.F6);
        public ButtonControl f7Key => K(KeyCode.F7); public ButtonControl f8Key => K(KeyCode.F8); public ButtonControl f9Key => K(KeyCode.F9);
        public ButtonControl f10Key => K(KeyCode.F10); public ButtonControl f11Key => K(KeyCode.F11); public ButtonControl f12Key => K(KeyCode.F12);
        public ButtonControl digit0Key => K(KeyCode.Alpha0); public ButtonControl digit1Key => K(KeyCode.Alpha1); public ButtonControl digit2Key => K(KeyCode.Alpha2);
        public ButtonControl digit3Key => K(KeyCode.Alpha3); public ButtonControl digit4Key => K(KeyCode.Alpha4); public ButtonControl digit5Key => K(KeyCode.Alpha5);
        public ButtonControl digit6Key => K(KeyCode.Alpha6); public ButtonControl digit7Key => K(KeyCode.Alpha7); public ButtonControl digit8Key => K(KeyCode.Alpha8);
        public ButtonControl digit9Key => K(KeyCode.Alpha9);
        public ButtonControl numpad0Key => K(KeyCode.Keypad0); public ButtonControl numpad1Key => K(KeyCode.Keypad1); public ButtonControl numpad2Key => K(KeyCode.Keypad2);
        public ButtonControl numpad3Key => K(KeyCode.Keypad3); public ButtonControl numpad4Key => K(KeyCode.Keypad4); public ButtonControl numpad5Key => K(KeyCode.Keypad5);
        public ButtonControl numpad6Key => K(KeyCode.Keypad6); public ButtonControl numpad7Key => K(KeyCode.Keypad7); public ButtonControl numpad8Key => K(KeyCode.Keypad8);
        public ButtonControl numpad9Key => K(KeyCode.Keypad9);
        public ButtonControl enterKey => K(KeyCode.Return); public ButtonControl numpadEnterKey => K(KeyCode.KeypadEnter);
        public ButtonControl backspaceKey => K(KeyCode.Backspace); public ButtonControl escapeKey => K(KeyCode.Escape);
    }

    public class Mouse : InputDevice
    {
        static readonly Mouse m = new Mouse();
        /// <summary>
        /// Never null here, unlike Unity, where Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get { return m; } }
        public ButtonControl leftButton => new ButtonControl(() => Input.held.Contains(KeyCode.Mouse0), () => Input.before.Contains(KeyCode.Mouse0));
        public ButtonControl rightButton => new ButtonControl(() => Input.held.Contains(KeyCode.Mouse1), () => Input.before.Contains(KeyCode.Mouse1));
        /// <summary>Movement this frame (Stubs.Pad.MouseDelta) and the scroll wheel (Input.mouseScrollDelta, 120 a notch).</summary>
        public Vector2Control delta => new Vector2Control(() => Stubs.Pad.MouseDelta);
        public Vector2Control scroll => new Vector2Control(() => Input.mouseScrollDelta * 120f);
        public Vector2Control position => new Vector2Control(() => new Vector2(Input.mousePosition.x, Input.mousePosition.y));
    }

    public class Gamepad : InputDevice
    {
        static readonly Gamepad pad = new Gamepad();
        /// <summary>Null until a test plugs a pad in (Stubs.Pad.Connected).</summary>
        public static Gamepad current { get { return Stubs.Pad.Connected ? pad : null; } }
        static ButtonControl B(string n) { return new ButtonControl(() => Stubs.Pad.held.Contains(n), () => Stubs.Pad.before.Contains(n)); }
        public ButtonControl buttonNorth => B("buttonNorth"); public ButtonControl buttonSouth => B("buttonSouth");
        public ButtonControl buttonEast => B("buttonEast"); public ButtonControl buttonWest => B("buttonWest");
        /// <summary>
        /// The triggers read only 0 or 1 here, unlike Unity, where they are analog buttons whose
        /// ReadValue runs smoothly from 0 to 1.
        /// </summary>
        public ButtonControl leftTrigger => B("leftTrigger"); public ButtonControl rightTrigger => B("rightTrigger");
        public ButtonControl leftShoulder => B("leftShoulder"); public ButtonControl rightShoulder => B("rightShoulder");
        public ButtonControl leftStickButton => B("leftStickButton"); public ButtonControl rightStickButton => B("rightStickButton");
        public ButtonControl startButton => B("startButton"); public ButtonControl selectButton => B("selectButton");
        /// <summary>
        /// This dpad has no ReadValue, unlike Unity, where DpadControl is a Vector2Control that
        /// reads the four directions as one vector.
        /// </summary>
        public DpadControl dpad => new DpadControl(B("dpad/up"), B("dpad/down"), B("dpad/left"), B("dpad/right"));
        public StickControl leftStick => new StickControl(() => Stubs.Pad.LeftStick);
        public StickControl rightStick => new StickControl(() => Stubs.Pad.RightStick);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly System.Func<bool> now, before;
        internal ButtonControl(System.Func<bool> now, System.Func<bool> before) { this.now = now; this.before = before; }
        public bool isPressed { get { return now(); } }
        public bool wasPressedThisFrame { get { return now() && !before(); } }
        public bool wasReleasedThisFrame { get { return !now() && before(); } }
        public float ReadValue() { return now() ? 1f : 0f; }
    }

    public class Vector2Control
    {
        readonly System.Func<Vector2> value;
        internal Vector2Control(System.Func<Vector2> value) { this.value = value; }
        public Vector2 ReadValue() { return value(); }
    }

    /// <summary>
    /// StickControl adds nothing here, unlike Unity, where it also offers up, down, left and right
    /// controls.
    /// </summary>
    public class StickControl : Vector2Control { internal StickControl(System.Func<Vector2> value) : base(value) { } }

    public class DpadControl
    {
        internal DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right) { this.up = up; this.down = down; this.left = left; this.right = right; }
        public ButtonControl up { get; } public ButtonControl down { get; } public ButtonControl left { get; } public ButtonControl right { get; }
    }
}

namespace Stubs
{
    /// <summary>The gamepad and mouse movement as a test drives them: plug the pad in, hold or tap its controls by their
    /// Input System paths ("buttonNorth", "leftTrigger", "dpad/up"), tilt the sticks.</summary>
    public static class Pad
    {
        internal static readonly HashSet<string> held = new HashSet<string>(), before = new HashSet<string>();
        public static bool Connected;
        public static UnityEngine.Vector2 LeftStick, RightStick, MouseDelta;
        public static void Hold(string control) { Connected = true; held.Add(control); }
        public static void Release(string control) { held.Remove(control); }
        public static void Tap(string control) { Hold(control); Engine.Frame(); Release(control); Engine.Frame(); }
        internal static void EndFrame() { before.Clear(); before.UnionWith(held); MouseDelta = UnityEngine.Vector2.zero; }
        internal static void Clear() { held.Clear(); before.Clear(); Connected = false; LeftStick = RightStick = MouseDelta = UnityEngine.Vector2.zero; }
    }
}
