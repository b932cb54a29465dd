// Stand-in for Windows MIDI Services' Network MIDI 2.0 transport (see Midi2.cs). A host binds a
// real UDP socket on its adapter's IPv4 address and answers each datagram with the same bytes. A
// client's session opens in process with the host its criteria match, and its latency is one
// datagram to that host's socket and back. Advertising reaches the watchers of this process only.
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Windows.Foundation;

namespace Windows.Devices.Midi2.Transports.Network;

public enum MidiNetworkRemoteClientPolicy { AllowAny }

public enum MidiNetworkHostCreationErrorCode { None, NetworkAdapterNotFound, SocketBindFailed }

public enum MidiNetworkClientEntryState { Pending, Active, Failed }

public enum MidiNetworkClientConnectErrorCode
{
    None, InvalidOrMissingRemoteAddress, InvalidOrMissingRemotePortNumber, NoReplyToInvitation, InvitationNotApproved,
    InvitationRefused, HostBusy, AuthenticationRequired, InvitationEndedByHost,
}

public sealed class MidiNetworkHostCreationConfig
{
    public string Name { get; set; } = "";
    public string ProductInstanceId { get; set; } = "";
    public string ServiceInstanceName { get; set; } = "";
    public bool Advertise { get; set; }
    public string NetworkAdapterName { get; set; } = "";
    public bool AllowNetworkAdapterFallback { get; set; }
    /// <summary>The port is always chosen by the system here.</summary>
    public bool UseAutomaticPortAllocation { get; set; }
    public bool AllowPortFallback { get; set; }
    public MidiNetworkRemoteClientPolicy RemoteClientPolicy { get; set; }
}

public sealed record MidiNetworkHostCreationResult(bool Success, Guid HostId, MidiNetworkHostCreationErrorCode ErrorCode, string ErrorMessage);

public sealed class MidiNetworkHostRemovalConfig(Guid hostId)
{
    internal Guid HostId { get; } = hostId;
}

public sealed record MidiNetworkHostRemovalResult(bool Success, string ErrorMessage);

public sealed class MidiNetworkConfiguredHost
{
    public Guid HostId { get; init; }
    public string UmpEndpointName { get; init; } = "";
    public string ServiceInstanceName { get; init; } = "";
    public string NetworkAdapterName { get; init; } = "";
    public bool UsedNetworkAdapterFallback { get; init; }
    public bool IsNetworkAdapterMissing => UsedNetworkAdapterFallback;
    public string ConfiguredPort => "0";
    public string ActualAddress { get; init; } = "";
    public string ActualPort { get; init; } = "";
    public bool HasStarted { get; init; }
    public MidiNetworkRemoteClientPolicy RemoteClientPolicy { get; init; }
    internal UdpClient Socket { get; init; } = null!;
    internal MidiNetworkAdvertisedHost? Advert { get; init; }
}

public sealed class MidiNetworkClientMatchCriteria
{
    public string? DirectHostNameOrIPAddress { get; set; }
    public ushort DirectPort { get; set; }
    public string? DeviceId { get; set; }
    public string? ProductInstanceId { get; set; }
    public string? UmpEndpointName { get; set; }
}

public sealed class MidiNetworkClientConnectConfig
{
    public Guid ClientId { get; set; }
    public MidiNetworkClientMatchCriteria MatchCriteria { get; set; } = new();
    public string Comment { get; set; } = "";
    public string? CustomEndpointName { get; set; }
}

public sealed record MidiNetworkClientConnectResult(bool Success, Guid ClientId, MidiNetworkClientConnectErrorCode ErrorCode, string ErrorMessage);

public sealed class MidiNetworkClientDisconnectConfig(Guid clientId)
{
    internal Guid ClientId { get; } = clientId;
}

public sealed record MidiNetworkClientDisconnectResult(bool Success);

public sealed class MidiNetworkConfiguredClient
{
    public Guid ClientId { get; init; }
    public MidiNetworkClientEntryState EntryState { get; internal set; }
    public bool IsSessionActive { get; internal set; }
    /// <summary>In 100 ns ticks.</summary>
    public long CurrentLatencyTicks { get; init; }
    /// <summary>Nothing is resent in process.</summary>
    public uint RetransmitCount { get; }
    public MidiNetworkClientConnectErrorCode LastErrorCode { get; internal set; }
    public string ConnectedRemoteAddress { get; init; } = "";
    public string ConnectedRemotePort { get; init; } = "";
    internal MidiNetworkConfiguredHost Host { get; init; } = null!;
    // The winmm.dll stand-in's keys for the client's endpoint and the host's.
    internal int Key { get; init; }
    internal int HostKey { get; init; }
}

