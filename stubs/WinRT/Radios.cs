// Stand-in for the Windows radio API (Windows.Devices.Radios): asks the Bluetooth bridge at TORNEVEX_BLUETOOTH
// for the radio's state; not the real radio.
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Radios;

public enum RadioState { On, Off }

public enum RadioAccessStatus { Allowed, DeniedBySystem }

public sealed class Radio
{
    public RadioState State => BluetoothBridge.Ask("STATE") == "STATE ON" ? RadioState.On : RadioState.Off;

    // Windows always lets a desktop program use the radio.
    public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() =>
        AsyncOperation.Run(() => RadioAccessStatus.Allowed);

    public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value) =>
        AsyncOperation.Run(() => BluetoothBridge.Ask("POWER " + value.ToString().ToUpperInvariant()) == "OK"
            ? RadioAccessStatus.Allowed : RadioAccessStatus.DeniedBySystem);
}
