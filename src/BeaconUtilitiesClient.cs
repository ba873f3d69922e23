/*
 * Finds devices on the local IPv4 networks and asks a chosen one to show an identification banner.
 * Discovery sends a JSON request with a fresh nonce over UDP to port 47777. Each interface's
 * subnet broadcast and the limited broadcast are probed. Only replies that echo the nonce and pass
 * shape checks are kept. If no broadcast reply arrives, a unicast sweep of each interface's hosts
 * can follow. Results are merged by Id and sorted by name. Identification works over HTTP on port
 * 47779: a GET of /identity must confirm the same beacon Id before a POST to /identify is sent,
 * and that reply is checked the same way.
 */
#pragma warning disable CA5351

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TorneVex;

internal static class BeaconUtilitiesClient
{
    /// <summary>
    /// Sent in the identify POST and required back in both the identity and identify replies by
    /// ValidateIdentity; discovery uses its own protocol strings.
    /// </summary>
    internal const string Protocol = "pelneno-beacon-identify/1";

    /// <summary>
    /// The real probe is DiscoverAtAsync; the fallback sweeps the given hosts on the same port
    /// 47777.
    /// </summary>
    internal static Task<IReadOnlyList<UtilityBeacon>> DiscoverAsync(CancellationToken cancellation) =>
        DiscoverOnNetworksAsync(LocalNetworks.Interfaces(), DiscoverAtAsync, cancellation,
            (source, targets, token) => DiscoverTargetsAsync(source, targets, 47777, token));

    internal static async Task<IReadOnlyList<UtilityBeacon>> DiscoverOnNetworksAsync(
        IEnumerable<(IPAddress Local, IPAddress Mask)> networks,
        Func<IPAddress, IPAddress, CancellationToken, Task<List<UtilityBeacon>>> probe,
        CancellationToken cancellation,
        Func<IPAddress, IReadOnlyList<IPAddress>, CancellationToken, Task<List<UtilityBeacon>>>? unicastFallback = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // Removes repeated (local, mask) pairs so one interface is not probed twice.
        var interfaces = networks.Distinct().ToArray();
        // Each interface gives two probes from its local address: the address
        // LocalNetworks.Broadcast returns for it, and 255.255.255.255. Distinct removes repeats
        // that arise when several interfaces share one.
        var probes = interfaces
            .SelectMany(n => new[]
            {
                (Source: n.Local, Target: IPAddress.Parse(LocalNetworks.Broadcast(n.Local, n.Mask))),
                (Source: n.Local, Target: IPAddress.Broadcast)
            })
            .Distinct()
            .ToArray();
        // All probes run at once, so with the default probe the whole broadcast stage takes about
        // one 2-second receive window, not one per probe.
        var results = await Task.WhenAll(probes.Select(p => probe(p.Source, p.Target, cancellation)));
        cancellation.ThrowIfCancellationRequested();
        var found = results.SelectMany(r => r).ToList();

        // The sweep runs only when broadcasts found nothing and a fallback was supplied;
        // interfaces with an empty host list are skipped.
        if (found.Count == 0 && unicastFallback != null)
        {
            var fallbackNetworks = interfaces
                .Select(i => (i.Local, Hosts: LocalNetworks.Hosts(i.Local, i.Mask).Select(IPAddress.Parse).ToArray()))
                .Where(i => i.Hosts.Length > 0)
                .ToArray();
            var fallbackResults = await Task.WhenAll(fallbackNetworks.Select(i =>
                unicastFallback(i.Local, i.Hosts, cancellation)));
            found.AddRange(fallbackResults.SelectMany(r => r));
        }

        cancellation.ThrowIfCancellationRequested();
        // DistinctBy keeps the first reply for each Id, so a beacon that answered both broadcasts
        // appears once.
        return [.. found.DistinctBy(b => b.Id).OrderBy(b => b.Name)];
    }

    internal static async Task<List<UtilityBeacon>> DiscoverAddressAsync(
        string value, CancellationToken cancellation)
    {
        if (!IPAddress.TryParse(value.Trim(), out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.Broadcast)
            || address.GetAddressBytes()[0] >= 224)
            throw new InvalidOperationException("Enter a valid IPv4 address for the Beacon.");
        // Binding to Any with one target turns on the receive filter that accepts replies only
        // from that address.
        return [.. (await DiscoverAtAsync(IPAddress.Any, address, cancellation)).DistinctBy(b => b.Id)];
    }

