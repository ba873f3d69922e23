#nullable enable
using System.Text.RegularExpressions;

namespace TorneVex;

static class SiteRoutes {
	internal const string DefaultFolder = "Live";

	// Only the Testing preview folder is accepted; anything else falls back to Live.
	internal static string SavedFolder(string? value) =>
		value == "Testing" ? "Testing" : DefaultFolder;

	// Stable label for a site folder, as operators see it - never the raw path.
	internal static string EnvironmentLabel(string folder) =>
		folder == "Testing" ? "Beta (Testing)" : DefaultFolder;

	/// <summary>
	/// Accepts 1 to 40 ASCII letters, digits, underscores or hyphens. The \z anchor also rejects a
	/// trailing newline. The name is returned unchanged, and anything else throws
	/// ArgumentException.
	/// </summary>
	internal static string Folder(string folder) {
		if (!Regex.IsMatch(folder, @"\A[A-Za-z0-9_-]{1,40}\z"))
				throw new ArgumentException("Invalid site folder.");
		return folder;
	}

	// Only the Live site keeps its API scripts in an api subfolder.
	internal static string ApiFolder(string folder) => Folder(folder) == DefaultFolder ? DefaultFolder + "/api" : folder;

	internal static string ApiRoot(string address, int port, string folder) =>
		"http://" + address + ":" + port + "/" + ApiFolder(folder) + "/";

	// Live serves the scoreboards from their womens/ and mens/ subfolders; other site folders serve them flat,
	// except the 6x1 board, which keeps its subfolder everywhere.
	internal static string Board(string folder, string script) {
		// Called only to throw on an invalid folder name.
		Folder(folder);
		foreach (var board in Boards) {
			// Accepts either the bare or the prefixed name. Example:
			// "womens/beamboard_v1.nxscript" under Testing gives "beamboard_v1.nxscript", while
			// "6x1board.nxscript" gives "mens/6x1board.nxscript" in every folder.
			if (script == board.Key || script == board.Value)
					return folder == DefaultFolder || board.Key == "6x1board.nxscript" ? board.Value : board.Key;
		}
		throw new ArgumentException("Unknown scoreboard route.");
	}

	/// <summary>
	/// An invalid folder name also yields false, because Folder throws ArgumentException as well.
	/// </summary>
	internal static bool IsBoard(string folder, string script) {
		try {
			Board(folder, script);
			return true;
		} catch (ArgumentException) {
			return false;
		}
	}

	/// <summary>
	/// Keys are the flat script names and values are the Live subfolder paths. Matching is
	/// case-sensitive.
	/// </summary>
	static readonly Dictionary<string, string> Boards = new Dictionary<string, string>(StringComparer.Ordinal) {
		["vaultboard_v1.nxscript"] = "womens/vaultboard_v1.nxscript",
		["barsboard_v1.nxscript"] = "womens/barsboard_v1.nxscript",
		["beamboard_v1.nxscript"] = "womens/beamboard_v1.nxscript",
		["floorboard_v1.nxscript"] = "womens/floorboard_v1.nxscript",
		["multiboard_v1.nxscript"] = "womens/multiboard_v1.nxscript",
		["allboard_v1.nxscript"] = "womens/allboard_v1.nxscript",
		["splitvtbbboard_v1.nxscript"] = "womens/splitvtbbboard_v1.nxscript",
		["splitubfxboard_v1.nxscript"] = "womens/splitubfxboard_v1.nxscript",
		["mensfloorboard_v1.nxscript"] = "mens/mensfloorboard_v1.nxscript",
		["menspommelboard_v1.nxscript"] = "mens/menspommelboard_v1.nxscript",
		["mensringsboard_v1.nxscript"] = "mens/mensringsboard_v1.nxscript",
		["mensvaultboard_v1.nxscript"] = "mens/mensvaultboard_v1.nxscript",
		["mensparallelbarsboard_v1.nxscript"] = "mens/mensparallelbarsboard_v1.nxscript",
		["mensmultiboard_v1.nxscript"] = "mens/mensmultiboard_v1.nxscript",
		["menshistoryboard_v1.nxscript"] = "mens/menshistoryboard_v1.nxscript",
		["menshighbarboard_v1.nxscript"] = "mens/menshighbarboard_v1.nxscript",
		["6x1board.nxscript"] = "mens/6x1board.nxscript"
	};
}
