// Stand-in for Valheim's ZNetView (ties a GameObject to its ZDO; the object's RPCs).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    // Set by ZNetScene while it instantiates an object for a ZDO that came from the network.
    internal static ZDO m_initZDO;

    public bool m_persistent;

    private ZDO m_zdo;
    private Dictionary<int, ZRpc.Method> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<int, ZRpc.Method>();
        m_zdo = null;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            // Without a ZDOMan the view keeps no ZDO and stays invalid, so IsOwner, ClaimOwnership
            // and InvokeRPC do nothing; the game's ZNetView instead destroys itself at this point.
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    // The prefab's name, without what Instantiate adds to a copy's name.
    internal static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() { m_zdo = null; }
    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }

    // To the object's owner, wherever it is.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        ZRpc.Method method;
        if (m_functions != null && m_functions.TryGetValue(data.m_methodHash, out method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
