/*
 * The main screens' jobs driven through the shell as App composes it: the intake and chart
 * workbench, the fortune cycles, compatibility, rule sets and master data. Jobs off the trial
 * navigation start behind a licence activated with the composition's test seller key.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Licensing;
using Microsoft.Extensions.DependencyInjection;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Tests.Presentation;

[Collection("PremiumReadingLibrary")]
public sealed partial class ScreenTests
{
    /// <summary>
    /// Fills the four intake fields with one fixed sample person, optionally activating first; the
    /// tests rely on a chart being computed from these fields.
    /// </summary>
    private static ShellViewModel Intake(ShellComposition app, bool activate = true)
    {
        var shell = app.Shell();
        shell.StartWorkCommand.Execute(null);
        if (activate) Activate(app, shell);
        shell.IntakeDisplayName = "星野 花子";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "女";
        return shell;
    }

    /// <summary>
    /// The assertion stops a test at once if activation fails, instead of letting a later step fail
    /// for that reason.
    /// </summary>
    private static void Activate(ShellComposition app, ShellViewModel shell)
    {
        shell.ActivationTokenInput = new LicenseService().IssueToken("PRO-TEST", [], app.SellerKey, "purchase").Compact;
        shell.ActivateCommand.Execute(null);
        Assert.True(shell.IsActivated);
    }

    [Fact]
    public async Task IntakeRecomputesTheChartAndTheReadingIsStoredForTheCustomer()
    {
        using var app = new ShellComposition();
        var shell = Intake(app, activate: false);
        Assert.Equal("鑑定入力・鑑定実行", shell.CurrentScreenTitle);
        // The presenter wraps the very same chart instance held by the shell.
        Assert.Same(shell.LastChart, shell.Presenter!.Chart);

        // Choosing a prefecture narrows the cities to one and recomputes the chart at that city's
        // coordinates.
        shell.SelectedPrefecture = "大阪府";
        Assert.Equal(["大阪市"], shell.CityOptions);
        Assert.Equal(("大阪市", 34.69, 135.5), (shell.LastChart!.Input.LocationName, shell.LastChart.Input.Latitude, shell.LastChart.Input.Longitude));
        shell.SelectedBirthPlace = "福岡市";
        Assert.Equal(33.59, shell.LastChart!.Input.Latitude);
        // Free text is resolved to a known place name; "札幌" becomes 札幌市.
        shell.IntakeLocationName = "札幌";
        shell.ResolveBirthPlaceCommand.Execute(null);
        Assert.Equal(("札幌市", 43.06), (shell.LastChart!.Input.LocationName, shell.LastChart.Input.Latitude));
        shell.IntakeLocationName = "アトランティス";
        shell.ResolveBirthPlaceCommand.Execute(null);
        Assert.StartsWith("「アトランティス」に一致する地名が見つかりませんでした", shell.StatusMessage);
        // The failed lookup left the place as it was, so the recomputed chart keeps latitude 43.06
        // along with the new time.
        shell.IntakeBirthTimeText = "23:05";
        Assert.Equal(("星野 花子", 23, 5, 43.06), (shell.LastChart.Input.Name, shell.LastChart.Input.Hour, shell.LastChart.Input.Minute, shell.LastChart.Input.Latitude));

        // Unactivated: a date outside the trial window leaves the chart and says why.
        var trialChart = shell.LastChart;
        shell.IntakeBirthDateText = "1975/01/01";
        Assert.Equal(TrialInputPolicy.OutOfRangeMessage, shell.StatusMessage);
        Assert.Same(trialChart, shell.LastChart);

        Activate(app, shell);
        // Once activated, a date in 1975 is accepted and recomputes the chart.
        shell.IntakeBirthDateText = "1975/01/02";
        Assert.Equal(1975, shell.LastChart!.Input.Year);
        shell.CreateCustomerCommand.Execute(null);
        var customer = shell.SelectedCustomer!;
        // A reading moves to the workbench and records its theme as the customer's last reading.
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.ChartWorkbench, shell.SelectedScreen);
        Assert.Equal("鑑定を実行しました。", shell.StatusMessage);
        Assert.NotEmpty(shell.ReadingEditorText);
        Assert.Equal("総合鑑定", shell.Customers.Single(c => c.CustomerId == customer.CustomerId).LastReading);
        // A second reading of the same theme is listed too.
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        // Both sessions are stored and listed, newest first, with the rule set's display name.
        Assert.Equal(2, (await app.Provider.GetRequiredService<ListReadingSessionsUseCase>().ExecuteAsync(customer.CustomerId, 10)).Count);
        Assert.Equal(["総合鑑定", "総合鑑定"], shell.ReadingHistory.Select(r => r.Theme));
        Assert.Equal("標準（トロピカル・プラシダス）", shell.ReadingHistory[0].RuleSet);
        Assert.Equal("星野 花子 様の鑑定履歴 2 件", shell.ReadingHistoryStatus);
    }

    [Fact]
    public async Task WorkbenchAndDetailsShowEverySectionOfTheChart()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        var p = shell.Presenter!;
        var chart = shell.LastChart!;

        Assert.Same(chart, p.Chart);
        // There is one planet row per chart point, twelve house rows, one row per aspect and seven
        // dignity rows.
        Assert.Equal(chart.Points.Count, p.PlanetRows.Count);
        Assert.Equal("太陽", p.PlanetRows[0].Planet);
        Assert.Equal(12, p.HouseRows.Count);
        Assert.Equal(chart.Aspects.Count, p.AspectRows.Count);
        Assert.Equal(7, p.DignityRows.Count);
        // The element and modality bars each count every point except Asc and MC.
        Assert.Equal(chart.Points.Count(x => x.Key is not ("Asc" or "MC")), p.ElementBars.Sum(b => b.Count));
        Assert.Equal(p.ElementBars.Sum(b => b.Count), p.ModalityBars.Sum(b => b.Count));
        Assert.Contains(p.AdditionalPointRows, r => r.Note == "平均遠地点（ブラックムーン）");
        Assert.NotEmpty(p.ArabicPartRows);
        Assert.NotEmpty(p.KeyMidpointRows);
        // The details screen keeps the workbench highlighted in the navigation.
        shell.NavigateCommand.Execute(AppScreen.ChartDetails);
        Assert.Equal("天体・ハウス・アスペクト詳細", shell.CurrentScreenTitle);
        Assert.Equal(AppScreen.ChartWorkbench, shell.SelectedNavItem!.Screen);
    }

    [Fact]
    public async Task FortuneCyclesComputeReturnsHarmonicRelocationAndTheForecast()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        shell.NavigateCommand.Execute(AppScreen.FortuneCycles);
        var p = shell.Presenter!;

        shell.SolarReturnYearText = "2031";
        shell.ComputeSolarReturnCommand.Execute(null);
        Assert.StartsWith("2031 年の年運盤", shell.LastSolarReturn!.Header);
        // A return chart finds the Sun (the Moon) back at its birth place.
        var (sun, moon) = (shell.LastSolarReturn.Planets[0], p.PlanetRows[1]);
        // The return chart's Sun matches the natal Sun in sign and degree; the lunar return does
        // the same for the Moon.
        Assert.Equal((p.PlanetRows[0].Planet, p.PlanetRows[0].Sign, p.PlanetRows[0].Degree), (sun.Planet, sun.Sign, sun.Degree));
        shell.LunarReturnYearText = "2031";
        shell.LunarReturnMonthText = "4";
        shell.ComputeLunarReturnCommand.Execute(null);
        Assert.StartsWith("2031年4月の月運盤", shell.LastLunarReturn!.Header);
        var lunarMoon = shell.LastLunarReturn.Planets[1];
        Assert.Equal((moon.Planet, moon.Sign, moon.Degree), (lunarMoon.Planet, lunarMoon.Sign, lunarMoon.Degree));

        // Only 1 to 32 is accepted, so 33 gives a message and no harmonic chart.
        shell.HarmonicNumberText = "33";
        shell.ComputeHarmonicCommand.Execute(null);
        Assert.Equal("ハーモニクス数は1〜32で入力してください（例：5）。", shell.StatusMessage);
        Assert.Null(shell.LastHarmonic);
        shell.HarmonicNumberText = "5";
        shell.ComputeHarmonicCommand.Execute(null);
        Assert.StartsWith("第5調波", shell.LastHarmonic!.Header);

        shell.RelocationLatitudeText = "51.51";
        shell.RelocationLongitudeText = "-0.13";
        shell.RelocationNameText = "ロンドン";
        shell.ComputeRelocationCommand.Execute(null);
        var relocated = shell.LastRelocation!;
        Assert.StartsWith("リロケーション：ロンドン（緯度 51.51", relocated.Header);
        // Same moment elsewhere: the Sun keeps its place, the ascendant moves.
        Assert.Equal(p.PlanetRows[0].Degree, relocated.Planets.Single(r => r.Planet == "太陽").Degree);
        // The relocated ASC's sign and degree differ from the natal ASC label.
        Assert.NotEqual(p.AscLabel, $"ASC {relocated.Planets.Single(r => r.Planet == "ASC").Sign} {relocated.Planets.Single(r => r.Planet == "ASC").Degree}");

        // The forecast curve has 13 points with exactly one marked current; the strength graph has
        // 60 cells against 12 month labels, at least one of them with a phase.
        Assert.Equal(13, p.ForecastCurve.Count);
        Assert.Single(p.ForecastCurve, c => c.IsCurrent);
        Assert.Equal(12, p.TransitStrengthGraph.MonthLabels.Count);
        Assert.Equal(60, p.TransitStrengthGraph.Cells.Count);
        Assert.Contains(p.TransitStrengthGraph.Cells, c => c.Phase != TransitStrengthPhase.None);
        Assert.NotEmpty(p.TransitCalendarRows);
    }

    [Fact]
    public async Task CompatibilityComparesOneToOneBothWaysAndTheCheckedGroup()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        // The partner is a sample customer, compared with the intake person as A.
        var partner = shell.Customers.Single(c => c.DisplayName == "鈴木 花子");
        shell.SelectedCompatibilityCustomerB = partner;
        shell.ExecuteCompatibilityCommand.Execute(null);

        Assert.Equal(AppScreen.Compatibility, shell.SelectedScreen);
        Assert.StartsWith("星野 花子 × 鈴木 花子：総合スコア", shell.CompatibilitySummary);
        var report = shell.LastCompatibility!;
        var p = shell.CompatibilityPresenter!;
        // There is one synastry row per relation, and the four theme scores appear in this order
        // with the report's values.
        Assert.Equal(p.SynastryRows.Count, report.Relations.Count);
        Assert.NotEmpty(report.Relations);
        Assert.Equal(["総合", "会話", "感情", "行動"], p.CompatibilityScores.Select(s => s.Label));
        Assert.Equal(p.CompatibilityScores.Select(s => s.Value), report.Themes.Select(t => t.Score));
        // B's points in A's houses carry B's signs, A's points in B's houses A's.
        var sunA = WesternAstroGlossary.SignJa(shell.LastChart!.Sun!.Sign);
        var sunB = WesternAstroGlossary.SignJa(shell.LastCompatibilityChart!.Synastry!.PointsB.Single(x => x.Key == "Sun").Sign);
        Assert.Equal(sunB, report.HouseOverlayBInA.Single(r => r.Point == "太陽").Sign);
        Assert.Equal(sunA, report.HouseOverlayAInB.Single(r => r.Point == "太陽").Sign);
        Assert.Equal(report.HouseOverlayBInA, p.HouseOverlayBInARows);
        Assert.Equal(report.HouseOverlayAInB, p.HouseOverlayAInBRows);
        Assert.NotEmpty(report.CompositePlanets);
        Assert.StartsWith("二人の合成図", report.CompositeSummary);

        // A single checked member is refused. The chained assignment then checks members 1 and 3
        // as well.
        shell.GroupMembers[0].IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Equal("メンバーを2名以上選んでください。", shell.GroupSummary);
        shell.GroupMembers[1].IsSelected = shell.GroupMembers[3].IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.StartsWith("3 名・3 組の相性を計算しました", shell.GroupSummary);
        // Three members give 3×2/2 = 3 pairs, listed in member-index order.
        Assert.Equal([(0, 1), (0, 3), (1, 3)], shell.GroupPairs.Select(r => (
            shell.GroupMembers.ToList().FindIndex(m => m.DisplayName == r.NameA),
            shell.GroupMembers.ToList().FindIndex(m => m.DisplayName == r.NameB))));
    }

    [Fact]
    public async Task RuleSetsAreComparedAndTheSavedUserRuleSetIsUsed()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        await shell.ExecuteReadingCommand.ExecuteAsync(null);

        var rows = shell.RuleSetComparisonRows;
        // There is one comparison row per rule set, in the same order; the sidereal row's Sun
        // differs from the standard row's.
        Assert.Equal(shell.RuleSets.Select(r => r.DisplayName), rows.Select(r => r.DisplayName));
        var standard = rows.Single(r => r.DisplayName.StartsWith("標準"));
        var sidereal = rows.Single(r => r.DisplayName.StartsWith("サイデリアル"));
        Assert.NotEqual(standard.Sun, sidereal.Sun);
        Assert.Equal(("プラシダス", "ホールサイン"), (standard.HouseSystem, sidereal.HouseSystem));

        shell.NavigateCommand.Execute(AppScreen.RuleSetSettings);
        // Option 1 is sidereal and house option 2 is Equal, as the later assertion shows.
        shell.UserZodiac = shell.UserZodiacOptions[1];
        shell.UserHouse = shell.UserHouseOptions[2];
        shell.SaveUserRuleSetCommand.Execute(null);
        // Saving does not change the current chart, which stays tropical until the user rule set
        // is selected.
        Assert.Equal(ZodiacType.Tropical, shell.LastChart!.Settings.Zodiac);
        shell.SelectedRuleSetId = "WESTERN_ASTRO_USER_DEFINED";
        Assert.Equal((ZodiacType.Sidereal, HouseSystem.Equal), (shell.LastChart!.Settings.Zodiac, shell.LastChart.HouseSystemUsed));
        // With the user rule set selected, saving recomputes the chart, which now uses whole-sign
        // houses.
        shell.UserHouse = shell.UserHouseOptions[1];
        shell.SaveUserRuleSetCommand.Execute(null);
        Assert.Equal(HouseSystem.WholeSign, shell.LastChart!.HouseSystemUsed);
        // The next start shows the saved choices.
        var next = ActivatorUtilities.CreateInstance<ShellViewModel>(app.Provider);
        Assert.Equal((shell.UserZodiacOptions[1], shell.UserHouseOptions[1]), (next.UserZodiac, next.UserHouse));

        shell.NavigateCommand.Execute(AppScreen.MasterDataManagement);
        Assert.Equal("マスタ管理", shell.CurrentScreenTitle);
        // The master data screen lists 43 rows, and its glossary has an entry about aspects.
        Assert.Equal(43, shell.MasterRows.Count);
        Assert.Contains(shell.GlossaryRows, g => g.Label.Contains("アスペクト"));
    }
}
