using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIDICoda.Core;

/// <summary>What a relaunch reads: the master switch, the port names and the saved peers.</summary>
public sealed class Config
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The app's own folder: config.json, the live files and the log.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIDICoda");
    public static string DefaultPath => Path.Combine(Folder, "config.json");

    public bool MasterOn { get; set; } = true;
    public List<string> Ports { get; set; } = new() { "MIDICoda 1" };
    public List<PeerConfig> Peers { get; set; } = new();

    /// <summary>A new Config when there is no file yet.</summary>
    public static Config Load()
        => File.Exists(DefaultPath) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(DefaultPath)) ?? new() : new();

    /// <summary>Writes to <paramref name="path"/>, or to DefaultPath when it is null.</summary>
    public void Save(string? path)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Indented));
    }
}

/// <summary>A network peer the user keeps: found by discovery, or added by address.</summary>
public sealed class PeerConfig
{
    public string Name { get; set; } = "";
    public string? DeviceId { get; set; }
    public string? ProductInstanceId { get; set; }
    /// <summary>Null for a peer found by discovery.</summary>
    public string? Address { get; set; }
    public ushort Port { get; set; }
    public bool Enabled { get; set; }
    public string? EndpointName { get; set; }

    /// <summary>Address:Port for a peer added by address, else DeviceId, else ProductInstanceId, else Name.</summary>
    [JsonIgnore]
    public string Key => Address != null ? Address + ":" + Port : DeviceId ?? ProductInstanceId ?? Name;
}
