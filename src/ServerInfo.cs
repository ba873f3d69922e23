/*
 * Mutable holder for one server's address, name, version and connection state.
 */
namespace TorneVex;

class ServerInfo {
	public string IPAddress { get; set; } = "";
	public string Name { get; set; } = "";
	public string Version { get; set; } = "";
	public bool Connected { get; set; }
}
