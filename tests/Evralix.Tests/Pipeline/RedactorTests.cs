using Evralix.Pipeline;
using Xunit;

namespace Evralix.Tests.Pipeline;

public class RedactorTests
{
    private static readonly Dictionary<string, string> NoHandles = new();

    [Theory]
    [InlineData("mail me at sam.lee@gmail.com ok", "mail me at [EMAIL] ok", true, false)]
    [InlineData("write to sam at gmail dot com", "write to [EMAIL]", true, false)]
    [InlineData("join https://www.evil.example.gg/invite?x=1 now", "join [LINK evil.example.gg] now", false, true)]
    [InlineData("call me 555-123-4567", "call me [PHONE]", true, false)]
    [InlineData("my snap is coolkid_22", "my snap: [HANDLE]", true, false)]
    [InlineData("my name is Anna Berg and you", "my name is [NAME] and you", true, false)]
    [InlineData("i live in Springfield lol", "i live in [PLACE] lol", true, false)]
    [InlineData("i go to Lincoln High", "i go to [SCHOOL]", true, false)]
    [InlineData("we met on 2024-05-01 at noon", "we met on 2024-05-01 at noon", false, false)]
    public void Replaces_pii_with_tokens(string text, string expected, bool pii, bool link)
    {
        var r = new Redactor().Redact(text, NoHandles, []);
        Assert.Equal((expected, pii, link), (r.Text, r.Pii, r.Link));
    }

    [Fact]
    public void Known_identities_become_CHILD_and_pseudonyms_which_stay()
    {
        var handles = new Dictionary<string, string> { ["darkwolf"] = "P1", ["xx_ninja"] = "P2" };
        var r = new Redactor().Redact("@DarkWolf told Max_Power and xx_ninja hi", handles, ["[VIP] Max_Power"]);
        Assert.Equal("P1 told CHILD and P2 hi", r.Text);
        Assert.False(r.Pii);
        Assert.Equal("hi @P1", new Redactor().Redact("hi @P1", NoHandles, []).Text);
        Assert.Equal("hi [HANDLE]", new Redactor().Redact("hi @stranger", NoHandles, []).Text);
    }

    [Fact]
    public void Normalize_folds_width_and_hidden_characters()
    {
        Assert.Equal("hello world", Redactor.Normalize("ｈｅｌｌｏ\u200B  \t world\n"));
        Assert.Equal("max_power", Redactor.NormalizeHandle("[VIP] @Max_Power:"));
    }
}
