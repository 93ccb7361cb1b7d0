/*
 * Runs one stand-in as its own program, for trying the app against this machine:
 *   dotnet run --project stubs/Servers -- crash <key> [--port N]     the crash receiver
 *   dotnet run --project stubs/Servers -- files <folder> [--port N]  the file server
 * It prints its URL and a line per request or report, and runs until Enter or end of input.
 */
using PC2TV.Stubs;

var port = Array.IndexOf(args, "--port") is var at and >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0;
await using IAsyncDisposable server = args is ["crash", var key, ..] ? await CrashReceiver.StartAsync(key, port, Console.WriteLine)
    : args is ["files", var folder, ..] ? await FileServer.StartAsync(folder, port, Console.WriteLine)
    : throw new ArgumentException("usage: crash <key> [--port N] | files <folder> [--port N]");
Console.WriteLine(server is CrashReceiver crash ? crash.Url : ((FileServer)server).Url);
Console.ReadLine();
