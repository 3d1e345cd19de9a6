using Evralix.Capture;
using Evralix.Capture.Profiles;
using Evralix.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evralix.Tests.Capture;

public class ProfileTests
{
    [Fact]
    public void ProfileParser_accepts_the_default_profiles_and_refuses_bad_ones()
    {
        using var s = typeof(ProfileStore).Assembly.GetManifestResourceStream("Evralix.Capture.Profiles.default-profiles.json")!;
        Assert.True(ProfileParser.TryParse(new StreamReader(s).ReadToEnd(), out var set, out var err), err);
        Assert.Contains(set!.Profiles, p => p.Id == "minecraft" && p.Match.Process.Contains("javaw"));
        Assert.True(ProfileParser.TryParse("""[{"id":"a","app":"A","kind":"browser","match":{"process":["a"]}}]""", out set, out _));
        Assert.Equal("auto", set!.Profiles[0].Ocr.Engine);

        foreach (var bad in new[]
        {
            """{"items":[]}""",
            """[{"id":"A!","app":"A","kind":"chat","match":{"process":["a"]},"lineStyle":{"bubbles":true}}]""",
            """[{"id":"a","app":"A","kind":"chat","match":{"process":["a"]}}]""",
            """[{"id":"a","app":"A","kind":"chat","match":{"process":["a"]},"lineStyle":{"speakerRegex":"^(.+):(.+)$"}}]""",
            """[{"id":"a","app":"A","kind":"other","match":{}}]""",
            """[{"id":"a","app":"A","kind":"other","match":{"process":["a"]},"ocr":{"engine":"nope"}}]""",
            """[{"id":"a","app":"A","kind":"other","match":{"process":["a"]},"roi":[{"name":"r","x":0,"y":0,"w":0.01,"h":0.5}]}]""",
            """[{"id":"a","app":"A","kind":"other","match":{"process":["a"]}},{"id":"a","app":"B","kind":"other","match":{"process":["b"]}}]""",
        })
            Assert.False(ProfileParser.TryParse(bad, out _, out _), bad);
    }

    sealed class Inclusion(InclusionDecision d) : IAppInclusion
    {
        public InclusionDecision Decide(string process, string title) => d;
    }

    [Fact]
    public void ProfileStore_ranks_title_and_site_over_process_and_takes_inclusion_first()
    {
        var store = new ProfileStore();
        Assert.Equal(AppKind.Chat, new AppClassifier(store).Classify("Discord.exe", "x").Kind);
        Assert.True(store.Update(3, """
            [{"id":"gen","app":"Browser","kind":"browser","priority":5,"match":{"process":["web"]}},
             {"id":"room","app":"Rooms","kind":"chat","match":{"process":["web"],"titleRegex":"Room"},"lineStyle":{"bubbles":true}},
             {"id":"site","app":"Site","kind":"chat","match":{"siteRegex":"chat\\.example"},"lineStyle":{"bubbles":true}}]
            """));
        Assert.Equal(3, store.Version);
        Assert.Equal("room", store.Match("web.exe", "Room 4")!.Profile.Id);
        Assert.Equal("gen", store.Match("WEB.exe", "News")!.Profile.Id);
        Assert.Equal("site", store.Match("web.exe", "News", "chat.example")!.Profile.Id);
        Assert.Null(store.Match("other.exe", "News"));
        Assert.Equal(AppInfo.Unknown, new AppClassifier(store).Classify("Discord.exe", "x"));

        Assert.False(store.Update(4, "[{}]"));
        Assert.Equal(3, store.Version);
        Assert.NotNull(store.LastError);

        store.Inclusion = new Inclusion(new InclusionDecision(InclusionMode.Exclude));
        Assert.Null(store.Match("web.exe", "Room 4"));
        store.Inclusion = new Inclusion(new InclusionDecision(InclusionMode.Include, ProfileId: "gen"));
        Assert.Equal("gen", store.Match("web.exe", "Room 4")!.Profile.Id);
        store.Inclusion = new Inclusion(new InclusionDecision(InclusionMode.Exempt));
        Assert.Null(store.Match("web.exe", "Room 4"));
        store.Inclusion = new Inclusion(new InclusionDecision(InclusionMode.Unknown));
        Assert.Equal("room", store.Match("web.exe", "Room 4")!.Profile.Id);
    }

    [Fact]
    public void AddEvralixCapture_registers_one_store_behind_the_classifier_and_the_cloud_push()
    {
        using var sp = new ServiceCollection().AddEvralixCapture().BuildServiceProvider();
        var store = (ProfileStore)sp.GetRequiredService<IProfileStore>();
        Assert.Same(store, sp.GetRequiredService<ProfileStore>());
        Assert.True(store.Update(2, """[{"id":"n","app":"Notes","kind":"chat","voice":true,"match":{"process":["notes"]},"lineStyle":{"bubbles":true}}]"""));
        Assert.Equal(new AppInfo("n", "Notes", AppKind.Chat, true), sp.GetRequiredService<IAppClassifier>().Classify("notes.exe", ""));
        Assert.NotNull(sp.GetRequiredService<IScreenAvailability>());
        Assert.NotNull(sp.GetRequiredService<IForegroundTracker>());
    }
}
