/*
 * Creates and removes Windows virtual MIDI ports through the Windows MIDI Services basic loopback
 * transport. Probe reports why ports cannot be made, Create returns the loopback's association id,
 * and Remove takes that id back as its handle.
 */
using Windows.Devices.Midi2;
using Windows.Devices.Midi2.Transports.BasicLoopback;

namespace MIDICoda.Core;

// Creates a Windows virtual MIDI port by asking Windows MIDI Services'
// loopback transport for one.
public sealed class WmsPortProvider : IPortProvider
{
    public string? Probe()
    {
        try
        {
            if (!MidiApi.EnsureServiceAvailable())
                return "The Windows MIDI service could not be started.";
            if (!MidiBasicLoopbackManager.IsTransportAvailable)
                return "The Windows MIDI Services loopback transport is not installed.";
            return null;
        }
        catch (Exception error)
        {
            return "Windows MIDI Services is not available (" + error.GetType().Name + ").";
        }
    }

    /// <summary>
    /// Failure is thrown as PortProviderException, using the service's message when it gives one.
    /// </summary>
    public Guid Create(string name)
    {
        var definition = new MidiBasicLoopbackEndpointDefinition
        {
            Name = name,
            Description = "Virtual port created by MIDICoda",
            UniqueId = "midicoda-" + Guid.NewGuid().ToString("N"),
        };
        var response = MidiBasicLoopbackManager.CreateTransientLoopback(
            new MidiBasicLoopbackCreationConfig(definition));
        if (!response.Success)
        {
            throw new PortProviderException(string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? "Windows MIDI Services refused to create the port."
                : response.ErrorMessage);
        }
        return response.CreatedLoopbackEntry.AssociationId;
    }

    /// <summary>
    /// Unlike Create, failure here is reported as false rather than thrown.
    /// </summary>
    public bool Remove(Guid handle)
    {
        var response = MidiBasicLoopbackManager.RemoveTransientLoopback(
            new MidiBasicLoopbackRemovalConfig(handle));
        return response.Success;
    }
}
