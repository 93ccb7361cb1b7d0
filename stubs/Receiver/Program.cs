/*
 * The stand-in receiver as a program: acts as the TVs named on the command line, prints every
 * message each TV receives and sends, and takes console lines as the TVs' remote controls
 * ("<tv> <command> [args]"). Ends on "quit" or at the end of input.
 *   dotnet run --project stubs/Receiver -- [--port 47800] --tv "Bedroom" [--tv "Kitchen" ...]
 *     [--lang de] [--fail-originals "text"] [--no-hevc]
 */
using System.Net;

namespace PC2TV.Stubs;

internal static class Program
{
    private const string Help = "<tv> play | pause | toggle | seek <seconds> | next | prev | stop | browse [folderId [path]] | open <mediaId> | limits <height> | fail [text]; quit";

    private static async Task Main(string[] args)
    {
        var (port, lang, fail, caps, names) = (47800, "en", (string?)null, (string?)null, new List<string>());
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--tv": names.Add(args[++i]); break;
                case "--lang": lang = args[++i]; break;
                case "--fail-originals": fail = args[++i]; break;
                case "--no-hevc": caps = """{"video":["video/avc"],"hdr":["HDR10","HLG"],"styles":["standard","vivid","movie"]}"""; break;
            }
        }
        if (names.Count == 0) names.Add("Stand-in TV");

        // A PC elsewhere on the network dials the address its discovery reply came from.
        Receiver.Address = IPAddress.Any;
        await using var receiver = await Receiver.StartAsync(port, names.Select(n => new TvOptions(n, Lang: lang, CapsJson: caps)).ToArray());
        foreach (var tv in receiver.Tvs)
        {
            tv.FailOriginals = fail;
            tv.Log = Console.WriteLine;
            Console.WriteLine($"{tv.Name}: id {tv.Id}, WebSocket port {tv.Port}");
        }
        Console.WriteLine($"Discovery on UDP {port}. {Help}");

        while (Console.ReadLine() is { } line && line.Trim() != "quit")
        {
            // The longest TV name the line starts with, so names may hold spaces.
            var tv = receiver.Tvs.Where(t => line.StartsWith(t.Name + " ", StringComparison.OrdinalIgnoreCase))
                                 .MaxBy(t => t.Name.Length);
            var words = tv is null ? [] : line[(tv.Name.Length + 1)..].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string? Arg(int n) => words.Length > n ? words[n] : null;
            switch (tv is null ? null : Arg(0))
            {
                case "play" or "pause" or "toggle" or "next" or "prev": tv!.Request(words[0]); break;
                case "seek" when double.TryParse(Arg(1), out var s): tv!.Request("seek", (long)(s * 1000)); break;
                case "stop": tv!.StopLocally(); break;
                case "browse": tv!.Browse(Arg(1), Arg(2)); break;
                case "open" when Arg(1) is { } id: tv!.Open(id); break;
                case "limits" when int.TryParse(Arg(1), out var h): tv!.Limits(h); break;
                case "fail":
                    tv!.FailOriginals = Arg(1) is null ? null : string.Join(' ', words[1..]);
                    Console.WriteLine($"{tv.Name}: originals {(tv.FailOriginals is null ? "play" : "fail: " + tv.FailOriginals)}");
                    break;
                default: Console.WriteLine(Help); break;
            }
        }
    }
}
