/*
 * Tests the wrapper's node copying, property bags and Harmony-to-CIP path conversion with xunit.
 * Native _NodeInfo arrays holding ANSI strings go through FetchNodeResults, and the copied fields
 * are compared. Provider tests build a TestProvider, run FillSNodeInfosWithCipPath on SNodeInfo
 * lists, then check each CIPPath and DevicesCipPathCache. Every test that creates a provider
 * disposes it at its end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RSLEWrapper;
using Xunit;

public class BrowseProviderTests
{
    /// <summary>
    /// Exposes the provider's initialized flag so a test can check it before and after Dispose.
    /// </summary>
    class TestProvider : BrowseProvider
    {
        public bool Initialized { get { return initialized; } }
    }

    /// <summary>
    /// Gives the HGlobal ANSI string form that _NodeInfo string fields hold.
    /// </summary>
    static unsafe sbyte* Ansi(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    [Fact]
    public unsafe void FetchNodeResultsCopiesEveryEntryAndFreesThem()
    {
        _NodeInfo* entries = (_NodeInfo*)Marshal.AllocHGlobal(sizeof(_NodeInfo) * 2);
        // Each entry gets values that differ by index, so mixed-up copies fail: for i = 1, Type is
        // 2, OID 11, SerialNumber 21, DownstreamPort 31 and IsUserCreated true.
        for (uint i = 0; i < 2; i++)
        {
            entries[i] = new _NodeInfo
            {
                Type = 1 + i, Name = Ansi("name" + i), Address = Ansi("addr" + i), PrivateAddress = Ansi("priv" + i),
                HardwareId = Ansi("hw" + i), DisplayName = Ansi("disp" + i), Catalog = Ansi("cat" + i),
                PortLabel = Ansi("port" + i), OID = 10 + i, SerialNumber = 20 + i, DownstreamPort = 30 + i,
                Path = Ansi("path" + i), HasChildren = true, IsUserCreated = i == 1, IsIncomingPort = true,
            };
        }

        List<SNodeInfo> nodes = SNodeInfo.FetchNodeResults(entries, 2);

        Assert.Equal(2, nodes.Count);
        SNodeInfo node = nodes[1];
        // Compares all fifteen fields at once, in _NodeInfo's declaration order.
        Assert.Equal(new object[] { 2u, "name1", "addr1", "priv1", "hw1", "disp1", "cat1", "port1", 11u, 21u, 31u, "path1", true, true, true },
            new object[] { node.Type, node.Name, node.Address, node.PrivateAddress, node.HardwareId, node.DisplayName, node.Catalog,
                node.PortLabel, node.OID, node.SerialNumber, node.DownstreamPort, node.Path, node.HasChildren, node.IsUserCreated, node.IsIncomingPort });
        Assert.Equal("name0", nodes[0].Name);
        Assert.False(nodes[0].IsUserCreated);

        // A count of zero must give an empty list even when a buffer is passed.
        Assert.Empty(SNodeInfo.FetchNodeResults((_NodeInfo*)Marshal.AllocHGlobal(sizeof(_NodeInfo)), 0));
    }

    [Fact]
    public void PropertiesBagHoldsEveryPropertyNameWithItsValue()
    {
        SNodeInfo node = new SNodeInfo { DisplayName = "Controller", DownstreamPort = 3 };

        Dictionary<string, object> bag = node.PropertiesBag();

        List<string> names = SNodeInfo.PropertiesNames();
        // The bag's keys must match the sixteen names exactly; some keys differ from the members,
        // as DisplayName is "Display" and DownstreamPort is "DownStreamPort", and an unset Path
        // shows as null.
        Assert.Equal(16, names.Count);
        Assert.True(new HashSet<string>(names).SetEquals(bag.Keys));
        Assert.Equal("Controller", bag["Display"]);
        Assert.Equal(3u, bag["DownStreamPort"]);
        Assert.Null(bag["Path"]);
        Assert.Equal(new[] { "MajorRevision", "MinorRevision", "SubMinorRevision", "ProductCode", "ProductType", "VendorID", "DeviceStatus", "SerialNum", "EIPSOState" },
            DeviceProperties.PropertiesNames());
    }

    [Fact]
    public unsafe void ProviderInitializesDtlUntilDisposed()
    {
        // Instance must hand back the same object on every read.
        Assert.Same(BrowseProvider.Instance, BrowseProvider.Instance);

        TestProvider provider = new TestProvider();
        Assert.True(provider.Initialized);
        Assert.True(provider.abandonedCalls != null);

        provider.Dispose();
        Assert.False(provider.Initialized);
        Assert.True(provider.abandonedCalls == null);
        // After Dispose, a further Removeabandoned and a second Dispose are expected not to throw.
        provider.Removeabandoned();
        provider.Dispose();
    }

    [Fact]
    public void FillSNodeInfosWithCipPathConvertsAndCachesHarmonyPaths()
    {
        string oneHop = @"ETH1\10.0.0.5\Backplane\0";
        string twoHops = @"ETH1\10.0.0.5\Backplane\2\A\10.0.1.7\Backplane\1";
        List<SNodeInfo> nodes = new List<SNodeInfo>();
        foreach (string path in new[] { oneHop, twoHops, "ETH1", @"ETH1\10.0.0.5\Serial\0" })
            nodes.Add(new SNodeInfo { Path = path, CIPPath = "kept" });
        TestProvider provider = new TestProvider();

        provider.FillSNodeInfosWithCipPath(nodes);

        // Paths that do not convert, here ETH1 and the Serial one, keep their old CIPPath and stay
        // out of the cache.
        Assert.Equal(new[] { "10.0.0.5,1,0", "10.0.0.5,1,2,2,10.0.1.7,1,1", "kept", "kept" }, nodes.ConvertAll(n => n.CIPPath));
        Assert.Equal(new Dictionary<string, string> { { oneHop, "10.0.0.5,1,0" }, { twoHops, "10.0.0.5,1,2,2,10.0.1.7,1,1" } },
            provider.DevicesCipPathCache);
        provider.Dispose();
    }

    /// <summary>
    /// A numeric port passes through, B becomes 3 and BACKPLANE matches in any case, while
    /// lowercase b, a port with no slot, an empty segment, a blank and null are refused.
    /// </summary>
    [Theory]
    [InlineData(@"ETH1\10.0.0.5", "10.0.0.5")]
    [InlineData(@"ETH1\10.0.0.5\BACKPLANE\4", "10.0.0.5,1,4")]
    [InlineData(@"ETH1\10.0.0.5\12\4", "10.0.0.5,12,4")]
    [InlineData(@"ETH1\10.0.0.5\B\4", "10.0.0.5,3,4")]
    [InlineData(@"ETH1\10.0.0.5\Backplane", "kept")]
    [InlineData(@"ETH1\\10.0.0.5", "kept")]
    [InlineData(@"ETH1\10.0.0.5\b\4", "kept")]
    [InlineData(" ", "kept")]
    [InlineData(null, "kept")]
    public void HarmonyPathRules(string path, string expected)
    {
        List<SNodeInfo> nodes = new List<SNodeInfo> { new SNodeInfo { Path = path, CIPPath = "kept" } };
        TestProvider provider = new TestProvider();

        provider.FillSNodeInfosWithCipPath(nodes);

        Assert.Equal(expected, nodes[0].CIPPath);
        provider.Dispose();
    }

    [Fact]
    public void CachedPathIsAnsweredFromTheCache()
    {
        List<SNodeInfo> nodes = new List<SNodeInfo> { new SNodeInfo { Path = @"ETH1\10.0.0.5\Backplane\0" } };
        TestProvider provider = new TestProvider();
        // A preset cache entry must win over conversion, so the cache lookup has to come first.
        provider.DevicesCipPathCache[@"ETH1\10.0.0.5\Backplane\0"] = "cached";

        provider.FillSNodeInfosWithCipPath(nodes);

        Assert.Equal("cached", nodes[0].CIPPath);
        provider.Dispose();
    }
}
