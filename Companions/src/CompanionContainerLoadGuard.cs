using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Companions;

/// <summary>
/// Stops a companion's inventory from being reloaded from the ZDO when
/// nothing in it changed. The ZDO revision moves for any change on the
/// object, so the revision alone does not mean the items differ. The
/// stored item bytes are compared with the bytes last remembered for
/// this container. If they are equal, the load is skipped and the
/// revision is marked as seen.
/// </summary>
[HarmonyPatch(typeof(Container), "Load")]
internal static class CompanionContainerLoadGuard
{
    static int _skipped, _allowed;
    static float _nextReport;

    /// <summary>
    /// Entries live only as long as their Container, so destroyed containers drop their bytes.
    /// </summary>
    static readonly ConditionalWeakTable<Container, byte[]> _held = new ConditionalWeakTable<Container, byte[]>();
    static readonly FieldInfo _lastRevField = AccessTools.Field(typeof(Container), "m_lastRevision");

    internal static void Remember(Container c, byte[] bytes)
    {
        if (c == null || bytes == null) return;
        _held.Remove(c);
        // Remove first, because ConditionalWeakTable.Add throws when the key is already present.
        // Clone keeps later writes to the caller's array out of the remembered copy.
        _held.Add(c, (byte[])bytes.Clone());
    }

    static bool Same(byte[] a, byte[] b)
    {
        // Null on either side or a length mismatch counts as changed, so the load goes ahead.
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    static bool Prefix(Container __instance, ref bool __result)
    {
        if (__instance == null
            || __instance.GetComponent<CompanionSetup>() == null) return true;

        var nv  = __instance.GetComponent<ZNetView>();
        var zdo = nv != null ? nv.GetZDO() : null;
        // Without the revision field the revision cannot be marked as seen, so the normal load
        // runs.
        if (zdo == null || _lastRevField == null) return true;

        uint rev = zdo.DataRevision;
        uint have = (uint)_lastRevField.GetValue(__instance);
        if (have == rev) return true;
        // The revision differs, but the items inside might not have
        // changed: compare the stored bytes.
        byte[] ours = zdo.GetByteArray(ZDOVars.s_items, null);
        Report();
        if (ours == null) // nothing on the ZDO: mark the revision as seen
        {                 // and skip the load
            _lastRevField.SetValue(__instance, rev);
            _skipped++;
            __result = true;
            return false;
        }
        if (ours != null && _held.TryGetValue(__instance, out var held)
            && Same(held, ours))
        {
            // Storing the current revision means the next call at this revision returns at the
            // equality check without comparing bytes again.
            _lastRevField.SetValue(__instance, rev);
            _skipped++;
            __result = false;
            return false;
        }
        // Differs from what we last held: remember it and let it load.
        _allowed++;
        if (ours != null) Remember(__instance, ours);
        CompanionsPlugin.Log.LogDebug("[InvGuard] Loading her inventory from the ZDO (contents differ) bytes="
            + (ours != null ? ours.Length : 0));
        return true;
    }

    static void Report()
    {
        if (Time.time < _nextReport) return;
        _nextReport = Time.time + 60f;
        if (_skipped > 0 || _allowed > 0)
            CompanionsPlugin.Log.LogInfo($"[InvGuard] last 60 s: skipped {_skipped} identical reloads, allowed {_allowed} real loads");
        // Counters reset whenever a window ends, even when nothing was logged.
        _skipped = _allowed = 0;
    }
}

[HarmonyPatch(typeof(Container), "Save")]
internal static class CompanionContainerSaveRemember
{   // (above: the load guard's memory, remembered AFTER Save has written)
    /// <summary>
    /// Runs after Save has written the items, so the remembered bytes match the ZDO and a later
    /// Load with the same bytes is skipped.
    /// </summary>
    static void Postfix(Container __instance)
    {
        if (__instance == null
            || __instance.GetComponent<CompanionSetup>() == null) return;
        var nv  = __instance.GetComponent<ZNetView>();
        var zdo = nv != null ? nv.GetZDO() : null;
        if (zdo != null)
            CompanionContainerLoadGuard.Remember(__instance,
                zdo.GetByteArray(ZDOVars.s_items, null));
    }
}
