namespace MIDICoda.Core;

public interface IPortProvider
{
    // Null when it is OK; otherwise a displayable reason why virtual
    // ports are unavailable.
    string? Probe();
    /// <summary>
    /// Returns the handle that Remove takes.
    /// </summary>
    Guid Create(string name);
    bool Remove(Guid handle);
}

// --- Network MIDI 2.0 ------------------------------------------------------

public interface INetworkTransport
{
    // Null when it is OK; otherwise a displayable reason why network MIDI
    // is unavailable.
    string? Probe();
    event Action<IReadOnlyList<NearbyHost>>? HostsChanged;
    void StartDiscovery();
    void StopDiscovery();
    /// <summary>
    /// On failure, ClientId is Guid.Empty and Error holds the reason.
    /// </summary>
    Task<(Guid ClientId, string? Error)> ConnectAsync(PeerSpec spec);
    Task<bool> DisconnectAsync(Guid id);
    IReadOnlyList<ClientStatus> Poll();
}

public enum PortStatus { Off, Live, Failed }

public enum PeerState { Off, Nearby, Waiting, Connecting, Connected, Failed }
