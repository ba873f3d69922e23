using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TorneVex;

public partial class MainForm : Form
{
    /// <summary>
    /// Legacy display list state: keys are DeviceId + "\n" + DisplayId.
    /// </summary>
    private readonly HashSet<string> localPreferenceKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> savedMonitorChoiceKeys = new(StringComparer.OrdinalIgnoreCase);
    private string selectedAssignedDisplayId = "";
    /// <summary>
    /// Beacon ids already offered for enrollment in this run, so each new Beacon is asked about once.
    /// </summary>
    private readonly HashSet<string> offeredBeacons = new(StringComparer.Ordinal);

    /// <summary>
    /// Probes this PC's own addresses first, since the scoring server often runs here, then every
    /// other host of the local subnets, at most 32 at a time. Servers are listed in probe order.
    /// </summary>
    private async Task SearchNetworkAsync()
    {
        string serverPort = txtPort.Text.Trim();
        if (!int.TryParse(serverPort, out int portNumber) || portNumber < 1 || portNumber > 65535)
        {
            UpdateStatus("Please enter a valid server port.");
            return;
        }
        btnSearch.Enabled = btnConnect.Enabled = false;
        lstServers.Items.Clear();
        UpdateStatus("Searching the local networks for PelneNo servers…");
        try
        {
            using var client = CreateProbeClient();
            using var probes = new SemaphoreSlim(32);
            var probe = new ServerProbe { owner = this, client = client, probes = probes, portNumber = portNumber, serverPort = serverPort, verifiedEndpoints = [] };
            var networks = LocalNetworks.Interfaces().ToArray();
            foreach (var addresses in new[] { networks.Select(n => n.Address.ToString()), networks.SelectMany(n => LocalNetworks.Hosts(n.Address, n.Mask)) })
            {
                foreach (var found in await Task.WhenAll(addresses.Distinct().Where(probe.IsUnverified).Select(probe.ProbeAsync)))
                {
                    if (found != null && probe.verifiedEndpoints.Add($"{found.Address}:{portNumber}") && !IsDisposed) lstServers.Items.Add(found);
                }
            }
            if (!IsDisposed) UpdateStatus(lstServers.Items.Count == 0 ? "No PelneNo servers found. Enter the server address and port." : $"PelneNo servers found: {lstServers.Items.Count}. Select one and click Connect.");
        }
        finally
        {
            if (!IsDisposed && !connectionAttemptInProgress) btnSearch.Enabled = btnConnect.Enabled = true;
        }
    }

