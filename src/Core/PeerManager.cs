/*
 * Keeps one list of entries that merges saved peer configs with hosts reported by the transport's
 * discovery event, and connects the enabled ones. Sync brings a session up or down to match the
 * master switch. Bringing it up means a probe, discovery, a 2-second poll timer and the first
 * connects. OnHosts attaches hosts to entries, and the timer's Tick copies polled client status
 * and retries idle enabled peers. Both lead into ConnectAsync, whose Busy and ClientId checks let
 * only one connect run per entry. Client ids in use are written to a file so that Start can
 * disconnect ids left behind by a crashed run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MIDICoda.Core;

/// <summary>Keeps a set of managed peers connected over a transport.</summary>
public sealed class PeerManager : IDisposable
{
    /// <summary>What the peer list shows about one peer.</summary>
    private sealed class Entry
    {
        public PeerConfig? Config;            // null for a nearby peer not yet saved
        public NearbyHost? Host;              // set while the peer is on the network
        /// <summary>
        /// SetEnabled, Remove and AddByAddress find entries by this key, and SetEnabled switches it
        /// to the config key when a nearby peer is first saved.
        /// </summary>
        public string  Key = "";              // config key, or the discovered one
        public string  Name = "";
        /// <summary>
        /// Guid.Empty means the entry has no transport client; a non-empty id is what Tick polls,
        /// DisconnectAsync releases and WriteLive records.
        /// </summary>
        public Guid    ClientId = Guid.Empty;
        public PeerState   State = PeerState.Off;
        public double? LatencyMs;
        public uint    Retransmits;
        public string? Error;
        public bool    Busy;                  // a connect or disconnect is in flight
        /// <summary>
        /// Earliest time Tick may retry. ConnectAsync sets it 10 seconds ahead after a failure, and
        /// SetEnabled resets it so turning a peer on retries at once.
        /// </summary>
        public DateTime NextRetry = DateTime.MinValue;
    }

    private readonly Config            _config;
    private readonly INetworkTransport _net;
    private readonly string            _configPath;
    private readonly string            _livePath;
    /// <summary>
    /// Guards _entries, the Entry fields, _up and _problem.
    /// </summary>
    private readonly object            _gate = new();
    private readonly List<Entry>       _entries = new();
    private Timer?         _timer;
    /// <summary>
    /// Set by a successful Up and cleared by Down; OnHosts, Tick and ConnectAsync do nothing while
    /// it is false.
    /// </summary>
    private bool           _up;
    private string?        _problem;

    public PeerManager(Config config, INetworkTransport net, string? configPath = null, string? livePath = null)
    {
        // Each saved peer starts as an Off entry keyed by its config key; the live file defaults
        // to live-peers.json in the config folder.
        _config = config; _net = net; _configPath = configPath; _livePath = livePath ?? Path.Combine(Config.Folder, "live-peers.json");
        foreach (var p in config.Peers)
            _entries.Add(new Entry { Key = p.Key, Name = p.Name, Config = p });
        _net.HostsChanged += OnHosts;
    }

    public event Action? Changed;
    public string? Problem { get { lock (_gate) return _problem; } }
    public int ConnectedCount { get { lock (_gate) return _entries.Count(e => e.State == PeerState.Connected); } }
    /// <summary>
    /// Only enabled peers count, so a peer that failed and was then turned off is not reported.
    /// </summary>
    public bool HasProblems { get { lock (_gate) return _entries.Any(e => e.Config?.Enabled == true && e.State == PeerState.Failed); } }

    /// <summary>
    /// Clears ids from a crashed run before Sync can start a session that writes its own live file.
    /// </summary>
    public void Start() { RemoveStragglers(); Sync(); }

    /// <summary>Bring the session up or down to match the config.</summary>
    public void Sync()
    {
        // Only a change of switch acts; calling Sync again with the same value just raises
        // Changed.
        bool on = _config.MasterOn;
        if (on && !_up) Up();
        else if (!on && _up) Down();
        Raise();
    }

    private void Up()
    {
        lock (_gate)
        {
            // Null means the transport is usable. Any message is kept as Problem and the session
            // stays down, so a later Sync tries again.
            _problem = _net.Probe();
            if (_problem != null) return;
            _up = true;
            foreach (var e in _entries) e.State = e.Config?.Enabled == true ? PeerState.Waiting : PeerState.Off;
        }
        _net.StartDiscovery();
        // First tick after 1.5 s, then one every 2 s.
        _timer = new Timer(_ => Tick(), null, 1500, 2000);
        // Only peers with a fixed address are connected here; discovered peers are connected from
        // OnHosts when their host appears, and Tick retries the rest.
        foreach (var e in Entries())
            if (e.Config?.Enabled == true && e.Config.Address != null) _ = ConnectAsync(e);
    }

    private void Down()
    {
        // The timer stops first so Tick starts no new connects during teardown.
        _timer?.Dispose(); _timer = null;
        _net.StopDiscovery();
        List<Entry> linked;
        // Entries with a client are copied under the lock, and the disconnects are awaited after
        // it is released.
        lock (_gate) { _up = false; _problem = null; linked = _entries.Where(e => e.ClientId != Guid.Empty).ToList(); }
        foreach (var e in linked) DisconnectAsync(e).GetAwaiter().GetResult();
        lock (_gate)
        {
            // Unsaved nearby rows are dropped; saved ones stay, reset to Off.
            _entries.RemoveAll(e => e.Config == null);
            foreach (var e in _entries) { e.Host = null; e.State = PeerState.Off; e.LatencyMs = null; e.Error = null; }
        }
    }

    /// <summary>End the session, for the app closing.</summary>
    public void Shutdown()
    {
        if (_up) Down();
        Raise();
    }

    /// <summary>
    /// Unlike Shutdown, this does not disconnect clients.
    /// </summary>
    public void Dispose() { _timer?.Dispose(); _net.HostsChanged -= OnHosts; if (_up) _net.StopDiscovery(); }

    // ---- what the list shows ----

    /// <summary>The list shown on screen: saved peers first, then what is nearby.</summary>
    public IReadOnlyList<PeerRow> Snapshot()
    {
        // Saved before unsaved, then by name ignoring case: saved "beta", saved "Alpha" and nearby
        // "Aardvark" list as Alpha, beta, Aardvark.
        lock (_gate)
            return _entries.OrderBy(e => e.Config == null ? 1 : 0).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => new PeerRow(e.Key, e.Name, e.State, e.Config?.Enabled == true, e.Config != null, Meta(e))).ToList();
    }

    public void SetEnabled(string key, bool on)
    {
        Entry? e;
        lock (_gate)
        {
            e = _entries.FirstOrDefault(x => x.Key == key);
            if (e == null) return;
            // The new config takes its ids from the discovered host, which is how OnHosts
            // recognises the device later.
            if (on && e.Config == null)
            {
                // A nearby peer being turned on for the first time: add it to the saved list.
                e.Config = new PeerConfig { Name = e.Name, DeviceId = e.Host?.DeviceId, ProductInstanceId = e.Host?.ProductInstanceId };
                e.Key = e.Config.Key;
                _config.Peers.Add(e.Config);
            }
            // Turning off an unsaved row changes no config but still goes through the disconnect
            // below.
            if (e.Config != null) e.Config.Enabled = on;
        }
        Save();
        if (on)
        {
            e.NextRetry = DateTime.MinValue;
            // While the session is down only the flag is saved; Up or OnHosts connects the peer
            // later.
            if (_up) _ = ConnectAsync(e);
        }
        else
            DisconnectAsync(e).ContinueWith(_ => { lock (_gate) { e.State = e.Host != null ? PeerState.Nearby : PeerState.Off; e.Error = null; e.LatencyMs = null; } Raise(); });
        Raise();
    }

    /// <summary>Forget a peer entirely.</summary>
    public void Remove(string key)
    {
        Entry? e;
        lock (_gate) e = _entries.FirstOrDefault(x => x.Key == key);
        if (e == null) return;
        // Waits for the disconnect before the config is dropped.
        DisconnectAsync(e).GetAwaiter().GetResult();
        lock (_gate)
        {
            if (e.Config != null) _config.Peers.Remove(e.Config);
            e.Config = null;
            // A peer still visible on the network stays as an unsaved Nearby row.
            if (e.Host == null) _entries.Remove(e); else e.State = PeerState.Nearby;
        }
        Save(); Raise();
    }

    /// <summary>The saved addresses, as host:port, for the UI to restore its list.</summary>
    public List<string> SavedAddresses()
    {
        lock (_gate)
            return _config.Peers.Where(p => p.Address != null).Select(p => p.Address + ":" + p.Port).Distinct().ToList();
    }

    /// <summary>Add and connect to a peer by address, for a device that discovery cannot
    /// see. Returns an error message, or null on success.</summary>
    public string? AddByAddress(string text)
    {
        text = (text ?? "").Trim();
        // Splitting on the last colon gives "host:5506" a host of "host". ":5506" and "host:" are
        // rejected because the colon is first or last.
        int colon = text.LastIndexOf(':');
        if (text.Length == 0 || colon <= 0 || colon == text.Length - 1)
            return "Use host:port, for example 192.168.1.20:5506.";
        string host = text[..colon].Trim();
        // Parsing as ushort limits the port to 0–65535, so "70000" fails, and 0 is rejected
        // separately.
        if (!ushort.TryParse(text[(colon + 1)..], out var port) || port == 0)
            return "The port must be a number from 1 to 65535.";
        if (host.Any(char.IsWhiteSpace)) return "The address cannot contain spaces.";
        var cfg = new PeerConfig { Name = host, Address = host, Port = port, Enabled = true };
        lock (_gate)
        {
            // Duplicates are found by the config's Key, the same key the entry is stored under.
            if (_entries.Any(e => e.Key == cfg.Key)) return "That address is already in the list.";
            _config.Peers.Add(cfg);
            _entries.Add(new Entry { Key = cfg.Key, Name = cfg.Name, Config = cfg, State = _up ? PeerState.Waiting : PeerState.Off });
        }
        Save();
        // The entry is looked up again from a copy, since the lock has been released.
        if (_up) _ = ConnectAsync(Entries().First(x => x.Key == cfg.Key));
        Raise();
        return null;
    }

    // ---- discovery ----

    private void OnHosts(IReadOnlyList<NearbyHost> hosts)
    {
        var toConnect = new List<Entry>();
        lock (_gate)
        {
            if (!_up) return;
            // Each event carries the full host list, so a host missing from it leaves its entry
            // without one.
            foreach (var e in _entries) e.Host = null;
            foreach (var h in hosts)
            {
                // A saved entry matches if its device id or product instance id equals the host's.
                // A config with no ids and no address matches by name instead.
                Entry? e = _entries.FirstOrDefault(x => x.Config != null &&
                    ((h.DeviceId != null && x.Config.DeviceId == h.DeviceId) ||
                     (h.ProductInstanceId != null && x.Config.ProductInstanceId == h.ProductInstanceId) ||
                     (x.Config.DeviceId == null && x.Config.ProductInstanceId == null && x.Config.Address == null && x.Config.Name == h.Name)));
                // Otherwise an unsaved row with the host's key is reused, and only failing that is
                // a new Nearby row added.
                e ??= _entries.FirstOrDefault(x => x.Config == null && x.Key == h.Key);
                if (e == null)
                {
                    e = new Entry { Key = h.Key, Name = h.Name, State = PeerState.Nearby };
                    _entries.Add(e);
                }
                e.Host = h;
                e.Name = h.Name;
                // These connects are started after the lock is released.
                if (e.Config?.Enabled == true && e.ClientId == Guid.Empty && !e.Busy) toConnect.Add(e);
            }
            // Unsaved rows whose host has gone are dropped, unless they still hold a client.
            _entries.RemoveAll(e => e.Config == null && e.Host == null && e.ClientId == Guid.Empty);
        }
        foreach (var e in toConnect) _ = ConnectAsync(e);
        Raise();
    }

    private void Tick()
    {
        // Runs on a timer thread, so any exception is logged rather than thrown.
        if (!_up) return;
        try
        {
            var statuses = _net.Poll().ToDictionary(s => s.Id);
            var retry = new List<Entry>();
            bool changed = false;
            lock (_gate)
            {
                foreach (var e in _entries)
                {
                    // Busy entries are skipped so a poll does not overwrite a connect or
                    // disconnect in flight.
                    if (e.ClientId != Guid.Empty && !e.Busy)
                    {
                        if (statuses.TryGetValue(e.ClientId, out var s))
                        {
                            if (e.State != s.State || e.Error != s.Error || e.Retransmits != s.Retransmits || !Same(e.LatencyMs, s.LatencyMs)) changed = true;
                            e.State = s.State; e.LatencyMs = s.LatencyMs; e.Retransmits = s.Retransmits; e.Error = s.Error;
                        }
                        else
                        {
                            // The client is no longer reported by the transport.
                            e.ClientId = Guid.Empty; e.State = PeerState.Waiting; changed = true;
                        }
                    }

                    // A retry needs either a discovered host or a fixed address, plus an elapsed
                    // NextRetry; ConnectAsync checks the rest again under the lock.
                    if (e.Config?.Enabled == true && !e.Busy && e.ClientId == Guid.Empty
                        && (e.Host != null || e.Config.Address != null) && DateTime.UtcNow >= e.NextRetry)
                        retry.Add(e);
                }
            }
            foreach (var e in retry) _ = ConnectAsync(e);
            // Changed is raised only when something differed, so idle polls every 2 s do not
            // refresh the list.
            if (changed) Raise();
        }
        catch (Exception ex) { Log.Error("peer poll", ex); }
    }

    /// <summary>
    /// Both null, or both set and within 0.05 ms: 12.31 and 12.34 count as the same, so small
    /// jitter does not raise Changed.
    /// </summary>
    private static bool Same(double? a, double? b) => (a == null) == (b == null) && (a == null || Math.Abs(a.Value - b!.Value) < 0.05);

    private async Task ConnectAsync(Entry e)
    {
        PeerSpec spec;
        lock (_gate)
        {
            // The checks and setting Busy happen under one lock, so of several callers racing for
            // an entry only the first starts a connect.
            if (e.Busy || e.ClientId != Guid.Empty || !_up || e.Config?.Enabled != true) return;
            e.Busy = true; e.State = PeerState.Connecting; e.Error = null;
            var c = e.Config; var h = e.Host;
            // Ids from the saved config take precedence over the discovered host's.
            spec = new PeerSpec(e.Name, c.DeviceId ?? h?.DeviceId, c.ProductInstanceId ?? h?.ProductInstanceId,
                c.Address, c.Port, c.EndpointName);
        }
        Raise();

        var (id, error) = await _net.ConnectAsync(spec).ConfigureAwait(false);
        lock (_gate)
        {
            e.Busy = false;
            // Session and enabled flag are checked again because either may have changed while the
            // connect was awaited.
            if (error == null && _up && e.Config?.Enabled == true) { e.ClientId = id; WriteLive(); }
            else
            {
                if (error == null) { _net.DisconnectAsync(id); error = "cancelled"; }   // it connected after being turned off
                // A peer turned off, or a session ended, meanwhile keeps the row its off path set.
                if (_up && e.Config?.Enabled == true) { e.State = PeerState.Failed; e.Error = error; }
                // After any failure or cancellation, Tick waits 10 seconds before retrying.
                e.NextRetry = DateTime.UtcNow.AddSeconds(10);
            }
        }
        Raise();
    }

    private async Task DisconnectAsync(Entry e)
    {
        Guid id;
        // Clearing the id first stops Tick from polling it, and a second call finds Guid.Empty and
        // skips the transport.
        lock (_gate) { id = e.ClientId; e.ClientId = Guid.Empty; }
        if (id != Guid.Empty)
        {
            // Transport errors are swallowed; the entry counts as disconnected regardless.
            try { await _net.DisconnectAsync(id).ConfigureAwait(false); } catch (Exception) { }
        }
        lock (_gate) WriteLive();
    }

    private List<Entry> Entries() { lock (_gate) return _entries.ToList(); }

    /// <summary>
    /// A connected peer at 12.34 ms with 3 retransmits shows "12.3 ms · 3 resent".
    /// </summary>
    private static string Meta(Entry e) => e.State switch
    {
        PeerState.Connected  => (e.LatencyMs != null ? e.LatencyMs.Value.ToString("0.0") + " ms" : "connected")
                                + (e.Retransmits > 0 ? " · " + e.Retransmits + " resent" : ""),
        PeerState.Connecting => "connecting",
        PeerState.Waiting    => "waiting for device",
        PeerState.Failed     => e.Error ?? "failed",
        PeerState.Nearby     => "nearby",
        _                    => "off",
    };

    private void Raise()
    {
        // A throwing handler is logged so it does not stop the caller, for example Tick.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.Error("peers changed handler", ex); }
    }
    private void Save() { try { _config.Save(_configPath); } catch (Exception) { } }

    // ---- crash safety ----
    private void WriteLive()
    {
        // Both callers hold _gate. The whole file is rewritten with every current client id, and
        // an empty list is written when none remain.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_livePath)!);
            var ids = _entries.Where(e => e.ClientId != Guid.Empty).Select(e => e.ClientId).ToList();
            File.WriteAllText(_livePath, JsonSerializer.Serialize(ids));
        }
        catch (Exception) { }
    }

    private void RemoveStragglers()
    {
        try
        {
            if (!File.Exists(_livePath)) return;
            var ids = JsonSerializer.Deserialize<List<Guid>>(File.ReadAllText(_livePath)) ?? new();
            // Ids are disconnected only if the transport probes without a problem. The file is
            // deleted either way, so old ids are tried at most once.
            if (ids.Count > 0 && _net.Probe() == null)
                foreach (var id in ids) { try { _net.DisconnectAsync(id).GetAwaiter().GetResult(); } catch (Exception) { } }
            File.Delete(_livePath);
        }
        catch (Exception) { }
    }
}
