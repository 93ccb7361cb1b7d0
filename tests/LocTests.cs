using PC2TV;
using Xunit;

namespace PC2TV.Tests;

public class LocTests
{
    [Fact]
    public void UnknownLanguagesAndKeysFallBack()
    {
        Assert.Equal(("de", "en", "pt"), (Loc.Pick("DE"), Loc.Pick("ja"), Loc.Pick("pt")));
        Assert.Equal("No.Such.Key", Loc.In("ru", "No.Such.Key"));
        Assert.Equal("No.Such.Key", Loc.In("ja", "No.Such.Key"));
    }

    [Fact]
    public void InFormatsWithTheLanguagesCulture()
    {
        // An unknown key is its own text, so "{0}" is a format string here.
        Assert.Equal(("1,5", "1.5", "{0}"), (Loc.In("de", "{0}", 1.5), Loc.In("en", "{0}", 1.5), Loc.In("de", "{0}")));
    }
}
