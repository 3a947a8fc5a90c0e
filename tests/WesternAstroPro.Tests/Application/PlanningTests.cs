/*
 * The planning jobs that need no PDF: the reading-preparation entry for an appointment, theme
 * scores of a computed chart over ten years, and the premium batch plan.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Tests.Application;

/// <summary>
/// The tests call application-layer builders and calculators directly, using the use case and
/// folder from Readings and AstronomyEngineEphemeris for live positions. The prep-sheet test builds
/// one appointment several ways: with no history, with a previous session and note, with a name
/// shared by several customers, and with an unknown birth time. The theme-score test recomputes
/// every reason code from the year snapshots, house cusps and default orbs. The batch-plan test
/// checks how kinds are parsed and which customers are chosen or skipped.
/// </summary>
public class PlanningTests
{
    [Fact]
    public void Prep_sheet_entry_with_and_without_history()
    {
        using var app = new Readings();
        var ephemeris = new AstronomyEngineEphemeris();
        var day = new DateOnly(2025, 3, 10);
        var appointment = new AppointmentDto("A1", "山田 花子", new DateTimeOffset(2025, 3, 10, 18, 0, 0, TimeSpan.FromHours(9)), 8000, "恋愛", "予約", "二回目");
        var customer = new PrepSheetContentBuilder.CustomerLookup("C1", "山田 花子", new DateOnly(1990, 2, 3), new TimeOnly(6, 45), 35.6895, 139.6917, "Asia/Tokyo", "東京都");

        // The last three arguments are no previous session, no note and false for the
        // several-customers flag, so only the chart and cycle lines are filled.
        var first = PrepSheetContentBuilder.Build(app.UseCase, ephemeris, "WESTERN_STANDARD", appointment, customer, day, null, null, false);
        Assert.Equal((appointment.ScheduledAt, "山田 花子", "恋愛", "二回目"), (first.ScheduledAt, first.CustomerName, first.Theme, first.Memo));
        // Born 3 February 1990 at sunrise with the Sun in Aquarius, so Aquarius rises; the Moon
        // was in Taurus, a week before the full Moon of 9 February in Leo.
        Assert.Equal("太陽 水瓶座・月 牡牛座・ASC 水瓶座", first.ChartLine);
        // The transit line opens with one of two labels and a full-width space, and the rest
        // depends on the day.
        Assert.Matches("^(成立中|今後)　", first.TransitLine);
        Assert.StartsWith("進行の月　", first.ProgressedMoonLine);
        // With no history, fixed placeholder lines stand in for the session and the note.
        Assert.Equal(("前回の鑑定記録はありません。", "鑑定メモはありません。"), (first.PreviousSessionLine, first.NoteLine));
        Assert.Empty(first.SinceLastChanges);
        Assert.Empty(first.Notices);

        // The previous session falls one year before the appointment day.
        var session = new ReadingSessionDto("S1", "C1", "WESTERN_STANDARD", "総合鑑定", "", "", "", "", "", new DateTimeOffset(2024, 3, 10, 12, 0, 0, TimeSpan.FromHours(9)));
        var note = new CockpitNoteEntry(new DateTimeOffset(2024, 3, 10, 13, 0, 0, TimeSpan.FromHours(9)), "総合", 1200, "転職を迷っている", "W-1");
        var again = PrepSheetContentBuilder.Build(app.UseCase, ephemeris, "WESTERN_STANDARD", appointment, customer, day, session, note, false);
        // The session date is written as yyyy/MM/dd, followed by the quoted title and the rule-set
        // id.
        Assert.Equal("前回 2024/03/10「総合鑑定」（流派 WESTERN_STANDARD）", again.PreviousSessionLine);
        Assert.Equal("2024/03/10（総合）転職を迷っている", again.NoteLine);
        // A year since the last session brings more changes than the sheet lists: the ten latest.
        Assert.Equal(10, again.SinceLastChanges.Count);
        // Each change line starts with a yyyy/MM/dd date in its first ten characters.
        var dates = again.SinceLastChanges.Select(c => DateOnly.ParseExact(c[..10], "yyyy/MM/dd")).ToList();
        Assert.All(dates, d => Assert.InRange(d, new DateOnly(2024, 3, 10), day));
        // The ten latest changes are listed oldest first.
        Assert.Equal(dates.Order(), dates);

        // A name that matches several customers is not charted.
        var namesake = PrepSheetContentBuilder.Build(app.UseCase, ephemeris, null, appointment, null, day, null, null, true);
        // With no customer and the several-customers flag set, both chart lines are empty and a
        // single notice explains why.
        Assert.Equal(("", ""), (namesake.ChartLine, namesake.TransitLine));
        Assert.Contains("複数", Assert.Single(namesake.Notices));
        // A with-copy clears only the birth time, which gives one notice.
        var unknownTime = PrepSheetContentBuilder.Build(app.UseCase, ephemeris, null, appointment, customer with { BirthTime = null }, day, null, null, false);
        Assert.Contains("出生時刻不明", Assert.Single(unknownTime.Notices));
    }

    [Fact]
    public void Theme_scores_over_ten_years_rest_on_real_aspects()
    {
        using var app = new Readings();
        // This is the sample subject under WESTERN_STANDARD.
        var chart = app.UseCase.ComputeChart(Readings.Sample());
        var years = Enumerable.Range(2025, 10).ToList();
        var snapshots = new WesternAstroCalculationEngine().BuildThemeYearSnapshots(chart, years);

        var scores = ThemeScoreCalculator.Compute(chart, snapshots);

        // There is one score per theme and year, grouped by theme, so the first ten rows are the
        // first theme from 2025 to 2034.
        Assert.Equal(ThemeScoreCalculator.AllThemes.SelectMany(t => years.Select(y => (t, y))), scores.Select(s => (s.Theme, s.Year)));
        var orbs = AspectDetector.DefaultOrbs();
        foreach (var score in scores)
        {
            var house = ThemeScoreCalculator.HouseFor(score.Theme);
            // A reason code is "NONE" or ';'-joined hits of the form transit point:aspect
            // type:target, where the target is "cusp" or a natal point key.
            var hits = score.ReasonCode == "NONE" ? [] : score.ReasonCode.Split(';').Select(h => h.Split(':')).ToList();
            foreach (var hit in hits)
            {
                // Each hit is a major aspect within orb from a transit of that year to the
                // theme's house cusp or to a natal point in that house.
                var transit = snapshots.Single(s => s.Year == score.Year).TransitPoints.Single(p => p.Key == hit[0]).Longitude;
                // The target longitude is the cusp of the theme's house, or the natal point, which
                // must itself stand in that house.
                var target = hit[2] == "cusp" ? chart.Houses.Single(h => h.House == house).Longitude : chart.Point(hit[2])!.Longitude;
                Assert.True(hit[2] == "cusp" || chart.Point(hit[2])!.House == house);
                var type = Enum.Parse<AspectType>(hit[1]);
                // The transit's distance from the target must be within the aspect's default orb
                // of its exact angle.
                Assert.InRange(Math.Abs(AngleMath.AngularDistance(transit, target) - AspectDetector.ExactAngles[type]), 0, orbs[type]);
            }

            var hard = hits.Any(h => h[1] is "Square" or "Opposition");
            // Any square or opposition gives LevelAdjust; otherwise the level counts the hits, so
            // two trines give 2 and NONE gives 0.
            Assert.Equal(hard ? ThemeScoreCalculator.LevelAdjust : hits.Count, score.Level);
            Assert.EndsWith(hard ? "整えたい時期です。" : "。", score.ReasonText);
        }
        // The sample must yield both kinds of level, so the checks above are not passed by NONE
        // alone.
        Assert.Contains(scores, s => s.Level == ThemeScoreCalculator.LevelAdjust);
        Assert.Contains(scores, s => s.Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong);
    }

    [Fact]
    public void Premium_batch_plan_from_kinds_and_customer_ids()
    {
        // Matching ignores case and accepts 手帳 for Techo, drops the unknown xyz and the repeated
        // monthly, and keeps the order of first appearance.
        Assert.Equal([PremiumBatchKind.Monthly, PremiumBatchKind.Techo], PremiumBatchKinds.Parse("Monthly, 手帳, xyz, monthly"));
        // A list the parser knows nothing of asks for every kind.
        Assert.Equal(PremiumBatchKinds.All, PremiumBatchKinds.Parse("xyz, 占い"));

        CustomerDto[] customers =
        [
            new("C1", "山田 花子", "", new DateOnly(1990, 2, 3), new TimeOnly(6, 45), Gender.Female, "", "", ""),
            new("C2", "", "", default, null, Gender.Unknown, "", "", ""),
            new("C3", "鈴木 一郎", "", new DateOnly(1975, 11, 30), null, Gender.Male, "", "", ""),
        ];
        // Only C2 and C3 are asked for; C2 is skipped and, having no name, listed by its id.
        var plan = PremiumBatchPlanner.SelectTargets(customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)), ["C2", "C3"]);
        // A missing birth time does not exclude C3.
        Assert.Equal(new PremiumBatchTarget("C3", "鈴木 一郎", new DateOnly(1975, 11, 30), null, Gender.Male), Assert.Single(plan.Targets));
        Assert.Equal(["C2"], plan.SkippedNames);
        // With no id list, every eligible customer is planned in input order.
        Assert.Equal(["C1", "C3"], PremiumBatchPlanner.SelectTargets(customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender))).Targets.Select(t => t.CustomerId));
    }
}
