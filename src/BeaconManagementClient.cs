/*
 * Manages one beacon's management channel over HTTP, keeping a per-beacon credential (a client id
 * plus a base64 32-byte key) in a file encrypted with Windows DPAPI for the current user. Each
 * operation in SendAsync first fetches a fresh challenge nonce, then encrypts the JSON message
 * with AES-GCM, using protocol, beacon id, client id and nonce as associated data, posts it to
 * /rpc and decrypts the reply. PreparePairingAsync makes sure a credential exists and that the
 * beacon offers pairing. PairAsync then sends the new key encrypted under a key derived from the
 * code shown on the beacon. A supplied transport delegate replaces every HTTP call made by
 * PostAsync.
 */
#nullable enable
// File: BeaconManagementClient.cs
// Purpose: Pair-once, mutually challenged, per-operation HTTP client for Beacon management

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorneVex;

internal sealed class BeaconManagementClient : IDisposable
{
    internal BeaconManagementClient(
        UtilityBeacon beacon,
        string? credentialDirectory = null,
        int port = 47780,
        TimeSpan? timeout = null,
        Func<string, object, CancellationToken, Task<JsonElement>>? transport = null)
    {
        this.beacon = beacon;
        this.transport = transport;
        this.port = port;
        // The id pattern restricts characters to letters, digits, underscore and hyphen, so the id
        // can be used directly as the credential file name below; the address must parse as a
        // literal IP.
        if (!Regex.IsMatch(beacon.Id, @"^beacon-[a-zA-Z0-9_-]{1,64}$") || !IPAddress.TryParse(beacon.Address, out _)) throw new InvalidOperationException("Invalid Beacon identity. Search again.");
        // Proxies and redirects are disabled, the default timeout is ten seconds, and response
        // bodies over 32 KiB are rejected.
        http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = timeout ?? TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 32 * 1024 };
        var directory = credentialDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNo Companion", "BeaconAuthorization");
        Directory.CreateDirectory(directory);
        credentialPath = Path.Combine(directory, beacon.Id + ".bin");
        // Unprotect only succeeds for the same Windows user who saved the file; a corrupt or
        // foreign file makes the constructor throw.
        if (File.Exists(credentialPath)) credential = JsonSerializer.Deserialize<Credential>(ProtectedData.Unprotect(File.ReadAllBytes(credentialPath), null, DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Must match the protocol reported by each challenge and forms the first field of the
    /// associated data.
    /// </summary>
    internal const string Protocol = "pelneno-management/1";
    private readonly UtilityBeacon beacon;
    private readonly HttpClient http;
    private readonly string credentialPath; private readonly int port;
    private Credential? credential;
    private readonly Func<string, object, CancellationToken, Task<JsonElement>>? transport;
    internal bool HasCredential => credential is not null;
    internal async Task PreparePairingAsync(CancellationToken cancellation)
    {
        // A credential is created and stored before contacting the beacon, so the client id sent
        // here is the one later used by PairAsync; an existing credential is reused.
        if (credential is null) SaveCredential(new Credential(Guid.NewGuid().ToString("D"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
        var identity = await PostAsync("/pairing-request", new { clientId = credential!.ClientId }, cancellation);
        if (identity.GetProperty("beaconId").GetString() != beacon.Id) throw new InvalidOperationException("Beacon identity changed. Search again.");
        var challenge = await PostAsync("/challenge", new { clientId = credential.ClientId }, cancellation);
        if (challenge.GetProperty("beaconId").GetString() != beacon.Id || !challenge.GetProperty("pairingAvailable").GetBoolean()) throw new InvalidOperationException("Pairing is temporarily unavailable. Wait for the current code window to expire, then retry.");
    }

    private void SaveCredential(Credential value) {
        var raw = JsonSerializer.SerializeToUtf8Bytes(value);
        // Writing to a temporary file and moving it over the target replaces the file whole. The
        // field is updated only after the write succeeds, and the serialized key bytes are zeroed
        // either way.
        try { var protected_ = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser); var temp = credentialPath + ".tmp"; File.WriteAllBytes(temp, protected_); File.Move(temp, credentialPath, true); credential = value; }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    internal async Task PairAsync(string code, CancellationToken cancellation)
    {
        // A code such as eight hyphen-separated groups of four hex digits compacts to 32 hex
        // characters, which decode to 16 bytes.
        string compact = code.Replace("-", "").Replace(" ", "").Trim();
        if (!Regex.IsMatch(compact, @"^[A-Fa-f0-9]{32}$")) throw new InvalidOperationException("Enter all eight groups of the code shown on the Beacon monitor.");
        var value = credential ?? new Credential(Guid.NewGuid().ToString("D"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        SaveCredential(value);
        byte[] rawCode = Convert.FromHexString(compact);
        // The pairing key is SHA-256 over the ASCII prefix followed by the 16 code bytes, giving
        // the 32 bytes AES-256-GCM needs; both sides can derive it only from the displayed code.
        var material = Encoding.UTF8.GetBytes("pelneno-pairing-v1:").Concat(rawCode).ToArray();
        var key = SHA256.HashData(material);
        // The proposed long-term key travels encrypted under the code-derived key; all
        // code-derived buffers are zeroed whatever the outcome.
        try { await SendAsync(new { action = "pair", proposedKey = value.Key }, cancellation, key); }
        finally { CryptographicOperations.ZeroMemory(rawCode); CryptographicOperations.ZeroMemory(material); CryptographicOperations.ZeroMemory(key); }
    }

    internal async Task<JsonElement> SendAsync(object message, CancellationToken cancellation = default, byte[]? pairingKey = null)
    {
        if (credential is null) throw new InvalidOperationException("Pair this Companion with the Beacon first.");
        var challenge = await PostAsync("/challenge", new { clientId = credential.ClientId }, cancellation);
        if (challenge.GetProperty("beaconId").GetString() != beacon.Id || challenge.GetProperty("protocol").GetString() != Protocol) throw new InvalidOperationException("Beacon identity changed. Search again.");
        // Pairing proceeds only while the beacon reports an open pairing window.
        if (pairingKey is not null && !challenge.GetProperty("pairingAvailable").GetBoolean()) throw new InvalidOperationException("Pairing is not available. If this PC is already paired, use Change Event. Otherwise use the authorized recovery process.");
        string nonce = challenge.GetProperty("challenge").GetString()!;
        // For example, "pelneno-management/1|beacon-a1|<clientId>|<nonce>", which ties the
        // ciphertext to this beacon, client and single challenge.
        var aad = Encoding.UTF8.GetBytes($"{Protocol}|{beacon.Id}|{credential.ClientId}|{nonce}");
        var key = pairingKey ?? Convert.FromBase64String(credential.Key);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(message);
        try {
            using var aes = new AesGcm(key, 16);
            // A fresh 12-byte nonce is drawn per message; GCM output is the same length as the
            // plaintext, with a separate 16-byte tag.
            var iv = RandomNumberGenerator.GetBytes(12); var encrypted = new byte[plaintext.Length]; var tag = new byte[16];
            aes.Encrypt(iv, plaintext, encrypted, tag, aad);
            // The tag is appended after the ciphertext, which is how the reply is split apart
            // below.
            var envelope = new { clientId = credential.ClientId, challenge = nonce, pairing = pairingKey is not null, nonce = Convert.ToBase64String(iv), ciphertext = Convert.ToBase64String(encrypted.Concat(tag).ToArray()) };
            var encryptedReply = await PostAsync("/rpc", envelope, cancellation);
            var combined = Convert.FromBase64String(encryptedReply.GetProperty("ciphertext").GetString()!);
            // A reply shorter than one tag cannot hold a valid message, so it is rejected as a
            // cryptographic failure.
            if (combined.Length < 16) throw new CryptographicException();
            var answer = new byte[combined.Length - 16];
            try {
                // The reply is authenticated with the request's associated data plus "|response",
                // so a request ciphertext cannot verify as a reply; any mismatch throws from
                // Decrypt.
                aes.Decrypt(Convert.FromBase64String(encryptedReply.GetProperty("nonce").GetString()!), combined.AsSpan(0, answer.Length), combined.AsSpan(answer.Length), answer, aad.Concat(Encoding.UTF8.GetBytes("|response")).ToArray());
                using var doc = JsonDocument.Parse(answer);
                // Cloning lets the returned element outlive the disposed document.
                var root = doc.RootElement.Clone();
                if (!root.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(root.TryGetProperty("error", out var e) ? e.GetString() : "Operation failed.");
                return root;
            } finally { CryptographicOperations.ZeroMemory(answer); }
        } finally {
            CryptographicOperations.ZeroMemory(plaintext);
            // A caller-supplied pairing key is left for PairAsync to zero; only the key decoded
            // here is wiped.
            if (pairingKey is null) CryptographicOperations.ZeroMemory(key);
        }
    }

    private async Task<JsonElement> PostAsync(string path, object value, CancellationToken cancellation)
    {
        // With a transport, none of the HTTP status mapping below applies.
        if (transport is not null) return await transport(path, value, cancellation);
        using var body = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
        // Plain HTTP: only /rpc bodies are encrypted, while pairing requests and challenges travel
        // in clear.
        using var reply = await http.PostAsync($"http://{beacon.Address}:{port}{path}", body, cancellation);
        // Pairing-request failures are mapped to user guidance: 404 means missing firmware, and
        // 409 may carry a server error message.
        if (path == "/pairing-request" && !reply.IsSuccessStatusCode)
        {
            if (reply.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("Install the Beacon pairing/setup firmware update before pairing this PC.");
            if (reply.StatusCode == HttpStatusCode.Conflict)
            {
                using var details = JsonDocument.Parse(await reply.Content.ReadAsStringAsync(cancellation));
                // The server's message is capped at 300 characters before being shown.
                if (details.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String) throw new InvalidOperationException((err.GetString() ?? "Pairing unavailable.").Substring(0, Math.Min(err.GetString()!.Length, 300)));
            }
            throw new InvalidOperationException("A pairing window is active or temporarily locked. Wait for its ten-minute expiry and retry. Existing paired PCs remain authorized.");
        }
        // Server errors throw HttpRequestException, so callers can tell a restart apart from an
        // authorization failure.
        if ((int)reply.StatusCode >= 500) throw new HttpRequestException("Beacon services are restarting or temporarily unavailable.");
        // Any other non-success status, such as 401 or 403, is reported as an authorization
        // failure.
        if (!reply.IsSuccessStatusCode) throw new InvalidOperationException("Beacon authorization failed or expired. Pairing is required for this PC.");
        using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync(cancellation)); return doc.RootElement.Clone();
    }
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Key holds base64 of 32 random bytes used as the AES-GCM key for normal operations.
    /// </summary>
    private sealed record Credential(string ClientId, string Key);
}
