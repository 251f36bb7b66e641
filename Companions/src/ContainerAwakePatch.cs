using System.Reflection;
using HarmonyLib;

namespace Companions
{
    /// <summary>
    /// Her bag is a Container on her body: at its Awake it takes her bag's size, 8 x 4, and becomes the
    /// inventory her body carries, so what she wears, eats and picks up is what her bag (and its ZDO)
    /// holds. Patched under
    /// its own Harmony id "companions.containerawake", so the grave patch can run after it.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        internal const int BagWidth = 8, BagHeight = 4;
        internal static readonly FieldInfo _invWidthField = AccessTools.Field(typeof(Inventory), "m_width");
        internal static readonly FieldInfo _invHeightField = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo _humanoidInvField = AccessTools.Field(typeof(Humanoid), "m_inventory");

        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            if (__instance.GetComponent<CompanionSetup>() == null) return;
            Resize(__instance.GetInventory(), BagWidth, BagHeight);
            SkaldUiExtras.HerBags.Add(__instance.GetInventory());
            Humanoid body = __instance.GetComponent<Humanoid>();
            if (body != null) _humanoidInvField?.SetValue(body, __instance.GetInventory());
        }

        internal static void Resize(Inventory inv, int w, int h)
        {
            if (inv == null) return;
            _invWidthField?.SetValue(inv, w);
            _invHeightField?.SetValue(inv, h);
        }
    }
}
