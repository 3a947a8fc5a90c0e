/*
 * The premium screens driven through the shell as App composes it, activated with a token of the
 * test key pair and a sample customer selected: the theme life map and the five theme details,
 * the live cockpit, the presentation mode, the mail reading pack, the library viewer and the
 * report studio, whose saved chapters the next reading PDF follows.
 */
using FortuneKit.Licensing;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;
using WesternAstroPro.Tests.Pdf;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Tests.Presentation;

/// <summary>
/// Test classes that share this collection name, ScreenTests among them, are run one after another
/// by xUnit rather than in parallel with each other.
/// </summary>
[Collection("PremiumReadingLibrary")]
public sealed class PremiumScreenTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every fact gets its own
    /// composition, which Dispose releases once that test ends.
    /// </summary>
    private readonly ShellComposition _app = new();
    private readonly ShellViewModel _shell;

    /// <summary>
    /// The shell is built in the constructor, so every fact starts activated, with the first sample
    /// customer selected and PDFs routed to the picker's folder.
    /// </summary>
    public PremiumScreenTests() => _shell = Premium(_app);

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// The null-forgiving read depends on Premium having set the picker's folder; the test that
    /// clears the folder never reads Out.
    /// </summary>
    private string Out => _app.Picker.Folder!;

    /// <summary>The shell after start-work and activation, with the first sample customer's chart; PDFs go to the picker's folder.</summary>
    private static ShellViewModel Premium(ShellComposition app)
    {
        var shell = app.Shell();
        // Start-work runs before the token is entered, so activation happens on a shell that has
        // already left its start screen.
        shell.StartWorkCommand.Execute(null);
        // The token is issued with the composition's seller key, so activation can accept it
        // without any outside licence.
        shell.ActivationTokenInput = new LicenseService().IssueToken("PRO-TEST", [], app.SellerKey, "purchase").Compact;
        shell.ActivateCommand.Execute(null);
        // Selecting a customer produces the chart that later tests read through LastChart without
        // running a reading first.
        shell.SelectedCustomer = shell.Customers[0];
        // With this flag set, each export asks the picker for a folder; the cancellation test
        // counts those requests through Picker.Titles.
        shell.AskPdfLocationEachTime = true;
        // FullName is the absolute path, so it can be compared directly with Path.GetDirectoryName
        // of the path reported in a status message.
        app.Picker.Folder = Directory.CreateDirectory(app.File("out")).FullName;
        return shell;
    }

    /// <summary>
    /// An export status has two lines: the message on the first and the written PDF's path on the
    /// second. The pages of that file are joined with form feeds, so one Contains check covers
    /// every page.
    /// </summary>
    private static string PdfOf(string status, string expectedMessage)
    {
        var lines = status.Split('\n');
        Assert.Equal(expectedMessage, lines[0]);
        return string.Join("\f", PdfText.Pages(lines[1]));
    }

    [Fact]
    public void LifeMapRangesCellsOpenTheThemeDetailForTheYearAndExportThePdf()
    {
        var map = _shell.ThemeLifeMap;
        // The years come from the clock, so with current year Y and birth year B each expected
        // header is built from Y and B rather than fixed.
        var (name, birthYear, year) = (_shell.LastChart!.Input.Name!, _shell.LastChart.Input.Year, DateTime.Now.Year);

        Assert.True(map.HasChart);
        // The default range is ten years, and the five themes appear as rows in the order of
        // ThemeScoreCalculator.AllThemes.
        Assert.Equal(10, map.YearHeaders.Count);
        Assert.Equal(ThemeScoreCalculator.AllThemes, map.Rows.Select(r => r.Theme));
        // The lifetime range starts at age 5, so a birth year B gives B+5 with 5歳 as the first
        // header, and every row has 20 cells.
        map.SelectedRangeOption = map.RangeOptions.Single(o => o.Mode == ThemeLifeMapRangeMode.Lifetime);
        Assert.Equal($"{birthYear + 5}年（5歳）", map.YearHeaders[0]);
        Assert.All(map.Rows, r => Assert.Equal(20, r.Cells.Count));
        // No cell has been selected yet, so opening a theme detail is disabled.
        Assert.False(map.OpenSelectedThemeDetailCommand.CanExecute(null));
        // Returning to the first, ten-year option makes Cells[3] the year Y+3.
        map.SelectedRangeOption = map.RangeOptions[0];

        // Cells[3] is the fourth year column, Y+3. The age shown is Y+3−B, so a birth year 40
        // years before Y gives 43歳.
        var cell = map.Rows.Single(r => r.Theme == ThemeKind.Health).Cells[3];
        map.SelectCellCommand.Execute(cell);
        Assert.StartsWith($"{year + 3}年（{year + 3 - birthYear}歳）・{cell.ThemeLabel}：", map.SelectedReasonDisplay);
        // Opening the detail switches to the Health screen and carries the cell's year there,
        // along with a note naming where it came from.
        map.OpenSelectedThemeDetailCommand.Execute(null);
        Assert.Equal(AppScreen.ThemeHealth, _shell.SelectedScreen);
        Assert.Equal(year + 3, _shell.ThemeHealth.SelectedYear);
        Assert.StartsWith($"一覧画面から{year + 3}年（{year + 3 - birthYear}歳）を選んで開きました", _shell.ThemeHealth.SelectedYearNote);

        // The PDF covers the ten-year span Y to Y+9 and is written to the picker's folder.
        map.ExportPdfCommand.Execute(null);
        Assert.Contains(name, PdfOf(map.PdfStatusMessage, $"テーマ別ライフマップ（{year}〜{year + 9}年）を作成しました。"));
        Assert.Equal(Out, Path.GetDirectoryName(map.PdfStatusMessage.Split('\n')[1]));
    }

    [Fact]
    public void EachThemeDetailHasItsYearsCardsAndSelectedYearAndExportsItsPdf()
    {
        var year = DateTime.Now.Year;
        // The array order matches the ThemeKind order asserted next, so each view model is paired
        // with its own theme.
        ThemeDetailViewModel[] details = [_shell.ThemeWealth, _shell.ThemeHealth, _shell.ThemeRelationship, _shell.ThemeCareer, _shell.ThemeMoving];

        Assert.Equal([ThemeKind.Wealth, ThemeKind.Health, ThemeKind.Relationship, ThemeKind.Career, ThemeKind.Moving], details.Select(d => d.Theme));
        Assert.All(details, d =>
        {
            // Each detail starts on the ten years from the current year. RisingYears is exactly
            // the subset of bars whose level is 1 or 2, in bar order.
            Assert.Equal(Enumerable.Range(year, 10), d.Bars.Select(b => b.Year));
            Assert.Equal(d.Bars.Where(b => b.Level is 1 or 2), d.RisingYears);
            Assert.Equal(("今年の位置", "次に強まる年", "整えたい年"), (d.CurrentPositionCard!.Title, d.NextRisingCard!.Title, d.NextAdjustCard!.Title));
            Assert.StartsWith($"{year}年", d.CurrentPositionCard.ValueText);
            // The second range option stays selected for the Moving export below, whose title
            // spans Y to Y+19, so year Y+15 lies inside that range.
            d.SelectedRangeOption = d.RangeOptions[1];
            d.ApplySelectedYear(year + 15);
            Assert.StartsWith($"一覧画面から{year + 15}年", d.SelectedYearNote);
            // The extra disclaimer is shown only for the health, relationship and moving themes.
            Assert.Equal(d.Theme is ThemeKind.Health or ThemeKind.Relationship or ThemeKind.Moving, d.HasExtraDisclaimer);
        });

        _shell.ThemeMoving.ExportPdfCommand.Execute(null);
        Assert.Contains("住まい", PdfOf(_shell.ThemeMoving.PdfStatusMessage, $"{_shell.ThemeMoving.ThemeLabel}（{year}〜{year + 19}年）を作成しました。"));
    }

    [Fact]
    public void CockpitTimerRunsAndNotesAreSavedEditedAndDeletedForTheCurrentCustomer()
    {
        var cockpit = _shell.Cockpit;
        // A separate store opened on the same file reads back what the cockpit saved, so these
        // checks test persisted data and not just the view model's list.
        var store = new JsonCockpitNoteStore(_app.File("cockpit-notes.json"));
        var customer = _shell.Customers[0].CustomerId;
        Assert.Equal(_shell.Customers[0].DisplayName, cockpit.CustomerName);
        Assert.NotEmpty(cockpit.Sections);

        cockpit.StartTimerCommand.Execute(null);
        Assert.True(cockpit.IsTimerRunning);
        // Tick is called directly instead of waiting on a real timer; the elapsed label has the
        // form mm:ss.
        cockpit.Tick();
        Assert.Matches(@"^\d\d:\d\d$", cockpit.ElapsedLabel);
        cockpit.StopTimerCommand.Execute(null);
        Assert.False(cockpit.IsTimerRunning);
        cockpit.ResetTimerCommand.Execute(null);
        Assert.Equal("00:00", cockpit.ElapsedLabel);

        // The theme is chosen by its label text, which is stored as-is on the saved note.
        cockpit.SelectThemeCommand.Execute("仕事");
        cockpit.NoteText = "転職の時期を相談";
        cockpit.SaveNoteToHistoryCommand.Execute(null);
        // Exactly one note is persisted for this customer after a single save.
        var saved = Assert.Single(store.Load(customer));
        Assert.Equal(("仕事", "転職の時期を相談"), (saved.Theme, saved.Text));

        // Editing needs a note selected from the history and begin-edit before update.
        cockpit.SelectedNote = Assert.Single(cockpit.NoteHistory);
        cockpit.BeginEditSelectedNoteCommand.Execute(null);
        cockpit.NoteText = "転職は来春以降";
        cockpit.UpdateSelectedNoteCommand.Execute(null);
        // The EntryId is unchanged and there is still one entry, so update rewrites the note in
        // place instead of adding a new one.
        Assert.Equal((saved.EntryId, "転職は来春以降"), (store.Load(customer)[0].EntryId, store.Load(customer)[0].Text));

        // History is loaded per customer: the second customer has none, and switching back reloads
        // the saved note, which must then be selected again.
        _shell.SelectedCustomer = _shell.Customers[1];
        Assert.Empty(cockpit.NoteHistory);
        _shell.SelectedCustomer = _shell.Customers[0];
        cockpit.SelectedNote = Assert.Single(cockpit.NoteHistory);
        // With the confirmation declined nothing is deleted; the same command with the
        // confirmation accepted removes the note from both the file and the history list.
        _app.Dialog.Answer = false;
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Single(store.Load(customer));
        _app.Dialog.Answer = true;
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Empty(store.Load(customer));
        Assert.Empty(cockpit.NoteHistory);
    }

    [Fact]
    public void PresentationModeSwitchesItsFourThemesAndStartsOverAtTheOverviewForAnotherCustomer()
    {
        var presentation = _shell.Presentation;
        Assert.True(presentation.HasChart);
        Assert.Equal(_shell.Customers[0].DisplayName, presentation.CustomerName);

        // For each theme option, exactly one of the four Is flags is true, and it is the one
        // matching the selected theme.
        foreach (var option in presentation.ThemeOptions)
        {
            presentation.SelectThemeCommand.Execute(option.Theme);
            Assert.Equal([option.Theme == PresentationTheme.Overview, option.Theme == PresentationTheme.Planets, option.Theme == PresentationTheme.Forecast, option.Theme == PresentationTheme.Balance],
                new[] { presentation.IsOverview, presentation.IsPlanets, presentation.IsForecast, presentation.IsBalance });
        }
        // Changing customer returns presentation mode to the overview and shows the new customer's
        // name.
        _shell.SelectedCustomer = _shell.Customers[1];
        Assert.True(presentation.IsOverview);
        Assert.Equal(_shell.Customers[1].DisplayName, presentation.CustomerName);
    }

    [Fact]
    public void MailReadingPackDraftsTheThemeToItsLengthAndWritesThePdfWithTheTemplates()
    {
        var pack = _shell.MailReadingPack;
        var name = _shell.Customers[0].DisplayName;
        Assert.True(pack.HasChart);

        // Exporting before any draft exists fails with the draft-required error instead of writing
        // a file.
        pack.ExportPdfCommand.Execute(null);
        Assert.StartsWith("PDF作成でエラーが発生しました: Draft body is required", pack.PdfStatusMessage);

        pack.ThemeText = "恋愛";
        // The expected range 720〜880 is 800 minus and plus a tenth, the tolerance the draft's
        // length is judged against.
        pack.TargetChars = 800;
        pack.GenerateDraftCommand.Execute(null);
        Assert.StartsWith("【", pack.DraftText);
        Assert.Matches(@"^恋愛・結婚：\d+字（目安 720〜880字）$", pack.DraftStatus);

        pack.ExportPdfCommand.Execute(null);
        var path = pack.PdfStatusMessage.Split('\n')[1];
        // The expected title includes the page count read from the written file itself, so the
        // test does not fix the number of pages.
        var text = PdfOf(pack.PdfStatusMessage, $"メール鑑定PDF（恋愛・結婚・{PdfText.Pages(path).Length}頁）を作成しました。");
        Assert.Contains($"{name} 様", text);
        Assert.Contains("「恋愛・結婚」のメール鑑定", text);
        Assert.Equal(Out, Path.GetDirectoryName(path));
        _shell.SelectedCustomer = _shell.Customers[1];
        // Another customer clears the draft and updates the name shown on the pack.
        Assert.Equal(("", _shell.Customers[1].DisplayName), (pack.DraftText, pack.CustomerName));
    }

    [Fact]
    public void LibraryViewerListsThePremiumEntriesByCategory()
    {
        var library = _shell.LibraryViewer;
        var all = PremiumReadingLibrary.AllEntries().ToList();

        Assert.True(library.HasChart);
        // Distinct keeps first-appearance order, so the categories must follow the order in which
        // they first occur among the library entries, and their counts must add up to the full
        // entry count.
        Assert.Equal(all.Select(e => e.Category).Distinct(), library.Categories.Select(c => c.Name));
        Assert.Equal(all.Count, library.Categories.Sum(c => c.Count));
        // The first category is selected by default, and choosing a category selects its first
        // entry.
        Assert.Same(library.Categories[0], library.SelectedCategory);
        library.SelectedCategory = library.Categories.Single(c => c.Name == "アスペクト");
        Assert.Equal(all.Where(e => e.Category == "アスペクト"), library.Entries);
        Assert.Same(library.Entries[0], library.SelectedEntry);
    }

    [Fact]
    public async Task ReportStudioChaptersAreSavedAndTheNextReadingPdfFollowsThem()
    {
        var studio = _shell.ReportStudio;
        // There are thirteen standard chapters in this fixed order, and the lifetime layout has
        // four more.
        Assert.Equal(["cover", "basic-info", "chart", "planets", "houses", "aspects", "narrative", "transits", "day-calendar", "transit-strength", "transit-guide", "area-reading", "closing"],
            studio.StandardChapters.Select(c => c.Key));
        Assert.Equal(studio.StandardChapters.Count + 4, studio.LifetimeChapters.Count);
        // Cover and closing cannot be edited, while basic-info can.
        Assert.Equal([false, true, false], new[] { studio.StandardChapters[0], studio.StandardChapters[1], studio.StandardChapters[^1] }.Select(c => c.CanEdit));

        studio.StandardChapters.Single(c => c.Key == "aspects").IsEnabled = false;
        studio.CustomChapterTitle = "鑑定士より";
        studio.CustomChapterBody = "ご相談ありがとうございました。";
        studio.SaveCommand.Execute(null);
        // A fresh view model over the same layout file reads the saved state; index 5 is "aspects"
        // in the key order above (cover 0, basic-info 1, chart 2, planets 3, houses 4).
        Assert.False(new ReportStudioViewModel(new JsonReportLayoutStore(_app.File("report-layout.json"))).StandardChapters[5].IsEnabled);

        // A null kind exports the standard report, which follows the saved layout: the aspects
        // heading is missing, houses remain, and the custom chapter body is included.
        await _shell.ExportPdfReportCommand.ExecuteAsync(null);
        var text = PdfOf(_shell.PdfStatusMessage, "標準版鑑定書（PDF）を作成しました。");
        Assert.DoesNotContain("天体どうしが結ぶ主要アスペクトとオーブ", text);
        Assert.Contains("アセンダント・MCと12ハウスのカスプ・支配星", text);
        Assert.Contains("ご相談ありがとうございました。", text);
    }

    [Fact]
    public void PremiumExportsWriteNothingWhenTheFolderDialogIsCancelledOrNoChartIsComputed()
    {
        // A null folder stands for a cancelled folder dialog.
        _app.Picker.Folder = null;
        // A draft is made first so the mail export gets as far as the folder dialog instead of
        // stopping on the empty-draft error.
        _shell.MailReadingPack.GenerateDraftCommand.Execute(null);
        _shell.ThemeLifeMap.ExportPdfCommand.Execute(null);
        _shell.ThemeWealth.ExportPdfCommand.Execute(null);
        _shell.MailReadingPack.ExportPdfCommand.Execute(null);
        Assert.All(new[] { _shell.ThemeLifeMap.PdfStatusMessage, _shell.ThemeWealth.PdfStatusMessage, _shell.MailReadingPack.PdfStatusMessage },
            m => Assert.Equal("PDF作成をキャンセルしました（保存先が選択されていません）。", m));
        // Each of the three exports asked the picker exactly once, and nothing was written.
        Assert.Equal(3, _app.Picker.Titles.Count);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_app.File("out")));

        // Started again activated, the intake is empty until a customer is chosen.
        var next = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<ShellViewModel>(_app.Provider);
        Assert.Null(next.LastChart);
        // A shell without a chart refuses the export and the draft with their own messages.
        next.ThemeLifeMap.ExportPdfCommand.Execute(null);
        next.MailReadingPack.GenerateDraftCommand.Execute(null);
        Assert.Equal("PDFは鑑定実行後に作成できます。", next.ThemeLifeMap.PdfStatusMessage);
        Assert.Equal("顧客を選び、鑑定を実行するとメール鑑定の下書きを作れます。", next.MailReadingPack.DraftStatus);
        Assert.False(next.LibraryViewer.HasChart || next.Presentation.HasChart || next.Cockpit.HasChart);
        // The count is still 3, so without a chart the exports stop before asking the picker for a
        // folder.
        Assert.Equal(3, _app.Picker.Titles.Count);
    }

    [Fact]
    public void CockpitRefusesBlankOrUnselectedNotesAndStartsAfreshForAnotherCustomer()
    {
        var cockpit = _shell.Cockpit;
        // Text made only of whitespace counts as empty.
        cockpit.NoteText = "  ";
        cockpit.SaveNoteToHistoryCommand.Execute(null);
        Assert.Equal("保存するメモを入力してください。", cockpit.NoteStatus);
        cockpit.UpdateSelectedNoteCommand.Execute(null);
        Assert.Equal("先に履歴から編集するメモを選択してください。", cockpit.NoteStatus);
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Equal("削除するメモを履歴から選択してください。", cockpit.NoteStatus);
        // None of the three refusals opens a confirmation dialog.
        Assert.Empty(_app.Dialog.Messages);

        cockpit.NoteText = "まだ保存していないメモ";
        cockpit.StartTimerCommand.Execute(null);
        // Switching customer drops the unsaved note text and stops and resets the timer.
        _shell.SelectedCustomer = _shell.Customers[1];
        Assert.Equal(("", false, "00:00"), (cockpit.NoteText, cockpit.IsTimerRunning, cockpit.ElapsedLabel));
        // Nothing was saved, so the notes file was never created.
        Assert.False(File.Exists(_app.File("cockpit-notes.json")));
    }
}
