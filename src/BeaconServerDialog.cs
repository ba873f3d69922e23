/*
 * A dialog that assigns a networked Beacon device to the scoring server it was opened with.
 * Beacons are found by UDP broadcast carrying a random nonce, or the user types an IPv4 address.
 * Saving runs in a fixed order. It reads the server's identity over HTTP, then pins the Beacon's
 * SSH host key, asking the user on first contact. Over SSH it reads the enrollment file, uploads
 * embedded scripts by SFTP to a temp folder, runs the installer under sudo with the password sent
 * on stdin, and re-reads the file to verify. A busy flag disables input and blocks closing while
 * work runs.
 */
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace TorneVex;

internal sealed class BeaconServerDialog : Form
{
    /// <summary>
    /// Fixed for the dialog's lifetime. They go into the identity URL and the installer command,
    /// and are validated only when saving.
    /// </summary>
    private readonly string server, folder;
    private readonly int port;
    /// <summary>
    /// DropDown style lets the user type an address when discovery finds nothing. AssignAsync
    /// prefers a selected Beacon item and falls back to the typed text.
    /// </summary>
    private readonly ComboBox beacons = new() { Width = 530, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox username = new() { Text = "gymmeet", Width = 240 };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, Width = 240 };
    private readonly Button search = new() { Text = "Find Beacons", AutoSize = true };
    private readonly Button assign = new() { Text = "Save Server", AutoSize = true };
    private readonly Label status = new() { AutoSize = false, Width = 570, Height = 105 };
    /// <summary>
    /// Set only through Busy. The FormClosing handler refuses to close while it is true, so a
    /// running setup cannot be abandoned part-way.
    /// </summary>
    private bool busy;