public sealed record MidiNetworkAdvertisedHost(string UmpEndpointName, string DeviceName, string HostName, string FullName,
    string DeviceId, string ProductInstanceId, IReadOnlyList<IPAddress> IPv4Addresses, IReadOnlyList<IPAddress> IPAddresses, ushort Port);

public sealed class MidiNetworkAdvertisedHostAddedEventArgs(MidiNetworkAdvertisedHost host)
{
    public MidiNetworkAdvertisedHost AddedHost { get; } = host;
}

public sealed class MidiNetworkAdvertisedHostRemovedEventArgs(MidiNetworkAdvertisedHost host)
{
    public MidiNetworkAdvertisedHost RemovedHost { get; } = host;
}

public sealed class MidiNetworkAdvertisedHostWatcher
{
    private readonly Dictionary<string, MidiNetworkAdvertisedHost> _hosts = new();
    private Task _events = Task.CompletedTask;

    private MidiNetworkAdvertisedHostWatcher() { }

    public static MidiNetworkAdvertisedHostWatcher Create() => new();

    /// <summary>Keyed by the host's DeviceId.</summary>
    public IReadOnlyDictionary<string, MidiNetworkAdvertisedHost> EnumeratedHosts
    {
        get { lock (_hosts) return new Dictionary<string, MidiNetworkAdvertisedHost>(_hosts); }
    }

    public event TypedEventHandler<MidiNetworkAdvertisedHostWatcher, MidiNetworkAdvertisedHostAddedEventArgs>? Added;
    public event TypedEventHandler<MidiNetworkAdvertisedHostWatcher, MidiNetworkAdvertisedHostRemovedEventArgs>? Removed;
    public event TypedEventHandler<MidiNetworkAdvertisedHostWatcher, object?>? EnumerationCompleted;

    /// <summary>A host here never changes once advertised, so this never fires.</summary>
    public event TypedEventHandler<MidiNetworkAdvertisedHostWatcher, object?>? Updated { add { } remove { } }

    /// <summary>Added for each host advertised now, then EnumerationCompleted.</summary>
    public void Start()
    {
        MidiNetworkTransportManager.Watch(this);
        Post(() => EnumerationCompleted?.Invoke(this, null));
    }

    public void Stop() => MidiNetworkTransportManager.Unwatch(this);

    internal void Found(MidiNetworkAdvertisedHost host) => Post(() =>
    {
        lock (_hosts) _hosts[host.DeviceId] = host;
        Added?.Invoke(this, new MidiNetworkAdvertisedHostAddedEventArgs(host));
    });

    internal void Lost(MidiNetworkAdvertisedHost host) => Post(() =>
    {
        lock (_hosts) _hosts.Remove(host.DeviceId);
        Removed?.Invoke(this, new MidiNetworkAdvertisedHostRemovedEventArgs(host));
    });

    /// <summary>Events are raised one at a time, in order, off the caller's thread.</summary>
    private void Post(Action raise)
    {
        lock (_hosts) _events = _events.ContinueWith(_ => raise(), TaskScheduler.Default);
    }
}

public static class MidiNetworkTransportManager
{
    private static readonly object Gate = new();
    private static readonly List<MidiNetworkConfiguredHost> Hosts = new();
    private static readonly List<MidiNetworkConfiguredClient> Clients = new();
    private static readonly List<MidiNetworkAdvertisedHostWatcher> Watchers = new();

    /// <summary>
    /// This stub always answers true, whereas the real manager reports whether the service offers
    /// the network transport, so code that checks it never sees false here.
    /// </summary>
    public static bool IsTransportAvailable => true;
    public static string MidiNetworkUdpDnsServiceType => "_midi2._udp";
    public static string MidiNetworkUdpDnsDomain => "local";

    public static IReadOnlyList<MidiNetworkConfiguredHost> GetConfiguredHosts() { lock (Gate) return Hosts.ToList(); }
    public static IReadOnlyList<MidiNetworkConfiguredClient> GetConfiguredClients() { lock (Gate) return Clients.ToList(); }

