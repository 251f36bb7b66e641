using UnityEngine;

namespace Companions
{
    /// <summary>Moves a companion to a point as a portal or a call does: her body and her ZDO at once.</summary>
    internal static class PortalPatches
    {
        internal static void WarpCompanion(ZDOID id, Vector3 to)
        {
            // She lands a little beside the caller, so the two do not stand in each other.
            Vector3 at = to + new Vector3(1.5f, 0.5f, 1.5f);
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (go != null)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
                go.transform.position = at;
                go.GetComponent<CompanionAI>()?.CancelMoveTarget();
            }
            if (z != null) z.SetPosition(at);
            CompanionsPlugin.Log.LogInfo("[Warp] companion " + id + " -> " + at.ToString("F0"));
        }
    }
}
