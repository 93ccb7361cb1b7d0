/*
 * The HTTP listener both stand-ins share: a Kestrel server on 127.0.0.1 that hands every request
 * to one handler, with the framework's own logging off so only the stand-in's lines are printed.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PC2TV.Stubs;

internal static class Web {
    /// <summary>Starts listening on the given port (0 = a free one); returns the server and its base URL.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(int port, RequestDelegate handle) {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(handle);
        await app.StartAsync();
        // After the start the address list holds the port the system gave.
        return (app, app.Urls.First().TrimEnd('/'));
    }

    public static async Task StopAsync(WebApplication app) {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
