/*
 * Stands in for the crash-report receiver that CrashReports posts to. It accepts a POST of a
 * report's JSON with X-P2-Time (Unix seconds) and X-P2-Sign (lowercase hex HMAC-SHA256, keyed by
 * the UTF-8 key, over the ASCII "<time>." followed by the exact body bytes), checks the signature
 * with the key it is given and keeps each accepted report. It answers 201 for a kept report, 401
 * for a bad or missing signature and 400 for a body that is not a JSON object.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PC2TV.Stubs;

public sealed class CrashReceiver : IAsyncDisposable {
    // the real receiver's path, so the URL reads like the one it replaces
    private const string Path = "/pc2tv-crash/v1/crash";
    private readonly byte[] key;
    private readonly Action<string>? log;
    private readonly List<JsonObject> reports = [];
    private int rejected;
    private WebApplication? app;

    private CrashReceiver(string key, Action<string>? log) { this.key = Encoding.UTF8.GetBytes(key); this.log = log; }

    /// <summary>Full URL to post to, on 127.0.0.1.</summary>
    public string Url { get; private set; } = "";

    /// <summary>The accepted reports, oldest first.</summary>
    public IReadOnlyList<JsonObject> Reports { get { lock (reports) return reports.ToArray(); } }

    /// <summary>Posts answered with a 4xx.</summary>
    public int Rejected => Volatile.Read(ref rejected);

    /// <summary>Starts receiving on the given port (0 = a free one); log gets a line per post.</summary>
    public static async Task<CrashReceiver> StartAsync(string key, int port = 0, Action<string>? log = null) {
        var receiver = new CrashReceiver(key, log);
        (receiver.app, var url) = await Web.StartAsync(port, receiver.HandleAsync);
        receiver.Url = url + Path;
        return receiver;
    }

    private async Task HandleAsync(HttpContext context) {
        var request = context.Request;
        if (request.Method != "POST" || request.Path != Path) { context.Response.StatusCode = 404; return; }
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var body = buffer.ToArray();
        var time = request.Headers["X-P2-Time"].ToString();
        var sign = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(time + ".").Concat(body).ToArray()));
        var signed = long.TryParse(time, out _) && request.Headers["X-P2-Sign"] == sign;
        var report = signed ? Parse(body) : null;
        var status = !signed ? 401 : report is null ? 400 : 201;
        if (report is null) Interlocked.Increment(ref rejected);
        else lock (reports) reports.Add(report);
        log?.Invoke($"POST {request.Path} {status}" + (report is null ? "" : " " + report.ToJsonString()));
        context.Response.StatusCode = status;
    }

    private static JsonObject? Parse(byte[] body) {
        try { return JsonNode.Parse(body) as JsonObject; } catch (JsonException) { return null; }
    }

    public async ValueTask DisposeAsync() {
        if (app is not null) await Web.StopAsync(app);
    }
}
