/*
 * Reaches two private Humanoid fields by reflection: the left-hand item through the field
 * CompanionSetup keeps, and m_blocking through one AccessTools finds once; each falls back to null
 * or false instead of throwing.
 */
using System.Reflection;
using HarmonyLib;

namespace Companions
{
    /// <summary>The game's private hand and block state, read and set by reflection.</summary>
    internal static class ReflectionHelper
    {
        private static readonly FieldInfo _blockingField = AccessTools.Field(typeof(Humanoid), "m_blocking");

        internal static ItemDrop.ItemData GetLeftItem(Humanoid h)
        {
            return h != null && CompanionSetup._leftItemField != null ? CompanionSetup._leftItemField.GetValue(h) as ItemDrop.ItemData : null;
        }

        internal static bool TrySetBlocking(Character c, bool on)
        {
            if (!(c is Humanoid) || _blockingField == null) return false;
            _blockingField.SetValue(c, on);
            return true;
        }
    }
}