    // Hosts and clients are saved to the service's configuration only by its own tools; what the
    // app creates lasts until it is removed or the service stops, so nothing is ever saved here.
    public static IReadOnlyList<MidiNetworkConfiguredHost> GetSavedHosts() => [];
    public static IReadOnlyList<MidiNetworkConfiguredClient> GetSavedClients() => [];

    public static IAsyncOperation<MidiNetworkHostCreationResult> CreateNetworkHostAsync(MidiNetworkHostCreationConfig config)
        => Task.Run(() => CreateHost(config)).AsAsyncOperation();

    public static IAsyncOperation<MidiNetworkHostRemovalResult> RemoveNetworkHostAsync(MidiNetworkHostRemovalConfig config)
        => Task.Run(() => RemoveHost(config.HostId)).AsAsyncOperation();

    public static IAsyncOperation<MidiNetworkClientConnectResult> ConnectNetworkClientAsync(MidiNetworkClientConnectConfig config)
        => Task.Run(() => Connect(config)).AsAsyncOperation();

    /// <summary>Ends the session and removes the entry; Success is false for an unknown client.</summary>
    public static IAsyncOperation<MidiNetworkClientDisconnectResult> DisconnectNetworkClientAsync(MidiNetworkClientDisconnectConfig config)
        => Task.Run(() =>
        {
            lock (Gate)
            {
                var client = Clients.FirstOrDefault(c => c.ClientId == config.ClientId);
                if (client == null) return new MidiNetworkClientDisconnectResult(false);
                Clients.Remove(client);
                EndSession(client);
                return new MidiNetworkClientDisconnectResult(true);
            }
        }).AsAsyncOperation();

    private static IPAddress? IPv4(NetworkInterface adapter) => adapter.GetIPProperties().UnicastAddresses
        .Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

