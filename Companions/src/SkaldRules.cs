/*
 * Lets a client learn from the server whether it may open companion settings. Tick resets all
 * flags whenever ZNet.instance changes or disappears. On a server it registers the ask handler; on
 * a client it registers the answer handler and, once a local player exists, sends one ask. The
 * server's OnAsk checks the sender against its admin list and replies, and OnAnswer stores the
 * reply in _admin. GateSettings allows or refuses through IsAdmin, which is always true on the
 * server itself.
 */
using System;

namespace Companions
{
    /// <summary>Asks the server whether this player may change companion settings.</summary>
    internal static class SkaldRules
    {
        internal const string RpcAsk = "Skald_RulesAsk";
        internal const string RpcAnswer = "Skald_Rules";
        private static bool _registered;
        private static bool _asked;
        private static bool _admin;
        /// <summary>
        /// _znet holds the ZNet seen on the previous tick. A new session is detected by reference,
        /// and every flag starts over.
        /// </summary>
        private static ZNet _znet;

        internal static bool IsAdmin
        {
            get { return (ZNet.instance != null && ZNet.instance.IsServer()) || _admin; }
        }

        internal static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                _registered = false;
                _asked = false;
                _admin = false;
                _znet = null;
                return;
            }
            if (_znet != ZNet.instance)
            {
                _znet = ZNet.instance;
                _registered = false;
                _asked = false;
                _admin = false;
            }
            // The host never asks; the server answers.
            if (!_registered && ZNet.instance.IsServer())
            {
                ZRoutedRpc.instance.Register(RpcAsk, OnAsk);
                _registered = true;
            }
            // A server needs no answer, because IsAdmin is already true there.
            if (ZNet.instance.IsServer()) return;
            if (!_registered)
            {
                ZRoutedRpc.instance.Register<bool>(RpcAnswer, OnAnswer);
                _registered = true;
            }
            if (!_asked && Player.m_localPlayer != null)
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                // If the server peer is not known yet, _asked stays false and the ask is tried
                // again on the next tick.
                if (server == null) return;
                _asked = true;
                // Until the answer arrives, _admin stays false, so GateSettings keeps refusing.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAsk, Array.Empty<object>());
                CompanionsPlugin.Log.LogInfo("[Rules] asked the server who may change companion settings");
            }
        }

        // Server: a player on the server's admin list may change companion settings.
        private static void OnAsk(long sender)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Admin status is decided by the peer's host name on the server's admin list. A sender
            // with no known peer gets false.
            bool admin = peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, admin);
            CompanionsPlugin.Log.LogInfo("[Rules] told " + (peer != null ? peer.m_playerName : sender.ToString()) + (admin ? ": admin" : ": not an admin"));
        }

        private static void OnAnswer(long sender, bool admin)
        {
            // The most recent answer replaces any earlier one.
            _admin = admin;
            CompanionsPlugin.Log.LogInfo("[Rules] server says: you are " + (admin ? "an ADMIN - Settings open" : "not an admin - Settings greyed (admins only)"));
        }

        internal static bool GateSettings()
        {
            if (IsAdmin) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Companion Settings - admins only", 0, null, false);
            CompanionsPlugin.Log.LogInfo("[Rules] Settings refused - not an admin");
            return false;
        }
    }
}
