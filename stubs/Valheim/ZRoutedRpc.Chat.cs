// Stand-in for Valheim's ZRoutedRpc: the four-argument handlers (the chat's "ChatMessage").
using System;

public partial class ZRoutedRpc
{
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = new ZRpc.Method(f); }
}
