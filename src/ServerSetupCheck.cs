/*
 * Asks a server for its identity over HTTP and returns either a non-empty GUID or a message for
 * the operator. The first CheckAsync builds a short-lived client (5 s timeout, 16 KB response cap,
 * no proxy, no redirects) and hands it to the second, which does the work. Callers that have their
 * own client can call the second directly. HTTP errors, timeouts, unreachable hosts and unreadable
 * replies come back as a result with an empty GUID; a cancellation requested by the caller still
 * propagates.
 */
#nullable enable
using System.Net;
using System.Text.Json;

namespace TorneVex;

// Ready only when the server returned a valid, non-empty identity.
sealed record ServerSetupResult(Guid Identity, string? Problem) {
	/// <summary>
	/// Readiness depends only on the GUID; Problem is empty on success.
	/// </summary>
	internal bool Ready => Identity != Guid.Empty;
}

static class ServerSetupCheck {
	internal static async Task<ServerSetupResult> CheckAsync(UtilityServer server,
			CancellationToken cancellation = default) {
		// A fresh bounded client with no proxy and no redirects.
		using var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
		using var client = new HttpClient(handler) {
			Timeout = TimeSpan.FromSeconds(5),
			MaxResponseContentBufferSize = 16 * 1024
		};
		return await CheckAsync(client, server, cancellation);
	}

	internal static async Task<ServerSetupResult> CheckAsync(HttpClient client, UtilityServer server,
			CancellationToken cancellation = default) {
		string label = $"{server.Name} ({server.Address}:{server.Port})";
		string repair = "Run PelneNo Beacon Setup Update on " + server.Name +
			", choose that server’s ProScore installation folder, and install the update. Then reconnect Companion and retry. " +
			"Copying scoreboard files alone does not complete server setup.";
		try {
			var route = $"http://{server.Address}:{server.Port}/{SiteRoutes.ApiFolder(server.Folder)}" +
				"/serveridentity_v1.nxscript";
			using var response = await client.GetAsync(route, cancellation);
			// A 404 is treated as the identity script not being installed, so it gets repair
			// instructions instead of the generic HTTP message.
			if (response.StatusCode == HttpStatusCode.NotFound) {
				return new ServerSetupResult(Guid.Empty, label + " is missing its Beacon server setup component.\r\n\r\n" + repair);
			}
			if (!response.IsSuccessStatusCode) {
				return new ServerSetupResult(Guid.Empty, $"Could not check Beacon setup on {label} (HTTP {(int)response.StatusCode}). " +
					"Check the server connection and retry. No identity was changed.");
			}
			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
			var root = document.RootElement;
			// Accepted only when ok is JSON true, schemaVersion is exactly 1, and serverId is a
			// hyphenated GUID string ("D" format) that is not empty. A braced GUID or
			// schemaVersion 2 falls through to the error handling below.
			if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
					root.TryGetProperty("schemaVersion", out var schema) && schema.TryGetInt32(out int schemaValue) &&
					schemaValue == 1 && root.TryGetProperty("serverId", out var identity) &&
					identity.ValueKind == JsonValueKind.String && Guid.TryParseExact(identity.GetString(), "D", out var serverId) &&
					serverId != Guid.Empty) {
				return new ServerSetupResult(serverId, "");
			}
			string error = root.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String
				? message.GetString() ?? "" : "";
			// Only an error containing "not initialized", in any case, gets the setup repair text;
			// any other reply, including one with no error at all, is reported as an invalid
			// identity.
			if (error.Contains("not initialized", StringComparison.OrdinalIgnoreCase)) {
				return new ServerSetupResult(Guid.Empty, label + " has not been initialized for Beacon assignment. Its permanent server ID is missing.\r\n\r\n" + repair);
			}
			return new ServerSetupResult(Guid.Empty, label + " returned an invalid or unsupported server identity. " +
				"Restore the server’s original identity from backup or contact support. Do not create a replacement identity or copy another server’s ID.");
		} catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
			// HttpClient reports its own timeout as a cancellation. The filter separates that from
			// the caller's token, whose cancellation is rethrown.
			return new ServerSetupResult(Guid.Empty, "The Beacon setup check on " + label +
				" timed out. Check the connection and retry; no identity was changed.");
		} catch (HttpRequestException) {
			return new ServerSetupResult(Guid.Empty, "Could not reach the Beacon setup endpoint on " + label +
				". Check the connection and retry; no identity was changed.");
		} catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) {
			// Malformed JSON or a value of an unexpected shape is reported as an unreadable
			// response instead of escaping as an exception.
			return new ServerSetupResult(Guid.Empty, label + " returned an unreadable Beacon setup response. " +
				"Check that the PelneNo server setup component is installed correctly, then retry. No identity was changed.");
		}
	}
}
