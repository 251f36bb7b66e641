// Stand-in for Valheim's ZRoutedRpc (calls to a peer, to everybody or to one object's ZNetView, routed through the server).
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, ZRpc.Method> m_functions = new Dictionary<int, ZRpc.Method>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    internal void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }
    /// <summary>
    /// This stub's ZRoutedRpc only registers handlers with at most two read arguments, while
    /// Valheim's ZRoutedRpc also has overloads for three and four.
    /// </summary>
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_senderPeerID = ZDOMan.GetSessionID();
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        ZRpc.Serialize(parameters, data.m_parameters);
        if (targetPeerID != ZDOMan.GetSessionID()) RouteRPC(data);
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID()) HandleRoutedRPC(data);
    }

    // A client sends everything to the server; the server passes it on to the target, or to all but the sender.
    private void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = data.Serialize();
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            if (m_server && (peer.m_uid == data.m_senderPeerID || (data.m_targetPeerID != Everybody && peer.m_uid != data.m_targetPeerID))) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = RoutedRPCData.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != ZDOMan.GetSessionID()) RouteRPC(data);
        if (!m_server || data.m_targetPeerID == Everybody || data.m_targetPeerID == ZDOMan.GetSessionID()) HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (!data.m_targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
            ZNetView nview = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (nview != null) nview.HandleRoutedRPC(data);
            return;
        }
        ZRpc.Method method;
        if (m_functions.TryGetValue(data.m_methodHash, out method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public ZPackage Serialize()
        {
            // The package carries no message id, unlike Valheim's RoutedRPCData, which writes one
            // ahead of the sender id.
            ZPackage pkg = new ZPackage();
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
            return pkg;
        }

        public static RoutedRPCData Deserialize(ZPackage pkg)
        {
            RoutedRPCData data = new RoutedRPCData();
            data.m_senderPeerID = pkg.ReadLong();
            data.m_targetPeerID = pkg.ReadLong();
            data.m_targetZDO = pkg.ReadZDOID();
            data.m_methodHash = pkg.ReadInt();
            data.m_parameters = pkg.ReadPackage();
            return data;
        }
    }
}
