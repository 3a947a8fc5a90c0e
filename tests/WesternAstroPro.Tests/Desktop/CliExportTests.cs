/*
 * The command-line jobs over the stored customers, joined as App.xaml.cs joins them: the services
 * of ShellComposition, customers in its encrypted store and the shell's reading request for a
 * customer (renamed to the customer). --export-followup's letters go through the follow-up centre
 * PDF; --export-batch's targets get each chosen report in their folder, and kinds that fail are
 * reported one by one.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Tests.Pdf;
using WesternAstroPro.Tests.Presentation;

namespace WesternAstroPro.Tests.Desktop;

[Collection("PremiumReadingLibrary")]
public sealed class CliExportTests : IDisposable
{
    private readonly ShellComposition _app = new();
    private readonly DateOnly _today = DateOnly.FromDateTime(DateTime.Now);

    public void Dispose() => _app.Dispose();

    private T Get<T>() where T : notnull => _app.Provider.GetRequiredService<T>();

    private FortuneKit.Application.Operations.PractitionerProfile Profile => Get<FortuneKit.Application.Operations.IPractitionerProfileStore>().Load();

    private async Task<IReadOnlyList<CustomerDto>> Store(params (string Name, DateOnly Birth, TimeOnly? Time)[] customers)
    {
        await Get<InitializeCustomerStoreUseCase>().ExecuteAsync();
        foreach (var (name, birth, time) in customers)
        {
            await Get<CreateCustomerUseCase>().ExecuteAsync(new CreateCustomerRequest(name, "", birth, time, Gender.Female, "", ""));
        }
        return await Get<SearchCustomersUseCase>().ExecuteAsync(new CustomerSearchQuery("", 500, 0));
    }

    private ReadingRequest RequestFor(PremiumBatchTarget t) =>
        _app.Shell().BuildReadingRequestForCustomer(t.BirthDate, t.BirthTime, t.Gender) with { DisplayName = t.DisplayName };

    [Fact]
    public async Task Follow_up_centre_writes_a_letter_for_each_stored_customer_with_a_turning_point()
    {
        var birthday = _today.AddDays(20);
        var customers = await Store(("山田花子", new DateOnly(1988, birthday.Month, birthday.Day), new TimeOnly(6, 45)), ("生年不明", default, null));

        var request = FollowUpCenterPlanner.BuildRequest(Get<ExecuteReadingUseCase>(), Get<IWesternAstroCalculationEngine>(),
            customers, RequestFor, _today, 7, _app.Dir, Profile);

        // Seven months asked for: the detector looks three months ahead at most, and so does the request.
        Assert.Equal((3, _today.AddMonths(3), 2), (request.Months, request.ToDate, request.TotalCustomerCount));
        Assert.Equal(["生年不明"], request.SkippedCustomerNames);
        var letter = Assert.Single(request.Letters);
        Assert.StartsWith("山田花子 様", letter.Greeting);
        Assert.Contains(letter.Events, e => e.Kind == WesternAstroFollowUpKinds.Birthday && e.Date == birthday);
        // The current state is read from a chart with its transits and progression computed.
        Assert.DoesNotContain("未計算", letter.CurrentStatusLine);
        Assert.Contains("進行の月", letter.CurrentStatusLine);
        var result = Get<IFollowUpCenterPdfExporter>().Export(request);
        Assert.Equal((1, letter.Events.Count), (result.LetterCount, result.EventCount));
        Assert.Contains("1名を検出対象から除外しています（生年不明）", PdfText.Read(_app.Dir, result.OutputPath, result.PageCount));
    }

    [Fact]
    public async Task Premium_batch_writes_the_chosen_reports_of_each_selected_customer_into_its_folder()
    {
        var customers = await Store(("佐藤一郎", new DateOnly(1980, 5, 5), null), ("鈴木次郎", new DateOnly(1975, 1, 1), new TimeOnly(8, 0)), ("生年不明", default, null));
        var plan = PremiumBatchPlanner.SelectTargets(customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)),
            customers.Where(c => c.DisplayName != "鈴木次郎").Select(c => c.CustomerId).ToArray());
        Assert.Equal(["生年不明"], plan.SkippedNames);
        var shell = _app.Shell();
        shell.IntakeLatitudeText = "43.0642";
        var request = RequestFor(Assert.Single(plan.Targets));
        // The customer's birth data at the intake's place and rule set; no birth time, no known time.
        Assert.Equal(("佐藤一郎", 1980, 5, 5, null, false, 43.0642, shell.SelectedRuleSetId),
            (request.DisplayName, request.Year, request.Month, request.Day, request.Hour, request.TimeKnown, request.Latitude, request.RuleSetId));
        var runner = new PremiumBatchRunner(Get<ExecuteReadingUseCase>(), Get<IKaiunTechoPdfExporter>(), Get<IDiffReportPdfExporter>(), Get<IMonthlyDeepReportPdfExporter>());
        var folder = Path.Combine(_app.Dir, "佐藤一郎");
        var lastReading = _today.AddMonths(-2);

        var files = runner.Export(request, PremiumBatchKinds.Parse("diff, 手帳"), _today.Year, _today, lastReading, folder, Profile);

        Assert.Equal([PremiumBatchKind.Diff, PremiumBatchKind.Techo], files.Select(f => f.Kind));
        Assert.All(files, f => Assert.Equal(folder, Path.GetDirectoryName(f.OutputPath)));
        // The diff report counts the changes from the last reading on.
        Assert.Contains($"{lastReading:yyyy年M月d日}〜{_today:yyyy年M月d日}", string.Concat(PdfText.Pages(files[0].OutputPath)));

        // A folder that can't be made fails every kind; each is reported with its message.
        var blocked = Path.Combine(_app.Dir, "blocked");
        File.WriteAllText(blocked, "");
        var failed = runner.Export(request, PremiumBatchKinds.All, _today.Year, _today, null, Path.Combine(blocked, "佐藤一郎"), Profile);
        Assert.Equal(PremiumBatchKinds.All, failed.Select(f => f.Kind));
        Assert.All(failed, f => Assert.True(f.OutputPath == "" && f.Message != ""));
    }
}
