// Stand-in for Valheim's Utils: the prefab name of an object (its name without the copy suffix).
using UnityEngine;

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return ZNetView.GetPrefabName(gameObject); }
}
