// Stand-in for Valheim's ZRpc (named calls with their arguments, sent as ZPackages over one peer's socket).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<int, Method> m_functions = new Dictionary<int, Method>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = new Method(f); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = new Method(f); }
    /// <summary>
    /// This stub's ZRpc only registers handlers with at most two read arguments, while Valheim's
    /// ZRpc also has overloads for more.
    /// </summary>
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = new Method(f); }

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    // Runs the calls that arrived on the socket (main thread, each frame).
    internal void Update()
    {
        // Unlike Valheim's ZRpc.Update, this one takes no frame time, sends no pings and never
        // times the connection out. It only runs the handlers for the packages already received.
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            Method m;
            if (m_functions.TryGetValue(pkg.ReadInt(), out m)) m.Invoke(this, pkg);
        }
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters ?? new object[0])
        {
            if (p is int) pkg.Write((int)p);
            else if (p is uint) pkg.Write((uint)p);
            else if (p is long) pkg.Write((long)p);
            else if (p is float) pkg.Write((float)p);
            else if (p is double) pkg.Write((double)p);
            else if (p is bool) pkg.Write((bool)p);
            else if (p is string) pkg.Write((string)p);
            else if (p is byte[]) pkg.Write((byte[])p);
            else if (p is ZPackage) pkg.Write((ZPackage)p);
            else if (p is ZDOID) pkg.Write((ZDOID)p);
            else if (p is Vector3) pkg.Write((Vector3)p);
            else if (p is Quaternion) pkg.Write((Quaternion)p);
            else if (p is UserInfo) ((UserInfo)p).Serialize(pkg);
            else throw new ArgumentException("ZRpc cannot send a " + (p == null ? "null" : p.GetType().Name));
        }
    }

    internal static object Deserialize(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(UserInfo)) return UserInfo.Deserialize(pkg);
        throw new ArgumentException("ZRpc cannot read a " + t.Name);
    }

    // A registered handler: its first argument is given (the ZRpc, or the sender's id), the rest are read.
    internal sealed class Method
    {
        private readonly Delegate m_action;
        private readonly ParameterInfo[] m_params;

        public Method(Delegate action) { m_action = action; m_params = action.GetType().GetMethod("Invoke").GetParameters(); }

        public void Invoke(object first, ZPackage pkg)
        {
            object[] args = new object[m_params.Length];
            args[0] = first;
            try
            {
                for (int i = 1; i < args.Length; i++) args[i] = Deserialize(m_params[i].ParameterType, pkg);
                m_action.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                Debug.LogError("RPC " + m_action.Method.Name + " failed: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
            }
        }
    }
}
