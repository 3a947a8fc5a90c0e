/*
 * Turns computed chart data into Japanese display text and rows for a two-person compatibility
 * reading, and runs the yearly, monthly and harmonic chart commands. The compatibility builders
 * read the chart's synastry and composite data, convert point, sign and aspect keys through
 * WesternAstroGlossary, and return either one report string or a list of ReadingLineDto rows. The
 * three [RelayCommand] methods share one sequence: build a request from the intake fields,
 * validate a typed number, call _executeReading.ComputeFullChart with one named option, then store
 * a SolarReturnReport and set StatusMessage. Every failure ends as a StatusMessage, not as an
 * exception.
 */
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Models;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// When a point's House is null its cell shows "—"; otherwise the number gets the 室 suffix, so
    /// house 7 becomes "7室".
    /// </summary>
    private static IReadOnlyList<HouseOverlayRow> BuildHouseOverlayRows(IReadOnlyList<AstroPoint> overlaidPoints)
        => overlaidPoints.Select(p => new HouseOverlayRow(
                WesternAstroGlossary.PointJa(p.Key), WesternAstroGlossary.SignJa(p.Sign), p.DegreeText,
                p.House is null ? "—" : $"{p.House}室")).ToList();

    private static (string Summary, IReadOnlyList<CompositePlanetRow> Planets, IReadOnlyList<AspectRow> Aspects) BuildComposite(NatalChart chart)
    {
        var c = chart.Composite;
        // A missing composite and a composite with no points both return the prompt text with
        // empty row lists, so callers never receive null collections.
        if (c is null || c.Points.Count == 0)
            return ("相手を選んで計算すると、二人の合成図（コンポジット）を表示します。", Array.Empty<CompositePlanetRow>(), Array.Empty<AspectRow>());

        var planets = c.Points.Select(p => new CompositePlanetRow(
                WesternAstroGlossary.PointJa(p.Key), WesternAstroGlossary.SignJa(p.Sign), p.DegreeText)).ToList();
        // The last flag is true only for sextiles and trines. Orb is shown with one decimal and
        // strength with none, so an orb of 2.46 and a strength of 83.6 become "2.5°" and "84".
        var aspects = c.Aspects.Select(a => new AspectRow(
                WesternAstroGlossary.PointJa(a.PointA), WesternAstroGlossary.AspectJa(a.Type), WesternAstroGlossary.PointJa(a.PointB),
                $"{a.Orb:F1}°", $"{a.Strength:F0}", a.IsMajor, a.Type is AspectType.Sextile or AspectType.Trine)).ToList();

        // The local function captures c. If no point has the requested key it returns "—" instead
        // of throwing, which keeps the summary format fixed.
        string SignOf(string key)
        {
            var point = c.Points.FirstOrDefault(p => p.Key == key);
            return point is null ? "—" : WesternAstroGlossary.SignJa(point.Sign);
        }

        // Sun and Moon always appear in the summary, even as "—". The ASC part is added only when
        // the composite holds an "Asc" point.
        var summary = $"二人の合成図（関係そのものの傾向）：太陽＝{SignOf("Sun")}・月＝{SignOf("Moon")}"
                      + (c.Points.Any(p => p.Key == "Asc") ? $"・ASC＝{SignOf("Asc")}" : "")
                      + "。関係が向かいやすいテーマの目安としてご覧ください。";
        return (summary, planets, aspects);
    }

    private static string PairLabel(SynastryAspect a)
        => $"{PointJaShort(a.PointA)}-{PointJaShort(a.PointB)}（{WesternAstroGlossary.AspectJa(a.Aspect)}）";

    /// <summary>
    /// Synastry point keys may start with "A " or "B ". The ordinal check strips exactly those two
    /// characters before translation, so "A Venus" is looked up as "Venus". A lowercase "a " or a
    /// key without a prefix passes through unchanged.
    /// </summary>
    private static string PointJaShort(string prefixed)
        => WesternAstroGlossary.PointJa(prefixed.StartsWith("A ", StringComparison.Ordinal) || prefixed.StartsWith("B ", StringComparison.Ordinal)
            ? prefixed[2..] : prefixed);

    /// <summary>
    /// With no synastry it returns a fixed hint about birth time and place. Otherwise it renders
    /// BuildCompatibilityReport's output as sections in a fixed order: summary, theme scores,
    /// aspects, relationship notes, composite.
    /// </summary>
    public static string BuildCompatibilityReadingText(NatalChart chart)
    {
        var synastry = chart.Synastry;
        if (synastry is null)
            return "相性アスペクトを計算できませんでした。出生時刻・出生地の入力をご確認ください。";

        var personA = synastry.PersonA;
        var personB = synastry.PersonB;
        var report = BuildCompatibilityReport(personA, personB, chart);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("【総合所見】");
        sb.AppendLine(report.Summary);
        sb.AppendLine();
        sb.AppendLine("【相性スコア】");
        foreach (var t in report.Themes)
            sb.AppendLine($"・{t.Theme}：{t.Score}点（{t.Grade}）―{t.Point}");
        sb.AppendLine();
        sb.AppendLine("【シナストリー（二人の天体が結ぶ主なアスペクト）】");
        if (report.Relations.Count == 0)
            sb.AppendLine("主要なシナストリー・アスペクトは検出されませんでした。");
        else
            foreach (var r in report.Relations.Take(20))
                sb.AppendLine($"・[{r.Category}] {r.Target}　{r.Relation}（{r.Note}）");

        sb.AppendLine();
        sb.AppendLine("【つきあい方（恋愛・結婚を含む）】");
        sb.AppendLine(report.ComplementNote);
        sb.AppendLine(report.ClashNote);

        sb.AppendLine();
        sb.AppendLine("【コンポジット（二人の合成図）】");
        sb.AppendLine(report.CompositeSummary);
        // Composite planets are capped at 12 lines.
        foreach (var p in report.CompositePlanets.Take(12))
            sb.AppendLine($"・{p.Planet}：{p.Sign} {p.Degree}");

        return sb.ToString();
    }

    /// <summary>
    /// With no synastry the list comes back empty, not null. Person A's Sun, Moon and ASC are read
    /// from the chart itself. Person B's points are searched for by key in synastry.PointsB.
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildCompatibilityReportLines(NatalChart chart)
    {
        var lines = new List<ReadingLineDto>();
        var synastry = chart.Synastry;
        if (synastry is null)
            return lines;

        var personA = synastry.PersonA;
        var personB = synastry.PersonB;
        // A null House gives an empty fourth column. It is not "—".
        lines.Add(new ReadingLineDto("天体", $"{personA}・太陽",
            WesternAstroGlossary.SignJa(chart.Sun.Sign) + " " + chart.Sun.DegreeText,
            chart.Sun.House is int h1 ? $"第{h1}ハウス" : ""));
        lines.Add(new ReadingLineDto("天体", $"{personA}・月",
            WesternAstroGlossary.SignJa(chart.Moon.Sign) + " " + chart.Moon.DegreeText,
            chart.Moon.House is int h2 ? $"第{h2}ハウス" : ""));
        // ASC rows use the "アングル" category and never carry a house, because an angle line has no
        // house text here.
        if (chart.Ascendant is not null)
            lines.Add(new ReadingLineDto("アングル", $"{personA}・ASC",
                WesternAstroGlossary.SignJa(chart.Ascendant.Sign) + " " + chart.Ascendant.DegreeText, ""));

        var bSun = synastry.PointsB.FirstOrDefault(p => p.Key == "Sun");
        var bMoon = synastry.PointsB.FirstOrDefault(p => p.Key == "Moon");
        var bAsc = synastry.PointsB.FirstOrDefault(p => p.Key == "Asc");
        // Each of person B's points is added only if its key was found, so a partner without an
        // "Asc" point simply gets no ASC row.
        if (bSun is not null)
            lines.Add(new ReadingLineDto("天体", $"{personB}・太陽",
                WesternAstroGlossary.SignJa(bSun.Sign) + " " + bSun.DegreeText, bSun.House is int h3 ? $"第{h3}ハウス" : ""));
        if (bMoon is not null)
            lines.Add(new ReadingLineDto("天体", $"{personB}・月",
                WesternAstroGlossary.SignJa(bMoon.Sign) + " " + bMoon.DegreeText, bMoon.House is int h4 ? $"第{h4}ハウス" : ""));
        if (bAsc is not null)
            lines.Add(new ReadingLineDto("アングル", $"{personB}・ASC",
                WesternAstroGlossary.SignJa(bAsc.Sign) + " " + bAsc.DegreeText, ""));

        // At most six of person B's points placed in person A's houses are listed. A null house
        // shows "—" instead of "Aの第Nハウス".
        foreach (var p in synastry.PointsBInHousesOfA.Take(6))
            lines.Add(new ReadingLineDto(
                "ハウス",
                $"{personB}の{WesternAstroGlossary.PointJa(p.Key)}",
                p.House is null ? "—" : $"{personA}の第{p.House}ハウス",
                WesternAstroGlossary.SignJa(p.Sign) + " " + p.DegreeText));

        // The first 20 synastry aspects are listed. Both ends are shown with the prefix removed
        // and the person's name in brackets.
        foreach (var a in synastry.Aspects.Take(20))
            lines.Add(new ReadingLineDto(
                "シナストリー",
                $"{PointJaShort(a.PointA)}（{personA}）― {PointJaShort(a.PointB)}（{personB}）",
                WesternAstroGlossary.AspectJa(a.Aspect),
                $"オーブ {a.Orb:F1}°／{a.Category}"));

        // The four score rows come in a fixed order, and each is graded by GradeOf from its own
        // score.
        lines.Add(new ReadingLineDto("相性", "総合", $"{synastry.Summary.OverallScore}点", GradeOf(synastry.Summary.OverallScore)));
        lines.Add(new ReadingLineDto("相性", "会話・知性", $"{synastry.Summary.Communication}点", GradeOf(synastry.Summary.Communication)));
        lines.Add(new ReadingLineDto("相性", "感情・愛情", $"{synastry.Summary.Emotional}点", GradeOf(synastry.Summary.Emotional)));
        lines.Add(new ReadingLineDto("相性", "行動・推進", $"{synastry.Summary.Action}点", GradeOf(synastry.Summary.Action)));

        if (PremiumReadingLibrary.Enabled)
        {
            // Several aspects can match the same library entry. HashSet.Add returns false for a
            // key already seen, so each entry's text is added only once per report.
            var added = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in synastry.Aspects)
            {
                var p1 = StripPersonPrefix(a.PointA);
                var p2 = StripPersonPrefix(a.PointB);
                var hit = SynastryLibrary.Find(p1, p2, a.Aspect);
                if (hit is null || !added.Add(hit.Key)) continue;
                lines.Add(new ReadingLineDto("シナストリー深読み", hit.Title, personA + "×" + personB, hit.Body));
            }
        }

        return lines;
    }

    /// <summary>
    /// Same prefix rule as PointJaShort, but the key is returned untranslated because
    /// SynastryLibrary.Find is searched with raw point keys.
    /// </summary>
    private static string StripPersonPrefix(string prefixed)
        => prefixed.StartsWith("A ", StringComparison.Ordinal) || prefixed.StartsWith("B ", StringComparison.Ordinal)
            ? prefixed[2..] : prefixed;

    /// <summary>
    /// Name, birth date and time come from the partner record. Latitude, longitude, time zone, rule
    /// set and place name come from the current intake fields, so the partner is charted at the
    /// intake location. A null BirthTime gives null hour and minute and a false time flag.
    /// </summary>
    private ReadingRequest? PartnerToRequest(CustomerListItem partner)
    {
        var t = partner.BirthTime;
        return new ReadingRequest(
            partner.DisplayName,
            partner.BirthDate.Year,
            partner.BirthDate.Month,
            partner.BirthDate.Day,
            t?.Hour,
            t?.Minute,
            t is not null,
            partner.GenderLabel is "男" or "男性" ? Gender.Male : partner.GenderLabel is "女" or "女性" ? Gender.Female : Gender.Unknown,
            ParseLatitude(),
            ParseLongitude(),
            ResolveTimeZoneId(),
            SelectedRuleSetId,
            "相性鑑定",
            string.IsNullOrWhiteSpace(IntakeLocationName) ? null : IntakeLocationName.Trim(),
            null);
    }

    // 年運盤（ソーラーリターン）：対象年を入れて作図する
    [RelayCommand]
    private void ComputeSolarReturn()
    {
        // Intake validation runs first. If it yields no request, its error message is shown and
        // the year is never checked.
        var request = BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            StatusMessage = error;
            return;
        }

        // The year is trimmed and must fall within 1900–2200 inclusive, so " 2031 " is accepted
        // and "1899" or "2031年" is rejected.
        if (!int.TryParse(SolarReturnYearText.Trim(), out var year) || year < 1900 || year > 2200)
        {
            StatusMessage = "年運盤の対象年は1900〜2200の西暦で入力してください。";
            return;
        }

        try
        {
            // Only the year is passed. The four trailing nulls leave the return's other settings
            // to ComputeFullChart.
            var chart = _executeReading.ComputeFullChart(
                request,
                solarReturn: new SolarReturnRequest(year, null, null, null, null));

            // A chart without solar return data makes the builder return null, and that shows the
            // "could not calculate" message instead of success.
            LastSolarReturn = BuildSolarReturnReport(chart);
            StatusMessage = LastSolarReturn is null
                ? "年運盤を計算できませんでした。"
                : $"{year} 年の年運盤（ソーラーリターン）を計算しました。";
        }
        catch (Exception exception)
        {
            // Any exception from the calculation is caught and shown through its Message, so the
            // command never rethrows.
            StatusMessage = $"年運盤の計算でエラーが発生しました: {exception.Message}";
        }
    }

    // 月運盤（ルナーリターン）：対象年月を入れて作図する
    [RelayCommand]
    private void ComputeLunarReturn()
    {
        var request = BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            StatusMessage = error;
            return;
        }

        // The year is checked first. Because || short-circuits, the month is not parsed when the
        // year is invalid, and both failures share one message.
        if (!int.TryParse(LunarReturnYearText.Trim(), out var year) || year < 1900 || year > 2200
            || !int.TryParse(LunarReturnMonthText.Trim(), out var month) || month < 1 || month > 12)
        {
            StatusMessage = "月運盤の対象年月は、西暦（1900〜2200）と月（1〜12）で入力してください。";
            return;
        }

        try
        {
            var chart = _executeReading.ComputeFullChart(
                request,
                lunarReturn: new LunarReturnRequest(year, month, null, null, null, null));

            LastLunarReturn = BuildLunarReturnReport(chart);
            StatusMessage = LastLunarReturn is null
                ? "月運盤を計算できませんでした。"
                : $"{year}年{month}月の月運盤（ルナーリターン）を計算しました。";
        }
        catch (Exception exception)
        {
            StatusMessage = $"月運盤の計算でエラーが発生しました: {exception.Message}";
        }
    }

    // 年運盤（ソーラーリターン）・月運盤（ルナーリターン）・ハーモニクス（第N調波）は、
    // ほぼ同じ表示の「SolarReturnReport」を共用する。
    private static SolarReturnReport? BuildSolarReturnReport(NatalChart chart)
    {
        // A null SolarReturn is passed on as null. Compute commands read that as a failed
        // calculation.
        var sr = chart.SolarReturn;
        if (sr is null)
            return null;

        var title = $"{sr.Year} 年の年運盤（太陽回帰）：{sr.ReturnLocal:yyyy/MM/dd HH:mm}　作図地 {sr.LocationName}";
        var asc = sr.Points.FirstOrDefault(p => p.Key == "Asc");
        var sun = sr.Points.FirstOrDefault(p => p.Key == "Sun");
        // Without an Asc point the title keeps a note that the time is unknown. The Sun's house is
        // appended only when it is an int.
        var ascText = asc is null ? "（時刻不明のため参考）" : $"ASC＝{WesternAstroGlossary.SignJa(asc.Sign)}";
        var houseText = sun?.House is int sunHouse ? $"・太陽＝{sunHouse}室" : "";
        var intent = $"この1年の重心：{ascText}{houseText}。年運盤は誕生日から次の誕生日までの主題の目安です（断定ではありません）。";
        return BuildReturnReport(title, intent, sr.Points, sr.Aspects);
    }

    private static SolarReturnReport? BuildLunarReturnReport(NatalChart chart)
    {
        var lr = chart.LunarReturn;
        if (lr is null)
            return null;

        // The lunar version follows the same pattern as the solar one, but with year and month in
        // the title and the Moon's house instead of the Sun's.
        var title = $"{lr.Year}年{lr.Month}月の月運盤（月回帰）：{lr.ReturnLocal:yyyy/MM/dd HH:mm}　作図地 {lr.LocationName}";
        var asc = lr.Points.FirstOrDefault(p => p.Key == "Asc");
        var moon = lr.Points.FirstOrDefault(p => p.Key == "Moon");
        var ascText = asc is null ? "（時刻不明のため参考）" : $"ASC＝{WesternAstroGlossary.SignJa(asc.Sign)}";
        var houseText = moon?.House is int moonHouse ? $"・月＝{moonHouse}室" : "";
        var intent = $"この約1か月の感情・生活面の重心：{ascText}{houseText}。月運盤は当該の月回帰から次の回帰までの目安です（断定ではありません）。";
        return BuildReturnReport(title, intent, lr.Points, lr.Aspects);
    }

    // ハーモニクス：第N調波の図を作図する
    [RelayCommand]
    private void ComputeHarmonic()
    {
        var request = BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            StatusMessage = error;
            return;
        }

        // Only harmonics 1 to 32 inclusive are accepted.
        if (!int.TryParse(HarmonicNumberText.Trim(), out var n) || n < 1 || n > 32)
        {
            StatusMessage = "ハーモニクス数は1〜32で入力してください（例：5）。";
            return;
        }

        try
        {
            var chart = _executeReading.ComputeFullChart(request, harmonicNumber: n);
            var result = chart.Harmonic;
            // A null Harmonic result stops the command here, before LastHarmonic is touched, so
            // the earlier harmonic report stays visible.
            if (result is null)
            {
                StatusMessage = "ハーモニクス図を計算できませんでした。";
                return;
            }

            var title = $"第{result.Harmonic}調波（ハーモニクス）図";
            // The orb hint divides the circle by N, so harmonic 5 reads as multiples of 72.0° and
            // harmonic 7 as 51.4°.
            var intent = $"各天体の黄経を{result.Harmonic}倍した図です。図内のコンジャンクションは、出生図で {360.0 / result.Harmonic:F1}° の整数倍に近い天体どうしの共鳴を表します（目安）。";
            LastHarmonic = BuildReturnReport(title, intent, result.Points, result.Aspects);
            StatusMessage = $"第{result.Harmonic}調波のハーモニクス図を計算しました。";
        }
        catch (Exception exception)
        {
            StatusMessage = $"ハーモニクス計算でエラーが発生しました: {exception.Message}";
        }
    }
}
