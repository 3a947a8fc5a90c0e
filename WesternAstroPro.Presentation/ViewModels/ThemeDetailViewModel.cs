/*
 * Builds a one-theme, year-by-year trend view from a natal chart for the selected year range.
 * SetChart and any change of range both lead to Refresh. Refresh clears the three collections and
 * then either resets every derived value (no chart, or not the premium edition) or rebuilds the
 * bars. The rising and adjust lists, the three highlight cards, the profile summary and the
 * no-movement notice all come from those bars. The selected-year note is recomputed after every
 * Refresh and on every SelectedYear change. PDF export works separately: it picks a folder,
 * remembers it, and passes the same year list to the exporter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>「今年の流れ」基準の横並びカード（例: 今年の位置・次に強まる年・整えたい年）。</summary>
public sealed record ThemeHighlightCard(string Title, string ValueText, string DetailText);

/// <summary>
/// 選択したテーマの「ライフマップ」詳細画面のViewModel。年ごとの傾向（やや強まる／強まる／整えたい）を、
/// 丸と矢印のバーグラフやカード一覧で表現する。
/// </summary>
public sealed partial class ThemeDetailViewModel : ObservableObject
{
    /// <summary>テーマ詳細のPDFにも同じ表示要件で付ける注意書き（画面表示と同一文）。</summary>
    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";

    /// <summary>健康テーマの注意文（画面表示と同一文）。</summary>
    public const string HealthDisclaimerText = "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。";

    /// <summary>恋愛テーマの注意文（画面表示と同一文）。</summary>
    public const string RelationshipDisclaimerText = "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。";

    /// <summary>移動・住環境テーマの注意文（画面表示と同一文）。占星術では方位は扱わないため明示する。</summary>
    public const string MovingDisclaimerText = "住まい・移動の動きが出やすい時期の目安です。西洋占星術では方位までは判定しません（方位が出せるのは九星気学です）。";

    private readonly IWesternAstroCalculationEngine _engine;
    private readonly IThemeDetailPdfExporter _pdfExporter;
    private readonly ISaveLocationPicker _saveLocationPicker;
    private readonly IAppStateStore _appState;
    /// <summary>
    /// Null until SetChart supplies a chart; Refresh and ExportPdf both check it before doing any
    /// work.
    /// </summary>
    private NatalChart? _chart;

    public ThemeDetailViewModel(
        IWesternAstroCalculationEngine engine,
        ThemeKind theme,
        IThemeDetailPdfExporter pdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState)
    {
        _engine = engine;
        _pdfExporter = pdfExporter;
        _saveLocationPicker = saveLocationPicker;
        _appState = appState;
        Theme = theme;
        ThemeLabel = ThemeScoreCalculator.DisplayName(theme);

        RangeOptions = new[]
        {
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TenYears, "今後10年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TwentyYears, "今後20年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.Lifetime, "一生（5年刻み）"),
        };
        // Assigns the backing field rather than the property, so the generated change hook does
        // not run Refresh here, before Bars and the other collections below exist.
        _selectedRangeOption = RangeOptions[0];
        Bars = new ObservableCollection<ThemeDetailBarPoint>();
        RisingYears = new ObservableCollection<ThemeDetailBarPoint>();
        AdjustYears = new ObservableCollection<ThemeDetailBarPoint>();
    }

    /// <summary>この詳細画面が対象とするテーマ。</summary>
    public ThemeKind Theme { get; }

    /// <summary>テーマの表示名（プロファイル・PDF用）。</summary>
    public string ThemeLabel { get; }

    /// <summary>医療・恋愛・移動テーマ詳細だけに付ける注意文。それ以外は空文字。</summary>
    public string ExtraDisclaimer => Theme switch
    {
        ThemeKind.Health => HealthDisclaimerText,
        ThemeKind.Relationship => RelationshipDisclaimerText,
        ThemeKind.Moving => MovingDisclaimerText,
        _ => string.Empty,
    };

    public bool HasExtraDisclaimer => !string.IsNullOrEmpty(ExtraDisclaimer);

    /// <summary>現在のエディションがプレミアムかどうか。</summary>
    public bool IsPremiumEdition => AppEdition.IsPremium;

    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions { get; }

    /// <summary>
    /// No change notification is generated for this computed flag, so Refresh raises it by hand
    /// each time it sets NoMovementNoticeText.
    /// </summary>
    public bool HasNoMovementNotice => !string.IsNullOrEmpty(NoMovementNoticeText);

    /// <summary>表示範囲の全年の判定；バーグラフの主データ。</summary>
    public ObservableCollection<ThemeDetailBarPoint> Bars { get; }

    /// <summary>「強い（○ → ◎）」欄に並べるための強まる年の一覧。</summary>
    public ObservableCollection<ThemeDetailBarPoint> RisingYears { get; }

    /// <summary>「整えたい（△）」欄に並べるための整えたい時期の一覧。</summary>
    public ObservableCollection<ThemeDetailBarPoint> AdjustYears { get; }

    [ObservableProperty]
    private ThemeLifeMapRangeOption _selectedRangeOption;

    /// <summary>
    /// Every range switch rebuilds all bars, lists, cards and notes from scratch.
    /// </summary>
    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    [ObservableProperty]
    private bool _hasChart;

    [ObservableProperty]
    private string _customerName = string.Empty;

    /// <summary>一覧画面で年を選んで開いた時の年（0 ならバーグラフから単に開かれた通常の表示）。</summary>
    [ObservableProperty]
    private int _selectedYear;

    partial void OnSelectedYearChanged(int value) => UpdateSelectedYearNote();

    [ObservableProperty]
    private ThemeHighlightCard? _nextRisingCard;

    [ObservableProperty]
    private ThemeHighlightCard? _nextAdjustCard;

    [ObservableProperty]
    private ThemeHighlightCard? _currentPositionCard;

    [ObservableProperty]
    private string _profileSummary = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";

    [ObservableProperty]
    private string? _noMovementNoticeText;

    /// <summary>一覧で選んだ年に対する補足文。</summary>
    [ObservableProperty]
    private string? _selectedYearNote;

    [ObservableProperty]
    private string _pdfStatusMessage = string.Empty;

    public bool HasSelectedYearNote => !string.IsNullOrEmpty(SelectedYearNote);

    private void UpdateSelectedYearNote()
    {
        // Zero means no year was chosen from the list screen, so no note is shown.
        if (SelectedYear == 0)
        {
            SelectedYearNote = null;
            OnPropertyChanged(nameof(HasSelectedYearNote));
            return;
        }

        // Searches only the bars of the current range, so a chosen year outside that range gets
        // the message asking the user to switch ranges.
        var bar = Bars.FirstOrDefault(b => b.Year == SelectedYear);
        SelectedYearNote = bar is null
            ? $"一覧画面から{SelectedYear}年を選んで開きました（現在の表示範囲には含まれていません。年範囲を切り替えるとご覧いただけます）。"
            : $"一覧画面から{bar.Year}年（{bar.Age}歳）を選んで開きました：{LabelFor(bar.Level)}。{bar.ReasonText}";
        // HasSelectedYearNote is computed, so its change must be announced explicitly after the
        // note is set.
        OnPropertyChanged(nameof(HasSelectedYearNote));
    }

    /// <summary>
    /// Passing null clears the customer name and makes Refresh fall into its reset branch.
    /// </summary>
    public void SetChart(NatalChart? chart)
    {
        _chart = chart;
        HasChart = chart is not null;
        CustomerName = chart?.Input.Name ?? string.Empty;
        Refresh();
    }

    /// <summary>一覧画面で年行を選んだ時に、その年を選択年として設定する。</summary>
    public void ApplySelectedYear(int year) => SelectedYear = year;

    private void Refresh()
    {
        Bars.Clear();
        RisingYears.Clear();
        AdjustYears.Clear();

        // Without a chart, or outside the premium edition, the cards, summary and notice go back
        // to their initial state and the collections stay empty.
        if (_chart is null || !AppEdition.IsPremium)
        {
            NextRisingCard = null;
            NextAdjustCard = null;
            CurrentPositionCard = null;
            ProfileSummary = "顧客を選び、鑑定を実行するとこの方の型が表示されます。";
            NoMovementNoticeText = null;
            OnPropertyChanged(nameof(HasNoMovementNotice));
            UpdateSelectedYearNote();
            return;
        }

        var chart = _chart;
        // The same helper builds the year list for the PDF export, so the PDF covers exactly the
        // years shown on screen.
        var years = ThemeLifeMapViewModel.BuildYearList(chart, SelectedRangeOption.Mode);
        var snapshots = _engine.BuildThemeYearSnapshots(chart, years);
        var birthYear = chart.Input.Year;

        // Keyed by year for the lookup below; a duplicate year from Compute would make
        // ToDictionary throw.
        var results = ThemeScoreCalculator.Compute(chart, snapshots, new[] { Theme })
            .ToDictionary(s => s.Year);

        foreach (var year in years)
        {
            // Throws KeyNotFoundException if Compute returned no result for one of the requested
            // years.
            var result = results[year];
            // Age is the year minus the birth year, ignoring the birthday: a 1990 birth shown in
            // 2030 gives 40.
            Bars.Add(new ThemeDetailBarPoint(
                year,
                year - birthYear,
                result.Level,
                SymbolFor(result.Level),
                BarHeightFor(result.Level),
                result.ReasonText));
        }

        // ○（やや強まる）と◎（強まる）の両方を「強い」欄へ並べる（級は丸の記号で見分ける）。
        foreach (var bar in Bars.Where(b => b.Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong))
            RisingYears.Add(bar);
        // Only level 3 counts as a year to take care; levels outside 1 to 3 appear in Bars alone.
        foreach (var bar in Bars.Where(b => b.Level == ThemeScoreCalculator.LevelAdjust))
            AdjustYears.Add(bar);

        BuildHighlightCards(chart);

        var profile = ThemeScoreCalculator.BuildProfile(chart, Theme);
        ProfileSummary = profile.SummaryText;

        // The notice is set only when every year in the range is judged normal for this theme.
        var allNormal = ThemeScoreCalculator.IsAllNormal(results.Values.ToList());
        NoMovementNoticeText = allNormal ? ThemeScoreCalculator.NoMovementNoticeText(ThemeLabel) : null;
        OnPropertyChanged(nameof(HasNoMovementNotice));
        UpdateSelectedYearNote();
    }

    private void BuildHighlightCards(NatalChart chart)
    {
        // Uses the local clock's year, so the cards shift at New Year without any other input.
        var thisYear = DateTime.Now.Year;
        var birthYear = chart.Input.Year;

        // 「今年の位置」は、表示中の年範囲に依存しないよう、今年だけを評価した結果から決める。
        var nowSnapshot = _engine.BuildThemeYearSnapshots(chart, new[] { thisYear });
        // First() throws if Compute returns nothing for the single requested year.
        var nowScore = ThemeScoreCalculator.Compute(chart, nowSnapshot, new[] { Theme }).First();
        CurrentPositionCard = new ThemeHighlightCard(
            "今年の位置",
            $"{thisYear}年（{thisYear - birthYear}歳）　{LabelFor(nowScore.Level)}",
            nowScore.ReasonText);

        // Years before this year are skipped even when the range includes them; the `or` pattern
        // applies to Level only, so the year filter still holds.
        var nextRising = Bars
            .Where(b => b.Year >= thisYear && b.Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong)
            .OrderBy(b => b.Year)
            .FirstOrDefault();
        NextRisingCard = nextRising is null
            ? new ThemeHighlightCard("次に強まる年", "この期間にはありません", "表示中の年範囲では、強まる年が見つかりませんでした。年範囲を切り替えてご確認ください。")
            : new ThemeHighlightCard("次に強まる年", $"{nextRising.Year}年（{nextRising.Age}歳）　{LabelFor(nextRising.Level)}", nextRising.ReasonText);

        // Same search as above, but for level 3; if no year from now on qualifies, the card shows
        // the "not in this period" text.
        var nextAdjust = Bars.Where(b => b.Year >= thisYear && b.Level == ThemeScoreCalculator.LevelAdjust)
            .OrderBy(b => b.Year)
            .FirstOrDefault();
        NextAdjustCard = nextAdjust is null
            ? new ThemeHighlightCard("整えたい年", "この期間にはありません", "表示中の年範囲では、整えたい時期は見つかりませんでした。")
            : new ThemeHighlightCard("整えたい年", $"{nextAdjust.Year}年（{nextAdjust.Age}歳）", nextAdjust.ReasonText);
    }

    /// <summary>
    /// The toolkit generates ExportPdfCommand from this method for binding.
    /// </summary>
    [RelayCommand]
    private void ExportPdf()
    {
        // The edition check comes first, so a non-premium user sees the edition message even
        // before any chart is loaded.
        if (!AppEdition.IsPremium)
        {
            PdfStatusMessage = $"{ThemeLabel}のPDF出力はプロプレミアム版限定の機能です。";
            return;
        }

        if (_chart is null)
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // Starts from the last folder used, or the default folder when none is stored.
        var folderPath = _appState.GetLastPdfFolder() ?? DefaultPdfFolder();
        if (_appState.GetAskPdfLocationEachTime())
        {
            // The current folder is offered as the starting point; a null result means the user
            // cancelled.
            var pickedFolder = _saveLocationPicker.PickFolder($"{ThemeLabel}PDFの保存先を選択", folderPath);
            if (pickedFolder is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }

            folderPath = pickedFolder;
        }

        // Stored before the export runs, so the folder is remembered even if the export then
        // fails.
        _appState.SetLastPdfFolder(folderPath);

        try
        {
            var years = ThemeLifeMapViewModel.BuildYearList(_chart, SelectedRangeOption.Mode);
            var request = new ThemeDetailPdfRequest(
                CustomerName,
                _chart,
                Theme,
                years,
                folderPath,
                null,
                false,
                null);
            var result = _pdfExporter.Export(request);
            // Shows the exporter's message and the output path on separate lines.
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            // Any exporter failure becomes a status message instead of escaping the command.
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Fallback export folder: a fixed subfolder path under the user's Documents folder.
    /// </summary>
    private static string DefaultPdfFolder()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WesternAstroPro",
            "Exports",
            "テーマ別ライフマップ");

    /// <summary>
    /// Levels outside 1 to 3 fall back to a neutral dot.
    /// </summary>
    private static string SymbolFor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "○",
        ThemeScoreCalculator.LevelStrong => "◎",
        ThemeScoreCalculator.LevelAdjust => "△",
        _ => "・",
    };

    private static string LabelFor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "やや強まる",
        ThemeScoreCalculator.LevelStrong => "強まる",
        ThemeScoreCalculator.LevelAdjust => "整えたい時期",
        _ => "平常",
    };

    /// <summary>
    /// Height grows with the level: 0 gives 16, 1 gives 42.7, 2 gives 69.4, and 3 gives 96.1, so
    /// the take-care bar is the tallest.
    /// </summary>
    private static double BarHeightFor(int level) => 16d + level * 26.7;
}
