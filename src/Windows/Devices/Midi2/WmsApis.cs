/*
 * Declares the static and instance interfaces through which C# code reaches the
 * Windows.Devices.Midi2 runtime API: service startup and API mode, channel values and labels, and
 * clock timestamp conversion and timer control. Each interface is internal and carries attributes
 * linking it to its runtime namespace, its interface Guid, the ABI helper type that marshals its
 * calls, and the core API contract it belongs to.
 */
using System;
using System.Runtime.CompilerServices;

using WinRT;

namespace Windows.Devices.Midi2
{
    [WinRT.WindowsRuntimeType("Windows.Devices.Midi2")]
    [global::System.Runtime.InteropServices.Guid("8087B303-0519-C0DE-31D1-EE0010000000")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiApiStatics))]
    [Windows.Foundation.Metadata.ContractVersion(typeof(global::Windows.Devices.Midi2.MidiCoreApiContract), 65536u)]
    internal interface IMidiApiStatics
    {
        /// <summary>
        /// Backs MidiApi.EnsureServiceAvailable, which both Probe methods call before any transport
        /// check.
        /// </summary>
        bool EnsureServiceAvailable();

        MidiApiMode GetCurrentlySelectedApiMode();
    }

    [WinRT.WindowsRuntimeType("Windows.Devices.Midi2")]
    [global::System.Runtime.InteropServices.Guid("8087B303-0519-C0DE-31D1-EE0010000002")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiApiStatics2))]
    [Windows.Foundation.Metadata.ContractVersion(typeof(MidiCoreApiContract), 65536u)]
    internal interface IMidiApiStatics2
    {
        bool IsSystemProvided();
    }

    [WinRT.WindowsRuntimeType("Windows.Devices.Midi2")]
    [global::System.Runtime.InteropServices.Guid("8087B303-0519-C0DE-31D1-DD0010001000")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiChannel))]
    [Windows.Foundation.Metadata.ContractVersion(typeof(MidiCoreApiContract), 65536u)]
    internal interface IMidiChannel
    {
        byte DisplayValue { get; }

        /// <summary>
        /// Index is settable while DisplayValue is read-only.
        /// </summary>
        byte Index { get; set; }
    }

    [WinRT.WindowsRuntimeType("Windows.Devices.Midi2")]
    [global::System.Runtime.InteropServices.Guid("8087B303-0519-C0DE-31D1-EE0010001000")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiChannelStatics))]
    [Windows.Foundation.Metadata.ContractVersion(typeof(MidiCoreApiContract), 65536u)]
    internal interface IMidiChannelStatics
    {
        /// <summary>
        /// Checks a channel index without building a channel.
        /// </summary>
        bool IsValidIndex(byte index);

        /// <summary>
        /// Label strings, in long and short forms, singular and plural.
        /// </summary>
        string LongLabel { get; }
        string LongLabelPlural { get; }
        string ShortLabel { get; }
        string ShortLabelPlural { get; }
    }

    [WinRT.WindowsRuntimeType("Windows.Devices.Midi2")]
    [global::System.Runtime.InteropServices.Guid("8087B303-0519-C0DE-31D1-EE0010004000")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiClockStatics))]
    [Windows.Foundation.Metadata.ContractVersion(typeof(MidiCoreApiContract), 65536u)]
    internal interface IMidiClockStatics
    {
        /// <summary>
        /// Each converter takes a raw timestamp in ticks and returns a double in the named unit.
        /// </summary>
        double ConvertTimestampTicksToNanoseconds(ulong timestampValue);

        double ConvertTimestampTicksToMicroseconds(ulong timestampValue);

        double ConvertTimestampTicksToMilliseconds(ulong timestampValue);

        double ConvertTimestampTicksToSeconds(ulong timestampValue);

        /// <summary>
        /// Offsets are signed, so a negative value moves a timestamp earlier.
        /// </summary>
        ulong OffsetTimestampByTicks(ulong timestampValue, long offsetTicks);

        ulong OffsetTimestampByMicroseconds(ulong timestampValue, long offsetMicroseconds);

        ulong OffsetTimestampByMilliseconds(ulong timestampValue, long offsetMilliseconds);

        ulong OffsetTimestampBySeconds(ulong timestampValue, long offsetSeconds);

        MidiSystemTimerSettings GetCurrentSystemTimerInfo();

        /// <summary>
        /// The begin and end calls each report success as a bool.
        /// </summary>
        bool BeginLowLatencySystemTimerPeriod();

        bool EndLowLatencySystemTimerPeriod();

        /// <summary>
        /// The current timestamp, in the same ticks the converters take.
        /// </summary>
        ulong Now { get; }

        ulong TimestampConstantMessageQueueMaximumFutureTicks { get; }

        ulong TimestampConstantSendImmediately { get; }

        ulong TimestampFrequency { get; }
    }
}
