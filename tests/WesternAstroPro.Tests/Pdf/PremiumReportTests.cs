/*
 * The premium PDF exports as App.xaml.cs runs them: one chart under every rule set, the family
 * matrix (with its member count and a pair block too large for a page), the mail reading and the
 * lecturer kit (blank answers in the worksheet half only), each with its own rejected request.
 */
using FortuneKit.Domain;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Pdf;
using WesternAstroPro.Tests.Application;

namespace WesternAstroPro.Tests.Pdf;

/// <summary>
/// Exports the rule-set comparison, family matrix, mail reading and lecturer kit PDFs from requests
/// built the way the app builds them, and reads each file back through PdfText. Each test ends with
/// a request that the exporter must reject. A single Readings fixture supplies the output folder
/// and the chart computation.
/// </summary>
public sealed class PremiumReportTests : IDisposable
{
    private readonly Readings _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Rule_set_comparison_has_a_block_for_every_rule_set()
    {
        // There is one entry per catalog rule set, each from the sample chart computed under that
        // rule set. Ascendant and Midheaven are assumed present, and the first ten points give the
        // house labels.
        var entries = _app.Catalog.GetAll().Select(d =>
        {
            var chart = _app.UseCase.ComputeChart(Readings.Sample(d.RuleSetId));
            return new RuleSetComparisonPdfEntry(d.RuleSetId, d.DisplayName, d.Category, d.Description,
                WesternAstroGlossary.SignJa(chart.Ascendant!.Sign), WesternAstroGlossary.SignJa(chart.Midheaven!.Sign),
                WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed), d.Profile.AspectProfile.ToString(),
                chart.Points.Take(10).Select(p => $"第{p.House}室").ToList(), "");
        }).ToList();
        var exporter = new RuleSetComparisonPdfExporter();

        var result = exporter.Export(new RuleSetComparisonPdfRequest("サンプル 太郎", entries, _app.Folder));