    /// <summary>
    /// A scoring server answers the display list with ok true, as the Connect check requires.
    /// </summary>
    private async Task<DiscoveredServer?> CheckForPelneNoServerAsync(HttpClient client, string address, string port)
    {
        try
        {
            using var response = await client.GetAsync($"http://{address}:{port}/{SiteRoutes.ApiFolder(ServerScriptFolder)}/display_list_v1.nxscript", connectionLifetime.Token);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                ? new DiscoveredServer(address, await ResolveComputerNameAsync(address), port)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The short host name from reverse DNS, or the address itself when there is none.
    /// </summary>
    private static async Task<string> ResolveComputerNameAsync(string address)
    {
        try
        {
            string host = (await Dns.GetHostEntryAsync(address)).HostName;
            return string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host, out _) ? address : host.Split('.')[0];
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return address;
        }
    }

    /// <summary>
    /// The local address of the interface that routes to the connected server (a UDP connect sends
    /// nothing), else the first local IPv4 network.
    /// </summary>
    private string? GetLocalIPv4Address()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(server.IPAddress, 9);
            return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return LocalNetworks.Interfaces().Select(n => n.Address.ToString()).FirstOrDefault();
        }
    }

    /// <summary>
    /// The addresses a server search probes: this PC's IPv4 addresses, then every host of its subnets.
    /// </summary>
    private static IEnumerable<string> LocalCandidateAddresses()
    {
        var networks = LocalNetworks.Interfaces().ToArray();
        return networks.Select(n => n.Address.ToString()).Concat(networks.SelectMany(n => LocalNetworks.Hosts(n.Address, n.Mask)));
    }

    /// <summary>
    /// A short-lived client for server probes: no proxy, no redirects, 1.2 s, at most 16 KiB.
    /// </summary>
    private static HttpClient CreateProbeClient() =>
        new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMilliseconds(1200), MaxResponseContentBufferSize = 16 * 1024 };

    /// <summary>
    /// Servers on this PC's networks whose Beacon setup check passes for the port and folder.
    /// </summary>
    private async Task<IReadOnlyList<UtilityServer>> DiscoverUtilityServersAsync(int port, string folder, CancellationToken cancellation)
    {
        using var client = CreateProbeClient();
        using var probes = new SemaphoreSlim(32);
        var found = await Task.WhenAll(LocalCandidateAddresses().Distinct().Select(async address =>
            {
                await probes.WaitAsync(cancellation);
                try
                {
                    return (await ServerSetupCheck.CheckAsync(client, new UtilityServer(address, port, folder, address), cancellation)).Ready
                        ? new UtilityServer(address, port, folder, await ResolveComputerNameAsync(address))
                        : null;
                }
                finally { probes.Release(); }
            }));
        cancellation.ThrowIfCancellationRequested();
        return [.. found.OfType<UtilityServer>()];
    }

    /// <summary>
    /// Automatic reconnection searches the saved address, this PC's addresses and the hosts of its
    /// subnets, so a server outside those is pointed out.
    /// </summary>
    private Task LoadServerSubnetAsync()
    {
        if (!LocalCandidateAddresses().Contains(server.IPAddress))
            UpdateStatus("The server is outside this PC's local networks. Automatic reconnection can find it only at its saved address.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The text of an object field, or the string when the object was sent as JSON text.
    /// </summary>
    private static string ExtractJsonObjectField(string json, string field) => ExtractJsonFieldValue(json, field);

    /// <summary>
    /// A field's value: strings unquoted, other values as their JSON text, "" when absent or unreadable.
    /// </summary>
    private static string ExtractJsonFieldValue(string json, string field)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(field, out var value) ? JsonText(value) : "";
        }
        catch (JsonException) { return ""; }
    }

    private static List<string> SplitJsonArray(string jsonArray)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonArray);
            return document.RootElement.ValueKind == JsonValueKind.Array ? [.. document.RootElement.EnumerateArray().Select(JsonText)] : [];
        }
        catch (JsonException) { return []; }
    }

    private static string JsonText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Null => "",
        _ => value.GetRawText()
    };

    /// <summary>
    /// The displaylists_v1 nodes that name the computer showing them.
    /// </summary>
    private static List<ConnectedDisplayComputer> ParseConnectedDisplayComputers(string json) =>
        [.. SplitJsonArray(ExtractJsonFieldValue(ExtractJsonObjectField(json, "json"), "nodes"))
            .Select(node => new ConnectedDisplayComputer(ExtractJsonFieldValue(node, "ComputerName"), ExtractJsonFieldValue(node, "DisplayName")))
            .Where(computer => !string.IsNullOrWhiteSpace(computer.ComputerName))];

    private void ShowConnectedDisplays(List<ConnectedDisplayComputer> computers) =>
        SetConnectedDisplaysText(computers.Count == 0 ? "No Displays Found" : "Connected displays: " + string.Join(", ", computers.Select(c => $"{c.DisplayName} ({c.ComputerName})")));

    private void SetConnectedDisplaysText(string text) => lblAssignedDisplay.Text = text;

    /// <summary>
    /// Runs after each successful connection: one discovery on every local broadcast address, then
    /// an offer for each unconfigured Beacon not yet offered in this run. Beacons are bound to the
    /// server's permanent identity, so nothing is offered without one.
    /// </summary>
    private async Task OfferNewBeaconsAsync()
    {
        if (selectedServerIdentity == Guid.Empty) return;
        var found = await DiscoverBeaconsAsync(LocalNetworks.Interfaces()
            .Select(n => new IPEndPoint(IPAddress.Parse(LocalNetworks.Broadcast(n.Address, n.Mask)), BeaconDiscoveryPort)), connectionLifetime.Token);
        if (IsDisposed || connectionLifetime.IsCancellationRequested) return;
        discoveredBeacons.Clear();
        discoveredBeacons.AddRange(found);
        foreach (var beacon in found.Where(b => !b.Configured && offeredBeacons.Add(b.BeaconId)))
        {
            using var dialog = new BeaconEnrollmentDialog(beacon.Name, beacon.Address);
            if (dialog.ShowDialog(this) != DialogResult.OK || !server.Connected) continue;
            string displayId = await CreateDisplayDefinitionAsync(dialog.SelectedEventType, beacon.Name);
            if (string.IsNullOrWhiteSpace(displayId)) continue;
            bool enrolled = await EnrollBeaconAsync(new IPEndPoint(IPAddress.Parse(beacon.Address), beacon.EnrollmentPort), beacon.BeaconId, displayId, dialog.SelectedEventType, connectionLifetime.Token);
            if (IsDisposed) return;
            await RefreshDisplayAssignmentsAsync();
            UpdateStatus(enrolled ? beacon.Name + " was added and assigned to this server." : beacon.Name + " did not confirm its assignment. Use Beacon Utilities to assign its server.");
        }
    }

    /// <summary>
    /// Sends one discovery datagram to each target and keeps the replies that echo its nonce for two
    /// seconds, one per Beacon id.
    /// </summary>
    private static async Task<List<BeaconCandidate>> DiscoverBeaconsAsync(IEnumerable<IPEndPoint> targets, CancellationToken cancellation)
    {
        var found = new List<BeaconCandidate>();
        var nonce = Guid.NewGuid().ToString("N");
        var packet = JsonSerializer.SerializeToUtf8Bytes(new { protocol = BeaconDiscoveryProtocol, nonce });
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        foreach (var target in targets.Distinct())
            try { await udp.SendAsync(packet, packet.Length, target); } catch (SocketException) { }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        while (true)
        {
            UdpReceiveResult message;
            try { message = await udp.ReceiveAsync(timeout.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException) { break; }
            try
            {
                using var reply = JsonDocument.Parse(message.Buffer);
                var root = reply.RootElement;
                if (root.GetProperty("protocol").GetString() != BeaconResponseProtocol || root.GetProperty("nonce").GetString() != nonce) continue;
                string text(string key) => root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
                var candidate = new BeaconCandidate(root.GetProperty("beaconId").GetString() ?? "", text("name"), message.RemoteEndPoint.Address.ToString(),
                    text("nexusAddress"), root.TryGetProperty("nexusPort", out var nexusPort) && nexusPort.TryGetInt32(out int port) ? port : 0,
                    root.GetProperty("enrollmentPort").GetInt32(), root.TryGetProperty("configured", out var configured) && configured.ValueKind == JsonValueKind.True,
                    text("displayId"), text("serverId"));
                if (!found.Any(b => b.BeaconId == candidate.BeaconId)) found.Add(candidate);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
        }
        return found;
    }

    /// <summary>
    /// Sends the display and this server's address, port, folder and identity to the Beacon and
    /// waits up to three seconds for its confirmation.
    /// </summary>
    private async Task<bool> EnrollBeaconAsync(IPEndPoint target, string beaconId, string displayId, string eventType, CancellationToken cancellation)
    {
        var packet = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol = BeaconEnrollmentProtocol, beaconId, displayId, eventType, serverAddress = server.IPAddress,
            serverPort = int.Parse(txtPort.Text.Trim()), serverFolder = ServerScriptFolder, serverId = selectedServerIdentity.ToString("D")
        });
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await udp.SendAsync(packet, packet.Length, target);
            while (true)
            {
                var message = await udp.ReceiveAsync(timeout.Token);
                try
                {
                    using var reply = JsonDocument.Parse(message.Buffer);
                    var root = reply.RootElement;
                    if (root.GetProperty("protocol").GetString() == BeaconEnrollmentProtocol && root.GetProperty("beaconId").GetString() == beaconId)
                        return root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException) { return false; }
    }
}
