// Stand-in for Unity's Time, Input, KeyCode, Debug, Application, SystemInfo and GraphicsDeviceType: time and input
// follow Stubs.Engine's frame loop and the state that the host and tests set through Stubs.Inputs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get { return Stubs.Engine.GameTime; } }
        public static float deltaTime { get { return Stubs.Engine.Step * timeScale; } }
        /// <summary>
        /// Always the same as time, whatever timeScale, unlike Unity, where unscaledTime keeps
        /// running at full rate when timeScale is lowered.
        /// </summary>
        public static float unscaledTime { get { return Stubs.Engine.GameTime; } }
        public static float unscaledDeltaTime { get { return Stubs.Engine.Step; } }
        /// <summary>
        /// Game time here, unlike Unity's real time since startup, which keeps counting through
        /// pauses.
        /// </summary>
        public static float realtimeSinceStartup { get { return Stubs.Engine.GameTime; } }
        /// <summary>
        /// The setter ignores its value, unlike Unity, where setting it changes the fixed update
        /// step.
        /// </summary>
        public static float fixedDeltaTime { get { return Stubs.Engine.Step; } set { } }
        public static float fixedTime { get { return Stubs.Engine.GameTime; } }
        public static float timeScale = 1f;
        public static int frameCount { get { return Stubs.Engine.FrameCount; } }
        public static double timeAsDouble { get { return Stubs.Engine.GameTime; } }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static string inputString = "";

        internal static void BeginFrame() { }
        internal static void EndFrame() { before.Clear(); before.UnionWith(held); ZInput.EndFrame(); Stubs.Pad.EndFrame(); mouseScrollDelta = Vector2.zero; inputString = ""; }
        internal static void Clear() { held.Clear(); before.Clear(); axes.Clear(); Stubs.Pad.Clear(); }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !before.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return !held.Contains(key) && before.Contains(key); }
        public static bool GetKey(string name) { return GetKey(Parse(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(Parse(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(Parse(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        /// <summary>
        /// An axis never set gives 0, and values are not smoothed, so GetAxisRaw equals GetAxis;
        /// Unity throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) { float v; return axes.TryGetValue(axisName, out v) ? v : 0f; }
        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { foreach (var k in held) if (!before.Contains(k)) return true; return false; } }
        static KeyCode Parse(string name)
        {
            KeyCode k;
            // An unknown name gives KeyCode.None, unlike Unity, which throws; spaces are dropped
            // and case is ignored, so "left shift" finds LeftShift.
            return Enum.TryParse(name.Replace(" ", ""), true, out k) ? k : KeyCode.None;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Stubs.Inputs.Print("[Unity] " + message); }
        public static void LogWarning(object message) { Stubs.Inputs.Print("[Unity Warning] " + message); }
        public static void LogError(object message) { Stubs.Inputs.Print("[Unity Error] " + message); }
        public static void LogException(Exception e) { Stubs.Inputs.Print("[Unity Exception] " + e); }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float t = 0f) { }
    }

    public static class Application
    {
        public static string version = "0.221.10";
        public static string unityVersion = "6000.0.0f1";
        public static bool isBatchMode { get { return SystemInfo.graphicsDeviceType == Rendering.GraphicsDeviceType.Null; } }
        /// <summary>
        /// The working directory, unlike Unity's per-user data folder.
        /// </summary>
        public static string persistentDataPath { get { return System.IO.Directory.GetCurrentDirectory(); } }
        public static string dataPath { get { return System.IO.Directory.GetCurrentDirectory(); } }
        public static bool isFocused = true;
        public static int targetFrameRate = 50;
        public static void OpenURL(string url) { Stubs.Inputs.Print("[Unity] OpenURL " + url); }
        public static void Quit() { Stubs.Engine.Quit(); }
    }

    public static class SystemInfo
    {
        /// <summary>Null on a headless dedicated server (the host's --dedicated).</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
        public static string deviceUniqueIdentifier = "stand-in-device";
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace Stubs
{
    /// <summary>What the host and tests do as a player at the keyboard, and where the stand-in prints.</summary>
    public static class Inputs
    {
        /// <summary>Everything shown to the player and logged goes here (the host prints it to standard output).</summary>
        public static Action<string> Output = s => System.Console.WriteLine(s);
        public static readonly List<string> Lines = new List<string>();
        public static void Print(string line) { lock (Lines) Lines.Add(line); Output?.Invoke(line); }

        public static void Hold(UnityEngine.KeyCode key) { UnityEngine.Input.held.Add(key); }
        public static void Release(UnityEngine.KeyCode key) { UnityEngine.Input.held.Remove(key); }
        /// <summary>Press and release: down for one frame.</summary>
        public static void Tap(UnityEngine.KeyCode key) { Hold(key); Engine.Frame(); Release(key); Engine.Frame(); }
        public static void Axis(string name, float value) { UnityEngine.Input.axes[name] = value; }
    }
}
