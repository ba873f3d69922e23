/*
 * Finds a server by the identity GUID it reports, using a caller-supplied probe that maps an
 * address to a GUID. The saved address is probed alone first, and the remaining distinct addresses
 * are then probed in parallel.
 */
#nullable enable
namespace TorneVex;

static class ServerRediscovery {
	// The saved address is probed first; the remaining addresses are probed at most 32 at a time.
	internal static async Task<string?> FindAsync(Guid expected, string? savedAddress,
			IEnumerable<string> addresses,
			Func<string, CancellationToken, Task<Guid>> identity, CancellationToken cancellation) {
		// An empty expected GUID would match nothing useful, so the search is skipped.
		if (expected == Guid.Empty)
				return null;
		if (await identity(savedAddress!, cancellation) == expected)
				return savedAddress;
		using var limit = new SemaphoreSlim(32);
		var tasks = addresses.Where(address => address != savedAddress).Distinct().Select(async address => {
			await limit.WaitAsync(cancellation);
			try {
				return await identity(address, cancellation) == expected ? address : null;
			} finally {
				limit.Release();
			}
		});
		// WhenAll keeps input order, so if several addresses match, the earliest one in the list
		// wins, not the fastest to answer.
		var matches = await Task.WhenAll(tasks);
		cancellation.ThrowIfCancellationRequested();
		return matches.FirstOrDefault(address => address != null);
	}
}