        Assert.Equal($"流派比較レポート（{entries.Count}流派）を作成しました。", result.Message);
        var text = PdfText.Read(_app.Folder, result.OutputPath, result.PageCount);
        Assert.Contains("サンプル 太郎", text);
        Assert.All(entries, e => Assert.Contains(e.DisplayName, text));
        // An empty entry list is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => exporter.Export(new RuleSetComparisonPdfRequest("サンプル 太郎", [], _app.Folder)));
    }

    [Fact]
    public void Family_matrix_pairs_three_to_six_members_and_rejects_a_block_too_large_for_a_page()
    {
        // Members differ only in name and birth year, and each gets its own computed chart.
        FamilyMatrixMember Member(string name, int year)
        {
            var request = Readings.Sample() with { DisplayName = name, Year = year };
            return new FamilyMatrixMember(name, request, name, _app.UseCase.ComputeChart(request));
        }
        var members = new[] { Member("父", 1960), Member("母", 1963), Member("長女", 1990) };
        var exporter = new FamilyMatrixPdfExporter(_app.UseCase);

        var result = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, _app.Folder));

        // Three members give 3 × 2 / 2 = 3 pairs, the count that appears in both the result and
        // the message.
        Assert.Equal((3, "家族相性マトリクスPDF（3名・3組）を作成しました。"), (result.PairCount, result.Message));
        Assert.Matches(@"母\s+×\s+長女", PdfText.Read(_app.Folder, result.OutputPath, result.PageCount));

        // Two members are below the minimum of three, so the exporter throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => exporter.Export(new FamilyMatrixPdfRequest("ご家族", members[..2], _app.Folder)));
        // The first PDF is deleted so that the empty-folder check at the end sees only what the
        // failed export left behind.
        File.Delete(result.OutputPath);
        // A 3000-character name makes a pair block too large for one page, which throws
        // InvalidOperationException.
        members[2] = Member(new string('長', 3000), 1990);
        Assert.Throws<InvalidOperationException>(() => exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, _app.Folder)));
        Assert.Empty(Directory.GetFiles(_app.Folder, "*.pdf"));
    }

    [Fact]
    public void Mail_reading_prints_greeting_draft_closing_and_disclaimer()
    {
        const string reading = "【総論（恋愛）】\n人との縁を大切にする方です。\n\n【金星サイン（愛し方）】\n穏やかに愛情を育てます。\n\n【鑑定にあたって】\n傾向の整理です。";
        var category = MailDraftBuilder.ResolveCategoryFromLoose("恋愛");
        var draft = MailDraftBuilder.Build(reading, category.Id, 200);
        var template = JsonMailTemplateStore.Defaults;
        // Fills the {customerName} and {category} placeholders in the default greeting, closing
        // and disclaimer.
        string Fill(string s) => s.Replace("{customerName}", "サンプル 太郎").Replace("{category}", category.Label);
        var request = new MailReadingPdfRequest("サンプル 太郎", category.Label, 200, draft.Text,
            Greeting: Fill(template.Greeting), Closing: Fill(template.Closing), Disclaimer: Fill(template.Disclaimer), OutputDirectory: _app.Folder);
        var exporter = new MailReadingPdfExporter();

        var result = exporter.Export(request);

        // CharCount equals the draft's own length, and the message reports one page, matching the
        // page count read back below.
        Assert.Equal((draft.Text.Length, $"メール鑑定PDF（{category.Label}・1頁）を作成しました。"), (result.CharCount, result.Message));
        var text = PdfText.Read(_app.Folder, result.OutputPath, 1);
        Assert.Contains("【金星サイン（愛し方）】", text);
        // The loose word 恋愛 resolves to the label 恋愛・結婚, which appears in the filled text.
        Assert.Contains("「恋愛・結婚」のメール鑑定", text);
        Assert.Contains("専門家にご相談ください", text);
        // A draft body that is only whitespace is rejected.
        Assert.Throws<ArgumentException>(() => exporter.Export(request with { DraftBody = " " }));
    }

    [Fact]
    public void Lecturer_kit_blanks_masked_answers_in_the_worksheet_half_only()
    {
        var chart = _app.UseCase.ComputeChart(Readings.Sample());
        // Three steps are built from the first three chart points, and only the second one (i ==
        // 1) is masked.
        var steps = chart.Points.Take(3).Select((p, i) => new LecturerKitStepDto($"{i + 1}", WesternAstroGlossary.PointJa(p.Key) + "のサイン",
            "黄経を30度ごとに区切る", $"黄経 {p.Longitude:0.00}°", $"答{i + 1}：{WesternAstroGlossary.SignJa(p.Sign)}", IsMasked: i == 1)).ToList();
        var quiz = new LecturerKitQuizDto("1", "太陽のサインは？", [new("A", WesternAstroGlossary.SignJa(chart.Sun!.Sign), true), new("B", "魚座", false)], "A", "黄経で決まります。");
        var request = new LecturerKitPdfRequest("西洋占星術 講師キット", new DateOnly(1985, 6, 15), Gender.Male, LecturerKitLevel.Intermediate,
            steps, [new("なぜ30度？", "12サインで360度だからです。")], [quiz], _app.Folder);
        var exporter = new LecturerKitPdfExporter();

        var result = exporter.Export(request);

        // The file name carries the birth date as 19850615 and the level as 中級.
        Assert.Contains("_19850615_中級_", result.OutputPath);
        Assert.Equal((1, $"講師キットPDF（中級・穴埋め1箇所・{result.PageCount}頁）を作成しました。"), (result.MaskedCount, result.Message));
        var text = PdfText.Read(_app.Folder, result.OutputPath, result.PageCount);
        // Split counts how often each answer appears. An unmasked answer appears twice, once in
        // each half, while the masked one appears once because it is blanked in the worksheet.
        Assert.Equal([2, 1, 2], steps.Select(s => text.Split(s.Result).Length - 1));
        Assert.Contains("←正解", text);
        // An empty step list is rejected.
        Assert.Throws<ArgumentException>(() => exporter.Export(request with { Steps = [] }));
    }
}
