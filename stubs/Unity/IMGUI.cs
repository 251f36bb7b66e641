// Stand-in for Unity's immediate-mode GUI (placeholder until the IMGUI stand-in lands).
namespace UnityEngine
{
    public static partial class GUI
    {
        internal static void BeginFrame() { }
        internal static void EndFrame() { }
    }
}
