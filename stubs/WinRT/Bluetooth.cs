// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth): talks to the Bluetooth bridge at
// TORNEVEX_BLUETOOTH; not the real radio.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothAddressType { Public }

public enum BluetoothCacheMode { Uncached }

public enum BluetoothError { Success, RadioNotAvailable }

public sealed class BluetoothAdapter
{
    // The bridge is a Low Energy radio.
    public bool IsLowEnergySupported => true;

    /// <summary>The bridge's adapter, or null when TORNEVEX_BLUETOOTH names no bridge.</summary>
    public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync() =>
        AsyncOperation.Run(() => BluetoothBridge.Address is null ? null : new BluetoothAdapter());

    public IAsyncOperation<Radio> GetRadioAsync() => AsyncOperation.Run(() => new Radio());
}

/// <summary>Names a connected device; here it carries that device's bridge connection.</summary>
public sealed class BluetoothDeviceId
{
    internal BluetoothBridge Bridge { get; }

    internal BluetoothDeviceId(BluetoothBridge bridge) => Bridge = bridge;
}

/// <summary>A GATT connection: one bridge connection that has sent CONNECT.</summary>
public sealed class BluetoothLEDevice : IDisposable
{
    readonly BluetoothBridge bridge;

    BluetoothLEDevice(BluetoothBridge bridge)
    {
        this.bridge = bridge;
        BluetoothDeviceId = new BluetoothDeviceId(bridge);
    }

    public BluetoothDeviceId BluetoothDeviceId { get; }

    /// <summary>Connects to the device at the 48-bit address, or gives null when the bridge cannot reach it.</summary>
    public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType addressType) =>
        AsyncOperation.Run(() =>
        {
            if (BluetoothBridge.Address is null) return null;
            var bridge = BluetoothBridge.Open();
            if (bridge.Request($"CONNECT {bluetoothAddress:X12}") == "OK") return new BluetoothLEDevice(bridge);
            bridge.Dispose();
            return null;
        });

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
        AsyncOperation.Run(() => new GattDeviceServicesResult(GattCommunicationStatus.Success,
            bridge.Request($"SERVICE {serviceUuid}") == "OK" ? [new GattDeviceService(bridge)] : []));

    public void Dispose() => bridge.Dispose();
}
