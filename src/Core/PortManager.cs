/*
 * Manages named ports created through a provider, held in an observable collection whose items
 * notify on status changes. Names are saved in the config, and while the master switch is on each
 * port is created. SetMaster, AddPort and RemovePort keep provider, collection and config in step.
 * After each create or destroy, the handles of live ports are written to live.json, so Start can
 * remove ports left by a crashed run before bringing ports up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MIDICoda.Core;

public sealed class PortInfo : INotifyPropertyChanged
{
    private PortStatus _status;
    private string? _error;

    public PortInfo(string name) { Name = name; }

    public string Name { get; }
    /// <summary>
    /// Comes from the provider on create and is reset to Guid.Empty by Destroy.
    /// </summary>
    public Guid Handle { get; internal set; }
    /// <summary>
    /// Also raises StatusText, because that text is derived from Status and Error.
    /// </summary>
    public PortStatus Status { get => _status; internal set { _status = value; Raise(nameof(Status)); Raise(nameof(StatusText)); } }
    public string? Error { get => _error; internal set { _error = value; Raise(nameof(Error)); Raise(nameof(StatusText)); } }

    public string StatusText => Status switch
    {
        PortStatus.Live   => "live",
        PortStatus.Failed => Error ?? "failed",
        _                 => "off",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string p) => PropertyChanged?.Invoke(this, new(p));
}

public sealed class PortManager
{
    public const int MaxNameLength = 31;

    private readonly Config _config;
    private readonly IPortProvider _provider;
    private readonly string _configPath;
    private readonly string _livePath;

    /// <summary>
    /// Filled in config order, one PortInfo per saved name.
    /// </summary>
    public ObservableCollection<PortInfo> Ports { get; } = new();

    public PortManager(Config config, IPortProvider provider, string? configPath = null, string? livePath = null)
    {
        _config = config;
        _provider = provider;
        _configPath = configPath;
        _livePath = livePath ?? Path.Combine(Config.Folder, "live.json");
        foreach (var n in config.Ports) Ports.Add(new PortInfo(n));
    }

    public bool MasterOn => _config.MasterOn;
    public string? Problem { get; private set; }
    public int LiveCount => Ports.Count(p => p.Status == PortStatus.Live);
    public bool HasFailures => Ports.Any(p => p.Status == PortStatus.Failed);

    public event Action? Changed;

    /// <summary>Remove anything left live by a previous run that crashed, then bring the
    /// ports up.</summary>
    public void Start()
    {
        RemoveStragglers();
        // With the switch off, stragglers are still cleared but nothing is created.
        if (_config.MasterOn) BringUp();
        Changed?.Invoke();
    }

    public void SetMaster(bool on)
    {
        // Setting the current value saves nothing and raises no Changed.
        if (on == _config.MasterOn) return;
        _config.MasterOn = on;
        Save();
        if (on) BringUp(); else TakeDown();
        Changed?.Invoke();
    }

    public string? AddPort(string rawName)
    {
        var name = (rawName ?? "").Trim();
        if (name.Length == 0) return "Give the port a name.";
        // Checked after trimming, so "  Synth  " is measured as "Synth".
        if (name.Length > MaxNameLength) return $"Names are limited to {MaxNameLength} characters.";
        if (name.Any(char.IsControl)) return "Names cannot contain control characters.";
        // Case is ignored, so "Synth" and "synth" collide, while RemovePort matches the exact
        // name.
        if (Ports.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "A port with that name already exists.";
        var info = new PortInfo(name);
        Ports.Add(info);
        _config.Ports.Add(name);
        Save();
        if (_config.MasterOn) Create(info);
        Changed?.Invoke();
        return null;
    }

    public void RemovePort(string name)
    {
        var p = Ports.FirstOrDefault(x => x.Name == name);
        if (p == null) return;
        // Only live ports need releasing; failed or off ones are just dropped.
        if (p.Status == PortStatus.Live) Destroy(p);
        Ports.Remove(p);
        _config.Ports.Remove(name);
        Save();
        Changed?.Invoke();
    }

    /// <summary>Release everything. Runs on the way out.</summary>
    public void Shutdown()
    {
        TakeDown();
        Changed?.Invoke();
    }

    private void BringUp()
    {
        Problem = _provider.Probe();
        foreach (var p in Ports)
        {
            // A failed probe marks every port Failed with the probe's message, and none are
            // created.
            if (Problem != null) { p.Status = PortStatus.Failed; p.Error = Problem; continue; }
            Create(p);
        }
        // A port that failed to create is its own problem and does not stop the others.
    }

    private void TakeDown()
    {
        foreach (var p in Ports.Where(p => p.Status == PortStatus.Live).ToList()) Destroy(p);
        // Failed ports are reset to Off as well.
        foreach (var p in Ports) { p.Status = PortStatus.Off; p.Error = null; }
        Problem = null;
    }

    private void Create(PortInfo p)
    {
        try
        {
            // If this throws, the port is marked Failed with the exception's message and no live
            // file is written.
            p.Handle = _provider.Create(p.Name);
            p.Status = PortStatus.Live;
            p.Error = null;
            WriteLive();
        }
        catch (Exception ex) { p.Status = PortStatus.Failed; p.Error = ex.Message; }
    }

    private void Destroy(PortInfo p)
    {
        // Provider errors are ignored, so the port counts as Off regardless.
        try { _provider.Remove(p.Handle); } catch (Exception) { }
        p.Handle = Guid.Empty;
        p.Status = PortStatus.Off;
        WriteLive();
    }

    // ---- crash safety ----
    private void WriteLive()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_livePath)!);
            var ids = Ports.Where(p => p.Status == PortStatus.Live).Select(p => p.Handle).ToList();
            File.WriteAllText(_livePath, JsonSerializer.Serialize(ids));
        }
        catch (Exception) { /* best effort */ }
    }

    private void RemoveStragglers()
    {
        try
        {
            if (!File.Exists(_livePath)) return;
            var ids = JsonSerializer.Deserialize<List<Guid>>(File.ReadAllText(_livePath)) ?? new();
            // Handles are removed only if the provider probes without a problem; the file is
            // deleted either way.
            if (ids.Count > 0 && _provider.Probe() == null)
                foreach (var id in ids) { try { _provider.Remove(id); } catch (Exception) { } }
            File.Delete(_livePath);
        }
        catch (Exception) { }
    }

    private void Save() { try { _config.Save(_configPath); } catch (Exception) { } }
}
