/*
 * Wraps the Windows MIDI Services network transport behind INetworkTransport: Probe checks
 * availability, StartDiscovery and StopDiscovery run one host watcher whose events turn into
 * NearbyHost lists, and ConnectAsync, DisconnectAsync and Poll manage client sessions. Every
 * client id that ConnectAsync gets back is recorded in _ours, so Poll reports only sessions made
 * through this instance and ignores other clients configured in the service. _gate guards _watcher
 * and _ours, since watcher events, async continuations and polling may run on different threads.
 */
using Windows.Devices.Midi2;
using Windows.Devices.Midi2.Transports.Network;

namespace MIDICoda.Core;

// Network MIDI 2.0. Windows.Devices.Midi2 owns the protocol (UDP sessions,
// handshake, keep-alive) and the mDNS advertisement. This class adds no
// UDP socket of its own and adds nothing to the advertisement.
public sealed partial class WmsNetworkTransport : INetworkTransport
{
    public string? Probe()
    {
        // Errors come back as text rather than exceptions; any exception is reported by its type
        // name only.
        try
        {
            // The service check comes first because the transport check needs a running service.
            if (!MidiApi.EnsureServiceAvailable())
                return "The Windows MIDI service could not be started.";
            if (!MidiNetworkTransportManager.IsTransportAvailable)
                return "The Network MIDI 2.0 transport is not installed or enabled.";
            return null;
        }
        catch (Exception error)
        {
            return "Network MIDI is not available (" + error.GetType().Name + ").";
        }
    }

    public event Action<IReadOnlyList<NearbyHost>>? HostsChanged;

    public void StartDiscovery()
    {
        lock (_gate)
        {
            // A second call while a watcher exists does nothing, so discovery is never doubled.
            if (_watcher is not null) return;
            var watcher = MidiNetworkAdvertisedHostWatcher.Create();
            // Each event republishes the whole enumerated list, not just the change, so
            // subscribers can replace their list each time.
            watcher.Added += (_, _) => Publish(watcher);
            watcher.Updated += (_, _) => Publish(watcher);
            watcher.Removed += (_, _) => Publish(watcher);
            watcher.EnumerationCompleted += (_, _) => Publish(watcher);
            _watcher = watcher;
            // Handlers are attached before Start so events raised at once are not lost.
            watcher.Start();
        }
    }

    public void StopDiscovery()
    {
        MidiNetworkAdvertisedHostWatcher? watcher;
        lock (_gate)
        {
            // The watcher is taken out under the lock but stopped outside it, so a slow Stop does
            // not hold _gate; a later StartDiscovery then builds a fresh watcher.
            watcher = _watcher;
            _watcher = null;
        }
        // Failures while stopping are ignored; the watcher is dropped either way.
        try { watcher?.Stop(); } catch (Exception) { }
    }

    /// <summary>
    /// Runs on whatever thread raises the watcher event, outside _gate; an exception is logged and
    /// subscribers get no update for that event.
    /// </summary>
    private void Publish(MidiNetworkAdvertisedHostWatcher watcher)
    {
        try
        {
            var hosts = watcher.EnumeratedHosts.Select(kv =>
            {
                var adv = kv.Value;
                // Picks the UMP endpoint name, then the device name, then the host name, skipping
                // blank values.
                string name = !string.IsNullOrWhiteSpace(adv.UmpEndpointName) ? adv.UmpEndpointName
                            : !string.IsNullOrWhiteSpace(adv.DeviceName) ? adv.DeviceName
                            : adv.HostName;
                // An IPv4 address is preferred; any IP address is used only when there is no IPv4
                // one, and address stays null when there are none.
                string? address = adv.IPv4Addresses.Select(a => a.ToString()).FirstOrDefault()
                               ?? adv.IPAddresses.Select(a => a.ToString()).FirstOrDefault();
                return new NearbyHost(kv.Key, name,
                    Blank(adv.DeviceId), Blank(adv.ProductInstanceId),
                    address, adv.Port);
            }).ToList();
            HostsChanged?.Invoke(hosts);
        }
        catch (Exception error) { Log.Error("discovery update", error); }
    }

