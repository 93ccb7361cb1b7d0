/*
 * Checks CrashScrub.Message, which replaces paths, file names, URLs, addresses and long numbers in
 * exception text with placeholders and cuts long text.
 */
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class CrashScrubTests
{
    /// <summary>
    /// Quoted text becomes an ellipsis in quotes. Paths with spaces are replaced up to the next
    /// separator. A seven-digit number becomes &lt;n&gt;, while the five-digit one is kept.
    /// </summary>
    [Theory]
    [InlineData("Cannot open \"C:\\Films\\Secret.mkv\" now", "Cannot open \"…\" now")]
    [InlineData("GET http://192.168.1.5:47802/media/a.mkv?k=9 failed", "GET <url> failed")]
    [InlineData("Could not find C:\\My Films\\Home Video.mkv, retry", "Could not find <path>, retry")]
    [InlineData("Share \\\\nas\\Family Films\\x; gone", "Share <path>; gone")]
    [InlineData("open /home/anna/Films/a.mkv failed", "open <path> failed")]
    [InlineData("Holiday_2019.MP4 is broken", "<file> is broken")]
    [InlineData("TV at 10.0.0.7:8080 or aa:bb:cc:dd:ee:0f, 'Anna TV'", "TV at <ip> or <mac>, '…'")]
    [InlineData("wrote 1234567 of 12345 bytes", "wrote <n> of 12345 bytes")]
    public void MessageHidesPrivateParts(string text, string expected) => Assert.Equal(expected, CrashScrub.Message(text));

    [Fact]
    public void MessageIsCutAfter300Characters()
    {
        // Text that is only whitespace gives null.
        Assert.Null(CrashScrub.Message(" "));
        // 450 characters are cut to the first 300 plus an ellipsis.
        Assert.Equal(new string('a', 300) + "…", CrashScrub.Message(new string('a', 450)));
    }
}
