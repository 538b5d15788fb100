using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Thirai.Services;

/// <summary>A Jellyfin server found on the local network.</summary>
public sealed class DiscoveredServer
{
    /// <summary>For example http://192.168.1.10:8096</summary>
    public string? Address { get; set; }

    public string? Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Finds Jellyfin servers automatically.
///
/// A server answers a question posted to UDP port 7359 (the Jellyfin discovery
/// protocol), so the server is found without anyone typing an address.
/// </summary>
public static class ServerDiscovery
{
    // "who is JellyfinServer?" tells any server to introduce itself.
    private static readonly byte[] Probe = Encoding.UTF8.GetBytes("who is JellyfinServer?");

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Listens for answers for <paramref name="wait"/> and returns the servers found.</summary>
    public static async Task<List<DiscoveredServer>> FindAsync(TimeSpan wait)
    {
        var found = new List<DiscoveredServer>();

        // Only IPv4 is used, since the probes go out as IPv4 broadcasts.
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };

        // Windows reports an unreachable port as an error on the socket itself,
        // which is not wanted while listening.
        const int SioUdpConnReset = unchecked((int)0x9800000C);
        try
        {
            // Four zero bytes switch off that reporting for this socket.
            udp.Client.IOControl(SioUdpConnReset, new byte[] { 0, 0, 0, 0 }, null);
        }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException)
        {
            // Not supported here; listening still works.
        }

        foreach (var broadcast in BroadcastAddresses())
        {
            try
            {
                // One socket sends every probe, so all answers arrive at the same port.
                await udp.SendAsync(Probe, Probe.Length, new IPEndPoint(broadcast, 7359));
            }
            catch (SocketException)
            {
                // A temporary interface; the next subnet still works.
            }
        }

        // The token ends the listen after wait, however many answers came in.
        using var cancel = new CancellationTokenSource(wait);
        try
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync(cancel.Token);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Another address answered with an error; the listen continues.
                    continue;
                }

                try
                {
                    var server = JsonSerializer.Deserialize<DiscoveredServer>(result.Buffer, Json);
                    // An answer without an address is no use; a server heard on several subnets is
                    // kept once, by Id.
                    if (server?.Address is not null && found.All(s => s.Id != server.Id))
                        found.Add(server);
                }
                catch (JsonException)
                {
                    // Not a valid server announcement.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The listening window has passed.
        }

        return found;
    }

    /// <summary>A directed broadcast for each network the PC is connected to.</summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // THIRAI_DISCOVERY_ADDRESS, when set, is the one address probed.
        if (System.Environment.GetEnvironmentVariable("THIRAI_DISCOVERY_ADDRESS") is { Length: > 0 } configured)
        {
            yield return IPAddress.Parse(configured);
            yield break;
        }

        // The limited broadcast goes first; the directed ones reach each subnet through its own
        // interface.
        yield return IPAddress.Broadcast;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            foreach (var info in nic.GetIPProperties().UnicastAddresses)
            {
                if (info.Address.AddressFamily != AddressFamily.InterNetwork || info.IPv4Mask is null)
                    continue;

                var address = info.Address.GetAddressBytes();
                var mask = info.IPv4Mask.GetAddressBytes();
                var broadcast = new byte[4];
                for (var i = 0; i < 4; i++)
                    broadcast[i] = (byte)(address[i] | ~mask[i]);

                yield return new IPAddress(broadcast);
            }
        }
    }
}
