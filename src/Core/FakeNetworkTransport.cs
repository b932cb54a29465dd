namespace MIDICoda.Core;

/// <summary>
/// Stand-in for the transport. In memory, so the interface tests run without the real MIDI
/// service, its firewall prompt, or a second machine. Each connection reports itself
/// connected with invented latency, which is enough to drive the UI and count wires.
/// </summary>
public sealed class FakeNetworkTransport : INetworkTransport
{
    private readonly HashSet<Guid> _live = new();

    public string? Probe() => null;

    public event Action<IReadOnlyList<NearbyHost>>? HostsChanged;

    /// <summary>
    /// Raises HostsChanged synchronously, with the same three hosts on every call, so subscribe
    /// first.
    /// </summary>
    public void StartDiscovery()
        => HostsChanged?.Invoke(new[]
        {
            new NearbyHost("a", "Laptop - Stage",   "dev-a", null, "192.168.1.21", 5506),
            new NearbyHost("b", "iPad - FOH",       "dev-b", null, "192.168.1.34", 5506),
            new NearbyHost("c", "Mac mini - Lights","dev-c", null, "192.168.1.40", 5506),
        });

    public void StopDiscovery() { }

    /// <summary>
    /// Never fails and ignores the spec.
    /// </summary>
    public Task<(Guid ClientId, string? Error)> ConnectAsync(PeerSpec spec)
    {
        var id = Guid.NewGuid();
        _live.Add(id);
        return Task.FromResult<(Guid, string?)>((id, null));
    }

    /// <summary>
    /// False for an unknown or already-removed id.
    /// </summary>
    public Task<bool> DisconnectAsync(Guid id) => Task.FromResult(_live.Remove(id));

    public IReadOnlyList<ClientStatus> Poll()
    {
        var statuses = new List<ClientStatus>();
        var i = 0;
        // Latency follows enumeration position, not the connection: three live ids get 0.8, 2.1
        // and 3.4 ms.
        foreach (var id in _live)
            statuses.Add(new ClientStatus(id, PeerState.Connected, 0.8 + i++ * 1.3, 0, null));
        return statuses;
    }
}
