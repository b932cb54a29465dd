using System.Text;
using Windows.Devices.Midi2;
using Windows.Devices.Midi2.Transports.Network;

namespace MIDICoda.Core;

/// <summary>
/// On-device harness support, not part of the product. Removes manager entries left behind by a
/// test run: the manager keeps hosts and client connections across process exit by design, so a
/// run that saves them (or that dies mid-way) leaves the next run's configuration filled with
/// addresses pointing at a device that no longer exists.
/// </summary>
public static class NetCleanup
{
    public static int Run(string reportPath)
    {
        var sb = new StringBuilder();
        try
        {
            MidiApi.EnsureServiceAvailable();

            // ToList snapshots the entries, so removals do not change the sequence being walked.
            foreach (var host in MidiNetworkTransportManager.GetConfiguredHosts().ToList())
            {
                // Only hosts named with the test prefixes are removed. Every other host is only
                // reported.
                var ours = (host.UmpEndpointName ?? "").StartsWith("MIDICoda Test")
                        || (host.ServiceInstanceName ?? "").StartsWith("midicoda-test");
                sb.AppendLine($"host {host.HostId} '{host.UmpEndpointName}' {host.ActualAddress}:{host.ActualPort} ours={ours}");
                if (!ours) continue;
                // Blocks on each call, so removals run one at a time, in order.
                var r = MidiNetworkTransportManager.RemoveNetworkHostAsync(
                    new MidiNetworkHostRemovalConfig(host.HostId)).AsTask().GetAwaiter().GetResult();
                sb.AppendLine($"  removed: {r.Success} {r.ErrorMessage}");
            }

            // Clients are not filtered: every configured client is disconnected.
            foreach (var client in MidiNetworkTransportManager.GetConfiguredClients().ToList())
            {
                sb.AppendLine($"client {client.ClientId} remote={client.ConnectedRemoteAddress}:{client.ConnectedRemotePort} state={client.EntryState}");
                var r = MidiNetworkTransportManager.DisconnectNetworkClientAsync(
                    new MidiNetworkClientDisconnectConfig(client.ClientId)).AsTask().GetAwaiter().GetResult();
                sb.AppendLine($"  disconnected: {r.Success}");
            }

            // Counts are read again after the changes, to show what remains.
            sb.AppendLine($"hosts left: {MidiNetworkTransportManager.GetConfiguredHosts().Count}, clients left: {MidiNetworkTransportManager.GetConfiguredClients().Count}");
        }
        catch (Exception ex) { sb.AppendLine("EXCEPTION " + ex); }

        File.WriteAllText(reportPath, sb.ToString());
        // Always 0, even after an exception. The outcome is only in the report.
        return 0;
    }
}
