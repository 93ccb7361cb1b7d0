/*
 * Runs a small keyed HTTP server that TVs pull media from. StartAsync binds the first free port at
 * or above Protocol.MediaPort and builds routes for original files, transcoded copies, in-memory
 * subtitles and thumbnails. The Register methods record a file or subtitle under an id and return
 * a relative URL that carries Key as the k query parameter. Every route checks that key and
 * answers 404 when it is wrong. The id tables are concurrent dictionaries, so registration and
 * request handling may run on different threads.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace PC2TV.Core;

/// <summary>
/// Serves the actual media bytes, so the TV pulls the file over HTTP. Seeking is HTTP range
/// requests, handled by Results.File. One small Kestrel app for the whole server lifetime.
/// </summary>
public sealed class MediaServer : IAsyncDisposable
{
    /// <summary>
    /// Maps a media id to the full path registered for it. A later registration with the same id
    /// replaces the path.
    /// </summary>
    readonly ConcurrentDictionary<string, string> files = new();

    // Subtitles are small, so they are held in memory under a random id rather than behind a file path.
    readonly ConcurrentDictionary<string, (byte[] data, string mime)> subtitles = new();

    /// <summary>
    /// Set only after a bind succeeds, so it stays zero if StartAsync throws.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// Made once per server instance, so URLs handed out before a restart keep working only as long
    /// as this instance does.
    /// </summary>
    public string Key { get; } = NewId();

    /// <summary>Gives the path of a preview image for a registered file. Supplied by the app.</summary>
    public Func<string, Task<string?>>? ThumbnailFor { get; set; }

    WebApplication? app;

    public async Task StartAsync()
    {
        // The first port may be held by another program, so probe upward rather than failing the start.
        Exception? last = null;
        // Tries ports 47802 through 47811, ten in all.
        for (int port = Protocol.MediaPort; port < 47812; port++)
        {
            // Only an IOException, such as a port already in use, moves on to the next port. The
            // failed app is disposed first so it does not hold resources; any other exception
            // propagates.
            try { app = Build(port); await app.StartAsync(); Port = port; return; }
            catch (IOException e) { last = e; if (app != null) await app.DisposeAsync(); app = null; }
        }
        // Carries the last bind error as the inner exception.
        throw new IOException(Loc.T("Error.NoPort"), last);
    }

    WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // Bind every interface, loopback too.
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.ListenAnyIP(port);
            // A TV stops reading while its buffer is full; Kestrel must not drop the stream for that.
            options.Limits.MinResponseDataRate = null;
        });
        var app = builder.Build();

        // HEAD is accepted with GET so a TV can ask for the size and type without downloading the
        // body.
        app.MapMethods("/media/{name}", new[] { "GET", "HEAD" }, (string name, HttpRequest request) =>
        {
            // A wrong key gets the same 404 as an unknown id, so the response does not reveal
            // which ids exist.
            if (!Allowed(request)) return Results.NotFound();
            // "ab12.mkv" and "ab12" both resolve to id "ab12".
            var id = Path.GetFileNameWithoutExtension(name);   // strip any decoration the TV adds
            // The file is checked on every request, so a file deleted after registration gives 404
            // rather than an error.
            if (!files.TryGetValue(id, out var path) || !File.Exists(path))
                return Results.NotFound();
            return Results.File(path, MimeFor(path), enableRangeProcessing: true);
        });

        // /tx/<id>.mkv: a transcoded copy, served by Transcoding.
        app.MapGet("/tx/{name}", (string name, HttpContext context) =>
            Allowed(context.Request)
                ? Transcoding.Serve(Path.GetFileNameWithoutExtension(name), context)
                : Task.FromResult<IResult>(Results.NotFound()));

        // Subtitles, served from memory with their own MIME type.
        app.MapGet("/sub/{id}", (string id, HttpRequest request) =>
        {
            if (!Allowed(request) || !subtitles.TryGetValue(id, out var entry))
                return Results.NotFound();

            // The charset is appended because the stored bytes are UTF-8.
            return Results.Bytes(entry.data, entry.mime + "; charset=utf-8");
        });

        app.MapGet("/thumb/{name}", async (string name, HttpRequest request) =>
        {
            if (!Allowed(request) || ThumbnailFor == null) return Results.NotFound();
            var id = Path.GetFileNameWithoutExtension(name);
            var path = await ThumbnailFor(id);
            if (path == null || !File.Exists(path)) return Results.NotFound();
            // Any extension other than .png is served as JPEG.
            var mime = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
            return Results.File(path, mime);
        });

        return app;
    }

    /// <summary>
    /// A request without k, or with a different value, fails the comparison.
    /// </summary>
    bool Allowed(HttpRequest request) => request.Query["k"] == Key;

    /// <summary>The URL a TV can fetch this file from.</summary>
    public string Register(string file, string mediaId)
    {
        files[mediaId] = file;
        // Registering C:\v\Film.MKV as "ab" yields "/media/ab.mkv?k=<key>". The extension only
        // decorates the URL, because the route strips it again. The URL is relative, so the caller
        // must prefix the host and Port.
        return $"/media/{mediaId}{Path.GetExtension(file).ToLowerInvariant()}?k={Key}";
    }

    /// <summary>The URL a TV can fetch a transcoded copy of a file from.</summary>
    public string RegisterTranscode(string boxId, string file, MediaFormat format, TranscodePlan plan) =>
        "/tx/" + Transcoding.Register(boxId, file, format, plan) + ".mkv?k=" + Key;

    /// <summary>
    /// Holds a subtitle document and returns the URL the TV fetches it from.
    /// <paramref name="mime"/> is the content type it is served with.
    /// </summary>
    public string RegisterSubtitle(byte[] utf8, string mime)
    {
        // Each subtitle gets a fresh random id, so registering the same text twice yields two
        // URLs.
        var id = NewId();
        subtitles[id] = (utf8, mime);
        return "/sub/" + id + "?k=" + Key;
    }

    // Random, so ids and the key cannot be guessed.
    static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>
    /// Unknown extensions fall back to a generic binary type. The match ignores case because of
    /// ToLowerInvariant.
    /// </summary>
    static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mkv" => "video/x-matroska",
        ".mp4" or ".m4v" => "video/mp4",
        ".webm" => "video/webm",
        ".avi" => "video/x-msvideo",
        ".mts" or ".m2ts" or ".ts" => "video/mp2t",
        ".mov" => "video/quicktime",
        ".flv" => "video/x-flv",
        ".mpg" or ".vob" or ".mpeg" => "video/mpeg",
        ".3gp" => "video/3gpp",
        ".ogv" => "video/ogg",
        ".wmv" => "video/x-ms-wmv",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Stops the web server. Registered ids remain in memory but can no longer be fetched.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (app != null) await app.DisposeAsync();
    }
}