    internal BeaconServerDialog(string server, int port, string folder, bool discoverOnShow = true)
    {
        this.server = server; this.port = port; this.folder = folder;
        Text = "Assign Beacon to This Server"; ClientSize = new(620, 490);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new(570, 0), Text = $"Scoring server: {server}:{port}\nThe Beacon will use only this scoring server. Saving restarts its display.\nYour ProScore database connections are not changed." });
        panel.Controls.Add(new Label { AutoSize = true, Text = "Select a Beacon, or enter its current network address:", Margin = new(3, 18, 3, 3) });
        panel.Controls.Add(beacons); panel.Controls.Add(search);
        panel.Controls.Add(new Label { AutoSize = true, Text = "Beacon administrator account" });
        panel.Controls.Add(username);
        panel.Controls.Add(new Label { AutoSize = true, Text = "Beacon administrator password (not saved)" });
        panel.Controls.Add(password); panel.Controls.Add(assign); panel.Controls.Add(status);
        Controls.Add(panel); search.Click += async (_, _) => await SearchAsync(); assign.Click += async (_, _) => await AssignAsync();
        // Discovery starts on Shown so the form is already visible during the 3-second listening
        // window.
        if (discoverOnShow) Shown += async (_, _) => await SearchAsync();
        FormClosing += (_, e) => { if (busy) { e.Cancel = true; status.Text = "Please wait for setup to finish before closing."; } };
    }

    private void Busy(bool value)
    {
        // Disables every input and both buttons together so a search and a save cannot overlap or
        // be started twice.
        busy = value; username.Enabled = password.Enabled = beacons.Enabled = assign.Enabled = search.Enabled = !value;
    }

    private async Task SearchAsync()
    {
        Busy(true); status.Text = "Looking for Beacons on the connected networks…";
        try
        {
            // IPv4 only, which matches AssignAsync rejecting any non-IPv4 Beacon address.
            using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // A fresh nonce per search. Replies that do not echo it are skipped, so answers to an
            // earlier search or unrelated packets are dropped.
            var nonce = Guid.NewGuid().ToString("N");
            var packet = JsonSerializer.SerializeToUtf8Bytes(new { protocol = "pelneno-beacon-discovery/1", nonce });
            // One packet per distinct broadcast address of the local interfaces; Distinct stops a
            // duplicate send when two interfaces share a subnet. A socket error on one network is
            // swallowed so the rest are still tried.
            foreach (var broadcast in LocalNetworks.Interfaces().Select(n => LocalNetworks.Broadcast(n.Address, n.Mask)).Distinct())
                try { await udp.SendAsync(packet, new IPEndPoint(IPAddress.Parse(broadcast), 47777)); } catch (SocketException) { }
            beacons.Items.Clear();
            // Ends the receive loop after 3 seconds whether or not replies arrive. Cancellation
            // surfaces as OperationCanceledException and breaks the loop.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Keyed by sender address, so a Beacon that answers several times or on several
            // interfaces is listed once.
            var addresses = new HashSet<string>();
            while (!timeout.IsCancellationRequested)
            {
                UdpReceiveResult message;
                try { message = await udp.ReceiveAsync(timeout.Token); }
                catch (OperationCanceledException) { break; }
                try
                {
                    using var response = JsonDocument.Parse(message.Buffer);
                    var root = response.RootElement;
                    // A missing property throws KeyNotFoundException, a wrong value type throws
                    // InvalidOperationException and bad JSON throws JsonException. All three are
                    // caught below and the packet is skipped.
                    if (root.GetProperty("protocol").GetString() != "pelneno-beacon/1" ||
                        root.GetProperty("nonce").GetString() != nonce) continue;
                    // The listed address comes from the UDP source endpoint, not from the reply
                    // body.
                    var address = message.RemoteEndPoint.Address.ToString();
                    if (addresses.Add(address)) beacons.Items.Add(new Beacon(address,
                        root.GetProperty("name").GetString() ?? "Beacon"));
                }
                catch (Exception x) when (x is JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
            // Auto-selects only when exactly one Beacon answered; with several, the choice is left
            // to the user.
            if (beacons.Items.Count == 1) beacons.SelectedIndex = 0;
            status.Text = beacons.Items.Count == 0
                ? "No Beacon found. Connect it to the scoring network, or enter its current address above."
                : "Select the Beacon and enter its administrator password. Click Save Server to replace its previous scoring server.";
        }
        catch (Exception x) { status.Text = "Discovery failed: " + x.Message; }
        finally { Busy(false); }
    }

    /// <summary>
    /// Accepts the server's reply only if ok is true, schemaVersion is 1 and serverId is a
    /// non-empty hyphenated D-format GUID. Any HTTP error, the 10-second timeout or a mismatch
    /// throws, and AssignAsync shows the message. The GUID is returned re-formatted by
    /// ToString("D").
    /// </summary>
    private async Task<string> ServerIdentityAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var response = JsonDocument.Parse(await http.GetStringAsync(
            $"http://{server}:{port}/{SiteRoutes.ApiFolder(folder)}/serveridentity_v1.nxscript"));
        var root = response.RootElement;
        if (root.GetProperty("ok").ValueKind != JsonValueKind.True ||
            root.GetProperty("schemaVersion").GetInt32() != 1 ||
            !Guid.TryParseExact(root.GetProperty("serverId").GetString(), "D", out var identity) ||
            identity == Guid.Empty)
            throw new InvalidOperationException("Run PelneNo Beacon Setup Update on the scoring server first.");
        return identity.ToString("D");
    }

    private sealed record Beacon(string Address, string Name) { public override string ToString() => Name + " — " + Address; }

    /// <summary>
    /// Connects with an empty password only to capture the host key. The handler records the
    /// fingerprint and refuses trust, so the connection aborts before authentication. That
    /// SshConnectionException is swallowed only when a fingerprint was seen; any other failure
    /// propagates.
    /// </summary>
    internal static string ProbeHostKey(string address, string user)
    {
        using var client = new SshClient(address, user, "");
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        string? fingerprint = null;
        client.HostKeyReceived += (_, e) =>
        {
            // SHA-256 of the key in base64 without padding, the same format pinned in AssignAsync.
            // The 32-byte hash gives 44 characters, 43 after trimming the one '='.
            fingerprint = Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('=');
            e.CanTrust = false;
        };
        try { client.Connect(); } catch (SshConnectionException) when (fingerprint is not null) { }
        return fingerprint ?? throw new InvalidOperationException("The Beacon did not provide a device key.");
    }

    /// <summary>
    /// Trust-on-first-use store holding one text file per Beacon address. An existing file is
    /// returned without asking. Otherwise the key is probed on a worker thread, shown to the user,
    /// and saved only on Yes. Null means the user declined.
    /// </summary>
    private async Task<string?> TrustedHostKeyAsync(string address, string user)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelneNo Companion", "BeaconKeys");
        Directory.CreateDirectory(directory);
        // Named by the normalized IPv4 string, so a Beacon reached at a new address is treated as
        // a new device.
        var file = Path.Combine(directory, address + ".txt");
        if (File.Exists(file)) return File.ReadAllText(file);
        var fingerprint = await Task.Run(() => ProbeHostKey(address, user));
        var answer = MessageBox.Show(this,
            $"First connection to Beacon at {address}.\n\nDevice key: SHA256:{fingerprint}\n\nTrust this device on your scoring network?",
            "Confirm Beacon", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer == DialogResult.Yes) File.WriteAllText(file, fingerprint);
        return answer == DialogResult.Yes ? fingerprint : null;
    }

    private async Task AssignAsync()
    {
        // A selected discovery item wins; otherwise the typed text is used as the address.
        string? address = (beacons.SelectedItem as Beacon)?.Address ?? beacons.Text.Trim(), user = username.Text.Trim();
        string? displayId = null;
        string secret = password.Text;
        // Both addresses must be IPv4, the folder must be 1–40 letters, digits, underscores or
        // hyphens, and the port must be in 1–65535. These values are later placed into a URL, a
        // file path and a shell command.
        if (!IPAddress.TryParse(address, out var beaconIp) ||
            beaconIp.AddressFamily != AddressFamily.InterNetwork ||
            !IPAddress.TryParse(server, out var serverIp) ||
            serverIp.AddressFamily != AddressFamily.InterNetwork ||
            !Regex.IsMatch(folder, "^[A-Za-z0-9_-]{1,40}$") || port is < 1 or > 65535)
        {
            status.Text = "Enter a valid Beacon IPv4 address and connect Companion to the scoring server first.";
            return;
        }
        address = beaconIp.ToString();
        // Line breaks are rejected because the password is later written to sudo's stdin followed
        // by "\n". An embedded break would end it early.
        if (user.Length == 0 || secret.Length == 0 || secret.Contains('\n') || secret.Contains('\r'))
        {
            status.Text = "Enter the Beacon administrator account and password.";
            return;
        }
        Busy(true); status.Text = "Checking the scoring server and Beacon…";
        try
        {
            // A server whose identity cannot be read stops setup here, before the Beacon is touched.
            string identity = await ServerIdentityAsync();
            // Awaited on the UI thread so the confirmation box can be shown; only the key probe
            // itself runs on a worker.
            var trustedKey = await TrustedHostKeyAsync(address, user);
            if (trustedKey is null) { status.Text = "Device trust canceled. The Beacon was not changed."; return; }
            // All SSH and SFTP work runs off the UI thread, so status updates inside go through
            // Invoke.
            await Task.Run(async () =>
            {
                using var client = new SshClient(address, user, secret);
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
                // Pins the session: Connect succeeds only if the live key's fingerprint equals the
                // stored one.
                client.HostKeyReceived += (_, e) => e.CanTrust = Convert.ToBase64String(
                    SHA256.HashData(e.HostKey)).TrimEnd('=') == trustedKey;
                client.Connect();
                string? identityText;
                // Reading the enrollment file first proves the credentials and prior setup. A
                // non-zero exit stops before anything is uploaded.
                using (var read = client.CreateCommand("cat /var/lib/pelneno-beacon/enrollment.json"))
                {
                    read.CommandTimeout = TimeSpan.FromSeconds(15);
                    identityText = read.Execute();
                    if (read.ExitStatus != 0)
                        throw new InvalidOperationException("This Beacon has no existing display assignment. Complete its initial display setup first.");
                }
                using (var existing = JsonDocument.Parse(identityText))
                {
                    var oldRoot = existing.RootElement;
                    var beaconId = oldRoot.GetProperty("beaconId").GetString() ?? "";
                    displayId = oldRoot.GetProperty("displayId").GetString() ?? "";
                    var oldServerId = oldRoot.TryGetProperty("serverId", out var oldServerIdElement) ? oldServerIdElement.GetString() ?? "" : "";
                    // beaconId and the old serverId are inserted into the installer command, so
                    // they are checked first. An absent serverId becomes empty, and a non-empty
                    // one must be a D-format GUID.
                    if (!Regex.IsMatch(beaconId, "^beacon-[a-zA-Z0-9_-]{1,64}$") ||
                        oldServerId.Length > 0 && !Guid.TryParseExact(oldServerId, "D", out _))
                        throw new InvalidOperationException("The Beacon's saved assignment is invalid. No changes were made.");
                    Invoke(() => status.Text = "Applying Beacon update and assignment. Keep this window open…");
                    // A random per-run directory keeps concurrent or repeated runs from sharing
                    // uploaded files.
                    var temp = "/tmp/pelneno-setup-" + Guid.NewGuid().ToString("N");
                    // A second session with the same credentials and the same host-key pin, used
                    // only for file transfer.
                    using var sftp = new SftpClient(address, user, secret);
                    sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
                    sftp.HostKeyReceived += (_, e) => e.CanTrust = Convert.ToBase64String(
                        SHA256.HashData(e.HostKey)).TrimEnd('=') == trustedKey;
                    sftp.Connect();
                    sftp.CreateDirectory(temp); sftp.ChangePermissions(temp, 700);
                    try
                    {
                        foreach (var name in new[] { "pelneno_nexus_discovery.py", "pelneno_display_host.py",
                            "pelneno_network_setup.py", "pelneno_beacon.py", "install_server_identity.py" })
                        {
                            // Each script is an embedded resource named "Beacon." plus its file
                            // name. A missing one aborts before the installer runs, and the
                            // finally block still removes the temp directory.
                            using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Beacon." + name)
                                ?? throw new InvalidOperationException("Missing Beacon update. Reinstall Companion.");
                            sftp.UploadFile(input, temp + "/" + name);
                        }
                        // -S reads the password from stdin, -k ignores any cached sudo login, -p
                        // '' suppresses the prompt text, and -- ends sudo's options. python3 -B
                        // skips writing bytecode files.
                        using var command = client.CreateCommand(
                            $"sudo -S -k -p '' -- /usr/bin/python3 -B {temp}/install_server_identity.py --server {serverIp} --server-id '{identity}' --beacon-id {beaconId} --port {port} --folder {folder} --previous-server-id '{oldServerId}'");
                        command.CommandTimeout = TimeSpan.FromSeconds(90);
                        // The command is started before its input stream is written, so sudo is
                        // already waiting to read. The password bytes are zeroed once sent.
                        var pending = command.ExecuteAsync(CancellationToken.None);
                        using (var input = command.CreateInputStream())
                        {
                            var bytes = Encoding.UTF8.GetBytes(secret + "\n");
                            try { await input.WriteAsync(bytes); await input.FlushAsync(); } finally { CryptographicOperations.ZeroMemory(bytes); }
                        }
                        await pending;
                        // The password is masked in the error text in case the remote side echoed
                        // it.
                        if (command.ExitStatus != 0)
                            throw new InvalidOperationException("Beacon setup did not complete. " + command.Error.Replace(secret, "[hidden]"));
                        // Confirms the installer's effect. The saved serverId, address and port
                        // must equal the requested ones, and displayId must match the value read
                        // before setup.
                        using var read = client.CreateCommand("cat /var/lib/pelneno-beacon/enrollment.json");
                        read.CommandTimeout = TimeSpan.FromSeconds(15);
                        using var response = JsonDocument.Parse(read.Execute());
                        var root = response.RootElement;
                        if ((root.TryGetProperty("serverId", out var savedIdentity) ? savedIdentity.GetString() ?? "" : "") != identity ||
                            root.GetProperty("nexusAddress").GetString() != serverIp.ToString() ||
                            root.GetProperty("nexusPort").GetInt32() != port ||
                            root.GetProperty("displayId").GetString() != displayId)
                            throw new InvalidOperationException("The saved server could not be verified. Reopen setup to check it.");
                        Invoke(() => status.Text = $"Saved: {server}:{port}. The previous server has been replaced. Automatic switching to another server is disabled.");
                    }
                    finally
                    {
                        // Removes the files directly inside the temp folder, then the folder.
                        // Cleanup errors are ignored so they cannot replace the setup result or
                        // error being reported.
                        try
                        {
                            foreach (var file in sftp.ListDirectory(temp))
                                if (!file.IsDirectory) sftp.DeleteFile(file.FullName);
                            sftp.DeleteDirectory(temp);
                        }
                        catch { }
                    }
                }
            });
        }
        catch (Exception x) { status.Text = "Setup stopped: " + x.Message.Replace(secret, "[hidden]"); }
        finally { password.Clear(); secret = ""; Busy(false); }
    }
}
