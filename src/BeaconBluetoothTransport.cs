/*
 * Connects to a Beacon over Bluetooth LE, finds its setup service and one characteristic, then
 * carries JSON requests over that characteristic. ConnectAsync must finish before SendAsync, which
 * uses the stored session and characteristic. SendAsync splits the UTF-8 request into framed
 * writes tagged with a random message id. It then keeps writing a read request that states how
 * many bytes it already holds, and reads the next reply fragment, until the announced total
 * arrives. A semaphore allows only one exchange at a time, so fragments of different messages
 * never interleave.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace TorneVex;

sealed class BeaconBluetoothTransport : IDisposable {
    // Serializes writes, ACKs, and chunked reads.
    readonly SemaphoreSlim gate = new(1);
    BluetoothLEDevice? device;
    GattDeviceService? service;
    GattSession? session;
    GattCharacteristic? channel;
    /// <summary>
    /// Every step runs under a 45-second limit on top of the caller's token. The uncached service
    /// lookup is retried once after 1.5 seconds if it fails or finds nothing. After that, anything
    /// other than exactly one service and exactly one matching characteristic throws.
    /// </summary>
    internal async Task ConnectAsync(BluetoothBeacon beacon, CancellationToken token) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        token = deadline.Token;
        device = await BluetoothLEDevice.FromBluetoothAddressAsync(beacon.Address, beacon.AddressType).AsTask(token) ?? throw new InvalidOperationException("Bluetooth connection unavailable. Move closer and scan again.");
        session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(token);
        session.MaintainConnection = true;
        var services = await device.GetGattServicesForUuidAsync(BeaconBluetooth.ServiceId, BluetoothCacheMode.Uncached).AsTask(token);
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0) {
            await Task.Delay(1500, token);
            services = await device.GetGattServicesForUuidAsync(BeaconBluetooth.ServiceId, BluetoothCacheMode.Uncached).AsTask(token);
        }
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count != 1)
            throw new InvalidOperationException($"Beacon Wi-Fi setup service is unavailable ({services.Status}, {services.Services.Count} found). Install its Bluetooth setup update, then scan again.");
        service = services.Services[0];
        const string characteristic = "c4fef6b9-72aa-4ab7-b87e-b856f041ad21";
        var characteristics = await service.GetCharacteristicsForUuidAsync(new(characteristic), BluetoothCacheMode.Uncached).AsTask(token);
        if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count != 1)
            throw new InvalidOperationException("Beacon Bluetooth setup channel is unavailable.");
        this.channel = characteristics.Characteristics[0];
    }
    /// <summary>
    /// Write-with-response makes each fragment acknowledged, and any non-success status throws,
    /// which ends the whole exchange.
    /// </summary>
    async Task WriteAsync(byte[] bytes, CancellationToken token) {
        using var writer = new DataWriter();
        writer.WriteBytes(bytes);
        if (await channel!.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask(token) != GattCommunicationStatus.Success)
            throw new InvalidOperationException("Bluetooth connection interrupted. Reconnect to the Beacon and check its setup status.");
    }
    internal async Task<JsonElement> SendAsync(string path, object value, CancellationToken cancellation) {
        // The 90-second limit starts only after the gate is acquired, so time spent queued behind
        // another request does not count against it.
        await gate.WaitAsync(cancellation);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        var token = deadline.Token;
        var body = JsonSerializer.SerializeToUtf8Bytes(new { path, value });
        try {
        if (body.Length > 16384) throw new InvalidOperationException("Bluetooth request is too large.");
        var messageId = RandomNumberGenerator.GetBytes(4);
        // Payload per write is the negotiated PDU size minus 11, kept within 12 to 180. With the
        // default 23 the payload is 12, so the 8-byte header makes a 20-byte write. A PDU of 247
        // gives 236, which is clamped to 180.
        int chunkSize = Math.Clamp((session?.MaxPduSize ?? 23) - 11, 12, 180);
        ushort sequence = 0;
        // Each write holds byte 0 = 1 for a request fragment, bytes 1-4 the message id, bytes 5-6
        // the little-endian sequence, byte 7 the last-fragment flag, then the payload. For a
        // 30-byte body with 12-byte chunks, offsets 0, 12 and 24 send 12, 12 and 6 bytes, and only
        // the third sets the flag.
        for (var offset = 0; offset < body.Length; offset += chunkSize) {
            var chunk = new byte[8 + Math.Min(chunkSize, body.Length - offset)];
            chunk[0] = 1;
            messageId.CopyTo(chunk, 1);
            BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(5), sequence++);
            chunk[7] = (byte)(offset + chunkSize >= body.Length ? 1 : 0);
            body.AsSpan(offset, Math.Min(chunkSize, body.Length - offset)).CopyTo(chunk.AsSpan(8));
            await WriteAsync(chunk, token);
            CryptographicOperations.ZeroMemory(chunk);
        }
        using var response = new MemoryStream();
        int expected = -1;
        while (expected < 0 || response.Length < expected) {
            {
                // The read request holds byte 0 = 2, the same message id, the count of bytes
                // already received as the offset, and the largest fragment the reply may carry
                // (PDU minus 6, within 17 to 180).
                var header = new byte[9]; header[0] = 2; messageId.CopyTo(header, 1);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(5), (ushort)response.Length);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(7), (ushort)Math.Clamp((session?.MaxPduSize ?? 23) - 6, 17, 180));
                await WriteAsync(header, token);
            }
            var read = await channel!.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(token);
            if (read.Status != GattCommunicationStatus.Success) throw new InvalidOperationException("Bluetooth response unavailable. Reconnect and retry.");
            byte[]? chunk = null;
            using (var reader = DataReader.FromBuffer(read.Value)) {
                chunk = new byte[(int)read.Value.Length];
                reader.ReadBytes(chunk);
                if (chunk.Length < 3) throw new InvalidOperationException("Invalid Bluetooth response.");
                // A status byte of 0 means the reply is not ready, so the loop waits 150 ms and
                // sends the same read request again.
                if (chunk[0] == 0) { await Task.Delay(150, token); continue; }
                int total = BinaryPrimitives.ReadUInt16LittleEndian(chunk.AsSpan(1));
                // This rejects a status other than 1, a total outside 1 to 16384, a total that
                // differs from an earlier fragment, a fragment with nothing after its 3-byte
                // header, and data that would run past the total.
                if (chunk[0] != 1 || total is < 1 or > 16384 || expected >= 0 && total != expected || chunk.Length == 3 || response.Length + chunk.Length - 3 > total)
                    throw new InvalidOperationException("Invalid Bluetooth response size.");
                expected = total;
                response.Write(chunk, 3, chunk.Length - 3);
            }
        }
        using var document = JsonDocument.Parse(response.ToArray());
        var root = document.RootElement.Clone();
        // A reply whose ok is false becomes an exception carrying its error text. Any other reply
        // is returned whole.
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(root.TryGetProperty("error", out var error) ? error.GetString() : "Bluetooth setup request failed.");
        return root;
        } finally {
            CryptographicOperations.ZeroMemory(body);
            gate.Release();
        }
    }
    public void Dispose() { session?.Dispose(); service?.Dispose(); device?.Dispose(); }
}
