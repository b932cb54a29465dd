namespace MIDICoda.Core;

/// <summary>A device found on the LAN by network discovery.</summary>
public sealed record NearbyHost(string Key, string Name, string DeviceId,
                                string? ProductInstanceId, string Address, ushort Port);

/// <summary>Everything needed to open or remove one MIDI network connection.</summary>
public sealed record PeerSpec(string Name, string DeviceId, string? ProductInstanceId,
                              string Address, ushort Port, string? EndpointName = null);

/// <summary>One of our connections as the OS reports it. Mirrors MidiNetworkClientStatus.</summary>
public sealed record ClientStatus(Guid Id, PeerState State, double? LatencyMs,
                                  uint Retransmits, string? Error);
