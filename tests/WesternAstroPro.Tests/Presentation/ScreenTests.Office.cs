/*
 * The office screens' jobs through the shell: customers with their history, alerts, batch and
 * trial cap, the reading text editor, the PDF report's preview and exports, and the practice book.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Startup;
using FortuneKit.Pdf;
using Microsoft.Extensions.DependencyInjection;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.ViewModels;
using WesternAstroPro.Tests.Pdf;

namespace WesternAstroPro.Tests.Presentation;

public sealed partial class ScreenTests
{
    [Fact]
    public async Task CustomersAreKeptWithHistoryAlertsBatchAndTheTrialCap()
    {
        // The composition is disposed at the end of the test by the using declaration.
        using var app = new ShellComposition();
        // While unactivated, creating a customer is refused by the trial cap and the list stays at
        // the eight sample customers; with no customer selected, delete is disabled.
        var shell = Intake(app, activate: false);
        Assert.Equal(8, shell.Customers.Count);
        Assert.False(shell.DeleteSelectedCustomerCommand.CanExecute(null));
        shell.CreateCustomerCommand.Execute(null);
        Assert.StartsWith($"体験版では顧客登録は{ShellViewModel.TrialCustomerLimit}件までです", shell.StatusMessage);
        Assert.Equal(8, shell.Customers.Count);

        // After activation, create adds a customer from the current intake fields (星野 花子) and
        // selects it as a.
        Activate(app, shell);
        shell.CreateCustomerCommand.Execute(null);
        var a = shell.SelectedCustomer!;
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        // Today plus ten days, forty years back, so the alert below reads "あと10日" and names the
        // 40th birthday.
        var birthday = DateOnly.FromDateTime(DateTime.Today).AddDays(10).AddYears(-40);
        shell.IntakeDisplayName = "月岡 健";
        shell.IntakeBirthDateText = birthday.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        shell.CreateCustomerCommand.Execute(null);
        var b = shell.SelectedCustomer!;
        // The two new customers lead the list, with the later one first; a fresh customer's
        // history status says it has none.
        Assert.Equal(["月岡 健", "星野 花子"], shell.Customers.Take(2).Select(c => c.DisplayName));
        Assert.Equal("月岡 健 様の鑑定履歴はまだありません。", shell.ReadingHistoryStatus);
        // Selecting a again loads its intake fields and its one stored reading back into the
        // shell.
        shell.SelectedCustomer = a;
        Assert.Equal(("星野 花子", "1985/06/15"), (shell.IntakeDisplayName, shell.IntakeBirthDateText));
        Assert.Equal("総合鑑定", Assert.Single(shell.ReadingHistory).Theme);

        shell.RefreshCustomerAlertsCommand.Execute(null);
        Assert.Contains(new CustomerAlert("月岡 健", birthday.ToString("M/d") + "（あと10日）", "40歳の誕生日"), shell.BirthdayAlerts);

        // The search use case reads from the store and not from the shell, so it shows whether b
        // was really removed.
        var search = app.Provider.GetRequiredService<SearchCustomersUseCase>();
        shell.SelectedCustomer = b;
        Assert.True(shell.DeleteSelectedCustomerCommand.CanExecute(null));
        // The declined confirmation keeps b. Messages[1] is the second prompt, which is the one
        // that was accepted and names the customer.
        app.Dialog.Answer = false;
        shell.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Contains(b, shell.Customers);
        app.Dialog.Answer = true;
        shell.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Contains("月岡 健", app.Dialog.Messages[1]);
        Assert.DoesNotContain(shell.Customers, c => c.CustomerId == b.CustomerId);
        Assert.DoesNotContain(shell.GroupMembers, m => m.Customer.CustomerId == b.CustomerId);
        // An empty query with limit 10 and offset 0 returns only a, so b is gone from the store as
        // well as from the list and group members.
        Assert.Equal(["星野 花子"], (await search.ExecuteAsync(new CustomerSearchQuery("", 10, 0))).Select(c => c.DisplayName));
        Assert.Equal(a.CustomerId, shell.SelectedCustomer!.CustomerId);

        shell.BatchCsvPath = app.File("batch.csv");
        // A header plus three rows: the second row has month 13 and fails, while the third, with
        // no time or gender, still computes.
        File.WriteAllLines(shell.BatchCsvPath, ["氏名,生年月日,出生時刻,性別", "一郎,1990-03-07,09:05,男", "二子,1990-13-07", "三郎,1975-01-01"]);
        shell.RunBatchReadingCommand.Execute(null);
        // The status reports rows computed out of rows read, with the failure count; the error
        // column is empty for the rows that succeeded.
        Assert.Equal("3 件中 2 件を計算しました（失敗 1 件）。", shell.BatchStatus);
        Assert.Equal(["", "生年月日の形式エラー", ""], shell.BatchResults.Select(r => r.Error));
        Assert.StartsWith("魚座", shell.BatchResults[0].Sun);
    }

    [Fact]
    public async Task EditorPolishesOfflineDraftsMailAndExportsTheChartJson()
    {
        using var app = new ShellComposition();
        // Unactivated, the editor text carries the trial notice.
        var shell = Intake(app, activate: false);
        Assert.Contains("体験版では", shell.ReadingEditorText);

        // Polishing works offline and ends the text with the fixed closing sentence.
        await shell.PolishReadingTextCommand.ExecuteAsync(null);
        Assert.EndsWith("本鑑定は西洋占星術上の傾向整理としてお読みください。", shell.ReadingEditorText);
        Assert.Equal("オフライン整形で仕上げました（AI未使用）。", shell.StatusMessage);

        // The mail draft opens with the customer's name and includes the Sun sign and rule set
        // from the chart.
        shell.GenerateMailDraftCommand.Execute(null);
        Assert.StartsWith("星野 花子 様\n", shell.MailDraftText);
        Assert.Contains("太陽 双子座", shell.MailDraftText);
        Assert.Contains("流派 標準（トロピカル・プラシダス）", shell.MailDraftText);

        shell.ExportChartJsonCommand.Execute(null);
        // The second line of the export status is the JSON file's path; the file is deleted in
        // finally, so it is removed even if an assertion fails.
        var path = shell.JsonExportStatus.Split('\n')[1];
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            Assert.Equal("1985-06-15", json.RootElement.GetProperty("BirthDate").GetString());
            Assert.Equal(shell.LastChart!.Points.Count, json.RootElement.GetProperty("Points").GetArrayLength());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task PdfReportPreviewsAndExportsEachKindToThePickedFolder()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        shell.ExecuteCompatibilityCommand.Execute(null);
        var folder = app.File("pdf");
        // With ask-each-time on, the first export has no folder yet and is cancelled, which is one
        // picker request. The second request gets the folder, bringing the count to 2.
        shell.AskPdfLocationEachTime = true;

        await shell.ExportPdfReportCommand.ExecuteAsync("summary");
        Assert.Equal("PDF作成をキャンセルしました（保存先が選択されていません）。", shell.PdfStatusMessage);
        app.Picker.Folder = folder;
        await shell.ExportPdfReportCommand.ExecuteAsync("summary");
        Assert.Equal(2, app.Picker.Titles.Count);
        // The chosen folder is stored in app state, so a newly built shell shows it as its save
        // folder.
        Assert.Equal(folder, app.Provider.GetRequiredService<IAppStateStore>().GetLastPdfFolder());
        Assert.Equal(folder, ActivatorUtilities.CreateInstance<ShellViewModel>(app.Provider).PdfSaveFolderDisplay);
        // With asking off, the remaining four exports reuse the stored folder, and the picker
        // count stays at 2.
        shell.AskPdfLocationEachTime = false;
        foreach (var kind in new[] { null, "annual", "compatibility", "lifetime" })
            await shell.ExportPdfReportCommand.ExecuteAsync(kind);
        Assert.Equal(2, app.Picker.Titles.Count);

        // Each file name ends with the report kind after its last underscore, giving five
        // different kinds in the folder.
        var files = Directory.GetFiles(folder).Order().ToArray();
        Assert.Equal(["一生鑑定書", "年運レポート", "標準版鑑定書", "相性鑑定書", "要約版鑑定書"],
            files.Select(f => Path.GetFileNameWithoutExtension(f).Split('_')[^1]).Order());
        var lifetime = string.Join("", PdfText.Pages(files.Single(f => f.EndsWith("一生鑑定書.pdf"))));
        Assert.Contains("10年ブロック年表", lifetime);
        // The reading's forecast rows fill the annual report's transit table.
        var annual = string.Join("", PdfText.Pages(files.Single(f => f.EndsWith("年運レポート.pdf"))));
        // The first forecast entry's month and its transit point and aspect, translated into
        // Japanese, appear in the annual PDF.
        var month = shell.LastChart!.Forecast!.Entries[0];
        Assert.Contains($"{month.Date:yyyy/MM}", annual);
        Assert.Contains(WesternAstroGlossary.PointJa(month.TransitPoint) + " " + WesternAstroGlossary.AspectJa(month.Aspect), annual);

        // The wheel's ASC label, centred on the canvas edge, lies wholly inside the view box.
        var wheel = ChartSvgBuilder.WheelSvg(shell.LastChart!);
        // The viewBox's first number is its left x. The check requires 15 units between the ASC
        // text's x and that edge.
        var boxLeft = double.Parse(Regex.Match(wheel, "viewBox='(-?[0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        var ascX = double.Parse(Regex.Match(wheel, "<text x='(-?[0-9.]+)'[^>]*>ASC<").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.True(ascX - 15 >= boxLeft, $"ASC at {ascX}, view box from {boxLeft}");

        // The summary preview has as many pages as the exported summary PDF, and its status leads
        // with that count.
        await shell.RefreshPreviewCommand.ExecuteAsync("summary");
        Assert.Equal(PdfPageCounter.Count(files.Single(f => f.EndsWith("要約版鑑定書.pdf"))), shell.PreviewPages.Count);
        Assert.StartsWith($"全{shell.PreviewPages.Count}ページ", shell.PreviewStatus);
    }

    [Fact]
    public void PracticeBooksAppointmentsAndSumsTheRevenue()
    {
        using var app = new ShellComposition();
        var shell = Intake(app);
        // The first of the current month at 00:00, paired with the same time one year later.
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        foreach (var (when, fee) in new[] { (thisMonth, "5000"), (thisMonth.AddYears(1), "8000") })
        {
            shell.NewAppointmentName = "星野 花子";
            shell.NewAppointmentDate = when.ToString("yyyy'/'MM'/'dd HH:mm", CultureInfo.InvariantCulture);
            shell.NewAppointmentFee = fee;
            shell.AddAppointmentCommand.Execute(null);
        }

        // The list shows the later appointment first.
        Assert.Equal([8000, 5000], shell.Appointments.Select(x => x.Fee));
        // This month holds only the 5,000 booking, the total is 5,000 + 8,000 = 13,000 over 2
        // bookings, and only the one a year ahead counts as upcoming.
        Assert.Equal("今月 1 件 / 今月売上 5,000 円　｜　通算 2 件 / 13,000 円　｜　今後の予約 1 件", shell.RevenueSummaryText);
        // Twelve monthly rows end with the current month, which holds only this month's 5,000.
        Assert.Equal(12, shell.MonthlyRevenue.Count);
        Assert.Equal((thisMonth.ToString("yyyy'/'MM"), 5000), (shell.MonthlyRevenue[^1].Month, shell.MonthlyRevenue[^1].Revenue));
    }
}
