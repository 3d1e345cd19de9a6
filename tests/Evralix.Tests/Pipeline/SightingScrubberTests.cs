using Evralix.Pipeline.AppInclusion;
using Xunit;

namespace Evralix.Tests.Pipeline;

public class SightingScrubberTests
{
    [Theory]
    [InlineData("Editor 11.2.5.24 - Build 42", "Editor - Build")]
    [InlineData("Chatter Desktop Client build a1b2c3d4e5f6a7b8", "Chatter Desktop Client build")]
    [InlineData("Launcher (a1b2c3d4e5f6a7b8c9d0)", null)]
    [InlineData("Viewer - John Smith", null)]
    [InlineData("Viewer - Ann-Marie Li", null)]
    [InlineData("Chat with sam@mail.com", null)]
    [InlineData("report.docx - Writer", null)]
    [InlineData("Lobby #general", null)]
    [InlineData("Ch\u200Bat", null)]
    [InlineData("https://site.example/page", null)]
    public void Title_template_strips_values_and_fails_closed(string title, string? expected) =>
        Assert.Equal(expected, SightingScrubber.TitleTemplate(title));

    [Theory]
    [InlineData(@"C:\Users\sam\AppData\Local\Chatter\app-1.0.9\Chatter.exe", @"%LOCALAPPDATA%\Chatter\app-1.0.9\Chatter.exe")]
    [InlineData(@"C:\Program Files\samtools\PC-01 kit\sam.exe", @"%PROGRAMFILES%\usertools\host kit\user.exe")]
    [InlineData(@"C:\Program Files (x86)\Vendor\deadbeef12\run!.exe", @"%PROGRAMFILES(X86)%\Vendor\00000000\run_.exe")]
    [InlineData(@"C:\Program Files\A\B\C\D\E\game.exe", @"%PROGRAMFILES%\A\B\C\D\game.exe")]
    [InlineData(@"C:\Users\sam\Downloads\setup.exe", null)]
    [InlineData(@"D:\Games\game.exe", null)]
    [InlineData(@"C:\ProgramData\..\Windows\x.exe", null)]
    public void Path_template_keeps_install_roots_and_hides_user_and_machine(string path, string? expected)
    {
        var env = new Dictionary<string, string>
        {
            ["LOCALAPPDATA"] = @"C:\Users\sam\AppData\Local", ["USERPROFILE"] = @"C:\Users\sam",
            ["ProgramFiles"] = @"C:\Program Files", ["ProgramFiles(x86)"] = @"C:\Program Files (x86)", ["ProgramData"] = @"C:\ProgramData",
        };
        Assert.Equal(expected, SightingScrubber.PathTemplate(path, n => env.TryGetValue(n, out var v) ? v : null, "sam", "PC-01"));
    }

    [Fact]
    public void Labels_buckets_and_window_patterns()
    {
        Assert.Equal("Contoso Games Ltd", SightingScrubber.Label(" Contoso  Games Ltd "));
        Assert.Null(SightingScrubber.Label("John Smith"));
        Assert.Null(SightingScrubber.Label("Tool 1 v2 b3"));
        Assert.Equal(["1-10", "11-50", "51+"], new[] { 10, 11, 51 }.Select(SightingScrubber.TypingBucket));
        Assert.Equal(["<5m", "5-30m", "30m+"], new[] { 4, 30, 31 }.Select(m => SightingScrubber.ForegroundBucket(TimeSpan.FromMinutes(m))));
        Assert.Matches(SightingScrubber.SensitiveWindow, "Sign in - My Bank");
        Assert.Matches(SightingScrubber.PrivateWindow, "New InPrivate tab");
        Assert.DoesNotMatch(SightingScrubber.PrivateWindow, "Private Server Lobby");
    }
}
