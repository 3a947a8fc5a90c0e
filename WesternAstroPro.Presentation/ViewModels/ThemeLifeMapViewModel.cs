/*
 * Builds the premium life map grid. For the chosen range it makes a year list and asks the
 * calculation engine for theme-year snapshots of the loaded natal chart. ThemeScoreCalculator
 * scores those snapshots, and the results fill YearHeaders and one Rows entry per theme. Partner
 * charts passed to SetCompatibility are scored into a single CompatibilityRow that never enters
 * Rows. SetChart, SetCompatibility and a range change all rebuild from stored fields, so callers
 * may call them in any order. Cell selection drives the reason text and the navigation event, and
 * ExportPdf sends the same chart, year list and partner data to the PDF exporter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// 「テーマ別ライフマップ」メインタブのビューモデル。
/// 縦＝テーマ（豊かさ／仕事・社会／人間関係／恋愛／創造／学び・発信／自分軸）、横＝ユーザーが選んだ年範囲
/// （10年／20年／一生＝5年刻み）、セル＝その年のそのテーマの“動き”レベルと記号。
/// 「相性」らしき行は**メイン表に埋める源泉に入らない**。
/// 「何もない年」「概ね平穏な年」の文言は作らない。空のセルは「・」とする。
/// プレミアム限定（既存 PRO 限定ボタン方式に準拠）。
/// </summary>
public sealed partial class ThemeLifeMapViewModel : ObservableObject
{
    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";

    public const string NoMovementRowFootnote = "※ 印のテーマは、この期間に大きな動きが見られません。";

    private readonly IWesternAstroCalculationEngine _engine;
    private readonly ILifeMapPdfExporter _pdfExporter;
    private readonly ISaveLocationPicker _saveLocationPicker;
    private readonly IAppStateStore _appState;

    /// <summary>
    /// The chart that drives the main grid. While it is null, Refresh leaves both collections empty
    /// and the partner row stays hidden.
    /// </summary>
    private NatalChart? _chart;
    /// <summary>
    /// The partner inputs are kept here rather than only turned into a row, so that a later range
    /// change or SetChart can score the row again for the new year list.
    /// </summary>
    private NatalChart? _compatibilityChartA;
    private NatalChart? _compatibilityChartB;
    private string? _compatibilityNameA;
    private string? _compatibilityNameB;

    public ThemeLifeMapViewModel(
        IWesternAstroCalculationEngine engine,
        ILifeMapPdfExporter pdfExporter,
        ISaveLocationPicker saveLocationPicker,
        IAppStateStore appState)
    {
        _engine = engine;
        _pdfExporter = pdfExporter;
        _saveLocationPicker = saveLocationPicker;
        _appState = appState;

        RangeOptions =
        [
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TenYears, "今後10年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.TwentyYears, "今後20年"),
            new ThemeLifeMapRangeOption(ThemeLifeMapRangeMode.Lifetime, "一生（5年刻み）"),
        ];
        // This assigns the backing field rather than the property, so OnSelectedRangeOptionChanged
        // does not run and no Refresh happens before any chart is set.
        _selectedRangeOption = RangeOptions[0];

        // These collections are created once and only cleared and refilled afterwards, so bound
        // views keep the same instances.
        YearHeaders = [];
        Rows = [];
    }

    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions { get; }

    public bool IsPremiumEdition => AppEdition.IsPremium;

    public System.Collections.ObjectModel.ObservableCollection<string> YearHeaders { get; }

    public System.Collections.ObjectModel.ObservableCollection<ThemeLifeMapRow> Rows { get; }

    [ObservableProperty] private ThemeLifeMapRangeOption _selectedRangeOption;

    [ObservableProperty] private bool _hasChart;

    [ObservableProperty] private string _customerName = "";

    [ObservableProperty] private ThemeLifeMapCell? _selectedCell;

    [ObservableProperty] private string _selectedReasonDisplay = "表のセルを選ぶと、その年・そのテーマの根拠がここに表示されます。";

    [ObservableProperty] private string _pdfStatusMessage = "";

    /// <summary>PDFの上部欄へ置く「相性（パートナー様）」行（ComputeCompatibilityOverlap による重ね合わせ）。null/空なら行を出さない。メイン表のテーマ行には埋めない。</summary>
    [ObservableProperty] private ThemeLifeMapRow? _compatibilityRow;

    /// <summary><see cref="CompatibilityRow"/> が表示可能（両方のネイタルがあり、重なった年が1つ以上ある）かどうか。</summary>
    [ObservableProperty] private bool _hasCompatibilityRow;

    /// <summary>表示中の年範囲（例：今後10年）のいずれの年にも大きな動きが検出されたテーマ行がない（<see cref="ThemeLifeMapRow.IsAllNormalInRange"/> === true の行が1つもない）ことを示す。相性行は <see cref="Rows"/> に住まないためここでは判定しない。</summary>
    [ObservableProperty] private bool _hasAnyAllNormalRow;

    /// <summary>
    /// メイン表（main-window.xaml）からテーマ鑑定タブへの遷移を要求するイベント。
    /// セルのクリック時は最初のセルの (テーマ, 年)、行の「＞」は行=(テーマ, 今年) を渡す。遷移先でその年にスクロールする
    /// （途中の年で止まった状態と方向が同じになる）ため、テーマ鑑定タブ側で対象年を変えられる。
    /// 対象テーマに対応するタブがないとき（相性行など）は Theme=Relationship が渡ってくるが、その場合はメインウィンドウ側で何もしない。
    /// </summary>
    public event Action<ThemeKind, int>? NavigateToThemeDetailRequested;

    [RelayCommand]
    private void SelectCell(ThemeLifeMapCell? cell) => SelectedCell = cell;

    /// <summary>
    /// This requires a cell whose theme is not the enum's default value. A null selection, or a
    /// cell carrying the default theme, therefore disables the detail command.
    /// </summary>
    public bool CanOpenSelectedThemeDetail => SelectedCell is not null && SelectedCell.Theme != default(ThemeKind);

    [RelayCommand(CanExecute = nameof(CanOpenSelectedThemeDetail))]
    private void OpenSelectedThemeDetail()
    {
        var cell = SelectedCell;
        // The theme is checked again here because the command can be invoked directly without
        // consulting CanExecute.
        if (cell is { Theme: var theme } && theme != default(ThemeKind))
        {
            // The chosen cell's theme and calendar year are passed to the subscriber. Nothing
            // happens when no handler is attached.
            NavigateToThemeDetailRequested?.Invoke(theme, cell.Year);
        }
    }

    /// <summary>
    /// Any range switch rebuilds the whole grid, and through Refresh it also rebuilds the partner
    /// row.
    /// </summary>
    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    /// <summary>
    /// The toolkit does not know that CanOpenSelectedThemeDetail depends on SelectedCell. The
    /// property notification and the command's CanExecute refresh below keep the button state in
    /// step with the selection.
    /// </summary>
    partial void OnSelectedCellChanged(ThemeLifeMapCell? value)
    {
        SelectedReasonDisplay = value is null
            ? "表のセルを選ぶと、その年・そのテーマの根拠がここに表示されます。"
            : $"{value.Year}年（{value.Age}歳）・{value.ThemeLabel}：{value.ReasonText}";
        OnPropertyChanged(nameof(CanOpenSelectedThemeDetail));
        OpenSelectedThemeDetailCommand.NotifyCanExecuteChanged();
    }

    /// <summary>鑑定実行のチャートを外から読み取り専用で受け取る。</summary>
    public void SetChart(NatalChart? chart)
    {
        _chart = chart;
        HasChart = chart is not null;
        // 名は入力（ネイタル）由来のみ。PDFも同じ名だけを使う（ハードコードを混ぜない）。
        CustomerName = chart?.Input.Name ?? "";
        // Clearing the selection before the rebuild stops a cell from the previous chart from
        // staying selected, and resets the reason text to its prompt.
        SelectedCell = null;
        Refresh();
    }

    /// <summary>
    /// PDFの上部へ置く「相性（パートナー様）」行の元データ（この □ 自身のネイタル＝A と、パートナーのネイタル＝B）を受け取る。
    /// nameA/nameB は氏名（null/空なら名前なし表示／B名なしは「パートナー様」）。<paramref name="chartA"/>／<paramref name="chartB"/> が null なら
    /// <see cref="CompatibilityRow"/> は出ない。これはPDFの入力だけであり、メイン表のテーマ行には埋めない。
    /// 呼び出し元：ShellViewModel.ComputeOneToOneCompatibility。
    /// </summary>
    public void SetCompatibility(NatalChart? chartA, string? nameA, NatalChart? chartB, string? nameB)
    {
        _compatibilityChartA = chartA;
        _compatibilityChartB = chartB;
        _compatibilityNameA = nameA;
        _compatibilityNameB = nameB;
        // Only the partner row is recomputed here; the main theme rows are left as they are.
        RefreshCompatibilityRow();
    }

    /// <summary>
    /// PDFは、いまワーム上で見ているのと同じ年範囲・同じ各セル判定・同じ根拠文・同じ記号
    /// （既存の <see cref="ThemeScoreCalculator"/>／<see cref="IWesternAstroCalculationEngine.BuildThemeYearSnapshots"/>
    /// から決定的に構成されるため、構成し直しても食い違わない）。初期鑑定時の自動判定には使わない。
    /// 「保存先を毎回確認する」設定＝ON対応：シェル側でフォルダーダイアログを出す <see cref="ISaveLocationPicker"/> を渡す。
    /// </summary>
    [RelayCommand]
    private void ExportPdf()
    {
        // The edition and chart checks come first, so no folder dialog appears when an export
        // cannot happen.
        if (!AppEdition.IsPremium)
        {
            PdfStatusMessage = "テーマ別ライフマップPDFはプロプレミアム版限定の機能です。";
            return;
        }

        if (_chart is null)
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // The last used folder is preferred over the default. When asking each time is enabled,
        // that folder is the dialog's starting point.
        var folder = _appState.GetLastPdfFolder() ?? DefaultPdfFolder();
        if (_appState.GetAskPdfLocationEachTime())
        {
            var picked = _saveLocationPicker.PickFolder("テーマ別ライフマップPDFの保存先を選択", initialFolder: folder);
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }

            folder = picked;
        }
        // The folder is stored before the export runs, so it is remembered even when the export
        // below throws.
        _appState.SetLastPdfFolder(folder);

        try
        {
            // 上部「相性（パートナー様）」行は、chartA／chartB／名前の三つが揃ったときだけ渡す（VM状態より）。
            var includeCompatibility = HasCompatibilityRow && _compatibilityChartA is not null && _compatibilityChartB is not null;
            // The year list is rebuilt with the same chart and mode as the grid, so the PDF
            // columns match the visible columns.
            var request = new LifeMapPdfRequest(
                CustomerName,
                _chart,
                BuildYearList(_chart, SelectedRangeOption.Mode),
                folder,
                Profile: null,
                IsTrial: false,
                DesignThemeId: null,
                CompatibilityChartA: includeCompatibility ? _compatibilityChartA : null,
                CompatibilityChartB: includeCompatibility ? _compatibilityChartB : null,
                CompatibilityNameA: includeCompatibility ? _compatibilityNameA : null,
                CompatibilityNameB: includeCompatibility ? _compatibilityNameB : null);
            var result = _pdfExporter.Export(request);
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// シェル側の初期値（LifeMapResultWriter と同じ場所）：
    /// %USERPROFILE%\Documents\WesternAstroPro\Exports\テーマ別ライフマップ。
    /// </summary>
    private static string DefaultPdfFolder()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WesternAstroPro", "Exports", "テーマ別ライフマップ");

    private void Refresh()
    {
        // Both collections are cleared first, so an empty or non-premium state shows an empty grid
        // rather than stale rows.
        Rows.Clear();
        YearHeaders.Clear();
        // 「今後10年」等の range 切替で行が作り直されても相性行の状態を保つため、VM側に保持した相性データから取り直す（上部への別行なので上書きの対象にならない）。
        if (_chart is null || !AppEdition.IsPremium)
        {
            HasAnyAllNormalRow = false;
            RefreshCompatibilityRow();
            return;
        }

        var chart = _chart;
        var years = BuildYearList(chart, SelectedRangeOption.Mode);
        // Snapshots for every year are built in one call and shared by all themes.
        var snapshots = _engine.BuildThemeYearSnapshots(chart, years);
        var birthYear = chart.Input.Year;

        foreach (var year in years)
        {
            // The age is the column year minus the birth year. A column 37 years after birth reads
            // 「…年（37歳）」. In lifetime mode the ages run 5, 10 and so on up to 100.
            YearHeaders.Add($"{year}年（{year - birthYear}歳）");
        }

        var scores = ThemeScoreCalculator.Compute(chart, snapshots);
        foreach (var theme in ThemeScoreCalculator.AllThemes)
        {
            // 「相性（パートナー様）」テーマはメイン表には埋めず、上部の別行に置く。テーマ鑑定タブにも対応する行がないため、ここでは生成しない。
            var themeLabel = ThemeScoreCalculator.DisplayName(theme);
            var cells = years.Select(y =>
            {
                // First throws if Compute returned no score for some theme and year pair, so
                // Compute has to cover every theme in AllThemes for every listed year.
                var score = scores.First(s => s.Theme == theme && s.Year == y);
                return new ThemeLifeMapCell(theme, themeLabel, y, y - birthYear, score.Level, SymbolFor(score.Level), score.ReasonText);
            }).ToList();

            Rows.Add(new ThemeLifeMapRow(theme, themeLabel, cells));
        }

        // This is true when at least one theme row reports IsAllNormalInRange for the shown years.
        HasAnyAllNormalRow = Rows.Any(r => r.IsAllNormalInRange);
        // The partner row is recomputed last so that it uses the same range as the rows just
        // built.
        RefreshCompatibilityRow();
    }

    /// <summary>
    /// 受け取ったパートナー様ネイタルからテーマ年源泉（<see cref="IWesternAstroCalculationEngine.BuildThemeYearSnapshots"/>）を作り直し、
    /// <see cref="ThemeScoreCalculator.ComputeCompatibilityOverlap"/> の返した重ね合わせ年だけを「相性」行（单一行）に載せる。
    /// 作り直すだけで、入力のネイタルは一切変えない。この層では色を指定しない。
    /// </summary>
    private void RefreshCompatibilityRow()
    {
        // Both partner charts are needed, and so is the main chart, because the year list is taken
        // from the main chart and the selected mode.
        if (_chart is null || !AppEdition.IsPremium || _compatibilityChartA is null || _compatibilityChartB is null)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        var years = BuildYearList(_chart, SelectedRangeOption.Mode);
        if (years.Count == 0)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        var chartA = _compatibilityChartA;
        var chartB = _compatibilityChartB;
        // Each partner gets its own snapshots over the main grid's years. The input charts are
        // only read.
        var snapsA = _engine.BuildThemeYearSnapshots(chartA, years);
        var snapsB = _engine.BuildThemeYearSnapshots(chartB, years);
        // A blank or whitespace name falls back to the name stored in that chart's input.
        var nameA = string.IsNullOrWhiteSpace(_compatibilityNameA) ? chartA.Input.Name : _compatibilityNameA!;
        var nameB = string.IsNullOrWhiteSpace(_compatibilityNameB) ? chartB.Input.Name : _compatibilityNameB!;
        var overlap = ThemeScoreCalculator.ComputeCompatibilityOverlap(chartA, snapsA, nameA, chartB, snapsB, nameB);
        // ToDictionary throws if the overlap contains the same year twice, so
        // ComputeCompatibilityOverlap must return at most one score per year.
        var overlapByYear = overlap.ToDictionary(s => s.Year);

        var birthYearA = chartA.Input.Year;
        var rowLabel = "相性（" + nameB + "様）";
        // Only years that appear both in the range and in the overlap become cells, in the range's
        // order. With ten years in range and overlap scores for three of them, the row has three
        // cells.
        var overlapYears = years.Where(overlapByYear.ContainsKey).ToList();
        // With no overlapping year, the row is hidden rather than shown empty.
        if (overlapYears.Count == 0)
        {
            HasCompatibilityRow = false;
            CompatibilityRow = null;
            return;
        }

        var cells = overlapYears.Select(y =>
        {
            var score = overlapByYear[y];
            // Ages in this row are counted from partner A's birth year, while the years themselves
            // come from the main chart's range.
            return new ThemeLifeMapCell(ThemeKind.Relationship, rowLabel, y, y - birthYearA, score.Level, SymbolFor(score.Level), score.ReasonText);
        }).ToList();

        CompatibilityRow = new ThemeLifeMapRow(ThemeKind.Relationship, rowLabel, cells);
        HasCompatibilityRow = true;
    }

    /// <summary>
    /// 範囲選択（10年／20年／一生＝5年刻み）に応じた対象年のリスト。「今後N年」は今年（システム時刻の西暦年）起点の連続N年（年齢は
    /// <see cref="ThemeLifeMapCell.Age"/> で、生年基準に追従する）。最後の数値直後に「年」が付く見出しは従来どおり（例「2027年（30歳）」）。
    /// 「一生」は生年基準の5年刻み。
    /// </summary>
    internal static IReadOnlyList<int> BuildYearList(NatalChart chart, ThemeLifeMapRangeMode mode)
    {
        // The local clock sets the start year, so the ten- and twenty-year ranges move forward
        // when the year changes. If the current year is Y, TenYears gives Y through Y+9.
        var currentYear = DateTime.Now.Year;
        return mode switch
        {
            ThemeLifeMapRangeMode.TenYears => Enumerable.Range(currentYear, 10).ToList(),
            ThemeLifeMapRangeMode.TwentyYears => Enumerable.Range(currentYear, 20).ToList(),
            ThemeLifeMapRangeMode.Lifetime => BuildLifetimeYears(chart),
            _ => Enumerable.Range(currentYear, 10).ToList(),
        };
    }

    /// <summary>
    /// 「一生」＝生年基準で5歳刻み（ネイタル計算を増やさないため5年刻み）。
    /// </summary>
    private static IReadOnlyList<int> BuildLifetimeYears(NatalChart chart)
    {
        var birthYear = chart.Input.Year;
        var years = new List<int>();
        // This yields twenty entries, from birth year plus 5 through birth year plus 100. A chart
        // whose input year is B gets B+5, B+10 and so on up to B+100.
        for (var age = 5; age <= 100; age += 5)
        {
            years.Add(birthYear + age);
        }
        return years;
    }

    /// <summary>
    /// Levels 1, 2 and 3 map to ○, ◎ and △. Any other level, including 0 or a negative value, shows
    /// the empty-cell dot.
    /// </summary>
    private static string SymbolFor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "○",
        ThemeScoreCalculator.LevelStrong => "◎",
        ThemeScoreCalculator.LevelAdjust => "△",
        _ => "・",
    };
}
