/*
 * Parses the intake form into a ReadingRequest, falling back to default coordinates and time zone
 * and checking the trial-version birth date range. Loading customers first initialises the store
 * and then fetches the list synchronously. When that list comes back empty on a launch with
 * arguments, fixed sample customers are added, and the list is then copied into GroupMembers.
 * Choosing a customer writes its fields back into the intake properties, so the next request is
 * built from them. The static lifetime report merges the cycle returns of a 100-year span with one
 * full chart computation per year of age.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FortuneKit.Application.Customers;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Output order is fixed: every cycle row comes first, each followed by its deep reading when
    /// there is one. Then one yearly row follows for each age from 1 to 100, and a progressed-phase
    /// deep reading sits just before the yearly row of the first age where that phase appears.
    /// ComputeFullChart is called 100 times.
    /// </summary>
    public static IReadOnlyList<global::FortuneKit.Application.Operations.ReadingLineDto> BuildLifetimeReportLines(
        NatalChart chart,
        ReadingRequest request,
        ExecuteReadingUseCase executeReading)
    {
        var lines = new List<global::FortuneKit.Application.Operations.ReadingLineDto>();
        // When additional points exist they are appended, so the cycle calculator also sees them;
        // otherwise the chart's own Points list is passed as is.
        var tech = chart.AdditionalPoints is { Count: > 0 }
            ? chart.Points.Concat(chart.AdditionalPoints).ToList()
            : chart.Points;

        var cycles = WesternAstroPro.Core.Charting.LifeCycleReturnCalculator.Compute(chart.JulianDayUt, tech, 100);
        // An ordinal set lets each cycle key produce at most one deep reading, even when several
        // occurrences map to the same key.
        var cycleSeenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in cycles)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto(
                "人生周期総覧",
                $"{c.TechniqueLabel} 第{c.OccurrenceNumber}回",
                $"{c.AgeYears:F1}歳",
                $"{c.Date:yyyy年M月}頃（西暦{c.Date.Year}年）"));

            // Without the premium library only the summary row is written, and the key lookup and
            // text search are skipped.
            if (!PremiumReadingLibrary.Enabled)
            {
                continue;
            }

            var cycleKey = TransitCycleLibrary.TechniqueKeyFor(c.TechniqueLabel, c.OccurrenceNumber);
            if (cycleKey is null)
            {
                continue;
            }

            // HashSet.Add returns false for a key already recorded, so a repeated key is skipped
            // before the library lookup.
            if (!cycleSeenKeys.Add(cycleKey))
            {
                continue;
            }

            var entry = TransitCycleLibrary.Find(cycleKey, "general");
            if (entry is null)
            {
                continue;
            }

            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto(
                "周期深読み",
                entry.Title,
                $"{c.AgeYears:F1}歳ごろ〜",
                entry.Body));
        }

        // The phase set is kept apart from the cycle set, so each phase key yields one deep
        // reading across all 100 years, at the first age where it shows.
        var phaseSeenKeys = new HashSet<string>(StringComparer.Ordinal);
        // The anniversary comes from AddYears, so a 29 February birth falls on 28 February in
        // years that are not leap years.
        var birthDate = new DateOnly(request.Year, request.Month, request.Day);
        for (var age = 1; age <= 100; age++)
        {
            var ageDate = birthDate.AddYears(age);
            // The same request is passed every year, so the natal data stays fixed while the
            // progression and solar arc target the current anniversary.
            var ageChart = executeReading.ComputeFullChart(
                request,
                progression: new ProgressionRequest(ageDate),
                solarArc: new SolarArcRequest(ageDate));

            // The dash stays when there is no progression, or when the Moon or Sun is missing from
            // the progressed points.
            var moonLine = "—";
            if (ageChart.Progression is { } prog)
            {
                var pm = prog.ProgressedPoints.FirstOrDefault(p => p.Key == "Moon");
                var ps = prog.ProgressedPoints.FirstOrDefault(p => p.Key == "Sun");
                if (pm is not null && ps is not null)
                {
                    // The phase is computed from the progressed Sun and Moon longitudes, with the
                    // Sun passed first.
                    var moonPhase = MoonPhaseCalculator.Phase(ps.Longitude, pm.Longitude);
                    moonLine = $"進行の月：{WesternAstroGlossary.SignJa(pm.Sign)}（{moonPhase.Phase}）";

                    if (PremiumReadingLibrary.Enabled)
                    {
                        var phaseKey = MoonPhaseReturnLibrary.PhaseKeyFor(moonPhase.Phase);
                        if (phaseKey is not null && phaseSeenKeys.Add(phaseKey))
                        {
                            var phaseEntry = MoonPhaseReturnLibrary.Find(phaseKey, "inner");
                            if (phaseEntry is not null)
                            {
                                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto(
                                    "進行深読み",
                                    phaseEntry.Title,
                                    $"{age}歳ごろ〜",
                                    phaseEntry.Body));
                            }
                        }
                    }
                }
            }

            // This text is shown when SolarArc is null or holds no directed-to-natal aspects.
            var solarArcLine = "本年は1度以内で成立するソーラーアークのアスペクトなし";
            if (ageChart.SolarArc is { } arc
                && arc.DirectedToNatalAspects is { Count: > 0 } asps)
            {
                // The "d." prefix on directed point keys is removed before the glossary lookup.
                // Aspects are joined with a Japanese comma and orbs are printed to two decimals,
                // so 0.4 becomes "0.40°".
                solarArcLine = string.Join(
                    "、",
                    asps.Select(a =>
                        $"D:{WesternAstroGlossary.PointJa(a.PointA.Replace("d.", ""))}" +
                        $"{WesternAstroGlossary.AspectJa(a.Type)}" +
                        $"{WesternAstroGlossary.PointJa(a.PointB)}（{a.Orb:F2}°）"));
            }

            // A row is written for every age, even when both the Moon text and the solar arc text
            // hold their defaults.
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto(
                "10年ブロック年表",
                $"{age}歳（{ageDate.Year}年）",
                moonLine,
                solarArcLine));
        }

        return lines;
    }

    /// <summary>
    /// On a bad date or a trial range failure it returns null with error set, so callers must check
    /// error before using the result. A time that cannot be parsed does not fail; the request is
    /// marked as having no known time.
    /// </summary>
    public ReadingRequest BuildReadingRequestFromIntake(out string? error)
    {
        error = null;
        // Fails on anything other than the slash or hyphen patterns that TryParseDate accepts.
        if (!TryParseDate(IntakeBirthDateText, out var birthDate))
        {
            error = "生年月日は yyyy/MM/dd 形式で入力してください。";
            return null!;
        }

        // The trial limit is applied only to a date that parsed, and only when IsTrial is true.
        if (IsTrial
            && !global::FortuneKit.Licensing.TrialInputPolicy.IsAllowed(birthDate))
        {
            error = global::FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage;
            return null!;
        }

        int? hour = null;
        int? minute = null;
        var timeKnown = IntakeTimeKnown;
        if (timeKnown)
        {
            if (TimeOnly.TryParse(IntakeBirthTimeText.Trim(), out var time))
            {
                hour = time.Hour;
                minute = time.Minute;
            }
            else
            {
                // Hour and minute stay null here, so a request with no known time never carries a
                // time.
                timeKnown = false;
            }
        }

        var gender = ResolveGender();
        // Blank names and themes get fixed Japanese defaults; filled-in values are trimmed.
        var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var themeText = string.IsNullOrWhiteSpace(IntakeThemeText) ? "総合鑑定" : IntakeThemeText.Trim();

        return new ReadingRequest(
            displayName,
            birthDate.Year,
            birthDate.Month,
            birthDate.Day,
            hour,
            minute,
            timeKnown,
            gender,
            ParseLatitude(),
            ParseLongitude(),
            ResolveTimeZoneId(),
            SelectedRuleSetId,
            themeText,
            LocationName: string.IsNullOrWhiteSpace(IntakeLocationName) ? null : IntakeLocationName.Trim());
    }

    /// <summary>
    /// InvariantCulture makes a dot the decimal separator whatever the system locale. A comma
    /// decimal such as "35,68" fails to parse and falls back to DefaultLatitude without any error;
    /// no range check is made.
    /// </summary>
    private double ParseLatitude()
        => double.TryParse(
            IntakeLatitudeText.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var v)
            ? v
            : DefaultLatitude;

    private double ParseLongitude()
        => double.TryParse(
            IntakeLongitudeText.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var v)
            ? v
            : DefaultLongitude;

    /// <summary>
    /// A whitespace-only entry counts as empty and gives DefaultTimeZoneId.
    /// </summary>
    private string ResolveTimeZoneId()
    {
        if (!string.IsNullOrWhiteSpace(IntakeTimeZoneId))
        {
            return IntakeTimeZoneId.Trim();
        }

        return DefaultTimeZoneId;
    }

    /// <summary>CLI 回帰スクリプト向け。</summary>
    public double ParseLatitudeForCli() => ParseLatitude();

    /// <summary>CLI 回帰スクリプト向け。</summary>
    public double ParseLongitudeForCli() => ParseLongitude();

    /// <summary>CLI 回帰スクリプト向け。</summary>
    public string ResolveTimeZoneIdForCli() => ResolveTimeZoneId();

    /// <summary>
    /// CLI 向け：保存済み顧客の出生データで鑑定依頼を作る。Like a compatibility partner, the customer
    /// is charted at the intake place and time zone under the selected rule set; the name is the
    /// intake's blank default, which callers replace. No birth time makes the request time-unknown.
    /// </summary>
    public ReadingRequest BuildReadingRequestForCustomer(DateOnly birthDate, TimeOnly? birthTime, Gender gender) =>
        new("ご相談者", birthDate.Year, birthDate.Month, birthDate.Day, birthTime?.Hour, birthTime?.Minute, birthTime is not null,
            gender, ParseLatitude(), ParseLongitude(), ResolveTimeZoneId(), SelectedRuleSetId, "総合鑑定",
            string.IsNullOrWhiteSpace(IntakeLocationName) ? null : IntakeLocationName.Trim());

    /// <summary>CLI 向け：家族相性マトリクスの順位。No ranking is kept for a customer, so none is given.</summary>
    public int? GetRankingForCli(string customerId) => null;

    /// <summary>CLI 向け：家族相性マトリクスの数。No such number is kept for a customer, so none is given.</summary>
    public int? GetWisdomNumberForCli(string customerId) => null;

    /// <summary>
    /// Async calls are blocked on here. The list is cleared first, so any exception, which the
    /// catch swallows, leaves it empty or filled only up to the failing point.
    /// </summary>
    private void LoadCustomers()
    {
        Customers.Clear();
        try
        {
            _initializeCustomerStore.ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
            var dtos = _searchCustomers
                .ExecuteAsync(new CustomerSearchQuery("", 100, 0), CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            foreach (var dto in dtos)
            {
                // A customer with a blank last theme shows "未実行" instead.
                Customers.Add(new CustomerListItem(
                    dto.CustomerId,
                    dto.DisplayName,
                    dto.Kana,
                    dto.BirthDate,
                    dto.BirthTime,
                    GenderLabel(dto.Gender),
                    string.IsNullOrWhiteSpace(dto.LastReadingTheme) ? "未実行" : dto.LastReadingTheme));
            }
        }
        catch
        {
            // 初回起動などで DB が未準備でもメニューは表示する
        }

        // 実機操作の確認用："App.exe" 単独起動では空のままにし、
        // コマンドライン付き（CLI 回帰やドッグフーディング）のときだけサンプルを入れる。
        if (Customers.Count == 0 && IsDiagnosticLaunch())
        {
            // Samples are added only when nothing was loaded and the process was started with at
            // least one argument.
            foreach (var item in SampleCustomers())
            {
                Customers.Add(item);
            }
        }

        // GroupMembers is rebuilt from the final Customers list, so it also holds any sample rows.
        GroupMembers.Clear();
        foreach (var customer in Customers)
        {
            GroupMembers.Add(new SelectableMember(customer));
        }
    }

    /// <summary>
    /// The first element of GetCommandLineArgs is the program itself, so a length above 1 means at
    /// least one real argument.
    /// </summary>
    private static bool IsDiagnosticLaunch()
        => Environment.GetCommandLineArgs().Length > 1;

    /// <summary>
    /// Fixed rows with IDs C-001 to C-008; the last one carries the "未実行" label, the same one
    /// unread customers get.
    /// </summary>
    private static IEnumerable<CustomerListItem> SampleCustomers()
    {
        yield return new CustomerListItem(
            "C-001", "佐藤 太郎", "サトウ タロウ",
            new DateOnly(1985, 6, 15), new TimeOnly(10, 30),
            "男", "総合鑑定");
        yield return new CustomerListItem(
            "C-002", "鈴木 花子", "スズキ ハナコ",
            new DateOnly(1987, 9, 22), new TimeOnly(14, 0),
            "女", "結婚鑑定");
        yield return new CustomerListItem(
            "C-003", "田中 美咲", "タナカ ミサキ",
            new DateOnly(1990, 2, 3), new TimeOnly(6, 45),
            "女", "仕事鑑定");
        yield return new CustomerListItem(
            "C-004", "山本 健", "ヤマモト ケン",
            new DateOnly(1978, 11, 22), new TimeOnly(23, 10),
            "男", "総合鑑定");
        yield return new CustomerListItem(
            "C-005", "高橋 優子", "タカハシ ユウコ",
            new DateOnly(1992, 4, 10), new TimeOnly(8, 20),
            "女", "年運鑑定");
        yield return new CustomerListItem(
            "C-006", "伊藤 隆", "イトウ タカシ",
            new DateOnly(1972, 8, 30), new TimeOnly(18, 0),
            "男", "仕事鑑定");
        yield return new CustomerListItem(
            "C-007", "小林 美智子", "コバヤシ ミチコ",
            new DateOnly(1965, 3, 25), new TimeOnly(2, 15),
            "女", "家族鑑定");
        yield return new CustomerListItem(
            "C-008", "中村 駿", "ナカムラ シュン",
            new DateOnly(2000, 7, 7), new TimeOnly(12, 0),
            "男", "未実行");
    }

    /// <summary>
    /// A null selection leaves the form untouched. The date is written as yyyy/MM/dd, one of the
    /// formats TryParseDate accepts, so it parses again on the next request.
    /// </summary>
    private void ApplyCustomerToIntake(CustomerListItem? customer)
    {
        if (customer is null)
        {
            return;
        }

        IntakeDisplayName = customer.DisplayName;
        IntakeBirthDateText = customer.BirthDate.ToString("yyyy/MM/dd");
        if (customer.BirthTime is { } time)
        {
            IntakeBirthTimeText = time.ToString("HH:mm");
            IntakeTimeKnown = true;
        }
        else
        {
            // With no stored time the text becomes 12:00, but IntakeTimeKnown is off, so
            // BuildReadingRequestFromIntake ignores that text.
            IntakeBirthTimeText = "12:00";
            IntakeTimeKnown = false;
        }

        IntakeGenderText = customer.GenderLabel;
    }

    /// <summary>
    /// Returns up to the given count of non-blank lines, after turning CRLF into LF. Blank input
    /// gives the placeholder, and a count of 0 gives an empty string.
    /// </summary>
    private static string FirstLines(string text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "（鑑定文は未生成です）";
        }

        var normalized = text.Replace("\r\n", "\n");
        var parts = normalized.Split('\n')
            .Where(l => l.Trim().Length > 0)
            .Take(lines)
            .ToArray();
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Any value other than Male or Female maps to "不明".
    /// </summary>
    private static string GenderLabel(Gender gender)
        => gender switch
        {
            Gender.Male => "男",
            Gender.Female => "女",
            _ => "不明",
        };

    /// <summary>
    /// The text is trimmed first. Slash or hyphen separators are accepted, with or without
    /// zero-padded month and day.
    /// </summary>
    private static bool TryParseDate(string text, out DateOnly date)
        => DateOnly.TryParseExact(
            text.Trim(),
            ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
}
