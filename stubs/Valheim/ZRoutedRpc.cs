// Stand-in for Valheim's ZRoutedRpc: named remote calls, delivered here to the only peer, this one, at once.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    /// <summary>The target that means every peer, this one included.</summary>
    public const long Everybody = 0L;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public static ZRoutedRpc instance { get; set; }

    /// <summary>Registers a handler; a name that is already registered throws ArgumentException.</summary>
    public void Register<T>(string name, Action<long, T> f)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash))
        {
            throw new ArgumentException("RPC " + name + " is already registered", nameof(name));
        }
        m_functions.Add(hash, (sender, args) => f(sender, (T)args[0]));
    }

    /// <summary>
    /// Calls the named handler with this session as the sender when the target is everybody or
    /// this session; any other target is no peer here. A package argument is handed over as a
    /// fresh copy read from its start, as the receiving side of the network would see it.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != Everybody && targetPeerID != self)
        {
            return;
        }
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> function))
        {
            return;
        }
        object[] args = new object[parameters != null ? parameters.Length : 0];
        for (int i = 0; i < args.Length; i++)
        {
            args[i] = parameters[i] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[i];
        }
        function(self, args);
    }
}
