/*
 * Every two seconds of game time, this finds companions that SkaldTrace.Own accepts whose network
 * object another peer owns. If such a companion is within 80 units of the living local player, it
 * claims ownership for this machine. _lastHolder remembers, per companion object id, the peer it
 * was last taken from, so the log line is written only when the holder differs from the one
 * recorded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>Takes her back when another player's game is running a companion near her owner.</summary>
    internal static class SkaldOwnerPC
    {
        private static float _next;
        private static readonly Dictionary<long, long> _lastHolder = new Dictionary<long, long>();

        internal static void Tick()
        {
            // Throttle: at most one pass every two seconds.
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            foreach (CompanionSetup companion in CompanionSetup.AllCompanions)
            {
                ZDO zdo;
                if (companion == null || !SkaldTrace.Own(companion, out zdo)) continue;
                ZNetView view = companion.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                long key = zdo.m_uid.ID;
                if (view.IsOwner())
                {
                    // Recording 0 while this machine owns her means a later takeover is logged
                    // again, even from the same peer as before.
                    _lastHolder[key] = 0L;
                }
                else if (Vector3.Distance(companion.transform.position, player.transform.position) <= 80f)
                {
                    long holder = zdo.GetOwner();
                    view.ClaimOwnership();
                    long last;
                    if (!_lastHolder.TryGetValue(key, out last) || last != holder)
                    {
                        _lastHolder[key] = holder;
                        CompanionsPlugin.Log.LogInfo(string.Format("[OwnerPC] another player's game (peer {0}) was running her - your PC took her back", holder));
                    }
                }
            }
        }
    }
}
