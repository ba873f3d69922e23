using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TorneVex;

/// <summary>
/// This computer's IPv4 networks, their host addresses and broadcast addresses.
/// </summary>
internal static class LocalNetworks
{
    /// <summary>
    /// Every IPv4 address with its mask on an interface that is up and not loopback.
    /// </summary>
    internal static IEnumerable<(IPAddress Address, IPAddress Mask)> Interfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && a.IPv4Mask != null)
            .Select(a => (a.Address, a.IPv4Mask));

    /// <summary>
    /// The subnet's host addresses in order, without the network and broadcast addresses:
    /// 192.168.1.7/255.255.255.252 gives 192.168.1.5 and 192.168.1.6. A /31 or /32 has none.
    /// </summary>
    internal static IEnumerable<string> Hosts(IPAddress address, IPAddress mask)
    {
        uint network = Number(address) & Number(mask);
        uint broadcast = network | ~Number(mask);
        for (long host = (long)network + 1; host < broadcast; host++)
            yield return Address((uint)host).ToString();
    }

    /// <summary>
    /// 192.168.1.7/255.255.255.0 gives "192.168.1.255".
    /// </summary>
    internal static string Broadcast(IPAddress address, IPAddress mask) =>
        Address(Number(address) | ~Number(mask)).ToString();

    private static uint Number(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    private static IPAddress Address(uint number)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, number);
        return new IPAddress(bytes);
    }
}
