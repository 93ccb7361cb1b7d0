/*
 * Checks the JSON readers that tolerate bad input, and Protocol.FormatTime.
 */
using System.Text.Json.Nodes;
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class ProtocolTests
{
    [Fact]
    public void ReadersTolerateMissingAndMistypedMembers()
    {
        var m = JsonNode.Parse("""{"s":"tv","n":7,"f":2.9,"b":true,"t":"true","big":12345678901}""");
        // Str gives null for a number as well as for a missing member.
        Assert.Equal(("tv", null, null), (m.Str("s"), m.Str("n"), m.Str("x")));
        // Long cuts 2.9 to 2 and gives 0 for a string or a missing member.
        Assert.Equal((7L, 2L, 12345678901L, 0L, 0L), (m.Long("n"), m.Long("f"), m.Long("big"), m.Long("s"), m.Long("x")));
        // Only a JSON true counts: the string "true" and a number both give false.
        Assert.Equal((true, false, false), (m.Bool("b"), m.Bool("t"), m.Bool("n")));
        Assert.Equal((2.9, 1.5, 1.5), (m.Double("f"), m.Double("s", 1.5), m.Double("x", 1.5)));
    }

    [Theory]
    [InlineData(-5, "0:00")]
    [InlineData(65000, "1:05")]
    [InlineData(3725000, "1:02:05")]
    [InlineData(90000000, "25:00:00")]
    public void FormatTimeShowsHoursOnlyFromAnHour(long ms, string text) => Assert.Equal(text, Protocol.FormatTime(ms));
}
