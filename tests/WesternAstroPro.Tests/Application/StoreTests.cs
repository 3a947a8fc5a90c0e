/*
 * The JSON store jobs: cockpit notes kept per customer (append, update, delete, delete all), and
 * the settings stores (report layout, mail templates, practitioner profile) with their defaults
 * for a missing file; a broken note file is refused rather than overwritten.
 */
using System.Text.Json;
using FortuneKit.Application.Operations;
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Tests.Application;

/// <summary>
/// Each test opens stores over files in a Readings folder and checks what they keep by opening a
/// second store over the same path. The note store keys entries by customer and matches them by
/// entry id. When its file is not valid JSON, Append throws and the file is left exactly as it was.
/// The settings stores return their defaults until something is saved.
/// </summary>
public class StoreTests
{
    [Fact]
    public void Cockpit_notes_are_kept_per_customer()
    {
        using var app = new Readings();
        var path = Path.Combine(app.Folder, "cockpit-notes.json");
        var store = new JsonCockpitNoteStore(path);
        var at = new DateTimeOffset(2025, 3, 10, 18, 0, 0, TimeSpan.FromHours(9));
        // A file that does not exist yet reads as no notes.
        Assert.Empty(store.Load("C1"));

        store.Append("C1", new CockpitNoteEntry(at, "恋愛", 300, "初回の相談", "W-1"));
        store.Append("C1", new CockpitNoteEntry(at.AddMinutes(10), "仕事", 900, "転職の時期", "W-2"));
        store.Append("C2", new CockpitNoteEntry(at, "総合", 60, "別の方", "W-1"));
        // Update finds the entry by customer and id W-1 and replaces its theme and text.
        store.Update("C1", new CockpitNoteEntry(at, "恋愛・結婚", 300, "初回の相談（追記）", "W-1"));
        // An unknown id adds nothing and changes nothing, as the two-entry list below confirms.
        store.Update("C1", new CockpitNoteEntry(at, "x", 0, "unknown id", "W-9"));

        // A new store over the same file sees what the first one wrote.
        var reread = new JsonCockpitNoteStore(path);
        Assert.Equal(
            [new CockpitNoteEntry(at, "恋愛・結婚", 300, "初回の相談（追記）", "W-1"), new CockpitNoteEntry(at.AddMinutes(10), "仕事", 900, "転職の時期", "W-2")],
            reread.Load("C1"));
        reread.Delete("C1", "W-1");
        // A deletion made through the second store shows in the first store's next Load.
        Assert.Equal(["W-2"], store.Load("C1").Select(n => n.EntryId));
        Assert.Equal("別の方", Assert.Single(store.Load("C2")).Text);

        // DeleteAll clears C2 only and leaves C1's remaining note in place.
        store.DeleteAll("C2");
        Assert.Empty(store.Load("C2"));
        Assert.Single(store.Load("C1"));

        File.WriteAllText(path, "{ not json");
        Assert.ThrowsAny<JsonException>(() => store.Append("C1", new CockpitNoteEntry(at, "総合", 1, "lost?", "W-3")));
        // The broken file keeps its bytes and is not replaced by a fresh list.
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void Settings_stores_give_defaults_until_saved()
    {
        using var app = new Readings();
        var layout = new JsonReportLayoutStore(Path.Combine(app.Folder, "report-layout.json"));
        // This file sits in a subfolder that does not exist yet, so Save has to create it before
        // writing.
        var mail = new JsonMailTemplateStore(Path.Combine(app.Folder, "sub", "mail-templates.json"));
        var profile = new JsonPractitionerProfileStore(Path.Combine(app.Folder, "practitioner-profile.json"), WesternAstroBranding.DefaultProfile);

        Assert.Equal(new ReportLayoutSettings(), layout.Load());
        Assert.Equal(JsonMailTemplateStore.Defaults, mail.Load());
        Assert.Contains("{customerName}", mail.Load().Greeting);
        Assert.Equal(WesternAstroBranding.DefaultProfile, profile.Load());

        // The layout lists standard chapters with their on or off flags, has no lifetime chapters
        // and adds one custom chapter.
        var chapters = new ReportLayoutSettings([new("narrative", false), new("chart", true)], null, "ご挨拶", "本日はありがとうございました。");
        layout.Save(chapters);
        mail.Save(new MailTemplateSet("{customerName} 様", "敬具", "※注意"));
        profile.Save(new PractitionerProfile("星野 はるか", "星読みサロン", "・注意", "#112233"));

        var loaded = new JsonReportLayoutStore(Path.Combine(app.Folder, "report-layout.json")).Load();
        Assert.Equal(chapters.StandardChapters, loaded.StandardChapters);
        Assert.Equal((null, "ご挨拶", "本日はありがとうございました。"), (loaded.LifetimeChapters, loaded.CustomChapterTitle, loaded.CustomChapterBody));
        Assert.Equal(new MailTemplateSet("{customerName} 様", "敬具", "※注意"), mail.Load());
        Assert.Equal("星読みサロン", profile.Load().Brand);
    }
}
