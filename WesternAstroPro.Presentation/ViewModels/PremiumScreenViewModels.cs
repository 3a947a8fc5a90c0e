/*
 * View models of three premium screens as the shell hands them the current reading: the library
 * viewer and the mail reading pack receive the chart (the mail pack also the reading request and
 * the customer id) through SetChart, as the presentation mode does; the report studio is created
 * with the shell. Outside the premium edition nothing of the chart is kept.
 * The library viewer lists the premium reading library by category and shows the entries of the
 * chosen one. The mail reading pack builds a draft of the target length from the reading for the
 * category its theme names and writes it with the mail templates as a PDF, as App's
 * --export-mail-draft does; choosing another customer clears the draft. The report studio turns
 * the chapters of the standard and lifetime reports on and off and saves them, with an optional
 * closing message chapter, to the report layout store that the PDF exporter reads at every export.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>解説文庫（プロプレミアム限定）。</summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    public LibraryViewerViewModel() => SelectedCategory = Categories.FirstOrDefault();

    [ObservableProperty] public partial bool HasChart { get; private set; }
    [ObservableProperty] public partial string CustomerName { get; private set; } = "";

    /// <summary>文庫の種別（収録順）と件数。プレミアム版以外は空。</summary>
    public IReadOnlyList<LibraryCategoryItem> Categories { get; } = AppEdition.IsPremium
        ? PremiumReadingLibrary.AllEntries().GroupBy(e => e.Category).Select(g => new LibraryCategoryItem(g.Key, g.Key, g.Count())).ToArray()
        : [];

    [ObservableProperty] public partial LibraryCategoryItem? SelectedCategory { get; set; }
    /// <summary>選んだ種別の項目。</summary>
    [ObservableProperty] public partial IReadOnlyList<PremiumReadingEntry> Entries { get; private set; } = [];
    [ObservableProperty] public partial PremiumReadingEntry? SelectedEntry { get; set; }

    partial void OnSelectedCategoryChanged(LibraryCategoryItem? value)
    {
        Entries = value is null ? [] : PremiumReadingLibrary.AllEntries().Where(e => e.Category == value.Name).ToArray();
        SelectedEntry = Entries.FirstOrDefault();
    }

    public void SetChart(NatalChart? chart)
    {
        HasChart = AppEdition.IsPremium && chart is not null;
        CustomerName = HasChart ? chart!.Input.Name ?? "" : "";
    }
}

/// <summary>メール鑑定パック（プロプレミアム限定）。</summary>
public sealed partial class MailReadingPackViewModel(
    ExecuteReadingUseCase executeReading,
    IMailTemplateStore templateStore,
    IMailReadingPdfExporter pdfExporter,
    IPractitionerProfileStore profileStore,
    ISaveLocationPicker saveLocationPicker,
    IAppStateStore appState) : ObservableObject
{
    private ReadingRequest? _request;
    private MailDraftBuilder.MailCategory? _category;
    private string _customerId = "";

    [ObservableProperty] public partial bool HasChart { get; private set; }
    [ObservableProperty] public partial string CustomerName { get; private set; } = "";
    /// <summary>メールのテーマ（恋愛・仕事など。空なら鑑定入力のテーマ）。</summary>
    [ObservableProperty] public partial string ThemeText { get; set; } = "";
    /// <summary>目標文字数（200〜6000字）。</summary>
    [ObservableProperty] public partial int TargetChars { get; set; } = 1600;
    /// <summary>下書き本文（生成後に手直しできる）。</summary>
    [ObservableProperty] public partial string DraftText { get; set; } = "";
    [ObservableProperty] public partial string DraftStatus { get; private set; } = "";
    [ObservableProperty] public partial string PdfStatusMessage { get; private set; } = "";

    public void SetChart(NatalChart? chart, ReadingRequest? request, string customerId)
    {
        // Another customer never gets the previous one's draft.
        if (customerId != _customerId) (DraftText, DraftStatus, _customerId) = ("", "", customerId);
        HasChart = AppEdition.IsPremium && chart is not null && request is not null;
        CustomerName = HasChart ? request!.DisplayName : "";
        _request = HasChart ? request : null;
    }

    /// <summary>テーマの鑑定文から、目標文字数の下書きを作る。</summary>
    [RelayCommand]
    private void GenerateDraft()
    {
        if (_request is null)
        {
            DraftStatus = "顧客を選び、鑑定を実行するとメール鑑定の下書きを作れます。";
            return;
        }
        var category = MailDraftBuilder.ResolveCategoryFromLoose(string.IsNullOrWhiteSpace(ThemeText) ? _request.Theme : ThemeText);
        var reading = executeReading.Execute(_request with { Theme = category.ReadingTheme }).ReadingText;
        var draft = MailDraftBuilder.Build(reading, category.Id, Math.Clamp(TargetChars, 200, 6000));
        _category = category;
        DraftText = draft.Text;
        DraftStatus = $"{category.Label}：{draft.CharCount}字（目安 {draft.LowerBound}〜{draft.UpperBound}字）";
    }

    /// <summary>下書きを定型文（挨拶・結び・注意書き）と合わせてPDFにする。</summary>
    [RelayCommand]
    private void ExportPdf()
    {
        var folder = appState.GetLastPdfFolder()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WesternAstroPro", "Exports");
        if (appState.GetAskPdfLocationEachTime())
        {
            var picked = saveLocationPicker.PickFolder("メール鑑定PDFの保存先を選択", folder);
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = picked;
        }
        appState.SetLastPdfFolder(folder);
        try
        {
            var template = templateStore.Load();
            var label = _category?.Label ?? "";
            string Fill(string s) => (s ?? "").Replace("{customerName}", CustomerName).Replace("{category}", label);
            var result = pdfExporter.Export(new MailReadingPdfRequest(CustomerName, label, Math.Clamp(TargetChars, 200, 6000), DraftText,
                Fill(template.Greeting), Fill(template.Closing), Fill(template.Disclaimer), folder, profileStore.Load()));
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }
}

/// <summary>鑑定書スタジオ（プロプレミアム限定）：標準版・一生鑑定書の章の表示と、結びの前の追加章。</summary>
public sealed partial class ReportStudioViewModel : ObservableObject
{
    /// <summary>The chapters between the cover and the closing page, under the keys the PDF exporter reads.</summary>
    private static readonly (string Key, string Name, string Description)[] StandardChapterRows =
    [
        ("basic-info", "基本情報と計算条件", "氏名・出生データと流派の計算条件"),
        ("chart", "出生図（ホロスコープ）", "12サインと12ハウスに配置された天体とアスペクト"),
        ("planets", "天体の配置", "太陽・月・水星から冥王星までの星座と度数"),
        ("houses", "ハウスの配置", "アセンダント・MCと12ハウスのカスプ・支配星"),
        ("aspects", "アスペクト", "天体どうしが結ぶ主要アスペクトとオーブ"),
        ("narrative", "鑑定本文", "出生図が描く、性質・才能・人生のテーマ"),
        ("transits", "トランジット（運行）", "現在の天体運行が出生図に与える影響"),
        ("day-calendar", "日運カレンダー", "各日の運気の目安"),
        ("transit-strength", "トランジット強度グラフ", "外惑星がネイタル主要点へ作るアスペクトの月次の帯グラフ"),
        ("transit-guide", "トランジット完全ガイド", "外惑星×ネイタル主要点"),
        ("area-reading", "領域リーディング", "12ハウス×人生領域"),
    ];

    private static readonly (string Key, string Name, string Description)[] LifetimeChapterRows =
    [
        ("cycle-overview", "人生周期総覧", "木星・土星・天王星リターンとドラゴンヘッド回帰の年齢"),
        ("decade-blocks", "10年ブロック年表", "0〜100歳の進行の月・ソーラーアーク年表"),
        ("cycle-deepdive", "周期深読み", "主要トランジット周期の深読み"),
        ("progression-deepdive", "進行深読み", "進行の月相の深読み"),
    ];

    private readonly IReportLayoutStore _store;

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        var saved = store.Load();
        StandardChapters = Rows(StandardChapterRows, saved.StandardChapters);
        LifetimeChapters = Rows([.. StandardChapterRows, .. LifetimeChapterRows], saved.LifetimeChapters);
        CustomChapterTitle = saved.CustomChapterTitle ?? "";
        CustomChapterBody = saved.CustomChapterBody ?? "";
    }

    /// <summary>標準版の章（表紙と総論は固定）。</summary>
    public IReadOnlyList<ReportChapterItem> StandardChapters { get; }
    /// <summary>一生鑑定書の章（表紙と総論は固定）。</summary>
    public IReadOnlyList<ReportChapterItem> LifetimeChapters { get; }
    /// <summary>総論の前に入れる「鑑定士からのメッセージ」の見出しと本文（両方あるときだけ入る）。</summary>
    [ObservableProperty] public partial string CustomChapterTitle { get; set; }
    [ObservableProperty] public partial string CustomChapterBody { get; set; }
    [ObservableProperty] public partial string StatusMessage { get; private set; } = "章の表示を切り替えて「保存」すると、次に作るPDF鑑定書から反映されます。";

    /// <summary>The cover and the closing page stand first and last in every report, so their rows are fixed.</summary>
    private static IReadOnlyList<ReportChapterItem> Rows((string Key, string Name, string Description)[] rows, IReadOnlyList<ReportChapterSetting>? saved) =>
    [
        new("cover", "表紙", "氏名・鑑定テーマ・流派", true, true),
        .. rows.Select(r => new ReportChapterItem(r.Key, r.Name, r.Description, saved?.FirstOrDefault(s => s.Key == r.Key)?.Enabled ?? true)),
        new("closing", "総論", "鑑定のまとめと結び", true, true),
    ];

    private static List<ReportChapterSetting> Settings(IReadOnlyList<ReportChapterItem> rows) =>
        rows.Where(r => !r.IsFixed).Select(r => new ReportChapterSetting(r.Key, r.IsEnabled)).ToList();

    [RelayCommand]
    private void Save()
    {
        try
        {
            _store.Save(new ReportLayoutSettings(Settings(StandardChapters), Settings(LifetimeChapters), CustomChapterTitle, CustomChapterBody));
            StatusMessage = "鑑定書の構成を保存しました。次に作るPDF鑑定書から反映されます。";
        }
        catch (Exception ex)
        {
            StatusMessage = "鑑定書の構成を保存できませんでした: " + ex.Message;
        }
    }
}
