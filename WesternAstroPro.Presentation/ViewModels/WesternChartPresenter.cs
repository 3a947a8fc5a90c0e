/*
 * Converts one computed natal chart into the fixed strings and row records that the consultation
 * screen binds to. All of this work happens once, in the constructor. The core sections (header,
 * planets, houses, aspects, dignities, element and modality bars, transit graph) are always
 * filled. The forecast, solar arc, moon phase, shape, progression, synastry, extra-point and
 * sensitive-point sections are filled only when the chart carries them. Point, sign and aspect
 * names go through the glossary helpers, and the private static helpers at the end format degrees,
 * dignity states and balance bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;

namespace WesternAstroPro.Presentation.ViewModels;

public sealed class WesternChartPresenter
{
    /// <summary>
    /// Reads everything from the chart in one pass. Gender affects only the header label, and its
    /// default prints the not-specified text.
    /// </summary>
    public WesternChartPresenter(NatalChart chart, FortuneKit.Domain.Gender gender = FortuneKit.Domain.Gender.Unknown)
    {
        Chart = chart;
        var input = chart.Input;
        // The time is shown only when the input marks it as known and an hour exists. A missing
        // minute prints as 00, so hour 9 with no minute gives "09:00"; otherwise the time-unknown
        // text is used.
        var timeJa = input.TimeKnown && input.Hour.HasValue
            ? $"{input.Hour:00}:{input.Minute ?? 0:00}"
            : "時刻不明";
        // Month and day are zero-padded but the year is not. A blank name falls back to the
        // generic form of address from DisplayName.
        HeaderLine = $"{DisplayName(input.Name)} 様（{input.Year}/{input.Month:00}/{input.Day:00}・{timeJa}・{GenderLabel(gender)}）";
        // Without a place name, the coordinates are shown to two decimals, so a latitude of
        // 35.6895 becomes 35.69.
        LocationLabel = string.IsNullOrWhiteSpace(input.LocationName)
            ? $"緯度 {input.Latitude:F2} / 経度 {input.Longitude:F2}"
            : input.LocationName;
        RuleSetLabel = chart.RulesetName;
        ZodiacHouseLabel = $"{WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac)} / {WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}ハウス";

        SunLabel = PointSummary(chart.Sun, "太陽");
        MoonLabel = PointSummary(chart.Moon, "月");
        // Ascendant and Midheaven can be null, in which case the label shows a dash. They are
        // checked before PointSummary, which reads the point's members.
        AscLabel = chart.Ascendant is null ? "ASC —" : PointSummary(chart.Ascendant, "ASC");
        McLabel = chart.Midheaven is null ? "MC —" : PointSummary(chart.Midheaven, "MC");
        WarningsText = string.Join("\n", chart.Warnings);

        // Points are sorted by their index in PlanetOrder, and keys not in that list get rank 99
        // and go last. OrderBy is stable, so unlisted keys keep the chart's own order among
        // themselves. The motion column shows the retrograde marker, a dash for Asc and MC, and
        // the direct-motion text otherwise.
        PlanetRows = chart.Points
            .OrderBy(p => Array.IndexOf(PlanetOrder, p.Key) is var i && i >= 0 ? i : 99)
            .Select(p => new PlanetRow(
                WesternAstroGlossary.PointJa(p.Key),
                WesternAstroGlossary.SignJa(p.Sign),
                p.DegreeText,
                p.House is null ? "—" : $"{p.House}室",
                p.Retrograde ? "逆行(R)" : (p.Key is "Asc" or "MC" ? "—" : "順行"),
                DignityShort(chart, p.Key)))
            .ToArray();

        // Each cusp's degree within its sign is formatted by DegreeText. The row also shows the
        // house system reported by that cusp.
        HouseRows = chart.Houses.Select(h => new HouseRow(
            $"{h.House}室",
            WesternAstroGlossary.SignJa(h.Sign),
            DegreeText(h.DegreeInSign),
            WesternAstroGlossary.HouseSystemJa(h.System))).ToArray();

        // The orb is shown with one decimal and the strength with none. The last flag marks
        // conjunctions and oppositions and is independent of IsMajor.
        AspectRows = chart.Aspects.Select(a => new AspectRow(
            WesternAstroGlossary.PointJa(a.PointA),
            WesternAstroGlossary.AspectJa(a.Type),
            WesternAstroGlossary.PointJa(a.PointB),
            $"{a.Orb:F1}°",
            $"{a.Strength:F0}",
            a.IsMajor,
            a.Type is AspectType.Conjunction or AspectType.Opposition)).ToArray();

        // Only the seven classical bodies get dignity rows. The state text is derived from
        // keywords in the note, and positive scores get an explicit plus sign while zero prints as
        // "0".
        DignityRows = chart.Dignities
            .Where(d => IsClassicalBody(d.Point))
            .Select(d => new DignityRow(
                WesternAstroGlossary.PointJa(d.Point),
                WesternAstroGlossary.SignJa(d.Sign),
                DignityStateJa(d.Note),
                d.Score > 0 ? $"+{d.Score}" : d.Score.ToString(),
                d.Note))
            .ToArray();

        ElementBars = BuildElementBars(chart.Balance);
        ModalityBars = BuildModalityBars(chart.Balance);
        // Built from the whole chart and always assigned, unlike the optional sections below.
        TransitStrengthGraph = TransitStrengthGraphBuilder.Build(chart);

        // 将来観
        var forecast = chart.Forecast;
        if (forecast is not null)
        {
            ForecastRows = forecast.Entries.Select(e => new ForecastRow(
                e.Date.ToString("yyyy/MM"),
                WesternAstroGlossary.PointJa(e.TransitPoint),
                WesternAstroGlossary.AspectJa(e.Aspect),
                WesternAstroGlossary.PointJa(e.NatalPoint),
                e.Theme,
                $"{e.Intensity:F0}")).ToArray();
            // 月ごと推移カーブ。今月を明示するため、いま属する年月を渡す。
            var thisMonth = DateOnly.FromDateTime(DateTime.Now);
            // Labels use a two-digit year, so March 2025 becomes "25/03". Intensity is clamped to
            // 0–100 before the int cast, so 130 becomes 100. The flag is true only for the entry
            // whose year and month match the local clock.
            ForecastCurve = forecast.MonthlySeries.Select(m => new FortuneCurvePoint(
                $"{m.Year % 100:00}/{m.Month:00}", (int)Math.Clamp(m.Intensity, 0, 100),
                m.Year == thisMonth.Year && m.Month == thisMonth.Month)).ToArray();

            // The calendar is optional even when a forecast exists. Each row shows the exact date
            // in full, the enter–leave window as month/day only, the orb to two decimals, and
            // "(R)" on a retrograde transiting point.
            if (forecast.Calendar is { } cal)
                TransitCalendarRows = cal.Events.Select(e => new TransitCalendarRow(
                    e.ExactDate.ToString("yyyy/MM/dd"),
                    WesternAstroGlossary.PointJa(e.TransitPoint) + (e.Retrograde ? "(R)" : ""),
                    WesternAstroGlossary.AspectJa(e.Aspect),
                    WesternAstroGlossary.PointJa(e.NatalPoint),
                    $"{e.EnterDate:MM/dd}〜{e.LeaveDate:MM/dd}",
                    $"{e.MinOrb:F2}°",
                    e.Theme,
                    e.Aspect is AspectType.Conjunction or AspectType.Opposition)).ToArray();
        }

        // ソーラーアーク・月相
        if (chart.SolarArc is { } sa)
        {
            SolarArcLabel = $"ソーラーアーク 約{sa.ArcDegrees:F2}°（{sa.TargetDate:yyyy/MM/dd} 時点・進行の太陽が出生から動いた弧）";
            // Directed keys carry a "d." prefix, which is removed before the glossary lookup. "D:"
            // is then prepended for display, so "d.Sun" becomes "D:" followed by the Sun's name.
            SolarArcRows = sa.DirectedToNatalAspects.Select(a => new SolarArcRow(
                $"D:{WesternAstroGlossary.PointJa(a.PointA.Replace("d.", ""))}", WesternAstroGlossary.AspectJa(a.Type),
                WesternAstroGlossary.PointJa(a.PointB), $"{a.Orb:F2}°")).ToArray();
        }
        // The natal phase, elongation and illumination come from the chart as computed. The
        // progressed phase below is calculated here instead.
        if (chart.MoonPhase is { } nm)
            NatalMoonPhaseLabel = $"出生の月相　{nm.Phase}（太陽から{nm.Elongation:F0}°・照度約{nm.Illumination:F0}%）";

        // 全体形・アスペクト群
        if (chart.Shape is { } shape)
        {
            ShapeLabel = $"全体形：{shape.Pattern}";
            ShapeNote = shape.PatternNote;
            HemisphereLabel = $"半球：地平上 {shape.AbovePlanets}／下 {shape.BelowPlanets}・東 {shape.EastPlanets}／西 {shape.WestPlanets}（{shape.HemisphereNote}）";
        }

        // 進行
        if (chart.Progression is { } prog)
        {
            ProgressionAgeLabel = $"進行年齢 約{prog.AgeYears:F1}歳（{prog.TargetDate:yyyy/MM/dd} 時点）";
            // 進行の月相：進行太陽と進行月の離角
            var progSun = prog.ProgressedPoints.FirstOrDefault(p => p.Key == "Sun");
            var progMoon = prog.ProgressedPoints.FirstOrDefault(p => p.Key == "Moon");
            if (progSun is not null && progMoon is not null)
            {
                // The Sun's longitude is passed first and the Moon's second.
                var mp = MoonPhaseCalculator.Phase(progSun.Longitude, progMoon.Longitude);
                ProgressedMoonPhaseLabel = $"進行の月相　{mp.Phase}（離角{mp.Elongation:F0}°・照度約{mp.Illumination:F0}%）";
            }
            // Progressed keys are not passed through PointJa; only their "p." prefix is replaced
            // with the progressed word. The natal side is translated as usual.
            ProgressionRows = prog.ProgressedToNatalAspects.Select(a => new ProgressionRow(
                a.PointA.Replace("p.", "進行 "), WesternAstroGlossary.AspectJa(a.Type),
                WesternAstroGlossary.PointJa(a.PointB), $"{a.Orb:F2}°")).ToArray();
        }

        // シナストリー
        if (chart.Synastry is { } syn)
        {
            // Synastry point names, category and note are shown exactly as supplied; only the
            // aspect type is translated.
            SynastryRows = syn.Aspects.Select(a => new SynastryRow(
                a.PointA, WesternAstroGlossary.AspectJa(a.Aspect), a.PointB, $"{a.Orb:F1}°", a.Category, a.Note)).ToArray();
            // Four fixed scores in this order: overall, communication, emotional, action.
            CompatibilityScores =
            [
                new CompatibilityScore("総合", syn.Summary.OverallScore),
                new CompatibilityScore("会話", syn.Summary.Communication),
                new CompatibilityScore("感情", syn.Summary.Emotional),
                new CompatibilityScore("行動", syn.Summary.Action),
            ];
            CompatibilityCaution = syn.Summary.Caution;
            // There are two overlays: partner B's points in A's houses, and the reverse below. A
            // point without a house shows a dash.
            HouseOverlayBInARows = syn.PointsBInHousesOfA.Select(p => new HouseOverlayRow(
                WesternAstroGlossary.PointJa(p.Key), WesternAstroGlossary.SignJa(p.Sign), p.DegreeText,
                p.House is null ? "—" : $"{p.House}室")).ToArray();
            HouseOverlayAInBRows = syn.PointsAInHousesOfB.Select(p => new HouseOverlayRow(
                WesternAstroGlossary.PointJa(p.Key), WesternAstroGlossary.SignJa(p.Sign), p.DegreeText,
                p.House is null ? "—" : $"{p.House}室")).ToArray();
        }

        // 追加ポイント
        if (chart.AdditionalPoints is { Count: > 0 } addPts)
        {
            // This section is skipped when the list is null or empty, leaving the empty default.
            // Each row adds a note from AdditionalPointNote, which is blank for keys it does not
            // list.
            AdditionalPointRows = addPts.Select(p => new AdditionalPointRow(
                WesternAstroGlossary.PointJa(p.Key), WesternAstroGlossary.SignJa(p.Sign), p.DegreeText,
                p.House is null ? "—" : $"{p.House}室",
                AdditionalPointNote(p.Key))).ToArray();
        }

        // アラビアンパーツ・主要ミッドポイント
        if (chart.Sensitive is { } sens)
        {
            // Arabic parts keep their name and formula text from the calculation; only the sign
            // and degree are formatted here.
            ArabicPartRows = sens.ArabicParts.Select(a => new ArabicPartRow(
                a.NameJa, WesternAstroGlossary.SignJa(a.Sign), DegreeText(a.DegreeInSign), a.Formula)).ToArray();
            KeyMidpointRows = sens.KeyMidpoints.Select(m => new MidpointRow(
                $"{WesternAstroGlossary.PointJa(m.A)}／{WesternAstroGlossary.PointJa(m.B)}",
                WesternAstroGlossary.SignJa(m.Sign), DegreeText(m.DegreeInSign))).ToArray();
            // Each picture pairs a planet with the A/B midpoint it falls on, with the orb shown to
            // two decimals.
            MidpointPictureRows = sens.MidpointPictures.Select(pic => new MidpointPictureRow(
                WesternAstroGlossary.PointJa(pic.Planet),
                $"{WesternAstroGlossary.PointJa(pic.A)}／{WesternAstroGlossary.PointJa(pic.B)}",
                $"{pic.Orb:F2}°")).ToArray();
        }
    }

    public NatalChart Chart { get; }
    public string HeaderLine { get; }
    public string LocationLabel { get; }
    public string RuleSetLabel { get; }
    public string ZodiacHouseLabel { get; }
    public string SunLabel { get; }
    public string MoonLabel { get; }
    public string AscLabel { get; }
    public string McLabel { get; }
    public string WarningsText { get; }
    /// <summary>
    /// WarningsText is a snapshot joined with newlines, whereas this flag reads the chart's warning
    /// list on every access.
    /// </summary>
    public bool HasWarnings => Chart.Warnings.Count > 0;

    public IReadOnlyList<PlanetRow> PlanetRows { get; }
    public IReadOnlyList<HouseRow> HouseRows { get; }
    public IReadOnlyList<AspectRow> AspectRows { get; }
    public IReadOnlyList<DignityRow> DignityRows { get; }
    public IReadOnlyList<BalanceBar> ElementBars { get; }
    public IReadOnlyList<BalanceBar> ModalityBars { get; }

    /// <summary>トランジット強度グラフ。</summary>
    public TransitStrengthGraphData TransitStrengthGraph { get; }

    // 将来観
    public IReadOnlyList<ForecastRow> ForecastRows { get; } = Array.Empty<ForecastRow>();
    /// <summary>
    /// Optional sections start as empty arrays or empty strings. A chart without a given section
    /// therefore leaves non-null values to bind to.
    /// </summary>
    public IReadOnlyList<FortuneCurvePoint> ForecastCurve { get; } = Array.Empty<FortuneCurvePoint>();
    public IReadOnlyList<TransitCalendarRow> TransitCalendarRows { get; } = Array.Empty<TransitCalendarRow>();
    public string ProgressionAgeLabel { get; } = "";
    public IReadOnlyList<ProgressionRow> ProgressionRows { get; } = Array.Empty<ProgressionRow>();
    public string NatalMoonPhaseLabel { get; } = "";
    public string ProgressedMoonPhaseLabel { get; } = "";
    public string SolarArcLabel { get; } = "";
    public IReadOnlyList<SolarArcRow> SolarArcRows { get; } = Array.Empty<SolarArcRow>();

    // 全体形
    public string ShapeLabel { get; } = "";
    public string ShapeNote { get; } = "";
    public string HemisphereLabel { get; } = "";

    // シナストリー
    public IReadOnlyList<SynastryRow> SynastryRows { get; } = Array.Empty<SynastryRow>();
    public IReadOnlyList<CompatibilityScore> CompatibilityScores { get; } = Array.Empty<CompatibilityScore>();
    public string CompatibilityCaution { get; } = "";
    public IReadOnlyList<HouseOverlayRow> HouseOverlayBInARows { get; } = Array.Empty<HouseOverlayRow>();
    public IReadOnlyList<HouseOverlayRow> HouseOverlayAInBRows { get; } = Array.Empty<HouseOverlayRow>();

    // 追加ポイント
    public IReadOnlyList<AdditionalPointRow> AdditionalPointRows { get; } = Array.Empty<AdditionalPointRow>();

    // アラビアンパーツ・主要ミッドポイント
    public IReadOnlyList<ArabicPartRow> ArabicPartRows { get; } = Array.Empty<ArabicPartRow>();
    public IReadOnlyList<MidpointRow> KeyMidpointRows { get; } = Array.Empty<MidpointRow>();
    public IReadOnlyList<MidpointPictureRow> MidpointPictureRows { get; } = Array.Empty<MidpointPictureRow>();

    private static IReadOnlyList<BalanceBar> BuildElementBars(ChartBalance balance)
    {
        // The total is at least 1, so an empty balance gives ratios of 0 rather than a division by
        // zero. For example, counts of 3, 2, 4 and 1 give a total of 10 and a Fire ratio of 0.3.
        var total = Math.Max(1, balance.Elements.Values.Sum());
        // Every Element value needs an entry here, because the lookup below uses the indexer,
        // which throws for a missing key.
        var accents = new Dictionary<Element, string>
        {
            [Element.Fire] = "#C0392B",
            [Element.Earth] = "#7E5A1E",
            [Element.Air] = "#1F6FB2",
            [Element.Water] = "#2C7A6B",
        };
        // Bars follow enum declaration order, and an element missing from the balance dictionary
        // counts as zero.
        return Enum.GetValues<Element>().Select(e => new BalanceBar(
            WesternAstroGlossary.ElementJa(e),
            balance.Elements.GetValueOrDefault(e),
            balance.Elements.GetValueOrDefault(e) / (double)total,
            accents[e])).ToArray();
    }

    private static IReadOnlyList<BalanceBar> BuildModalityBars(ChartBalance balance)
    {
        // Uses the same zero-safe total as the element bars. All modality bars share one accent
        // string.
        var total = Math.Max(1, balance.Modalities.Values.Sum());
        return Enum.GetValues<Modality>().Select(m => new BalanceBar(
            WesternAstroGlossary.ModalityJa(m),
            balance.Modalities.GetValueOrDefault(m),
            balance.Modalities.GetValueOrDefault(m) / (double)total,
            "#3A4A63")).ToArray();
    }

    /// <summary>
    /// Display order for the planet rows; a key's position in this array is its sort rank.
    /// </summary>
    private static readonly string[] PlanetOrder =
    {
        "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Asc", "MC"
    };

    /// <summary>追加ポイントの補足ラベル。</summary>
    private static string AdditionalPointNote(string key) => key switch
    {
        "NorthNode" or "SouthNode" => "平均交点（逆行）",
        "Lilith" => "平均遠地点（ブラックムーン）",
        "Vertex" => "西の感受点（参考値）",
        _ => "",
    };

    /// <summary>
    /// The Sun and Moon are passed in directly, so this assumes a non-null point.
    /// </summary>
    private static string PointSummary(AstroPoint p, string label) =>
        $"{label} {WesternAstroGlossary.SignJa(p.Sign)} {p.DegreeText}{(p.Retrograde ? "(R)" : "")}";

    /// <summary>
    /// Takes the first dignity entry for the key. A missing entry or a zero score shows a dash, so
    /// +2 shows "+2" and -3 shows "-3". It is applied to every planet row, not only the classical
    /// bodies.
    /// </summary>
    private string DignityShort(NatalChart chart, string key)
    {
        var d = chart.Dignities.FirstOrDefault(x => x.Point == key);
        if (d is null || d.Score == 0) return "—";
        return d.Score > 0 ? $"+{d.Score}" : d.Score.ToString();
    }

    /// <summary>
    /// Everything outside these seven keys, including the outer planets and the angles, is left out
    /// of DignityRows.
    /// </summary>
    private static bool IsClassicalBody(string key) =>
        key is "Sun" or "Moon" or "Mars" or "Mercury" or "Jupiter" or "Venus" or "Saturn";

    /// <summary>
    /// Checks run in order and the first match wins, so a note containing both "domicile" and
    /// "fall" is read as domicile. Matching is a case-sensitive substring search.
    /// </summary>
    private static string DignityStateJa(string note)
    {
        if (note.Contains("domicile")) return "ドミサイル（強）";
        if (note.Contains("exaltation")) return "イグザルテーション（強）";
        if (note.Contains("detriment")) return "デトリメント（弱）";
        if (note.Contains("fall")) return "フォール（弱）";
        return "ニュートラル";
    }

    /// <summary>
    /// Splits a degree within a sign into degrees and rounded arc minutes. A round-up to 60 carries
    /// into the degree, so 12.9999 gives 13°00′ instead of 12°60′.
    /// </summary>
    private static string DegreeText(double degreeInSign)
    {
        var deg = (int)Math.Floor(degreeInSign);
        var min = (int)Math.Round((degreeInSign - deg) * 60);
        if (min == 60) { deg++; min = 0; }
        return $"{deg}°{min:00}′";
    }

    /// <summary>
    /// Null, empty or whitespace-only names all get the generic form of address.
    /// </summary>
    private static string DisplayName(string name) =>
        string.IsNullOrWhiteSpace(name) ? "ご相談者" : name;

    /// <summary>
    /// Any value other than Male or Female, including Unknown, prints the not-specified label.
    /// </summary>
    private static string GenderLabel(FortuneKit.Domain.Gender g) => g switch
    {
        FortuneKit.Domain.Gender.Male => "男性",
        FortuneKit.Domain.Gender.Female => "女性",
        _ => "性別未指定",
    };
}
