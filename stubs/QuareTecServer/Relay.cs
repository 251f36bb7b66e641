// Stand-in for the server side of 006's log relay: the admin's setting switches it on for each player, and the lines they send land in the admin's log folder.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace QuareTecServer
{
    [BepInPlugin("quaretec.relay", "QuareTecRelay", "1.0.0")]
    public class Relay : BaseUnityPlugin
    {
        ConfigEntry<bool> m_on;
        ZRoutedRpc m_registered;
        readonly HashSet<long> m_told = new HashSet<long>();

        void Awake()
        {
            m_on = Config.Bind("Relay", "CollectLogs", false, "Whether players' companion logs are sent to this server's QuareTecLogs folder.");
            m_on.SettingChanged += (s, e) => m_told.Clear();
        }

        // "Skald_LogRelayOn" goes to each player once (and to all again when the setting changes); "Skald_LogBatch" is written to <player>.log.
        void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZRoutedRpc.instance == null) return;
            if (m_registered != ZRoutedRpc.instance)
            {
                m_registered = ZRoutedRpc.instance;
                m_told.Clear();
                ZRoutedRpc.instance.Register<string>("Skald_LogBatch", (sender, lines) =>
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(sender);
                    if (!m_on.Value || peer == null) return;
                    string dir = Path.Combine(Paths.BepInExRootPath, "QuareTecLogs");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, peer.m_playerName + ".log"), lines);
                });
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && m_told.Add(peer.m_uid)) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Skald_LogRelayOn", m_on.Value);
        }
    }
}
