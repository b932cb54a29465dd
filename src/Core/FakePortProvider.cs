namespace MIDICoda.Core;

public sealed class PortProviderException : Exception
{
    public PortProviderException(string message) : base(message) { }
}

/// <summary>In-memory port provider: hands out new handles and creates no ports.</summary>
public sealed class FakePortProvider : IPortProvider
{
    public string? Probe() => null;
    public Guid Create(string name) => Guid.NewGuid();
    /// <summary>
    /// Reports success for any handle, even one never created.
    /// </summary>
    public bool Remove(Guid handle) => true;
}
