/*
 * Drives the main window: it titles and highlights screens, runs birth-chart readings, resolves
 * birthplaces, compares results across rule sets and computes two-person compatibility. A reading
 * starts from BuildReadingRequestFromIntake and flows into LastChart, PreviewText,
 * ReadingEditorText and the rule-set comparison rows, then RefreshCockpit pushes the chart to the
 * cockpit, mail pack and presentation view models. The explicit command and the silent
 * RecomputeChart share _readingSubjectKey, which decides whether a new reading may overwrite text
 * the user has edited. Compatibility keeps its own pair chart, report and per-person charts for
 * the theme life map.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Licensing;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Diagnostics;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Screens not listed here, including any added to AppScreen later, show ProductName.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRunDiagnostics => "初回起動・自動診断",
        AppScreen.ManualActivation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定入力・鑑定実行",
        AppScreen.ChartWorkbench => "ホロスコープ（結果盤）",
        AppScreen.ChartDetails => "天体・ハウス・アスペクト詳細",
        AppScreen.FortuneCycles => "運勢サイクル（トランジット・進行）",
        AppScreen.RuleSetComparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定（シナストリ）",
        AppScreen.ReadingTextEditor => "鑑定文エディタ",
        AppScreen.PdfReport => "PDF鑑定書作成",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.LibraryViewer => "解説文庫（プロプレミアム限定）",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット（プロプレミアム限定）",
        AppScreen.MailReadingPack => "メール鑑定パック（プロプレミアム限定）",
        AppScreen.PresentationMode => "プレゼンモード（プロプレミアム限定）",
        AppScreen.ThemeLifeMap => "テーマ別ライフマップ（プロプレミアム限定）",
        AppScreen.ThemeWealth => "金運（テーマ別ライフマップ）",
        AppScreen.ThemeHealth => "健康・体調（テーマ別ライフマップ）",
        AppScreen.ThemeRelationship => "恋愛・結婚（テーマ別ライフマップ）",
        AppScreen.ThemeCareer => "仕事・転職（テーマ別ライフマップ）",
        AppScreen.ThemeMoving => "住まい・移動（テーマ別ライフマップ）",
        AppScreen.RuleSetSettings => "流派ルール設定",
        AppScreen.MasterDataManagement => "マスタ管理",
        AppScreen.Practice => "予約・売上",
        AppScreen.AiAssistant => "AIアシスタント（使い方・用語の案内）",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定・バックアップ・ライセンス",
        _ => ProductName
    };

    /// <summary>
    /// Several screens have no navigation entry of their own, so each is mapped to a related entry;
    /// for example ChartDetails highlights ChartWorkbench and MasterDataManagement highlights
    /// RuleSetSettings.
    /// </summary>
    private void SyncNavSelection()
    {
        // Trial mode starts users at intake instead of the dashboard, and the diagnostics and
        // activation screens map to that start screen.
        var startFallback = IsTrial ? AppScreen.IntakeExecution : AppScreen.Dashboard;
        var target = SelectedScreen switch
        {
            AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation => startFallback,
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => SelectedScreen
        };
        // The flag is raised only while SelectedNavItem is assigned, and the finally block clears
        // it even if the setter throws, so it cannot stay set.
        _isSyncingNav = true;
        try
        {
            // If no item matches the target, the start screen's item is used, then the first item;
            // the result is null only when NavItems is empty.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target)
                              ?? NavItems.FirstOrDefault(n => n.Screen == startFallback)
                              ?? NavItems.FirstOrDefault();
        }
        finally { _isSyncingNav = false; }
    }

    private void RefreshPresenter()
    {
        // The presenter is rebuilt from scratch from the current chart and gender, and becomes
        // null whenever no chart exists.
        Presenter = LastChart is null ? null : new WesternChartPresenter(LastChart, ResolveGender());
    }

    /// <summary>
    /// Matching is exact after trimming, so any other spelling, including an empty string, yields
    /// Unknown.
    /// </summary>
    private Gender ResolveGender() => IntakeGenderText.Trim() switch
    {
        "男" or "男性" => Gender.Male,
        "女" or "女性" => Gender.Female,
        _ => Gender.Unknown
    };

    [RelayCommand]
    private void Navigate(AppScreen screen)
    {
        SelectedScreen = screen;
    }

    /// <summary>
    /// Themes without a dedicated detail view model return null, while ThemeDetailScreenFor below
    /// falls back to the life-map overview screen.
    /// </summary>
    private ThemeDetailViewModel? ThemeDetailViewModelFor(ThemeKind theme) => theme switch
    {
        ThemeKind.Wealth => ThemeWealth,
        ThemeKind.Health => ThemeHealth,
        ThemeKind.Relationship => ThemeRelationship,
        ThemeKind.Career => ThemeCareer,
        ThemeKind.Moving => ThemeMoving,
        _ => null
    };

    private static AppScreen ThemeDetailScreenFor(ThemeKind theme) => theme switch
    {
        ThemeKind.Wealth => AppScreen.ThemeWealth,
        ThemeKind.Health => AppScreen.ThemeHealth,
        ThemeKind.Relationship => AppScreen.ThemeRelationship,
        ThemeKind.Career => AppScreen.ThemeCareer,
        ThemeKind.Moving => AppScreen.ThemeMoving,
        _ => AppScreen.ThemeLifeMap
    };

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        // A null request means the intake is invalid; only the status message changes and the
        // previous chart stays in place.
        var request = BuildReadingRequestFromIntake(out var invalidMessage);
        if (request is null)
        {
            StatusMessage = invalidMessage;
            return;
        }

        try
        {
            // The calculation runs on a thread-pool thread so the window stays responsive, and the
            // await resumes in the captured context before the bound properties are set.
            var result = await Task.Run(() => _executeReading.ExecuteWithCycles(request));
            // The trial footer is added once here, so the preview and the editor receive identical
            // text.
            var readingText = ApplyTrialTextCap(result.ReadingText);
            LastChart = result.Chart;
            PreviewText = readingText;
            ReadingEditorText = readingText;
            // An explicit reading always rebuilds the comparison, whereas RecomputeChart only
            // fills it when it is empty.
            RebuildRuleSetComparison(request);
            if (SelectedCustomer is not null)
            {
                // A failed history save is swallowed so the reading still appears; because it
                // follows the await, the list entry is updated only after the session was created.
                try
                {
                    await _createReadingSession.ExecuteAsync(new CreateReadingSessionRequest(
                        SelectedCustomer.CustomerId,
                        SelectedRuleSetId,
                        request.Theme,
                        "",
                        "",
                        "",
                        "",
                        ""));
                    UpdateLastReadingInList(SelectedCustomer.CustomerId, request.Theme);
                    // An unchanged list entry selects nothing new, so the history is reloaded here.
                    RefreshReadingHistory();
                }
                catch
                {
                    // best-effort history record; cockpit still updates
                }
            }
            LastChart = result.Chart;
            ReadingEditorText = readingText;
            // Recording the key here lets later silent recomputes for the same subject leave the
            // user's editor edits alone.
            _readingSubjectKey = MakeReadingSubjectKey(request);
            // RefreshCockpit reads LastChart and ReadingEditorText, so it must run after both are
            // assigned.
            RefreshCockpit();
            StatusMessage = "鑑定を実行しました。";
            // Navigation happens last and only on success, so a failed reading leaves the user on
            // the intake screen.
            SelectedScreen = AppScreen.ChartWorkbench;
        }
        catch (Exception ex)
        {
            StatusMessage = $"鑑定実行でエラーが発生しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ResolveBirthPlace()
    {
        ApplyBirthPlace(IntakeLocationName);
    }

    private void ApplyBirthPlace(string query)
    {
        // When no place matches, the intake coordinates and time zone are left untouched and the
        // user is asked to enter latitude and longitude by hand.
        var place = BirthPlaceGazetteer.Resolve(query);
        if (place is null)
        {
            StatusMessage = $"「{query}」に一致する地名が見つかりませんでした。緯度・経度を直接入力してください。";
            return;
        }
        // The typed query is replaced by the gazetteer's own name, so the field shows the resolved
        // place.
        IntakeLocationName = place.Name;
        IntakeLatitudeText = place.LatitudeText;
        IntakeLongitudeText = place.LongitudeText;
        IntakeTimeZoneId = place.TimeZoneId;
        StatusMessage = $"出生地を「{place.Name}」に設定しました（緯度 {place.LatitudeText}／経度 {place.LongitudeText}）。";
    }

    /// <summary>
    /// Fields are joined with "|"; the date is zero-padded but the time is not, so 1990-3-7 at 9:05
    /// gives "19900307|9:5". Location and time zone are not part of the key, so changing only the
    /// birthplace keeps the edited text.
    /// </summary>
    private static string MakeReadingSubjectKey(WesternAstroPro.Application.Readings.ReadingRequest request) =>
        $"{request.DisplayName}|{request.Year:D4}{request.Month:D2}{request.Day:D2}|{request.Hour}:{request.Minute}|{request.TimeKnown}|{request.Gender}|{request.RuleSetId}|{request.Theme}";

    /// <summary>
    /// Runs synchronously on the caller's thread for live updates; it neither navigates nor records
    /// history.
    /// </summary>
    public void RecomputeChart()
    {
        var request = BuildReadingRequestFromIntake(out var invalidMessage);
        if (request is null)
        {
            // Only the trial out-of-range message is shown, so a half-typed intake does not flood
            // the status bar with validation errors.
            if (IsTrial && invalidMessage == TrialInputPolicy.OutOfRangeMessage)
            {
                StatusMessage = invalidMessage;
            }
            return;
        }

        try
        {
            var result = _executeReading.Execute(request);
            LastChart = result.Chart;
            PreviewText = ApplyTrialTextCap(result.ReadingText);
            // Update editor text and comparison rows only when the target subject changes
            // (numbers/theme/流派)。In-memory numerics are always refreshed (no DB write).
            var newKey = MakeReadingSubjectKey(request);
            // With key K1 stored, editing only the minutes produces K2 ≠ K1 and the editor is
            // replaced; recomputing an unchanged subject keeps K1 and the user's edits survive.
            var subjectChanged = newKey != _readingSubjectKey;
            if (string.IsNullOrEmpty(ReadingEditorText) || subjectChanged)
            {
                ReadingEditorText = ApplyTrialTextCap(result.ReadingText);
            }
            _readingSubjectKey = newKey;
            // Existing comparison rows are kept for the same subject, so they change only on an
            // explicit reading, a new subject, or when none have been built yet.
            if (RuleSetComparisonRows.Count == 0 || subjectChanged)
            {
                RebuildRuleSetComparison(request);
            }
            RefreshCockpit();
        }
        catch
        {
            // keep UI responsive; full error path is ExecuteReadingCommand
        }
    }

    private void RefreshCockpit()
    {
        // An empty ID is passed when no customer is selected.
        var customerId = SelectedCustomer?.CustomerId ?? "";
        // Editor text is preferred; the preview is used only when the editor text is null, not
        // when it is empty.
        Cockpit.SetChart(LastChart, customerId, ReadingEditorText ?? PreviewText);
        // The request is rebuilt from the current intake and is passed on even if it is null.
        MailReadingPack.SetChart(LastChart, BuildReadingRequestFromIntake(out _), customerId);
        Presentation.SetChart(LastChart, customerId);
    }

    /// <summary>Adds a short footer note to text in trial mode.</summary>
    private string ApplyTrialTextCap(string text)
    {
        // Empty text gets no footer; every caller passes freshly computed reading text, so the
        // footer is never added twice.
        if (!IsTrial || string.IsNullOrEmpty(text))
        {
            return text;
        }
        return text + TrialTextFooterNotice;
    }

    private void RebuildRuleSetComparison(WesternAstroPro.Application.Readings.ReadingRequest baseRequest)
    {
        // Rows are cleared first, and a rule set that throws is left out, so the table can hold
        // fewer rows than the catalog.
        RuleSetComparisonRows.Clear();
        foreach (var rs in _ruleSetCatalog.GetAll())
        {
            try
            {
                // The record copy changes only RuleSetId, so every row shares the base birth data
                // and theme and the base request stays unchanged.
                var request = baseRequest with { RuleSetId = rs.RuleSetId };
                var chart = _executeReading.ComputeChart(request);
                RuleSetComparisonRows.Add(new RuleSetComparisonRow(
                    rs.DisplayName,
                    PointSignText(chart.Sun),
                    PointSignText(chart.Moon),
                    chart.Ascendant is null ? "—" : PointSignText(chart.Ascendant),
                    WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed),
                    AspectProfileJa(rs.Profile.AspectProfile, rs.Profile.IncludeMinorAspects),
                    DiffMemo(rs.Profile)));
            }
            catch
            {
                // skip a ruleset that fails to compute
            }
        }
    }

    /// <summary>
    /// A missing point shows a dash, and retrograde points gain an "(R)" suffix.
    /// </summary>
    private static string PointSignText(WesternAstroPro.Core.Domain.AstroPoint? p)
        => p is null ? "—" : $"{WesternAstroGlossary.SignJa(p.Sign)} {p.DegreeText}{(p.Retrograde ? "(R)" : "")}";

    /// <summary>
    /// The minor-aspect flag changes the label only for ModernStandard; DiffMemo notes minor
    /// aspects separately for every profile.
    /// </summary>
    private static string AspectProfileJa(AspectProfile profile, bool includeMinor) => profile switch
    {
        AspectProfile.ModernStandard => includeMinor ? "モダン標準＋マイナー" : "モダン標準",
        AspectProfile.Classical => "古典（広め）",
        AspectProfile.Strict => "厳格（狭め）",
        AspectProfile.Wide => "広め",
        _ => "カスタム"
    };

    /// <summary>
    /// Lists how a profile departs from the tropical, Placidus, non-classical, major-only baseline;
    /// a sidereal profile with minor aspects gives two notes joined by "・", and no departures give
    /// the standard-conditions label.
    /// </summary>
    private static string DiffMemo(WesternAstroPro.Core.Domain.WesternCalculationProfile p)
    {
        var parts = new List<string>();
        if (p.Zodiac == ZodiacType.Sidereal) parts.Add("サイデリアル黄道");
        if (p.HouseSystem != HouseSystem.Placidus) parts.Add($"{WesternAstroGlossary.HouseSystemJa(p.HouseSystem)}ハウス");
        if (p.AspectProfile == AspectProfile.Classical) parts.Add("古典オーブ");
        if (p.IncludeMinorAspects) parts.Add("マイナー併用");
        return parts.Count == 0 ? "標準条件（トロピカル・プラシダス）" : string.Join("・", parts);
    }

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // The screen switches only when the calculation succeeded, so on failure the status
        // message is shown where the user already is.
        if (ComputeOneToOneCompatibility())
        {
            SelectedScreen = AppScreen.Compatibility;
        }
    }

    /// <summary>
    /// 相性鑑定を実行し結果を更新する（画面遷移はしない）。
    /// </summary>
    public bool ComputeOneToOneCompatibility()
    {
        var a = BuildReadingRequestFromIntake(out var invalidMessage);
        if (a is null)
        {
            StatusMessage = invalidMessage;
            return false;
        }
        // The partner is the explicitly chosen customer B, otherwise the first customer other than
        // the selected one, otherwise the first customer; it is null only when the customer list
        // is empty.
        var partner = ResolveCompatibilityPartner();
        if (partner is null)
        {
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }
        try
        {
            // The pair chart may lack synastry data; the summary and report builders turn that
            // case into a message instead of failing.
            var chart = ComputePair(a, partner);
            LastCompatibilityChart = chart;
            CompatibilitySummary = BuildCompatibilitySummary(a.DisplayName, partner.DisplayName, chart);
            LastCompatibility = BuildCompatibilityReport(a.DisplayName, partner.DisplayName, chart);
            StatusMessage = $"{a.DisplayName} × {partner.DisplayName} の相性を計算しました。";
            var partnerRequest = PartnerToRequest(partner);
            // Separate natal charts for each person feed the theme life map; if either throws, the
            // method returns false even though the summary and report were already updated.
            _lastCompatibilityChartA = _executeReading.ComputeChart(a);
            _lastCompatibilityChartB = _executeReading.ComputeChart(partnerRequest);
            ThemeLifeMap.SetCompatibility(_lastCompatibilityChartA, a.DisplayName, _lastCompatibilityChartB, partner.DisplayName);
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"相性鑑定でエラーが発生しました: {ex.Message}";
            return false;
        }
    }

    private (string CustomerLabel, string ReadingText, System.Collections.Generic.IReadOnlyList<ReadingLineDto> Lines)? BuildCompatibilityExportContent()
    {
        var chart = LastCompatibilityChart;
        // Nothing can be exported without synastry data; the label uses the names stored in the
        // result rather than the current intake.
        if (chart?.Synastry is not { } result)
        {
            return null;
        }

        var readingText = BuildCompatibilityReadingText(chart);
        var lines = BuildCompatibilityReportLines(chart);
        return ($"{result.PersonA}様＆{result.PersonB}様", readingText, lines);
    }

    private CustomerListItem? ResolveCompatibilityPartner()
    {
        return SelectedCompatibilityCustomerB
            ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId)
            ?? Customers.FirstOrDefault();
    }

    private NatalChart ComputePair(WesternAstroPro.Application.Readings.ReadingRequest a, CustomerListItem partner)
    {
        // The partner customer is converted to a request and then to birth data, and every other
        // optional input is passed as null.
        var partnerReading = PartnerToRequest(partner);
        var partnerBirth = partnerReading.ToBirthData();
        return _executeReading.ComputeFullChart(a, partnerBirth, null, null, null, null, null, null, null);
    }

    private static string BuildCompatibilitySummary(string nameA, string nameB, NatalChart chart)
    {
        if (chart.Synastry is not { } result)
        {
            return $"{nameA} × {nameB}：相性アスペクトを計算できませんでした。";
        }
        // The caution line is appended on a new line only when it has non-whitespace text.
        var grade = GradeOf(result.Summary.OverallScore);
        return $"{nameA} × {nameB}：総合スコア {result.Summary.OverallScore}（{grade}）／会話 {result.Summary.Communication}・感情 {result.Summary.Emotional}・行動 {result.Summary.Action}。"
               + (string.IsNullOrWhiteSpace(result.Summary.Caution) ? "" : $"\n留意点：{result.Summary.Caution}");
    }

    /// <summary>
    /// 相性鑑定の結果を、総合評価・関係一覧・項目別評価・支え合い／歩調合わせ・
    /// 合成図・ハウス・オーバーレイの形に整理する。計算できない場合はその旨を返す。
    /// </summary>
    private static CompatibilityReport BuildCompatibilityReport(string nameA, string nameB, NatalChart chart)
    {
        // A report without synastry keeps every list empty and every text slot a dash, so views
        // can bind to it without null checks.
        if (chart.Synastry is not { } r)
        {
            return new CompatibilityReport(
                $"{nameA} × {nameB}：相性アスペクトを計算できませんでした。出生時刻・出生地の入力をご確認ください。",
                Array.Empty<CompatRelationRow>(), Array.Empty<CompatThemeRow>(),
                "—", "—", "—",
                Array.Empty<CompositePlanetRow>(), Array.Empty<AspectRow>(),
                Array.Empty<HouseOverlayRow>(), Array.Empty<HouseOverlayRow>());
        }

        var summary = BuildCompatibilitySummary(nameA, nameB, chart);
        // One relation row is created for each synastry aspect, in the order the result lists
        // them.
        var relations = r.Aspects.Select(a => new CompatRelationRow(
            a.Category,
            WesternAstroGlossary.AspectJa(a.Aspect),
            $"{nameA} {PointJaShort(a.PointA)} ― {nameB} {PointJaShort(a.PointB)}",
            a.Note)).ToList();

        var themes = new List<CompatThemeRow>
        {
            new("総合", r.Summary.OverallScore, GradeOf(r.Summary.OverallScore), "二人の全体的な調和度"),
            new("会話・知性", r.Summary.Communication, GradeOf(r.Summary.Communication), "意思疎通・考え方の通じやすさ"),
            new("感情・愛情", r.Summary.Emotional, GradeOf(r.Summary.Emotional), "気持ちの共鳴・安心感"),
            new("行動・推進", r.Summary.Action, GradeOf(r.Summary.Action), "物事を一緒に進める力"),
        };

        // 支え合いやすい交流：ソフトアスペクト（トライン／セクスタイル）とコンジャンクション
        var supports = r.Aspects
            .Where(a => a.Aspect is Core.Domain.AspectType.Trine or Core.Domain.AspectType.Sextile or Core.Domain.AspectType.Conjunction)
            .ToList();
        // Only squares and oppositions count as strain; aspect types outside both filters appear
        // in neither text.
        var strains = r.Aspects
            .Where(a => a.Aspect is Core.Domain.AspectType.Square or Core.Domain.AspectType.Opposition)
            .ToList();

        // At most four pairs are named; with six supporting aspects the text shows four labels
        // followed by a total of six.
        var supportText = supports.Count == 0
            ? "支え合いやすい主要アスペクトは検出されませんでした。"
            : "支え合いやすい交流：" + string.Join("、", supports.Take(4).Select(PairLabel))
              + (supports.Count > 4 ? $"　ほか計 {supports.Count} 件" : "");

        // The caution note is appended in both branches, as a parenthesis when no strain was
        // found.
        var strainText = strains.Count == 0
            ? "強い摩擦アスペクトは検出されませんでした。" + (string.IsNullOrWhiteSpace(r.Summary.Caution) ? "" : $"（{r.Summary.Caution}）")
            : "歩調合わせが鍵：" + string.Join("、", strains.Take(4).Select(PairLabel))
              + (strains.Count > 4 ? $"　ほか計 {strains.Count} 件" : "")
              + (string.IsNullOrWhiteSpace(r.Summary.Caution) ? "" : $"。留意点：{r.Summary.Caution}");

        // 合成図（二人を 1 枚の図に重ねたもの）。
        var (compositeTitle, compositeRows, compositeAspects) = BuildComposite(chart);
        // A's houses receive B's points and B's houses receive A's, matching the property names of
        // the result.
        var housesOfA = BuildHouseOverlayRows(r.PointsBInHousesOfA);
        var housesOfB = BuildHouseOverlayRows(r.PointsAInHousesOfB);

        return new CompatibilityReport(summary, relations, themes, supportText, strainText,
            compositeTitle, compositeRows, compositeAspects, housesOfA, housesOfB);
    }
}
