/*
 * Exercises the network side against the in-process transport. Hosts are created on the loopback
 * adapter through MidiNetworkTransportManager, and then SelfTest, NetProbe, NetCleanup,
 * WmsNetworkTransport and PeerManager are run against them. The tests check the report files, the
 * transport's host and client lists, and the peer snapshots. The manager's lists are static and
 * shared by every test, so each host a test makes is removed in a finally block; config and
 * live-peer files go to a temporary folder per test instance.
 */
using System.Net.NetworkInformation;
using MIDICoda.Core;
using Windows.Devices.Midi2.Transports.Network;

namespace MIDICoda.Tests;

public class NetworkTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("midicoda-net-").FullName;

    /// <summary>
    /// Both files sit in this test's own temp folder, so a file written by one test is never read
    /// by another.
    /// </summary>
    private PeerManager Peers(Config config) => new(config, new WmsNetworkTransport(),
        Path.Combine(_dir, "config.json"), Path.Combine(_dir, "live-peers.json"));

    /// <summary>A host on the loopback adapter, as SelfTest makes one.</summary>
    private static MidiNetworkConfiguredHost Host(string name, bool advertise)
    {
        // Waits synchronously for the creation task. The service instance name is the display name
        // in lower case with spaces turned into hyphens, so "MIDICoda Test Probe" becomes
        // "midicoda-test-probe".
        var created = MidiNetworkTransportManager.CreateNetworkHostAsync(new MidiNetworkHostCreationConfig
        {
            Name = name,
            ProductInstanceId = name,
            ServiceInstanceName = name.ToLowerInvariant().Replace(' ', '-'),
            Advertise = advertise,
            NetworkAdapterName = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name,
            UseAutomaticPortAllocation = true,
        }).AsTask().GetAwaiter().GetResult();
        Assert.True(created.Success, created.ErrorMessage);
        // The creation result carries only the id, so the full entry with its bound address and
        // port is looked up among the configured hosts.
        return MidiNetworkTransportManager.GetConfiguredHosts().Single(h => h.HostId == created.HostId);
    }

    private static void Remove(MidiNetworkConfiguredHost host)
        => MidiNetworkTransportManager.RemoveNetworkHostAsync(new(host.HostId)).AsTask().GetAwaiter().GetResult();

    [Fact]
    public void SelfTest_with_the_network_part_passes()
    {
        var report = Path.Combine(_dir, "selftest.txt");
        int code = SelfTest.Run(report, true);
        var text = File.ReadAllText(report);
        Assert.True(text.TrimEnd().EndsWith("ALL PASSED"), text);
        Assert.Equal(0, code);
    }

    [Fact]
    public void NetProbe_lists_a_host_advertised_beforehand()
    {
        var host = Host("MIDICoda Test Probe", true);
        try
        {
            var report = Path.Combine(_dir, "probe.txt");
            NetProbe.Run(report, 2);
            var text = File.ReadAllText(report);
            Assert.Contains("advertised hosts found on the LAN: 1", text);
            // The expected line is built from the host as created: its name, this machine's name,
            // and the address and port it bound to.
            Assert.Contains($"  MIDICoda Test Probe | host {Environment.MachineName} | {host.ActualAddress}:{host.ActualPort} |", text);
        }
        finally { Remove(host); }
    }

    [Fact]
    public async Task NetCleanup_removes_test_hosts_only_and_disconnects_every_client()
    {
        var ours = Host("MIDICoda Test Leftover", false);
        var other = Host("Studio Rack", false);
        try
        {
            var (client, error) = await new WmsNetworkTransport()
                .ConnectAsync(new PeerSpec("Studio Rack", null!, null, other.ActualAddress, ushort.Parse(other.ActualPort)));
            Assert.Null(error);

            NetCleanup.Run(Path.Combine(_dir, "cleanup.txt"));
            var hosts = MidiNetworkTransportManager.GetConfiguredHosts().Select(h => h.HostId).ToList();
            Assert.DoesNotContain(ours.HostId, hosts);
            Assert.Contains(other.HostId, hosts);
            Assert.DoesNotContain(MidiNetworkTransportManager.GetConfiguredClients(), c => c.ClientId == client);
            // Every client is expected to be gone, not only the one made here, even though the
            // Studio Rack host itself stays.
            Assert.Empty(MidiNetworkTransportManager.GetConfiguredClients());
        }
        finally { Remove(other); }
    }

    [Fact]
    public void A_nearby_host_connects_once_enabled_and_stays_nearby_when_removed()
    {
        var host = Host("MIDICoda Test Peer", true);
        var config = new Config();
        var peers = Peers(config);
        try
        {
            peers.Start();
            Assert.True(Setup.Until(() => peers.Snapshot().Any(r => r.Name == "MIDICoda Test Peer")));
            var nearby = peers.Snapshot().Single();
            // A discovered host that has not been enabled is listed as nearby and is not saved in
            // the config.
            Assert.Equal((PeerState.Nearby, false, "nearby"), (nearby.State, nearby.Saved, nearby.Meta));

            peers.SetEnabled(nearby.Key, true);
            Assert.True(Setup.Until(() => peers.ConnectedCount == 1), peers.Snapshot().Single().Meta);
            var connected = peers.Snapshot().Single();
            Assert.True(connected.Saved && connected.Enabled);
            // The latency is shown in milliseconds with one decimal, for example "0.3 ms".
            Assert.Matches(@"^\d+\.\d ms$", connected.Meta);
            // Enabling the peer saves it, and the saved entry keeps the advertised
            // ProductInstanceId, which Host set to the display name.
            Assert.Equal("MIDICoda Test Peer", Assert.Single(config.Peers).ProductInstanceId);

            peers.Remove(connected.Key);
            var removed = peers.Snapshot().Single();
            // Removing the peer drops the saved entry, but the host is still advertised, so its
            // row goes back to nearby instead of disappearing.
            Assert.Equal((PeerState.Nearby, false), (removed.State, removed.Saved));
            Assert.Empty(config.Peers);
            Assert.Equal(0, peers.ConnectedCount);
        }
        finally { peers.Shutdown(); Remove(host); }
    }

    [Fact]
    public void An_address_nobody_listens_at_fails_with_no_reply()
    {
        var peers = Peers(new Config());
        peers.Start();
        // The address is well formed, so AddByAddress accepts it. No host in the transport is
        // bound to port 9, so the connect finds no match, and the failure shows up only later in
        // the snapshot.
        Assert.Null(peers.AddByAddress("127.0.0.1:9"));
        Assert.True(Setup.Until(() => peers.Snapshot().Single().State == PeerState.Failed));
        Assert.Equal("No reply: is the other device on the same network?", peers.Snapshot().Single().Meta);
        Assert.True(peers.HasProblems);
        peers.Shutdown();
    }

    [Fact]
    public void A_session_the_host_ends_shows_as_failed()
    {
        var host = Host("MIDICoda Test Ending", false);
        var peers = Peers(new Config());
        try
        {
            peers.Start();
            Assert.Null(peers.AddByAddress(host.ActualAddress + ":" + host.ActualPort));
            Assert.True(Setup.Until(() => peers.ConnectedCount == 1));
            // Removing the host marks its active clients Failed with InvitationEndedByHost, which
            // the peer list shows as the message checked below.
            Remove(host);
            Assert.True(Setup.Until(() => peers.Snapshot().Single().State == PeerState.Failed));
            Assert.Equal("The other device ended the session.", peers.Snapshot().Single().Meta);
        }
        finally { peers.Shutdown(); Remove(host); }
    }

    [Fact]
    public void AddByAddress_refuses_what_is_no_usable_address()
    {
        var peers = Peers(new Config());
        Assert.Equal("Use host:port, for example 192.168.1.20:5506.", peers.AddByAddress("studio"));
        Assert.Equal("The port must be a number from 1 to 65535.", peers.AddByAddress("studio:0"));
        Assert.Equal("The port must be a number from 1 to 65535.", peers.AddByAddress("studio:70000"));
        Assert.Equal("The address cannot contain spaces.", peers.AddByAddress("studio rack:5506"));
        Assert.Null(peers.AddByAddress("studio:5506"));
        // Surrounding spaces are trimmed before the duplicate check, so " studio:5506 " clashes
        // with the saved "studio:5506".
        Assert.Equal("That address is already in the list.", peers.AddByAddress(" studio:5506 "));
        Assert.Equal(new[] { "studio:5506" }, peers.SavedAddresses());
    }
}
