using UnityEngine;

namespace Companions
{
    /// <summary>The mouse cursor while a companion window is up, and which game window is open.</summary>
    internal static class SkaldCursor
    {
        /// <summary>A companion window that needs the mouse is open.</summary>
        internal static bool Free
        {
            get
            {
                return SkaldOpsPanel.IsOpen || SkaldKnowPanel.IsOpen || SkaldPermissionsPanel.IsOpen || StarterCompanionPanel.Instance != null
                    || (CompanionRadialMenu.Instance != null && CompanionRadialMenu.Instance.IsVisible);
            }
        }

        internal static void Apply()
        {
            if (!Free) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>The game window that is open ("inventory", "menu", "text"), or "".</summary>
        internal static string OpenWindow()
        {
            if (InventoryGui.IsVisible()) return "inventory";
            if (Menu.IsVisible()) return "menu";
            if (TextInput.IsVisible()) return "text";
            return "";
        }
    }
}
