/*
 * Stands in for the static hosts the program downloads from: the update manifest and its setup
 * (Updater) and the FFmpeg build, its .sha256 and release-version (Ffmpeg). It serves the files
 * of the folder it is given over HTTP GET, by their path under that folder, and answers 404 for
 * anything that is not there.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PC2TV.Stubs;

public sealed class FileServer : IAsyncDisposable {
    private readonly string folder;
    private readonly Action<string>? log;
    private WebApplication? app;

    private FileServer(string folder, Action<string>? log) { this.folder = Path.GetFullPath(folder); this.log = log; }

    /// <summary>Base URL, no trailing slash.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Starts serving on the given port (0 = a free one); log gets a line per request.</summary>
    public static async Task<FileServer> StartAsync(string folder, int port = 0, Action<string>? log = null) {
        var server = new FileServer(folder, log);
        (server.app, server.Url) = await Web.StartAsync(port, server.HandleAsync);
        return server;
    }

    private async Task HandleAsync(HttpContext context) {
        var request = context.Request;
        // Kestrel has already resolved any ".." in the path, so it stays under the folder.
        var file = Path.Combine(folder, Uri.UnescapeDataString(request.Path.Value ?? "").TrimStart('/'));
        var found = request.Method == "GET" && File.Exists(file);
        log?.Invoke($"{request.Method} {request.Path} {(found ? 200 : 404)}");
        if (!found) { context.Response.StatusCode = 404; return; }
        context.Response.ContentLength = new FileInfo(file).Length;
        await context.Response.SendFileAsync(file);
    }

    public async ValueTask DisposeAsync() {
        if (app is not null) await Web.StopAsync(app);
    }
}
