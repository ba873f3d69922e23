// Stand-in for the Windows Bluetooth LE advertisement API (Windows.Devices.Bluetooth.Advertisement): scans
// through the Bluetooth bridge at TORNEVEX_BLUETOOTH; not the real radio.
using System.Globalization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Active }

public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopped }

public sealed class BluetoothLEAdvertisementDataSection(byte dataType, IBuffer data)
{
    internal byte DataType => dataType;
    public IBuffer Data => data;
}

public sealed class BluetoothLEAdvertisement(IReadOnlyList<BluetoothLEAdvertisementDataSection> sections)
{
    public IReadOnlyList<BluetoothLEAdvertisementDataSection> GetSectionsByType(byte type) =>
        sections.Where(section => section.DataType == type).ToList();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong address, short signal, BluetoothLEAdvertisement advertisement)
{
    public ulong BluetoothAddress => address;
    public BluetoothAddressType BluetoothAddressType => BluetoothAddressType.Public;
    public short RawSignalStrengthInDBm => signal;
    public BluetoothLEAdvertisement Advertisement => advertisement;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
{
    public BluetoothError Error => error;
}

/// <summary>
/// Start sends SCAN on a bridge connection of its own and raises Received for each ADV line, its hex being one
/// 0x21 (128-bit UUID service data) section; END, a lost bridge or Stop() raises Stopped once.
/// </summary>
public sealed class BluetoothLEAdvertisementWatcher
{
    BluetoothBridge? bridge;
    int stopped;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        Status = BluetoothLEAdvertisementWatcherStatus.Started;
        Task.Run(Scan);
    }

    public void Stop() => Finish(BluetoothError.Success);

    void Scan()
    {
        var error = BluetoothError.Success;
        try
        {
            using var bridge = this.bridge = BluetoothBridge.Open();
            bridge.Send("SCAN");
            for (string line = bridge.ReadLine(); line != "END" && Status == BluetoothLEAdvertisementWatcherStatus.Started; line = bridge.ReadLine())
            {
                // ADV <address, 12 hex digits> <signal in dBm> <hex of the section bytes>
                string[] fields = line.Split(' ');
                var section = new BluetoothLEAdvertisementDataSection(0x21, new ByteBuffer(Convert.FromHexString(fields[3])));
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(
                    ulong.Parse(fields[1], NumberStyles.HexNumber), short.Parse(fields[2]), new BluetoothLEAdvertisement([section])));
            }
        }
        catch (Exception)
        {
            error = BluetoothError.RadioNotAvailable;
        }
        Finish(error);
    }

    // The first of END, a failure or Stop() ends the scan; later ones find it stopped.
    void Finish(BluetoothError error)
    {
        if (Interlocked.Exchange(ref stopped, 1) == 1) return;
        Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        bridge?.Dispose();
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error));
    }
}
