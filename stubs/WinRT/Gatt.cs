// Stand-in for the Windows GATT API (Windows.Devices.Bluetooth.GenericAttributeProfile): reads and writes go
// byte for byte to the Bluetooth bridge at TORNEVEX_BLUETOOTH; not the real radio.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus { Success, ProtocolError }

public enum GattWriteOption { WriteWithResponse }

public sealed class GattSession : IDisposable
{
    readonly BluetoothBridge bridge;

    GattSession(BluetoothBridge bridge)
    {
        this.bridge = bridge;
        MaxPduSize = ushort.Parse(bridge.Request("MTU").Substring(4));
    }

    /// <summary>
    /// Only stored in this stub; it has no effect on the bridge connection.
    /// </summary>
    public bool MaintainConnection { get; set; }

    public ushort MaxPduSize { get; }

    public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) =>
        AsyncOperation.Run(() => new GattSession(deviceId.Bridge));

    public void Dispose() => bridge.Dispose();
}

public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
{
    public GattCommunicationStatus Status => status;
    public IReadOnlyList<GattDeviceService> Services => services;
}

public sealed class GattDeviceService : IDisposable
{
    readonly BluetoothBridge bridge;

    internal GattDeviceService(BluetoothBridge bridge) => this.bridge = bridge;

    /// <summary>
    /// cacheMode is ignored in this stub, and any reply from the bridge other than OK gives Success
    /// with an empty list rather than an error status.
    /// </summary>
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
        AsyncOperation.Run(() => new GattCharacteristicsResult(GattCommunicationStatus.Success,
            bridge.Request($"CHAR {characteristicUuid}") == "OK" ? [new GattCharacteristic(bridge)] : []));

    public void Dispose() => bridge.Dispose();
}

public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
{
    public GattCommunicationStatus Status => status;
    public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
}

public sealed class GattCharacteristic
{
    readonly BluetoothBridge bridge;

    internal GattCharacteristic(BluetoothBridge bridge) => this.bridge = bridge;

    /// <summary>
    /// writeOption is ignored in this stub; the value's bytes are sent as one hex line, and any
    /// reply other than OK becomes ProtocolError.
    /// </summary>
    public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) =>
        AsyncOperation.Run(() => bridge.Request("WRITE " + Convert.ToHexString(((ByteBuffer)value).Bytes)) == "OK"
            ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError);

    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
        AsyncOperation.Run(() =>
        {
            string reply = bridge.Request("READ");
            return reply.StartsWith("DATA")
                ? new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(Convert.FromHexString(reply.Substring(4).Trim())))
                : new GattReadResult(GattCommunicationStatus.ProtocolError, null);
        });
}

public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
{
    public GattCommunicationStatus Status => status;
    public IBuffer Value => value;
}
