// Stand-in for Valheim's ZInput gamepad reads: whether a pad is the active input, and its right stick.
public partial class ZInput
{
    public static bool IsGamepadActive() { return Stubs.Pad.Connected; }
    public static float GetJoyRightStickX(bool smooth = true) { return Stubs.Pad.RightStick.x; }
    public static float GetJoyRightStickY(bool smooth = true) { return Stubs.Pad.RightStick.y; }
}