    internal static async Task<List<UtilityBeacon>> DiscoverAtAsync(
        IPAddress source, IPAddress address, CancellationToken cancellation) =>
        await DiscoverProbeAsync(source, address, 47777, cancellation);

    internal static Task<List<UtilityBeacon>> DiscoverProbeAsync(
        IPAddress source, IPAddress address, int port, CancellationToken cancellation) =>
        DiscoverTargetsAsync(source, [address], port, cancellation);

    internal static async Task<List<UtilityBeacon>> DiscoverTargetsAsync(
        IPAddress source, IReadOnlyList<IPAddress> targets, int port,
        CancellationToken cancellation)
    {
        var result = new List<UtilityBeacon>();
        // Replies meant for other probes running at the same time carry a different nonce and are
        // skipped.
        var nonce = Guid.NewGuid().ToString("N");
        // Linked to the caller's token, so the receive loop ends after 2 seconds or on caller
        // cancellation, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var request = JsonSerializer.SerializeToUtf8Bytes(
            new { protocol = "pelneno-beacon-discovery/1", nonce });
        try
        {
            // Port 0 takes an ephemeral port; binding to the source address ties the probe to that
            // interface's address.
            using var udp = new UdpClient(new IPEndPoint(source, 0)) { EnableBroadcast = true };
            // Windows resets a socket after an ICMP port-unreachable for an unrelated
            // target; that must not abandon the legitimate Beacon response.
            if (OperatingSystem.IsWindows())
                udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            // A single target gets three attempts to cover dropped first packets;
            // a sweep over many hosts sends once to stay fast.
            var sending = SendRequestsAsync();
            try
            {
                // The loop ends only through cancellation: ReceiveAsync then throws
                // OperationCanceledException, which the finally block and the outer catch absorb.
                while (!timeout.IsCancellationRequested)
                {
                    var datagram = await udp.ReceiveAsync(timeout.Token);
                    // Datagrams over 8192 bytes are dropped unparsed.
                    if (datagram.Buffer.Length > 8192) continue;
                    // In a sweep, only replies from probed addresses are accepted.
                    if (targets.Count > 1 && !targets.Contains(datagram.RemoteEndPoint.Address)) continue;
                    // A direct probe returns identity only from the requested Beacon.
                    if (targets.Count == 1 && source.Equals(IPAddress.Any) &&
                        !datagram.RemoteEndPoint.Address.Equals(targets[0])) continue;
                    try
                    {
                        // Malformed JSON, a missing property from GetProperty, or a non-string
                        // value from GetString each skip only this datagram.
                        using var document = JsonDocument.Parse(datagram.Buffer);
                        var root = document.RootElement;
                        if (root.GetProperty("protocol").GetString() != "pelneno-beacon/1" ||
                            root.GetProperty("nonce").GetString() != nonce) continue;
                        var id = root.GetProperty("beaconId").GetString() ?? "";
                        // The Id must be "beacon-" followed by 1 to 64 letters, digits,
                        // underscores or hyphens. For example, "beacon-a1" passes and "beacon-"
                        // fails.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(
                            id, @"^beacon-[a-zA-Z0-9_-]{1,64}$")) continue;
                        // Released is true only for a literal JSON true; the other fields are
                        // optional and cleaned by Text.
                        result.Add(new UtilityBeacon(id, Text(root, "name", 80),
                            datagram.RemoteEndPoint.Address.ToString(),
                            Text(root, "displayId", 64),
                            root.TryGetProperty("released", out var released) &&
                                released.ValueKind == JsonValueKind.True,
                            Text(root, "eventType", 32), Text(root, "serverName", 80),
                            Text(root, "serverId", 64), Text(root, "nexusAddress", 64),
                            Text(root, "boardType", 32)));
                    }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException
                        or KeyNotFoundException) { }
                }
            }
            finally
            {
                // Stops any pending delay or send, then awaits the sender so its exceptions are
                // observed. A SocketException from sending reaches the outer catch.
                timeout.Cancel();
                try { await sending; }
                catch (OperationCanceledException) { }
            }

            async Task SendRequestsAsync()
            {
                var attempt = 0;
                // One target gets sends at about 0, 600 and 1200 ms, all inside the 2-second
                // window; several targets get one pass.
                while (attempt < (targets.Count == 1 ? 3 : 1))
                {
                    if (attempt > 0)
                        await Task.Delay(600, timeout.Token);
                    foreach (var target in targets)
                        await udp.SendAsync(request, new IPEndPoint(target, port), timeout.Token);
                    attempt++;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) { }
        cancellation.ThrowIfCancellationRequested();
        return result;
    }

    private static string Text(JsonElement root, string key, int max)
    {
        // A missing key or a JSON null gives an empty string. A non-string value throws
        // InvalidOperationException, and the receive loop's catch then skips that datagram.
        var value = root.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        // Control characters are removed before truncation, so max counts the characters kept; for
        // example, "a\nb" becomes "ab".
        return new string(value.Where(c => !char.IsControl(c)).Take(max).ToArray());
    }

    internal static async Task<string> IdentifyAsync(
        UtilityBeacon beacon, CancellationToken cancellation)
    {
        // Proxy and redirects are off, so requests go only to the beacon's own address; replies
        // are capped at 8192 bytes and 5 seconds.
        using var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(5),
            MaxResponseContentBufferSize = 8192
        };
        return await IdentifyAsync(client, beacon, cancellation);
    }

    internal static async Task<string> IdentifyAsync(
        HttpClient client, UtilityBeacon beacon, CancellationToken cancellation)
    {
        // The URL is built from the parsed IPv4 address, not from the stored string.
        if (!IPAddress.TryParse(beacon.Address, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Invalid Beacon address. Search again.");
        var endpoint = $"http://{address}:47779";
        // Checks that the device at this address still reports the same Id before anything is
        // displayed.
        using var identityReply = await client.GetAsync(endpoint + "/identity", cancellation);
        if (!identityReply.IsSuccessStatusCode)
            throw new InvalidOperationException(
                "Identify is unavailable. This Beacon may need the Identify update.");
        var text = await identityReply.Content.ReadAsStringAsync(cancellation);
        // A non-JSON identity body throws JsonException to the caller.
        using var identity = JsonDocument.Parse(text);
        ValidateIdentity(identity.RootElement, beacon.Id);

        using var body = new StringContent(
            JsonSerializer.Serialize(new { protocol = Protocol, beaconId = beacon.Id }),
            Encoding.UTF8, "application/json");
        using var reply = await client.PostAsync(endpoint + "/identify", body, cancellation);
        var replyText = await reply.Content.ReadAsStringAsync(cancellation);
        // A refusal may come with an empty or non-JSON body; it is read as an empty object.
        JsonDocument parsed;
        // On a success status, an invalid body still throws; only error replies fall back to the
        // empty object.
        try { parsed = JsonDocument.Parse(replyText); }
        catch (JsonException) when (!reply.IsSuccessStatusCode) { parsed = JsonDocument.Parse("{}"); }
        using var document = parsed;
        // Rate limiting here must not look successful.
        if (reply.StatusCode == (System.Net.HttpStatusCode)429)
        {
            // retryAfterSeconds is clamped to 1..30, and a missing or non-integer value gives 30.
            // For example, 120 becomes 30 and 0 becomes 1.
            var retry = document.RootElement.TryGetProperty("retryAfterSeconds", out var r) &&
                        r.TryGetInt32(out var seconds) ? Math.Clamp(seconds, 1, 30) : 30;
            return $"Please wait {retry} seconds before identifying this Beacon again.";
        }
        if (!reply.IsSuccessStatusCode)
            throw new InvalidOperationException(
                "The Beacon could not display its identification banner. Check its monitor connection.");
        // Even a success status must echo ok true, the same protocol and the same beaconId.
        ValidateIdentity(document.RootElement, beacon.Id);
        return "Identification banner shown on " + beacon.Name + " for 8 seconds.";
    }

    private static void ValidateIdentity(JsonElement value, string expected)
    {
        // Any missing property or mismatch throws the same message. A non-string protocol or
        // beaconId throws InvalidOperationException from GetString instead.
        if (!value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
            !value.TryGetProperty("protocol", out var protocol) ||
            protocol.GetString() != Protocol ||
            !value.TryGetProperty("beaconId", out var id) || id.GetString() != expected)
            throw new InvalidOperationException(
                "Beacon identity changed or could not be verified. Search again.");
    }
}
#pragma warning restore CA5351
