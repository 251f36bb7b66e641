// Stand-in for Valheim's ZNet, ZNetPeer and socket (a server, or a client joined to one by length-prefixed ZPackages over loopback TCP).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Stubs;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private bool m_isServer;
    private bool m_isDedicated;
    private long m_worldUID;
    private double m_netTime;
    private float m_refPosTimer;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<ZSocket> m_newSockets = new ConcurrentQueue<ZSocket>();

    private void Awake()
    {
        instance = this;
        m_isServer = string.IsNullOrEmpty(NetConfig.Connect);
        m_isDedicated = m_isServer && NetConfig.Dedicated;
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
        if (m_isServer)
        {
            m_worldUID = Math.Abs((long)NetConfig.World.GetStableHashCode());
            ZDOMan.instance.LoadWorld(WorldFile());
            if (NetConfig.Port > 0) StartListening(NetConfig.Port);
        }
        else StartConnecting(NetConfig.Connect);
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (m_listener != null) m_listener.Stop();
        m_listener = null;
        if (m_isServer && instance == this) ZDOMan.instance.SaveWorld(WorldFile());
        if (instance == this) { instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null; }
    }

    private void StartListening(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        TcpListener listener = m_listener;
        string me = HostName();
        new Thread(() =>
        {
            try { while (true) m_newSockets.Enqueue(new ZSocket(listener.AcceptTcpClient(), me)); }
            catch (Exception) { }
        }) { IsBackground = true, Name = "ZNet listener" }.Start();
        Debug.Log("ZNet: server listening on 127.0.0.1:" + port);
    }

    // The server may still be starting: keep trying for half a minute.
    private void StartConnecting(string address)
    {
        int colon = address.LastIndexOf(':');
        string host = address.Substring(0, colon);
        int port = int.Parse(address.Substring(colon + 1));
        string me = HostName();
        new Thread(() =>
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try { m_newSockets.Enqueue(new ZSocket(new TcpClient(host, port), me)); return; }
                catch (Exception e)
                {
                    if (DateTime.UtcNow > until) { Debug.LogError("ZNet: could not connect to " + address + ": " + e.Message); return; }
                    Thread.Sleep(200);
                }
            }
        }) { IsBackground = true, Name = "ZNet connect" }.Start();
    }

    private static string WorldFile() { return Path.Combine("worlds_local", NetConfig.World + ".db"); }

    // The player's platform id (a Steam-style number of this player's name).
    private static string HostName()
    {
        return (76561197960265728L + (uint)NetConfig.PlayerName.GetStableHashCode()).ToString();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        ZSocket socket;
        while (m_newSockets.TryDequeue(out socket)) OnNewConnection(new ZNetPeer(socket, !m_isServer));
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        if (!m_isServer && (m_refPosTimer += Time.deltaTime) >= 0.2f)
        {
            m_refPosTimer = 0f;
            ZNetPeer server = GetServerPeer();
            if (server != null && server.IsReady()) server.m_rpc.Invoke("RefPos", GetReferencePosition(), GetCharacterID());
        }
        ZDOMan.instance.Update(Time.deltaTime);
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<Vector3, ZDOID>("RefPos", RPC_RefPos);
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(m_isDedicated ? "" : NetConfig.PlayerName);
        pkg.Write(GetReferencePosition());
        pkg.Write(GetCharacterID());
        pkg.Write(m_worldUID);
        pkg.Write(m_netTime);
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
        long worldUID = pkg.ReadLong();
        double netTime = pkg.ReadDouble();
        if (m_isServer) SendPeerInfo(rpc);
        else { m_worldUID = worldUID; m_netTime = netTime; }
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        Debug.Log("ZNet: " + (m_isServer ? "player " + peer.m_playerName + " joined" : "connected to the server"));
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_characterID = characterID;
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        ZDOMan.instance.RemovePeer(peer);
        ZRoutedRpc.instance.RemovePeer(peer);
        Debug.Log("ZNet: " + (peer.m_server ? "disconnected from the server" : "player " + peer.m_playerName + " left"));
    }

    private Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    private ZDOID GetCharacterID()
    {
        ZNetView nview = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        return nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public long GetUID() { return ZDOMan.GetSessionID(); }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return m_netTime; }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    /// <summary>
    /// This stub returns true only on the server. Valheim's ZNet also returns true for a client
    /// whose player is on the server's admin list.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        // Until the handshake, the server is not there yet (the game enters the world only after it).
        foreach (ZNetPeer peer in m_peers) if (peer.m_server && peer.IsReady()) return peer;
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_rpc == rpc) return peer;
        return null;
    }
}

public partial class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }
}

public partial class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_closed;
    private volatile string m_hostName;

    // The first frame each side sends is its own host name (the player's platform id).
    public ZSocket(TcpClient client, string localHostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        SendBytes(System.Text.Encoding.UTF8.GetBytes(localHostName));
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            using (BinaryReader reader = new BinaryReader(m_stream))
            {
                m_hostName = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                while (!m_closed)
                {
                    int size = reader.ReadInt32();
                    byte[] data = reader.ReadBytes(size);
                    if (data.Length < size) break;
                    m_received.Enqueue(data);
                }
            }
        }
        catch (Exception) { }
        m_closed = true;
    }

    private void SendBytes(byte[] data)
    {
        lock (m_sendLock)
        {
            try
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
            catch (Exception) { Close(); }
        }
    }

    public void Send(ZPackage pkg) { if (!m_closed) SendBytes(pkg.GetArray()); }

    public ZPackage Recv()
    {
        byte[] data;
        return m_received.TryDequeue(out data) ? new ZPackage(data) : null;
    }

    // Connected while the other side is there, or while what it sent is still to be read.
    public bool IsConnected() { return !m_closed || !m_received.IsEmpty; }

    public string GetHostName() { return m_hostName ?? ""; }

    public void Close()
    {
        m_closed = true;
        try { m_client.Close(); } catch (Exception) { }
    }
}
