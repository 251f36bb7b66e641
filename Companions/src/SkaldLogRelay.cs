using System;
using UnityEngine;

namespace Companions
{

    /// Logs from a running game, to the admin's own log folder. The point: a player never
    /// opens the log folder and never presses buttons, so the one person maintaining
    /// the mod can only tell what went wrong from what the game says. This sends it
    /// every few seconds while the server (or a test host) has allowed it.
    /// Protection: nothing is sent until the host has switched the server setting on,
    /// and a dedicated server never sends (there is no one at the computer there).
    internal static class SkaldLogRelay
    {
        // sent when the setting or the world changes (host to all, sent to one),
        // and host to admin.
        internal const string RpcOn = "Skald_LogRelayOn";
        /// <summary>
        /// Carries one string of lines joined by newlines.
        /// </summary>
        internal const string RpcBatch = "Skald_LogBatch";
        // how many lines were thrown away because the queue was full (an error storm
        // must not grow in memory) - said in the next batch.
        static int _dropped;
        static readonly object _lock = new object();
        static readonly System.Collections.Generic.Queue<string> _q = new System.Collections.Generic.Queue<string>();
        static bool _on, _registered;
        static ZNet _znet;
        static float _next;

        // called for every log line right after it reached the log file.
        // The queue is limited - the most recent is what helps.
        internal static void Enqueue(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            lock (_lock)
            {
                // Lines over 2000 characters are cut.
                _q.Enqueue(line.Length > 2000 ? line.Substring(0, 2000) : line);
                // Over 8000 lines, the oldest are dropped and counted.
                while (_q.Count > 8000) { _q.Dequeue(); _dropped++; }
            }
        }

        internal static void Tick()
        {
            // On the server or with no network, state is reset so the RPC is registered again on
            // the next connection.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer())
            { _registered = false; _on = false; _znet = null; return; }
            // A new ZNet instance means a new session, so relaying stays off until the host
            // switches it on again.
            if (_znet != ZNet.instance) { _znet = ZNet.instance; _registered = false; _on = false; }
            if (!_registered) { ZRoutedRpc.instance.Register<bool>(RpcOn, OnRelay); _registered = true; }
            if (!_on || Time.realtimeSinceStartup < _next) return;
            // Sends every 2 s while more than 300 lines wait, otherwise every 5 s.
            _next = Time.realtimeSinceStartup + (_q.Count > 300 ? 2f : 5f);
            // one batch stays under 48000 characters; the rest waits for the next send.
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int lines = 0;
            lock (_lock)
            {
                if (_dropped > 0) { sb.Append("[Relay] ").Append(_dropped).Append(" older lines were dropped (queue full)\n"); _dropped = 0; }
                // Oldest first. A line that would pass 48000 stays queued for the next send.
                while (_q.Count > 0 && sb.Length + _q.Peek().Length < 48000) { sb.Append(_q.Dequeue()).Append('\n'); lines++; }
            }
            if (sb.Length == 0) return;
            // Sent only to the server peer.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcBatch, sb.ToString()); }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Relay] sending " + lines + " log lines failed: " + e.Message); }
        }

        private static void OnRelay(long sender, bool on)
        {
            // Logs only on an actual change.
            if (on == _on) return;
            _on = on;
            CompanionsPlugin.Log.LogInfo(on ? "[Relay] this server collects companion logs for testing - your companion's log lines are sent to the admin every few seconds" : "[Relay] this server stopped collecting companion logs");
        }
    }
}
