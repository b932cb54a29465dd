// Stand-in for the Windows MIDI Services SDK (Windows.Devices.Midi2) and the Windows MIDI service
// behind it, which no registry here serves and which can't run on this machine. It plays this
// machine's one MIDI service, in process: its state is held process-wide. Only the members that
// the app uses are here.
using System.Runtime.InteropServices;

namespace Windows.Devices.Midi2
{
    public static class MidiApi
    {
        /// <summary>The service is this process, so it is always there.</summary>
        public static bool EnsureServiceAvailable() => true;
    }

    // Placeholders for the types that src/Windows/Devices/Midi2/WmsApis.cs names.
    public enum MidiCoreApiContract { }
    public enum MidiApiMode { }
    public struct MidiSystemTimerSettings { }

    /// <summary>Tells the winmm.dll stand-in which endpoints exist, so they show as MIDI devices.</summary>
    internal static class WinMmDevices
    {
        private static int _lastKey;

        /// <summary>An endpoint whose out reaches the in of <paramref name="target"/>.</summary>
        [DllImport("winmm.dll", EntryPoint = "wms_endpoint_add")]
        public static extern void Add(int key, [MarshalAs(UnmanagedType.LPWStr)] string name, int target);

        [DllImport("winmm.dll", EntryPoint = "wms_endpoint_remove")]
        public static extern void Remove(int key);

        public static int NewKey() => Interlocked.Increment(ref _lastKey);
    }
}

namespace ABI.Windows.Devices.Midi2
{
    public static class IMidiApiStatics { }
    public static class IMidiApiStatics2 { }
    public static class IMidiChannel { }
    public static class IMidiChannelStatics { }
    public static class IMidiClockStatics { }
}
