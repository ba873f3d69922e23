/*
 * Finds nearby beacons over Bluetooth Low Energy. EnsureRadioAsync checks that a low-energy
 * adapter and radio exist and turns the radio on, throwing InvalidOperationException with a
 * user-facing message when it cannot. ScanAsync listens for up to 15 seconds and passes each
 * advertisement section through ParseServiceData, which compares it against ServiceBytes, the
 * service GUID in little-endian byte order. Each section that matches is reported to the caller's
 * callback as a BluetoothBeacon.
 */
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;
using Windows.Storage.Streams;

namespace TorneVex;

/// <summary>
/// Signal holds the raw received strength in dBm; Address and AddressType default to zero and
/// Public when they are not given.
/// </summary>
internal record BluetoothBeacon(string Id, short Signal,
    ulong Address = 0, BluetoothAddressType AddressType = BluetoothAddressType.Public);

internal static class BeaconBluetooth
{
    // Fixed service identity our beacons advertise.
    internal static readonly Guid ServiceId = new("c4fef6b8-72aa-4ab7-b87e-b856f041ad21");

    // Least Significant Byte first, as the Bluetooth wire expects.
    private static readonly byte[] ServiceBytes =
        Convert.FromHexString(ServiceId.ToString("N")).Reverse().ToArray();

    /// <summary>
    /// Accepts ONLY service data of the exact beacon shape: service id +
    /// version 1 + 4-byte fingerprint. Anything else yields null.
    /// </summary>
    internal static string? ParseServiceData(byte[] data)
    {
        // A valid payload is 16 GUID bytes, 1 version byte and 4 fingerprint bytes, 21 in all; the
        // length test runs first so the slices below stay in range.
        if (data.Length != ServiceBytes.Length + 1 + 4 ||
            !data.AsSpan(0, ServiceBytes.Length).SequenceEqual(ServiceBytes) ||
            data[ServiceBytes.Length] != 1)
        {
            return null;
        }
        // Fingerprint bytes 0A 1B 2C 3D give "beacon-0a1b2c3d".
        return "beacon-" + Convert.ToHexString(data.AsSpan(ServiceBytes.Length + 1, 4)).ToLowerInvariant();
    }

    internal static async Task EnsureRadioAsync(CancellationToken token)
    {
        // AsTask(token) lets the caller cancel each Windows async call.
        BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(token);
        if (adapter is null || !adapter.IsLowEnergySupported)
        {
            throw new InvalidOperationException("This PC has no available Bluetooth Low Energy adapter.");
        }
        Radio? radio = await adapter.GetRadioAsync().AsTask(token);
        if (radio is null)
        {
            throw new InvalidOperationException(
                "Windows cannot access this PC’s Bluetooth radio. Open Bluetooth Settings.");
        }
        if (radio.State == RadioState.On)
        {
            return;
        }
        // Access is requested before SetStateAsync, and the && skips turning the radio on when
        // access is refused.
        bool enabled = await Radio.RequestAccessAsync().AsTask(token) == RadioAccessStatus.Allowed
            && await radio.SetStateAsync(RadioState.On).AsTask(token) == RadioAccessStatus.Allowed;
        if (!enabled)
        {
            throw new InvalidOperationException(
                "Windows did not allow Companion to turn on Bluetooth. Open Bluetooth Settings and turn it on, then scan again.");
        }
        // State can lag the request a moment; never start scanning a dead radio.
        for (int i = 0; i < 30 && radio.State != RadioState.On; i++)
        {
            // Polls up to 30 times at 100 ms each, so for about 3 seconds.
            await Task.Delay(100, token);
        }
        if (radio.State != RadioState.On)
        {
            throw new InvalidOperationException(
                "Bluetooth is still off. Check Bluetooth Settings, airplane mode, or the PC’s wireless switch.");
        }
    }

    // Every matching packet is reported, even if the signal is unchanged.
    internal static async Task ScanAsync(Action<BluetoothBeacon> found, CancellationToken token)
    {
        BluetoothLEAdvertisementWatcher watcher = new() { ScanningMode = BluetoothLEScanningMode.Active };
        // RunContinuationsAsynchronously keeps the awaiting scan code from running inline inside
        // the Stopped event handler.
        var stopped = new TaskCompletionSource<BluetoothError>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (token.IsCancellationRequested) return;
            // 0x21 is the advertisement type for service data with a 128-bit UUID; sections of any
            // other size are skipped before they are copied.
            foreach (var section in args.Advertisement.GetSectionsByType(0x21))
            {
                if (section.Data.Length != 21) continue;
                using var reader = DataReader.FromBuffer(section.Data);
                var bytes = new byte[21];
                reader.ReadBytes(bytes);
                if (ParseServiceData(bytes) is not { } beaconId) continue;
                found(new BluetoothBeacon(beaconId, args.RawSignalStrengthInDBm, args.BluetoothAddress, args.BluetoothAddressType));
            }
        }
        void Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args) =>
            stopped.TrySetResult(args.Error);
        watcher.Received += Received;
        watcher.Stopped += Stopped;
        try
        {
            watcher.Start();
            // Scan for 15 s unless the watcher stops or the caller cancels.
            if (await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(15), token), stopped.Task) == stopped.Task)
            {
                // Reached only when the watcher stopped before the delay ended; a Success result
                // ends the scan early without an error.
                BluetoothError error = await stopped.Task;
                if (error != BluetoothError.Success)
                {
                    throw new InvalidOperationException(
                        $"Bluetooth scanning stopped ({error}). Check Bluetooth Settings and try again.");
                }
            }
            // On cancellation the delay task ends canceled, WhenAny returns it, and this throws
            // OperationCanceledException; a plain 15-second timeout passes here.
            token.ThrowIfCancellationRequested();
        }
        finally
        {
            // Handlers are detached first, so events from the Stop call below reach neither
            // handler.
            watcher.Received -= Received;
            watcher.Stopped -= Stopped;
            // Stop is called only while the watcher is Started, which covers a watcher that
            // stopped early or a Start that threw.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                watcher.Stop();
            }
        }
    }

}
