using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RSLEWrapper;

// Plays the caller: builds a browse result from the Harmony paths given, lets the wrapper read it
// and compute each node's CIP path, and prints what it reports.
unsafe
{
    _NodeInfo* entries = (_NodeInfo*)Marshal.AllocHGlobal(sizeof(_NodeInfo) * args.Length);
    for (int i = 0; i < args.Length; i++)
    {
        string last = args[i].Substring(args[i].LastIndexOf('\\') + 1);
        entries[i] = new _NodeInfo
        {
            Path = (sbyte*)Marshal.StringToHGlobalAnsi(args[i]),
            Name = (sbyte*)Marshal.StringToHGlobalAnsi(last),
            Address = (sbyte*)Marshal.StringToHGlobalAnsi(last),
        };
    }
    List<SNodeInfo> nodes = SNodeInfo.FetchNodeResults(entries, (uint)args.Length);

    BrowseProvider provider = BrowseProvider.Instance;
    provider.FillSNodeInfosWithCipPath(nodes);
    foreach (SNodeInfo node in nodes)
    {
        Dictionary<string, object> bag = node.PropertiesBag();
        foreach (string name in SNodeInfo.PropertiesNames())
            Console.WriteLine($"{name}: {bag[name]}");
        Console.WriteLine();
    }
    Console.WriteLine("DevicesCipPathCache:");
    foreach (KeyValuePair<string, string> entry in provider.DevicesCipPathCache)
        Console.WriteLine($"{entry.Key} -> {entry.Value}");
    provider.Dispose();
}
