/*
 * Checks PortManager against the basic loopback transport. It covers saving and loading the master
 * switch and the port list, the name rules in AddPort, and whether ports held by the service are
 * released on removal or at the next start. Each test instance has its own temp folder for the
 * config and live files. Released tries to remove a port a second time and reads a refusal as
 * proof that the port was already gone.
 */
using MIDICoda.Core;
using Windows.Devices.Midi2.Transports.BasicLoopback;

namespace MIDICoda.Tests;

public class PortTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("midicoda-ports-").FullName;

    private PortManager Manager(Config config) => new(config, new WmsPortProvider(),
        Path.Combine(_dir, "config.json"), Path.Combine(_dir, "live.json"));

    /// <summary>True when the service no longer holds the port: removing it again is refused.</summary>
    private static bool Released(Guid handle) => !MidiBasicLoopbackManager.RemoveTransientLoopback(new(handle)).Success;

    [Fact]
    public void A_saved_master_off_keeps_the_ports_down_at_the_next_start()
    {
        var fresh = Config.Load();
        Assert.True(fresh.MasterOn);
        Assert.Equal(new[] { "MIDICoda 1" }, fresh.Ports);

        fresh.MasterOn = false;
        fresh.Ports.Add("Stage In");
        fresh.Peers.Add(new PeerConfig { Name = "Desk", Address = "desk.local", Port = 5506 });
        fresh.Save(null);
        // The peer's Key is not written to the file; on load it is rebuilt as address:port, here
        // "desk.local:5506".
        Assert.DoesNotContain("\"Key\"", File.ReadAllText(Config.DefaultPath));

        var loaded = Config.Load();
        Assert.Equal("desk.local:5506", Assert.Single(loaded.Peers).Key);
        var ports = Manager(loaded);
        ports.Start();
        Assert.False(ports.MasterOn);
        Assert.Equal(new[] { "MIDICoda 1", "Stage In" }, ports.Ports.Select(p => p.Name));
        Assert.All(ports.Ports, p => Assert.Equal((PortStatus.Off, Guid.Empty), (p.Status, p.Handle)));
        // With the master switch off, no port is brought up, so the live file is never written.
        Assert.False(File.Exists(Path.Combine(_dir, "live.json")));
    }

    [Fact]
    public void AddPort_refuses_each_bad_name_and_brings_a_good_one_live()
    {
        var ports = Manager(new Config { Ports = new() { "Stage In" } });
        ports.Start();
        Assert.Equal("Give the port a name.", ports.AddPort("   "));
        Assert.Equal("Names are limited to 31 characters.", ports.AddPort(new string('x', 32)));
        Assert.Equal("Names cannot contain control characters.", ports.AddPort("Stage\tOut"));
        // The duplicate check ignores case: "STAGE IN" clashes with the existing "Stage In".
        Assert.Equal("A port with that name already exists.", ports.AddPort("STAGE IN"));
        // The name is trimmed before the length check, so 31 y's with spaces on either side pass,
        // and the trimmed name is what is stored.
        Assert.Null(ports.AddPort("  " + new string('y', 31) + "  "));
        var added = ports.Ports[1];
        Assert.Equal((new string('y', 31), PortStatus.Live), (added.Name, added.Status));
        Assert.Equal(2, ports.LiveCount);
        ports.Shutdown();
    }

    [Fact]
    public void RemovePort_releases_a_live_port()
    {
        var ports = Manager(new Config { Ports = new() { "Stage In" } });
        ports.Start();
        var handle = ports.Ports[0].Handle;
        Assert.Equal(PortStatus.Live, ports.Ports[0].Status);

        ports.RemovePort("Stage In");
        Assert.Empty(ports.Ports);
        Assert.True(Released(handle));
    }

    [Fact]
    public void A_live_file_left_behind_is_cleared_by_the_next_start()
    {
        // This manager is never shut down, so it imitates a run that ended while still holding its
        // port and leaving the live file on disk.
        var crashed = Manager(new Config { Ports = new() { "Left Behind" } });
        crashed.Start();
        var handle = crashed.Ports[0].Handle;

        // A second manager with the master off and no ports still releases what the live file
        // lists and then deletes the file.
        Manager(new Config { MasterOn = false, Ports = new() }).Start();
        Assert.True(Released(handle));
        Assert.False(File.Exists(Path.Combine(_dir, "live.json")));
    }
}
