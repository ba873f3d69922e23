/*
 * Defines the choices a companion machine works with: which role it plays, and the stage its link
 * to the server is in.
 */
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Renci.SshNet;

namespace TorneVex;

internal enum CompanionRole
{
    DisplayPc,
    ServerControlPc,
    Both
}

internal enum CompanionConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}
