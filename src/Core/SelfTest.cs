/*
 * Runs a headless self-test of this application's MIDI port and network-peer management against
 * live Windows MIDI Services, and writes a PASS/FAIL report. Run drives a PortManager through
 * creating, adding, switching off and on, removing and crash-recovering ports. It checks each step
 * from the outside by listing WinMM device names and looping notes through them with the nested
 * WinMm helper. Every result goes through one Check callback, which appends a report line and
 * counts failures, and that count becomes the exit code. The optional network test uses the same
 * callback, creates a loopback-only host for a PeerManager to connect to, and removes that host in
 * its finally block.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Devices.Midi2.Transports.Network;

namespace MIDICoda.Core;

/// <summary>
/// Testing support, triggered by launch flags. <c>--selftest</c> exercises the port
/// lifecycle against real Windows MIDI Services (an MKSS kernel port is the end-to-end
/// proof: not "can the provider create ports" but "ports appear in WinMM and loop
/// notes") and writes a report next to the exe. Headless: no windows, no tray icon.
/// Only this application's own ports are ever created or removed.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise, after writing the report to reportPath. The
    /// network part runs only when includeNetwork is set; otherwise a SKIP line is logged instead.
    /// </summary>
    public static int Run(string reportPath, bool includeNetwork = false)
    {
        var log = new StringBuilder();
        int failures = 0;
        // The single place where results are recorded. A failed check adds one to failures, and
        // the optional detail is appended in brackets. The network test receives this local
        // function as a CheckFn.
        void Check(string what, bool ok, string detail = "")
        {
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + what + (detail.Length > 0 ? "  [" + detail + "]" : ""));
            if (!ok) failures++;
        }
        // A fresh, uniquely named temp folder holds every config and live file the managers write,
        // so the run cannot touch real settings. The folder is deleted in the finally block.
        var tmp = Path.Combine(Path.GetTempPath(), "midicoda-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // Master on with one configured port, so Start is expected to leave exactly one live port.
        var cfg = new Config { MasterOn = true, Ports = new List<string> { "MIDICoda Test A" } };
        var pm = new PortManager(cfg, new WmsPortProvider(),
            Path.Combine(tmp, "config.json"), Path.Combine(tmp, "live.json"));
        try
        {
            pm.Start();
            Check("provider available", pm.Problem == null, pm.Problem ?? "");
            Check("port A created", pm.LiveCount == 1);
            Check("A visible as WinMM input", WinMm.InputNames().Contains("MIDICoda Test A"));
            Check("A visible as WinMM output", WinMm.OutputNames().Contains("MIDICoda Test A"));
            // Uses the same exact name for input and output, so notes sent out of A must come back
            // in on A. All 100 notes must arrive for this to pass.
            Check("note messages loop back through A", WinMm.RoundTrip("MIDICoda Test A", "MIDICoda Test A", 100, out var r, false), r);
            Check("add port B while on", pm.AddPort("MIDICoda Test B") == null && pm.LiveCount == 2);
            Check("B visible", WinMm.OutputNames().Contains("MIDICoda Test B"));
            // AddPort returns null on success and an error text otherwise. A differently cased
            // copy of an existing name must produce an error.
            Check("duplicate name rejected", pm.AddPort("midicoda test a") != null);
            // WinMM reports device names in a 32-character buffer, so a 32-character name is
            // expected to be refused.
            Check("name too long rejected", pm.AddPort(new string('x', 32)) != null);
            // Two comma-separated entries means exactly one comma in live.json. This holds only
            // while the port names themselves contain no comma.
            Check("live.json lists both ports",
                File.Exists(Path.Combine(tmp, "live.json")) && File.ReadAllText(Path.Combine(tmp, "live.json")).Split(',').Length == 2);

            // From here every check looks for the ports' absence, both in the manager's count and
            // in both WinMM lists.
            pm.SetMaster(false);
            Check("master OFF: no live ports", pm.LiveCount == 0);
            Check("master OFF: A gone from WinMM", !WinMm.OutputNames().Contains("MIDICoda Test A") && !WinMm.InputNames().Contains("MIDICoda Test A"));
            Check("master OFF: B gone from WinMM", !WinMm.OutputNames().Contains("MIDICoda Test B"));
            Check("master OFF: nothing of ours listed", !AnyOurs());
            // The persisted state is what a relaunch reads: it must say OFF.
            Check("config remembers ports and master=off",
                File.ReadAllText(Path.Combine(tmp, "config.json")).Contains("\"MasterOn\": false") && cfg.Ports.Count == 2);
            // LiveCount is read at once, but WinMM visibility is polled for up to 3 s, because
            // devices reappear asynchronously.
            pm.SetMaster(true);
            Check("master ON again: both ports back", pm.LiveCount == 2 && WaitFor(() =>
                WinMm.OutputNames().Contains("MIDICoda Test A") && WinMm.OutputNames().Contains("MIDICoda Test B"), 3000));
            pm.RemovePort("MIDICoda Test B");
            Check("remove B: gone, A stays", !WinMm.OutputNames().Contains("MIDICoda Test B") && WinMm.OutputNames().Contains("MIDICoda Test A"));

            // Crash recovery: leave C live (simulate a kill by not disposing), start a
            // fresh manager, and it must reap C from live2.json instead of leaving it.
            var pm2 = new PortManager(new Config { MasterOn = true, Ports = new List<string> { "MIDICoda Test C" } },
                new WmsPortProvider(), Path.Combine(tmp, "config2.json"), Path.Combine(tmp, "live2.json"));
            // pm2 is never shut down, so port C stays live and its name stays recorded in
            // live2.json.
            pm2.Start();
            Check("crash sim: C live", WinMm.OutputNames().Contains("MIDICoda Test C"));
            // manager2 never disposes; start manager3 with master off and no ports:
            var pm3 = new PortManager(new Config { MasterOn = false, Ports = new List<string>() },
                new WmsPortProvider(), Path.Combine(tmp, "config3.json"), Path.Combine(tmp, "live2.json"));
            // pm3 shares live2.json but has master off and no ports. Any entry it finds there is
            // therefore an orphan that Start must remove.
            pm3.Start();
            Check("crash recovery: orphan C removed on next start", !WinMm.OutputNames().Contains("MIDICoda Test C"));

            // The network test runs on a thread-pool thread and is blocked on here, so Run stays
            // synchronous.
            if (includeNetwork) Task.Run(() => NetworkLoopbackTest(Check, tmp)).GetAwaiter().GetResult();
            else log.AppendLine("SKIP  network loopback test (opens a temporary UDP listener; run with --selftest-net to include it)");
        }
        catch (Exception e)
        {
            // An exception ends the remaining steps but counts as only one failure.
            Check("no exception", false, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Shutdown errors are swallowed so the leak check below still runs. That check matches
            // every name with the test prefix, including C and any network endpoint.
            try { pm.Shutdown(); } catch { }
            Check("shutdown leaves nothing behind", !AnyOurs());
            try { Directory.Delete(tmp, true); } catch { }
        }
        // The final line makes the report readable without counting FAIL lines.
        log.AppendLine(failures == 0 ? "ALL PASSED" : failures + " FAILED");
        File.WriteAllText(reportPath, log.ToString());
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Prefix match over both lists, so any leftover test endpoint counts, whatever its suffix.
    /// </summary>
    private static bool AnyOurs()
    {
        foreach (var n in WinMm.InputNames()) if (n.StartsWith("MIDICoda Test")) return true;
        foreach (var n in WinMm.OutputNames()) if (n.StartsWith("MIDICoda Test")) return true;
        return false;
    }

    /// <summary>
    /// Network MIDI2 peer test, end to end on loopback: a host endpoint on 127.0.0.1, a
    /// PeerManager client connecting, latency readout, notes crossing the link both ways
    /// via WinMM, then toggling the peer off/on and the master switch.
    /// </summary>
    private static void NetworkLoopbackTest(CheckFn check, string tmp)
    {
        var net = new WmsNetworkTransport();
        // Probe returns null when the network transport is usable, otherwise a reason that goes
        // into the report.
        string? probeProblem = net.Probe();
        check("network: transport available", probeProblem == null, probeProblem ?? "");
        if (probeProblem != null) return;

        // Stays empty until a host is actually created, so the finally block removes only a host
        // this test made.
        Guid hostId = Guid.Empty;
        try
        {
            // Loopback adapter only, bound to loopback addresses: this test must never
            // create a listener the rest of the network (or the firewall) can see.
            var loopback = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            // Without a loopback adapter the test stops before any listener exists.
            if (loopback == null) { check("network: loopback adapter found", false); return; }

            // Not advertised, pinned to the loopback adapter with adapter fallback disabled, and
            // given an automatically allocated port. It accepts any client, which the loopback
            // binding limits to this machine.
            var created = MidiNetworkTransportManager.CreateNetworkHostAsync(new MidiNetworkHostCreationConfig
            {
                Name = "MIDICoda Test Host",
                ProductInstanceId = "MIDICODA-TEST-HOST-1",
                ServiceInstanceName = "midicoda-test-host",
                Advertise = false,
                NetworkAdapterName = loopback.Name,
                AllowNetworkAdapterFallback = false,   // hard-error if loopback is missing
                UseAutomaticPortAllocation = true,
                AllowPortFallback = true,
                RemoteClientPolicy = MidiNetworkRemoteClientPolicy.AllowAny
            }).AsTask().GetAwaiter().GetResult();
            check("network: test host created on the loopback adapter only", created.Success,
                created.Success ? "" : created.ErrorCode + " " + created.ErrorMessage);
            if (!created.Success) return;
            hostId = created.HostId;

            // The configured host can lag the creation response; wait for it to exist.
            MidiNetworkConfiguredHost? host = null;
            // Polls for up to 6 s, capturing the host as a side effect. On timeout, host may be
            // null or not started, and the empty address or port then fails the check below.
            WaitFor(() =>
            {
                host = MidiNetworkTransportManager.GetConfiguredHosts().FirstOrDefault(h => h.HostId == hostId);
                return host != null && host.HasStarted && !string.IsNullOrEmpty(host.ActualPort);
            }, 6000);
            string addr = host?.ActualAddress ?? "";
            string port = host?.ActualPort ?? "";
            string hostDesc = host == null ? "host not listed"
                : $"started={host.HasStarted} adapter='{host.NetworkAdapterName}' usedAdapterFallback={host.UsedNetworkAdapterFallback} configuredPort='{host.ConfiguredPort}' missingAdapter={host.IsNetworkAdapterMissing} name='{host.UmpEndpointName}'";
            // An optional pause, in milliseconds, taken from the environment. A missing or
            // non-numeric value gives 0, meaning no pause.
            int hold = int.TryParse(Environment.GetEnvironmentVariable("MIDICODA_SELFTEST_HOLD_MS"), out var h0) ? h0 : 0;
            if (hold > 0) System.Threading.Thread.Sleep(hold);
            check("network: host is bound to a loopback address",
                addr.StartsWith("127.") || addr == "::1" || addr == "localhost", addr + ":" + port + "  " + hostDesc);
            // Stricter than the check above: "localhost" passes the check but still stops the test
            // here. The test also stops if the port is not a valid ushort.
            if ((!addr.StartsWith("127.") && addr != "::1") || !ushort.TryParse(port, out ushort portValue)) return;

            var cfg = new Config { MasterOn = true };
            cfg.Peers.Add(new PeerConfig { Name = "Test Host", Address = addr, Port = portValue, Enabled = true,
                EndpointName = "MIDICoda Test Client" });
            // Points the client at the address and port the host actually bound, with its own
            // config and live files in the temp folder.
            var pm = new PeerManager(cfg, net, Path.Combine(tmp, "peers-config.json"), Path.Combine(tmp, "live-peers.json"));
            pm.Start();
            // First connection also brings the network client service up (a few seconds).
            bool up = WaitFor(() => pm.ConnectedCount == 1, 10000);
            PeerRow? row = pm.Snapshot().FirstOrDefault();
            check("network: client connects to the host", up, row == null ? "no peer row" : row.State + " " + row.Meta);
            if (up)
            {
                // Meta is expected to look like "0.42 ms". The first space-separated token must
                // parse, using the current culture, to a value from 0 up to but not including 50.
                check("network: latency reading is plausible (0-50 ms)",
                    row!.Meta.EndsWith(" ms") && double.TryParse(row.Meta.Split(' ')[0], out var lat) && lat >= 0 && lat < 50, row.Meta);
                // Gives the new endpoints a moment to appear in WinMM before they are listed.
                Thread.Sleep(500);
                var outNames = WinMm.OutputNames().Where(n => n.StartsWith("MIDICoda Test")).ToList();
                var inNames = WinMm.InputNames().Where(n => n.StartsWith("MIDICoda Test")).ToList();
                check("network: client and host ports visible to WinMM", outNames.Any(n => n.StartsWith("MIDICoda Test Client")) && inNames.Any(n => n.StartsWith("MIDICoda Test Host")),
                    "out: " + string.Join(" | ", outNames) + "   in: " + string.Join(" | ", inNames));
                // prefix is true, so the ports are matched by the start of their WinMM names
                // rather than exact equality.
                check("network: notes cross the link (client out to host in)",
                    WinMm.RoundTrip("MIDICoda Test Client", "MIDICoda Test Host", 100, out var fwd, true), fwd);
                check("network: notes cross the link (host out to client in)",
                    WinMm.RoundTrip("MIDICoda Test Host", "MIDICoda Test Client", 100, out var back, true), back);
            }
            // Peer switch off disconnects; back on reconnects.
            pm.SetEnabled(pm.Snapshot()[0].Key, false);
            check("network: switching the peer off disconnects it", WaitFor(() => pm.ConnectedCount == 0, 5000));
            pm.SetEnabled(pm.Snapshot()[0].Key, true);
            check("network: switching it on reconnects", WaitFor(() => pm.ConnectedCount == 1, 10000));
            // Master off disconnects everything; nothing of ours stays listed.
            cfg.MasterOn = false;
            // Changing cfg alone does nothing; Sync applies the new master state to the
            // connections.
            pm.Sync();
            check("network: master OFF disconnects everything", pm.ConnectedCount == 0
                && !WinMm.OutputNames().Any(n => n.StartsWith("MIDICoda Test Client"))
                && !WinMm.InputNames().Any(n => n.StartsWith("MIDICoda Test Client")));
            // Reached only when nothing threw earlier.
            pm.Dispose();
        }
        catch (Exception e)
        {
            check("network: no exception", false, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Runs whether or not the test passed. The pass condition is that the host no longer
            // appears in the configured list, and any error text goes into the detail.
            if (hostId != Guid.Empty)
            {
                string err = "";
                try
                {
                    var removed = MidiNetworkTransportManager.RemoveNetworkHostAsync(new MidiNetworkHostRemovalConfig(hostId)).AsTask().GetAwaiter().GetResult();
                    err = removed.Success ? "" : removed.ErrorMessage;
                }
                catch (Exception e) { err = e.Message; }
                check("network: test host removed again (no listener left)", !MidiNetworkTransportManager.GetConfiguredHosts().Any(h => h.HostId == hostId), err);
            }
        }
    }

    /// <summary>
    /// Matches the signature of Run's local Check function, including the optional detail, so that
    /// function can be passed in.
    /// </summary>
    private delegate void CheckFn(string what, bool ok, string detail = "");

    /// <summary>
    /// Polls every 100 ms until ms have elapsed, then evaluates once more, so a condition that
    /// becomes true right at the deadline still counts. With ms at 0, the condition is evaluated
    /// exactly once.
    /// </summary>
    private static bool WaitFor(Func<bool> cond, int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (cond()) return true;
            Thread.Sleep(100);
        }
        return cond();
    }

    /// <summary>
    /// Minimal winmm.dll P/Invoke: enough to play the external device's part: enumerate
    /// ports, open one port's MIDI in and another's MIDI out, send notes, and count what
    /// arrives on the in. No NuGet dependencies.
    /// </summary>
    private static class WinMm
    {
        /// <summary>
        /// WinMM device ids are the indices 0 to count-1, in the order these enumerate.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
        [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiInGetDevCaps(nuint id, ref MIDIINCAPS c, uint size);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiOutGetDevCaps(nuint id, ref MIDIOUTCAPS c, uint size);
        [DllImport("winmm.dll")] private static extern uint midiInOpen(out nint h, uint id, MidiInProc cb, nint inst, uint flags);
        [DllImport("winmm.dll")] private static extern uint midiInStart(nint h);
        [DllImport("winmm.dll")] private static extern uint midiInStop(nint h);
        [DllImport("winmm.dll")] private static extern uint midiInClose(nint h);
        [DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint h, uint id, nint cb, nint inst, uint flags);
        [DllImport("winmm.dll")] private static extern uint midiOutClose(nint h);
        [DllImport("winmm.dll")] private static extern uint midiOutShortMsg(nint h, uint msg);

        /// <summary>
        /// Field order and the 32-character inline name follow the Unicode Win32 caps structures
        /// that these calls fill in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIINCAPS { public ushort wMid, wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwSupport; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIOUTCAPS { public ushort wMid, wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public ushort wTechnology, wVoices, wNotes, wChannelMask; public uint dwSupport; }

        /// <summary>
        /// MIM_DATA is the callback message for an incoming short message. CALLBACK_FUNCTION tells
        /// midiInOpen that the callback argument is a function pointer.
        /// </summary>
        private const uint MIM_DATA = 0x3C3;
        private const uint CALLBACK_FUNCTION = 0x00030000;
        private delegate void MidiInProc(nint h, uint msg, nint inst, nint p1, nint p2);

        public static List<string> InputNames()
        {
            var names = new List<string>();
            var c = new MIDIINCAPS();
            // One struct is reused for every device, and return codes are ignored. Each name's
            // index in the list is its device id.
            for (uint i = 0; i < midiInGetNumDevs(); i++) { midiInGetDevCaps(i, ref c, (uint)Marshal.SizeOf(c)); names.Add(c.szPname); }
            return names;
        }
        public static List<string> OutputNames()
        {
            var names = new List<string>();
            var c = new MIDIOUTCAPS();
            for (uint i = 0; i < midiOutGetNumDevs(); i++) { midiOutGetDevCaps(i, ref c, (uint)Marshal.SizeOf(c)); names.Add(c.szPname); }
            return names;
        }

        /// <summary>
        /// Gate guards received and arrival, which are written on WinMM's callback thread and read
        /// by the polling loop in RoundTrip.
        /// </summary>
        private static readonly object Gate = new();
        private static int received;
        private static long arrival;
        private static void OnIn(nint h, uint msg, nint inst, nint p1, nint p2)
        {
            // Only short-message data is counted; open and close notifications also arrive here
            // and are ignored.
            if (msg == MIM_DATA) { lock (Gate) { received++; arrival = System.Diagnostics.Stopwatch.GetTimestamp(); } }
        }

        /// <summary>
        /// Opens an input on <paramref name="inPort"/> and an output on
        /// <paramref name="outPort"/>, sends <paramref name="count"/> note-ons one after
        /// another (waiting up to 200 ms for each), and reports how many arrived plus the
        /// observed send-to-arrival latency distribution (the loopback cost added by this
        /// application's ports).
        /// </summary>
        public static bool RoundTrip(string outPort, string inPort, int count, out string stats, bool prefix = false)
        {
            // Names are re-listed and the index is used as the device id. This works only while no
            // device appears or disappears before the open.
            int iIdx = prefix ? InputNames().FindIndex(n => n.StartsWith(inPort)) : InputNames().IndexOf(inPort);
            int oIdx = prefix ? OutputNames().FindIndex(n => n.StartsWith(outPort)) : OutputNames().IndexOf(outPort);
            if (iIdx < 0 || oIdx < 0) { stats = "port not found (in " + iIdx + ", out " + oIdx + ")"; return false; }
            // The delegate is kept in a local and passed to GC.KeepAlive after the ports close, so
            // it is not collected while native code still holds its pointer.
            MidiInProc proc = OnIn;
            if (midiInOpen(out var hIn, (uint)iIdx, proc, 0, CALLBACK_FUNCTION) != 0) { stats = "midiInOpen failed"; return false; }
            // If the output cannot open, the already opened input is closed before returning.
            if (midiOutOpen(out var hOut, (uint)oIdx, 0, 0, 0) != 0) { midiInClose(hIn); stats = "midiOutOpen failed"; return false; }
            midiInStart(hIn);
            received = 0;
            var lat = new List<double>();
            for (int i = 0; i < count; i++)
            {
                int before; lock (Gate) { before = received; }
                // note-on ch0 n=60 v=127
                long sent = System.Diagnostics.Stopwatch.GetTimestamp();
                // WinMM packs a short message low byte first: status 0x90, then note 0x3C, then
                // velocity 0x7F.
                midiOutShortMsg(hOut, 0x7F3C90u);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 200)
                {
                    // The tick difference is converted to milliseconds. For example, 5,000 ticks
                    // at a frequency of 10,000,000 gives 0.5 ms. Each note counts only once, on
                    // the first new arrival.
                    lock (Gate) { if (received > before) { lat.Add((arrival - sent) * 1000.0 / System.Diagnostics.Stopwatch.Frequency); break; } }
                    // Sleep(0) yields the thread without the roughly 1 ms granularity of a timed
                    // sleep, so the latency reading stays fine-grained.
                    Thread.Sleep(0);
                }
                // A short gap before the next note.
                Thread.Sleep(2);
            }
            midiInStop(hIn); midiInClose(hIn); midiOutClose(hOut);
            GC.KeepAlive(proc);
            // Sorting makes lat[Count/2] the median (the upper middle value for an even count, for
            // example index 50 of 100) and the last element the maximum.
            lat.Sort();
            stats = lat.Count == 0 ? "none received"
                : $"{lat.Count}/{count} received, median {lat[lat.Count / 2]:F3} ms, max {lat[^1]:F3} ms";
            // Succeeds only if every note arrived within its 200 ms wait.
            return lat.Count == count;
        }
    }
}