    private static MidiNetworkHostCreationResult CreateHost(MidiNetworkHostCreationConfig config)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => IPv4(n) != null).ToList();
        var adapter = adapters.FirstOrDefault(n => n.Name == config.NetworkAdapterName);
        bool fallback = adapter == null && config.AllowNetworkAdapterFallback;
        if (fallback) adapter = adapters.FirstOrDefault();
        if (adapter == null)
            return new(false, Guid.Empty, MidiNetworkHostCreationErrorCode.NetworkAdapterNotFound,
                $"No network adapter named '{config.NetworkAdapterName}' has an IPv4 address.");
        UdpClient socket;
        try { socket = new UdpClient(new IPEndPoint(IPv4(adapter)!, 0)); }
        catch (SocketException error) { return new(false, Guid.Empty, MidiNetworkHostCreationErrorCode.SocketBindFailed, error.Message); }
        var bound = (IPEndPoint)socket.Client.LocalEndPoint!;
        var id = Guid.NewGuid();
        var host = new MidiNetworkConfiguredHost
        {
            HostId = id, UmpEndpointName = config.Name, ServiceInstanceName = config.ServiceInstanceName,
            NetworkAdapterName = adapter.Name, UsedNetworkAdapterFallback = fallback,
            ActualAddress = bound.Address.ToString(), ActualPort = bound.Port.ToString(), HasStarted = true,
            RemoteClientPolicy = config.RemoteClientPolicy, Socket = socket,
            Advert = config.Advertise
                ? new MidiNetworkAdvertisedHost(config.Name, config.Name, Environment.MachineName,
                    $"{config.ServiceInstanceName}.{MidiNetworkUdpDnsServiceType}.{MidiNetworkUdpDnsDomain}.",
                    "midisrv-network-host-" + id.ToString("N"), config.ProductInstanceId,
                    [bound.Address], [bound.Address], (ushort)bound.Port)
                : null,
        };
        _ = Echo(socket);
        lock (Gate)
        {
            Hosts.Add(host);
            if (host.Advert != null) foreach (var w in Watchers) w.Found(host.Advert);
        }
        return new(true, id, MidiNetworkHostCreationErrorCode.None, "");
    }

    /// <summary>Answers every datagram with the same bytes until the socket is closed.</summary>
    private static async Task Echo(UdpClient socket)
    {
        try
        {
            while (true)
            {
                var datagram = await socket.ReceiveAsync();
                await socket.SendAsync(datagram.Buffer, datagram.Buffer.Length, datagram.RemoteEndPoint);
            }
        }
        catch (Exception) { }
    }

    private static MidiNetworkHostRemovalResult RemoveHost(Guid hostId)
    {
        lock (Gate)
        {
            var host = Hosts.FirstOrDefault(h => h.HostId == hostId);
            if (host == null) return new(false, "No host has that id.");
            Hosts.Remove(host);
            host.Socket.Dispose();
            // Its clients' entries stay, with the session ended by the host.
            foreach (var client in Clients.Where(c => c.Host == host && c.IsSessionActive))
            {
                EndSession(client);
                client.EntryState = MidiNetworkClientEntryState.Failed;
                client.LastErrorCode = MidiNetworkClientConnectErrorCode.InvitationEndedByHost;
            }
            if (host.Advert != null) foreach (var w in Watchers) w.Lost(host.Advert);
            return new(true, "");
        }
    }

    private static async Task<MidiNetworkClientConnectResult> Connect(MidiNetworkClientConnectConfig config)
    {
        var c = config.MatchCriteria;
        MidiNetworkConfiguredHost? host;
        // A direct address is matched against every host; the ids and the name only against
        // advertised ones.
        lock (Gate)
            host = Hosts.FirstOrDefault(h => c.DirectHostNameOrIPAddress != null
                ? h.ActualAddress == c.DirectHostNameOrIPAddress && h.ActualPort == c.DirectPort.ToString()
                : h.Advert != null && (c.DeviceId != null ? h.Advert.DeviceId == c.DeviceId
                    : c.ProductInstanceId != null ? h.Advert.ProductInstanceId == c.ProductInstanceId
                    : h.Advert.UmpEndpointName == c.UmpEndpointName));
        long? latency = host == null ? null : await RoundTrip(host);
        var noReply = new MidiNetworkClientConnectResult(false, Guid.Empty, MidiNetworkClientConnectErrorCode.NoReplyToInvitation, "");
        if (host == null || latency == null) return noReply;
        var client = new MidiNetworkConfiguredClient
        {
            ClientId = config.ClientId, EntryState = MidiNetworkClientEntryState.Active, IsSessionActive = true,
            CurrentLatencyTicks = latency.Value, ConnectedRemoteAddress = host.ActualAddress, ConnectedRemotePort = host.ActualPort,
            Host = host, Key = WinMmDevices.NewKey(), HostKey = WinMmDevices.NewKey(),
        };
        lock (Gate)
        {
            if (!Hosts.Contains(host)) return noReply;
            Clients.Add(client);
            WinMmDevices.Add(client.Key, config.CustomEndpointName ?? host.UmpEndpointName, client.HostKey);
            WinMmDevices.Add(client.HostKey, host.UmpEndpointName, client.Key);
        }
        return new(true, client.ClientId, MidiNetworkClientConnectErrorCode.None, "");
    }

    /// <summary>A datagram to the host's socket and back, in 100 ns ticks; null with no reply within a second.</summary>
    private static async Task<long?> RoundTrip(MidiNetworkConfiguredHost host)
    {
        using var socket = new UdpClient();
        using var timeout = new CancellationTokenSource(1000);
        var target = new IPEndPoint(IPAddress.Parse(host.ActualAddress), int.Parse(host.ActualPort));
        try
        {
            long ticks = 0;
            // The first exchange warms the path up; the second is the one timed.
            for (int i = 0; i < 2; i++)
            {
                var clock = Stopwatch.StartNew();
                await socket.SendAsync(new byte[] { 0 }, 1, target);
                await socket.ReceiveAsync(timeout.Token);
                ticks = clock.Elapsed.Ticks;
            }
            return ticks;
        }
        catch (Exception) { return null; }
    }

    private static void EndSession(MidiNetworkConfiguredClient client)
    {
        if (!client.IsSessionActive) return;
        client.IsSessionActive = false;
        WinMmDevices.Remove(client.Key);
        WinMmDevices.Remove(client.HostKey);
    }

    internal static void Watch(MidiNetworkAdvertisedHostWatcher watcher)
    {
        lock (Gate)
        {
            Watchers.Add(watcher);
            foreach (var h in Hosts) if (h.Advert != null) watcher.Found(h.Advert);
        }
    }

    internal static void Unwatch(MidiNetworkAdvertisedHostWatcher watcher) { lock (Gate) Watchers.Remove(watcher); }
}
