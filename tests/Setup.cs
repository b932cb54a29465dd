using System.Runtime.CompilerServices;

// The stand-in MIDI service is process-wide, so the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIDICoda.Tests;

internal static class Setup
{
    /// <summary>Config.Folder, and with it config.json, the live files and the log, is this run's own.</summary>
    [ModuleInitializer]
    internal static void IsolateAppFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("midicoda-tests-").FullName);

    internal static bool Until(Func<bool> condition, int ms = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > ms) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
