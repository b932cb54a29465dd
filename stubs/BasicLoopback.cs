// Stand-in for Windows MIDI Services' basic loopback transport (see Midi2.cs): each transient
// loopback is one endpoint of the definition's name whose out loops back to its own in.
namespace Windows.Devices.Midi2.Transports.BasicLoopback;

public sealed class MidiBasicLoopbackEndpointDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string UniqueId { get; set; } = "";
}

public sealed class MidiBasicLoopbackCreationConfig(MidiBasicLoopbackEndpointDefinition definition)
{
    internal MidiBasicLoopbackEndpointDefinition Definition { get; } = definition;
}

public sealed class MidiBasicLoopbackRemovalConfig(Guid associationId)
{
    internal Guid AssociationId { get; } = associationId;
}

public sealed record MidiBasicLoopbackEntry(Guid AssociationId);

public sealed record MidiBasicLoopbackCreationResult(bool Success, string ErrorMessage, MidiBasicLoopbackEntry CreatedLoopbackEntry);

public sealed record MidiBasicLoopbackRemovalResult(bool Success);

public static class MidiBasicLoopbackManager
{
    private static readonly Dictionary<Guid, int> Endpoints = new();

    public static bool IsTransportAvailable => true;

    public static MidiBasicLoopbackCreationResult CreateTransientLoopback(MidiBasicLoopbackCreationConfig config)
    {
        var entry = new MidiBasicLoopbackEntry(Guid.NewGuid());
        int key = WinMmDevices.NewKey();
        lock (Endpoints) Endpoints[entry.AssociationId] = key;
        WinMmDevices.Add(key, config.Definition.Name, key);
        return new MidiBasicLoopbackCreationResult(true, "", entry);
    }

    /// <summary>Success is false for a handle that names no loopback.</summary>
    public static MidiBasicLoopbackRemovalResult RemoveTransientLoopback(MidiBasicLoopbackRemovalConfig config)
    {
        int key;
        lock (Endpoints)
            if (!Endpoints.Remove(config.AssociationId, out key)) return new MidiBasicLoopbackRemovalResult(false);
        WinMmDevices.Remove(key);
        return new MidiBasicLoopbackRemovalResult(true);
    }
}
