/*
 * The mail draft job as App's --export-mail-draft runs it: a loose theme resolves to a category,
 * and the draft of a reading text fits the target length at two targets; plus the category
 * fallbacks and a reading too short to reach the target.
 */
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Tests.Application;

public class MailDraftTests
{
    /// <summary>A reading shaped like the generator's: 【…】 sections of 40-character sentences.</summary>
    private static string Reading(int sentencesPerSection) => string.Join("\n\n",
        new[] { "総論（恋愛）", "太陽サイン（人生のテーマ）", "月サイン（感情の基盤）", "ASC（第一印象）", "主要アスペクト", "テーマ別の深掘り（恋愛）", "鑑定にあたって" }
            .Select(h => $"【{h}】\n" + string.Concat(Enumerable.Repeat(h[..2] + new string('あ', 37) + "。", sentencesPerSection))));

    [Fact]
    public void Draft_fits_the_target_length_with_the_themes_sections_first()
    {
        var category = MailDraftBuilder.ResolveCategoryFromLoose(" 恋愛運を知りたい ");
        Assert.Equal(("love", "恋愛・結婚", "恋愛・結婚"), (category.Id, category.Label, category.ReadingTheme));

        var reading = Reading(10);
        var shortDraft = MailDraftBuilder.Build(reading, category.Id, 600);
        Assert.Equal((540, 660, 600), (shortDraft.LowerBound, shortDraft.UpperBound, shortDraft.TargetChars));
        Assert.InRange(shortDraft.CharCount, 540, 660);
        Assert.Equal(shortDraft.Text.Count(c => c != '\n'), shortDraft.CharCount);
        // The theme's own section (10 × 40 characters) comes first, then the overview is cut
        // after its last whole sentence that fits.
        Assert.Equal(["テーマ別の深掘り（恋愛）", "総論（恋愛）"], shortDraft.UsedHeadings);
        Assert.StartsWith("【テーマ別の深掘り（恋愛）】\nテー", shortDraft.Text);
        Assert.EndsWith("。", shortDraft.Text);

        var longDraft = MailDraftBuilder.Build(reading, category.Id, 1600);
        Assert.InRange(longDraft.CharCount, 1440, 1760);
        Assert.Equal(["テーマ別の深掘り（恋愛）", "総論（恋愛）", "月サイン（感情の基盤）", "ASC（第一印象）"], longDraft.UsedHeadings);
        Assert.DoesNotContain("鑑定にあたって", longDraft.Text);
    }

    [Fact]
    public void Unknown_themes_fall_back_and_a_short_reading_stays_short()
    {
        Assert.Equal("general", MailDraftBuilder.ResolveCategoryFromLoose(null).Id);
        Assert.Equal("general", MailDraftBuilder.ResolveCategoryFromLoose("引っ越し").Id);
        Assert.Equal("career", MailDraftBuilder.ResolveCategoryFromLoose("Career").Id);

        // An unknown category id reads like the general one: the overview first. Two sentences a
        // section cannot reach 90% of 1600, so every section but the closing notes is used.
        var draft = MailDraftBuilder.Build(Reading(2), "nope", 1600);
        Assert.Equal("総論（恋愛）", draft.UsedHeadings[0]);
        Assert.Equal(6, draft.UsedHeadings.Count);
        Assert.True(draft.CharCount < draft.LowerBound);
    }
}
