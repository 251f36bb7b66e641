using System;
using HarmonyLib;

namespace Rensatec.LanmeNex
{
    // Joystick buttons swallowed while the command wheel is open (all but block, alt keys and the left trigger), and the
    // inventory buttons while the wheel's modifier and open button are held.
    internal static class InputFilter
    {
        internal static bool Block(string name)
        {
            // Names that don't start with "Joy" are never blocked.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("Joy", StringComparison.Ordinal)) { return false; }
            if (name.IndexOf("Zoom", StringComparison.Ordinal) >= 0) { return false; }      // zoom keys always pass
            if (Wheel.IsOpen) { return name != "JoyBlock" && name != "JoyAltKeys" && name != "JoyLTrigger"; }
            // Inventory buttons are swallowed only while both the modifier and open button are
            // held.
            return (name == "JoyInventory" || name == "JoyButtonY") && Wheel.ModifierHeld() && Wheel.OpenButtonHeld();
        }
    }

    // Every ZInput.GetButton* overload that takes a button name, filtered through InputFilter.
    [HarmonyPatch]
    internal static class P_ZInput_Buttons
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Collections.Generic.List<System.Reflection.MethodBase> list = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            foreach (System.Reflection.MethodInfo m in typeof(ZInput).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
            {
                if (m.Name != "GetButton" && m.Name != "GetButtonDown" && m.Name != "GetButtonUp") { continue; }
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                // Only non-generic bool methods whose first parameter is the button name, because
                // Postfix reads that name from __args[0].
                if (m.ReturnType != typeof(bool) || ps.Length < 1 || ps[0].ParameterType != typeof(string) || m.IsGenericMethodDefinition) { continue; }
                list.Add(m);
            }
            if (list.Count == 0 && CompanionsPlugin.Log != null) { CompanionsPlugin.Log.LogError("LanmeNex: ZInput.GetButton* not found - LT + A may also Use what you look at (Valheim changed)."); }
            return list;
        }

        private static void Postfix(object[] __args, ref bool __result)
        {
            // Can only turn a press off, never make one. A failure leaves the result as the game
            // gave it.
            try { if (__result && __args != null && __args.Length != 0 && InputFilter.Block(__args[0] as string)) { __result = false; } }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class P_PC_TakeInput
    {
        private static void Postfix(ref bool __result)
        {
            if (Wheel.MouseMode) { __result = false; }   // no movement input while the wheel has the mouse
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class P_Player_TakeInput
    {
        private static void Postfix(ref bool __result)
        {
            if (Wheel.MouseMode) { __result = false; }   // no player input while the wheel has the mouse
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class P_InventoryShow
    {
        private static bool Prefix()
        {
            // Returning false skips Show, so the inventory stays shut while the wheel is open or
            // its modifier and open button are held. If a check throws, it opens as usual.
            try { if (Wheel.IsOpen || (Wheel.ModifierHeld() && Wheel.OpenButtonHeld())) { return false; } }
            catch { }
            return true;
        }
    }

    // While the wheel is open the right stick aims it, so the game itself reads no right stick.
    [HarmonyPatch]
    internal static class P_ZInput_RightStick
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Collections.Generic.List<System.Reflection.MethodBase> methodBaseList = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            // Only public static readers are patched.
            foreach (System.Reflection.MethodInfo methodInfo in typeof(ZInput).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (methodInfo.Name == "GetJoyRightStickX" || methodInfo.Name == "GetJoyRightStickY")
                {
                    if (methodInfo.ReturnType == typeof(float)) { methodBaseList.Add(methodInfo); }
                }
            }
            return methodBaseList;
        }

        private static void Postfix(ref float __result)
        {
            if (Wheel.IsOpen) { __result = 0.0f; }
        }
    }
}
