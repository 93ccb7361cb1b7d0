/*
 * Checks MediaServer over real HTTP on loopback: byte ranges, HEAD, refusal without the right key,
 * and subtitles served as UTF-8.
 */
using System.Net;
using System.Text;
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class MediaServerTests
{
    [Fact]
    public async Task ServesRegisteredFilesAndSubtitlesOnlyWithTheKey()
    {
        using var dir = new TempDir();
        var bytes = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        await using var server = new MediaServer();
        await server.StartAsync();
        // The server takes a port in the range 47802 to 47811.
        Assert.InRange(server.Port, 47802, 47811);
        // Register gives a URL path that holds the server's Key, here for the id "ab".
        var url = server.Register(dir.Write("Film.MKV", bytes), "ab");
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}") };

        // The HTTP range 100 to 109 is inclusive, so ten bytes come back, matching
        // bytes[100..110].
        using var range = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new(100, 109) } };
        var part = await http.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(bytes[100..110], await part.Content.ReadAsByteArrayAsync());

        var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
        // The MIME type comes from the extension, regardless of case, since the file is named
        // .MKV.
        Assert.Equal((1000L, "video/x-matroska"), (head.Content.Headers.ContentLength, head.Content.Headers.ContentType?.MediaType));
        Assert.Empty(await head.Content.ReadAsByteArrayAsync());

        // A wrong key and a path with no key both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url.Replace(server.Key, "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/media/ab.mkv")).StatusCode);

        var text = Encoding.UTF8.GetBytes("WEBVTT\n\n00:00.000 --> 00:01.000\nПривет\n");
        var sub = await http.GetAsync(server.RegisterSubtitle(text, "text/vtt"));
        // Cyrillic text checks that the charset is declared as utf-8 and the bytes pass through
        // unchanged.
        Assert.Equal("text/vtt; charset=utf-8", sub.Content.Headers.ContentType?.ToString());
        Assert.Equal(text, await sub.Content.ReadAsByteArrayAsync());
    }
}
