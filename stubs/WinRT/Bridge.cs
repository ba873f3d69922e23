// Stand-in for the PC's Bluetooth LE radio link: a line-protocol client of the Bluetooth bridge at
// TORNEVEX_BLUETOOTH (host:port); not the real radio.
// The line protocol (one request line, one reply line unless noted):
//   STATE -> "STATE ON" | "STATE OFF";  POWER ON -> "OK"
//   SCAN -> "ADV <address, 12 hex> <rssi> <hex of the 0x21 service-data section>" lines, then "END"
//   CONNECT <address> -> "OK" | "ERR <text>"; the connection is then the GATT session:
//   MTU -> "MTU <n>";  SERVICE <guid> / CHAR <guid> -> "OK" | "ERR <text>"
//   WRITE <hex> -> "OK" (write with response);  READ -> "DATA <hex>" (the characteristic value)
using System.Net.Sockets;
using System.Text;

namespace Windows.Devices.Bluetooth;

/// <summary>One TCP connection to the bridge: UTF-8 lines ending "\n", one reply line per request.</summary>
internal sealed class BluetoothBridge : IDisposable
{
    readonly TcpClient client;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    /// <summary>host:port of the bridge, or null when this PC has no Bluetooth adapter.</summary>
    internal static string? Address => Environment.GetEnvironmentVariable("TORNEVEX_BLUETOOTH");

    BluetoothBridge(string address)
    {
        int colon = address.LastIndexOf(':');
        client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
        var encoding = new UTF8Encoding(false);
        reader = new StreamReader(client.GetStream(), encoding);
        writer = new StreamWriter(client.GetStream(), encoding) { NewLine = "\n", AutoFlush = true };
    }

    internal static BluetoothBridge Open() =>
        new(Address ?? throw new InvalidOperationException("TORNEVEX_BLUETOOTH is not set."));

    /// <summary>Sends one request on a connection of its own and returns the reply.</summary>
    internal static string Ask(string line)
    {
        using var bridge = Open();
        return bridge.Request(line);
    }

    internal void Send(string line) => writer.WriteLine(line);

    internal string ReadLine() =>
        reader.ReadLine() ?? throw new IOException("The Bluetooth bridge closed the connection.");

    internal string Request(string line)
    {
        lock (writer)
        {
            Send(line);
            return ReadLine();
        }
    }

    public void Dispose() => client.Close();
}
