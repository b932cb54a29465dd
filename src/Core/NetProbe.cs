/*
 * Probes the Windows MIDI service and its network transport, and writes a plain-text diagnostic
 * report to a file. Run records whether the service and the transport are available. Only when the
 * transport is available does it also list DNS-SD settings, configured hosts and clients, saved
 * counts, and the hosts a watcher discovers on the LAN within a bounded wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Devices.Midi2.Transports.Network;
using System.Threading;

namespace MIDICoda.Core;

public static class NetProbe
{
    // Writes a diagnostic report to reportPath and returns 0.
    public static int Run(string reportPath, int seconds = 6)
    {
        var sb = new System.Text.StringBuilder();
        // Everything that can throw sits inside the try, so lines already appended stay in the
        // report next to the exception text.
        try
        {
            sb.AppendLine($"service available: {Windows.Devices.Midi2.MidiApi.EnsureServiceAvailable()}");
            sb.AppendLine($"network transport available: {MidiNetworkTransportManager.IsTransportAvailable}");
            if (MidiNetworkTransportManager.IsTransportAvailable)
            {
                sb.AppendLine($"dns-sd type: {MidiNetworkTransportManager.MidiNetworkUdpDnsServiceType}  domain: {MidiNetworkTransportManager.MidiNetworkUdpDnsDomain}");
                sb.AppendLine($"configured hosts: {MidiNetworkTransportManager.GetConfiguredHosts().Count}");
                foreach (var h in MidiNetworkTransportManager.GetConfiguredHosts())
                    sb.AppendLine($"  host {h.HostId} {h.UmpEndpointName} {h.ActualAddress}:{h.ActualPort} started={h.HasStarted} policy={h.RemoteClientPolicy}");
                sb.AppendLine($"configured clients: {MidiNetworkTransportManager.GetConfiguredClients().Count}");
                foreach (var c in MidiNetworkTransportManager.GetConfiguredClients())
                    sb.AppendLine($"  client {c.ClientId} state={c.EntryState} remote={c.ConnectedRemoteAddress}:{c.ConnectedRemotePort}");
                sb.AppendLine($"saved hosts/clients: {MidiNetworkTransportManager.GetSavedHosts().Count}/{MidiNetworkTransportManager.GetSavedClients().Count}");

                // advertised watcher
                var found = new Dictionary<string, MidiNetworkAdvertisedHost>();
                var w = MidiNetworkAdvertisedHostWatcher.Create();
                var done = new ManualResetEventSlim();
                // The key is DeviceId, or FullName when DeviceId is null; a repeated key
                // overwrites the earlier entry.
                w.Added += (s, e) => { lock (found) found[e.AddedHost.DeviceId ?? e.AddedHost.FullName] = e.AddedHost; };
                w.EnumerationCompleted += (s, e) => done.Set();
                w.Start();
                // The timeout result is ignored, so after the given seconds (6 by default) the
                // probe carries on with whatever has been found.
                done.Wait(TimeSpan.FromSeconds(seconds));
                // Waits 1.5 more seconds so that Added events raised after enumeration completes
                // are still collected before the watcher stops.
                Thread.Sleep(1500);
                w.Stop();
                sb.AppendLine($"advertised hosts found on the LAN: {found.Count}");
                foreach (var h in found.Values)
                    sb.AppendLine($"  {h.UmpEndpointName} | host {h.HostName} | {string.Join(",", h.IPv4Addresses.Select(a => a.ToString()))}:{h.Port} | deviceId={h.DeviceId} | productInstance={h.ProductInstanceId}");
            }
        }
        catch (Exception ex) { sb.AppendLine("EXCEPTION " + ex); }
        // This write is outside the try, so the file is written even after an exception, but a
        // failure of the write itself is not caught.
        File.WriteAllText(reportPath, sb.ToString());
        return 0;
    }
}
