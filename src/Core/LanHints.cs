using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MIDICoda.Core;

/// <summary>
/// Finds the other hosts on this network without waiting for a discovery event.
///
/// Discovery is the right way to find a MIDI peer, but it can be slow to report anything.
/// A scan the user can run on demand gives them something to do while they wait, and it
/// keeps working when discovery does not.
///
/// Read-only. It never sends a packet: the ARP cache is filled by the OS as a side effect of
/// the traffic it already has, so listing it disturbs nothing.
/// </summary>
public static class LanHints
{
    [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable")]
    private static extern int GetIpNetTable(IntPtr table, ref int size, bool order);

    /// <summary>
    /// The part of this machine's address that is shared with its neighbours, with the trailing
    /// dot, for finding peers by address when discovery has stopped finding them. Null when
    /// there is no address to match on.
    /// </summary>
    public static string? Prefix()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                var ip = nic.GetIPProperties();
                if (!ip.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                               && !g.Address.Equals(IPAddress.Any))) continue;

                foreach (var u in ip.UnicastAddresses)
                {
                    if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (u.IPv4Mask == null) continue;
                    var a = u.Address.GetAddressBytes();
                    var masked = u.IPv4Mask.GetAddressBytes().TakeWhile(b => b == 255).Count();
                    // Masks under two whole octets and /32 give no prefix. The first interface
                    // that passes wins.
                    if (masked < 2 || masked > 3) continue;
                    return string.Join(".", a.Take(masked)) + ".";
                }
            }
        }
        catch (Exception ex) { Log.Error("lan prefix", ex); }
        return null;
    }

    /// <summary>
    /// Addresses on this machine's local network, for matching against MIDI peers when
    /// discovery has already stopped resolving their names.
    /// </summary>
    public static List<string> Neighbours(string? prefix)
    {
        var found = new List<string>();
        if (prefix == null) return found;

        try
        {
            // Own addresses, so this machine is never listed as its own neighbour.
            var mine = new HashSet<string>(NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address.ToString()));

            var size = 0;
            // Called with no buffer to learn the size needed. If the table grows before the second
            // call, that call fails and the list stays empty.
            GetIpNetTable(IntPtr.Zero, ref size, false);
            if (size <= 0) return found;

            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetIpNetTable(buf, ref size, false) != 0) return found;
                var rows = Marshal.ReadInt32(buf);

                for (var i = 0; i < rows; i++)
                {
                    // Rows are 24 bytes after a 4-byte count. The IPv4 address is at offset 16 and
                    // the entry type at 20.
                    var row = buf + 4 + i * 24;
                    var addr = (uint)Marshal.ReadInt32(row, 16);
                    var type = Marshal.ReadInt32(row, 20);

                    // 3 is dynamic, 4 static. Everything else is not a device we could talk to.
                    if (type != 3 && type != 4) continue;

                    var s = new IPAddress(addr).ToString();
                    if (!s.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    if (mine.Contains(s)) continue;

                    // Broadcast and network addresses are not hosts.
                    var last = new IPAddress(addr).GetAddressBytes()[3];
                    if (last == 255 || last == 0) continue;

                    // The same address can appear once per interface.
                    if (!found.Contains(s)) found.Add(s);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex) { Log.Error("lan neighbours", ex); }

        return found.OrderBy(s => Version.Parse(s)).ToList();
    }
}
