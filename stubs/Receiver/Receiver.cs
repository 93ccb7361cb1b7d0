/*
 * Stand-in for the receiver app that runs on a TV (a device this project does not rebuild). One
 * Receiver hosts one or several stand-in TVs in this process: a UDP socket answers the PC's
 * discovery probe with one reply per TV, and each TV keeps its own WebSocket server (see
 * StandInTv). The console program and the tests both start it through StartAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PC2TV.Stubs;

/// <summary>What one stand-in TV is: its name, id (a slug of the name by default), language,
/// caps JSON (null = AVC, HEVC, HDR10, HLG and three styles), height limit and audio track labels.</summary>
public sealed record TvOptions(string Name, string? Id = null, string Lang = "en", string? CapsJson = null, int MaxHeight = 0, string[]? AudioTracks = null);

/// <summary>Hosts the stand-in TVs and answers discovery for all of them.</summary>
public sealed class Receiver : IAsyncDisposable
{
    private readonly UdpClient? udp;
    private readonly CancellationTokenSource cts = new();

    /// <summary>Where the TVs' WebSocket servers listen: loopback for the tests, any address for
    /// the program so that a PC on the network can reach it.</summary>
    internal static IPAddress Address = IPAddress.Loopback;

    public IReadOnlyList<StandInTv> Tvs { get; }

    public StandInTv this[string name] => Tvs.First(t => t.Name == name);

    private Receiver(int discoveryPort, StandInTv[] tvs)
    {
        Tvs = tvs;
        if (discoveryPort == 0) return;
        udp = new UdpClient();
        // Several receivers (or a test and the program) may share the discovery port on one machine.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
        _ = AnswerDiscovery(udp);
    }

    /// <summary>Starts the TVs' servers and, unless discoveryPort is 0, the discovery socket.</summary>
    public static Task<Receiver> StartAsync(int discoveryPort, params TvOptions[] tvs) =>
        Task.FromResult(new Receiver(discoveryPort, tvs.Select(o => new StandInTv(o)).ToArray()));

    private async Task AnswerDiscovery(UdpClient socket)
    {
        while (!cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await socket.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            try
            {
                if (StandInTv.Str(JsonNode.Parse(Encoding.UTF8.GetString(r.Buffer)), "type") != "discover") continue;
            }
            catch { continue; }  // not JSON: not a probe
            foreach (var tv in Tvs)
            {
                var reply = new JsonObject { ["type"] = "tv", ["id"] = tv.Id, ["name"] = tv.Name, ["wsPort"] = tv.Port };
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                try { await socket.SendAsync(bytes, r.RemoteEndPoint); } catch (SocketException) { }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        cts.Cancel();
        udp?.Dispose();
        foreach (var tv in Tvs) await tv.DisposeAsync();
    }
}
