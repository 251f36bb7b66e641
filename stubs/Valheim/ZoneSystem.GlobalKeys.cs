// Stand-in for Valheim's ZoneSystem global keys: a client asks the server to set one (e.g. "defeated_eikthyr").
using System.Collections.Generic;

public partial class ZoneSystem
{
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public void SetGlobalKey(string name)
    {
        ZNetPeer server = ZNet.instance.GetServerPeer();
        long target = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : server != null ? server.m_uid : 0L;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "SetGlobalKey", name);
    }

    private void RPC_SetGlobalKey(long sender, string name) { m_globalKeys.Add(name); }
}