    /// <summary>
    /// Turns empty or whitespace strings into null so callers test one case.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    public async Task<(Guid ClientId, string? Error)> ConnectAsync(PeerSpec spec)
    {
        try
        {
            var criteria = new MidiNetworkClientMatchCriteria();
            // Match priority is a direct address and port, then DeviceId, then ProductInstanceId,
            // then the name. A port of 0 counts as no direct address, so an address with port 0
            // falls through to DeviceId.
            if (spec.Address is not null && spec.Port != 0)
            {
                criteria.DirectHostNameOrIPAddress = spec.Address;
                criteria.DirectPort = spec.Port;
            }
            else if (spec.DeviceId is not null) criteria.DeviceId = spec.DeviceId;
            else if (spec.ProductInstanceId is not null) criteria.ProductInstanceId = spec.ProductInstanceId;
            else criteria.UmpEndpointName = spec.Name;

            // The locally made id goes into the config, but the id recorded and returned is the
            // one in the response.
            var id = Guid.NewGuid();
            var config = new MidiNetworkClientConnectConfig
            {
                ClientId = id,
                MatchCriteria = criteria,
                Comment = "Created by MIDICoda",
            };
            if (!string.IsNullOrWhiteSpace(spec.EndpointName))
                config.CustomEndpointName = spec.EndpointName;

            var response = await MidiNetworkTransportManager
                .ConnectNetworkClientAsync(config).AsTask().ConfigureAwait(false);
            // On failure the caller gets Guid.Empty with a readable reason, and nothing is
            // recorded in _ours.
            if (!response.Success)
                return (Guid.Empty, Describe(response.ErrorCode, response.ErrorMessage));
            lock (_gate) _ours.Add(response.ClientId);
            return (response.ClientId, null);
        }
        catch (Exception error)
        {
            return (Guid.Empty, error.Message);
        }
    }

    public async Task<bool> DisconnectAsync(Guid id)
    {
        try
        {
            var response = await MidiNetworkTransportManager
                .DisconnectNetworkClientAsync(new MidiNetworkClientDisconnectConfig(id))
                .AsTask().ConfigureAwait(false);
            // The id is forgotten even when the service reports failure; if the call throws, it
            // stays in _ours and false is returned.
            lock (_gate) _ours.Remove(id);
            return response.Success;
        }
        catch (Exception) { return false; }
    }

    public IReadOnlyList<ClientStatus> Poll()
    {
        var result = new List<ClientStatus>();
        try
        {
            HashSet<Guid> ours;
            // A copy is taken so the service query runs without holding _gate.
            lock (_gate) ours = new HashSet<Guid>(_ours);
            foreach (var client in MidiNetworkTransportManager.GetConfiguredClients())
            {
                if (!ours.Contains(client.ClientId)) continue;
                // An active entry counts as Connected only once its session is live; unknown entry
                // states show as Waiting.
                PeerState state = client.EntryState switch
                {
                    MidiNetworkClientEntryState.Active => client.IsSessionActive ? PeerState.Connected : PeerState.Connecting,
                    MidiNetworkClientEntryState.Pending => PeerState.Connecting,
                    MidiNetworkClientEntryState.Failed => PeerState.Failed,
                    _ => PeerState.Waiting,
                };
                // The session's own latency figure, in milliseconds, not halved.
                double? latency = state == PeerState.Connected
                    ? client.CurrentLatencyTicks / 10_000.0
                    : null;
                // Only failed clients carry an error text.
                string? error = state == PeerState.Failed
                    ? Describe(client.LastErrorCode, null) : null;
                result.Add(new ClientStatus(client.ClientId, state, latency,
                    client.RetransmitCount, error));
            }
        }
        catch (Exception error) { Log.Error("poll", error); }
        // If the query throws, whatever was gathered so far is returned and the error is logged.
        return result;
    }

    private static string Describe(MidiNetworkClientConnectErrorCode code, string? message)
    {
        // A message from the service wins over the code; codes not listed fall back to the enum
        // name.
        if (!string.IsNullOrWhiteSpace(message)) return message!;
        return code switch
        {
            MidiNetworkClientConnectErrorCode.InvalidOrMissingRemoteAddress => "Invalid address.",
            MidiNetworkClientConnectErrorCode.InvalidOrMissingRemotePortNumber => "Invalid port.",
            MidiNetworkClientConnectErrorCode.NoReplyToInvitation => "No reply: is the other device on the same network?",
            MidiNetworkClientConnectErrorCode.InvitationNotApproved => "The other device did not approve the connection.",
            MidiNetworkClientConnectErrorCode.InvitationRefused => "The other device refused the connection.",
            MidiNetworkClientConnectErrorCode.HostBusy => "The other device is busy.",
            MidiNetworkClientConnectErrorCode.AuthenticationRequired => "The other device needs a password (not supported yet).",
            MidiNetworkClientConnectErrorCode.InvitationEndedByHost => "The other device ended the session.",
            _ => code.ToString(),
        };
    }

    /// <summary>
    /// Lock for _watcher and _ours.
    /// </summary>
    private readonly object _gate = new object();
    private MidiNetworkAdvertisedHostWatcher? _watcher;
    private readonly HashSet<Guid> _ours = new HashSet<Guid>();
}
