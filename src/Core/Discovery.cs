/*
 * Broadcasts a small JSON probe to UDP port 47800 on every broadcast address the PC has, and
 * raises Found with a TvDevice for each JSON reply of type "tv". One socket on an ephemeral port
 * both sends and receives. The receive loop started by the constructor runs until Dispose cancels
 * it. Search can be called repeatedly, and every reply raises Found again, since nothing here
 * deduplicates.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

// finds boxes by udp broadcast discovery.
public sealed class Discovery : IDisposable {
    private static readonly byte[] Probe = System.Text.Encoding.UTF8.GetBytes("{\"type\":\"discover\",\"v\":2}");
    private readonly UdpClient udp;
    private readonly CancellationTokenSource cts = new();
    public event Action<TvDevice>? Found;

    // one ephemeral socket sends the probes and hears the replies
    public Discovery() {
        // Port 0 lets the system pick a free port; replies return to it because the probes leave
        // from this same socket.
        udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        try { udp.Client.IOControl(-1744830452, [0], null); } catch { } // no ICMP-unreachable kills on Windows
        _ = ReceiveLoop();
    }

    // probe on every attempt: a NIC that comes up or an AP that rebooted mid-run is
    // reachable only from the next probe, and several broadcasts beat one lost probe
    public void Search() {
        // PC2TV_DISCOVERY names the one address to probe instead of the broadcasts.
        var only = Environment.GetEnvironmentVariable("PC2TV_DISCOVERY");
        foreach (var broadcast in string.IsNullOrEmpty(only) ? BroadcastAddresses() : new[] { IPAddress.Parse(only) }) {
            try { udp.Send(Probe, Probe.Length, new IPEndPoint(broadcast, Protocol.DiscoveryPort)); } catch { }
        }
    }

    // the limited broadcast plus the directed broadcast of every up ipv4 network:
    // a directed subnet broadcast finds a box where the limited broadcast cannot
    private static IEnumerable<IPAddress> BroadcastAddresses() {
        var all = new HashSet<IPAddress> { IPAddress.Broadcast };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses) {
                if (a.Address.AddressFamily == AddressFamily.InterNetwork) {
                    var ip = a.Address.GetAddressBytes();
                    var mask = a.IPv4Mask.GetAddressBytes();
                    byte[] bc = new byte[ip.Length];
                    for (var i = 0; i < ip.Length; i++) bc[i] = (byte)(ip[i] | ~mask[i]);
                    all.Add(new IPAddress(bc));
                }
            }
        }
        return all;
    }

    private async Task ReceiveLoop() {
        while (!cts.IsCancellationRequested) {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            try {
                var o = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(r.Buffer));
                if (Protocol.Str(o, "type") != "tv") continue;
                // A reply without an id is keyed by the sender's IP. A missing or non-positive
                // wsPort falls back to 47801, and a malformed datagram is skipped by the catch
                // below.
                var id = Protocol.Str(o, "id") ?? r.RemoteEndPoint.Address.ToString();
                var name = Protocol.Str(o, "name") ?? Loc.T("Box.DefaultName");
                var wsPort = (int)Protocol.Long(o, "wsPort");
                Found?.Invoke(new TvDevice(id, name, r.RemoteEndPoint.Address.ToString(), wsPort > 0 ? wsPort : Protocol.ControlPort));
            } catch { }
        }
    }

    /// <summary>
    /// Cancelling first ends the pending ReceiveAsync with OperationCanceledException; disposing
    /// the socket also breaks the loop through ObjectDisposedException.
    /// </summary>
    public void Dispose() { cts.Cancel(); udp.Dispose(); }
}
