// Stand-in for Unity's Cursor and LayerMask: the mouse cursor's lock and visibility, and the physics layers by name.
using System;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts Locked and hidden here, while Unity starts with CursorLockMode.None
        /// and a visible cursor.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public struct LayerMask
    {
        static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke"
        };
        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(s_layers, layerName); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < s_layers.Length ? s_layers[layer] : ""; }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
