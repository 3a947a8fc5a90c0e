/*
 * The PDF exports built from the customer register and the appointment book in a temporary
 * encrypted store: the day's reading-preparation sheet as App.xaml.cs builds its entries (matched,
 * namesake and unknown customers; previous session and cockpit note), and the follow-up centre's
 * letters from each customer's detected turning points.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Pdf;
using WesternAstroPro.Tests.Application;
using WesternAstroPro.Tests.Customers;

namespace WesternAstroPro.Tests.Pdf;

/// <summary>
/// Seeds a temporary encrypted customer and practice store with customers, a reading session, a
/// cockpit note and appointments. It then exports the prep sheet and the follow-up centre and reads
/// each PDF back. Customers() must run first in each test. Its four records give one unique name,
/// two namesakes and one customer without a birth date, and both exports branch on those cases.
/// </summary>
public sealed class PracticeSheetTests : IDisposable
{
    private readonly Readings _app = new();
    private readonly TempDatabase _db = new();
    /// <summary>
    /// The appointment day is fourteen days after today, so the slots booked on it lie ahead.
    /// </summary>
    private readonly DateOnly _day = DateOnly.FromDateTime(DateTime.Now).AddDays(14);

    public void Dispose()
    {
        _db.Dispose();
        _app.Dispose();
    }

    private async Task<IReadOnlyList<CustomerDto>> Customers()
    {
        await new InitializeCustomerStoreUseCase(_db.Customers).ExecuteAsync();
        var create = new CreateCustomerUseCase(_db.Customers);
        // The default DateOnly stands for the unknown birth date that the follow-up test filters
        // on.
        foreach (var (name, birth) in new[] { ("山田花子", new DateOnly(1990, 2, 3)), ("佐藤一郎", new DateOnly(1980, 5, 5)), ("佐藤一郎", new DateOnly(1982, 7, 7)), ("生年不明", default) })
        {
            await create.ExecuteAsync(new CreateCustomerRequest(name, "", birth, new TimeOnly(6, 45), Gender.Female, "", ""));
        }
        return await new SearchCustomersUseCase(_db.Customers).ExecuteAsync(new CustomerSearchQuery("", 500, 0));
    }

    [Fact]
    public async Task Prep_sheet_lists_the_days_appointments_in_time_order_with_one_sheet_each()
    {
        var customers = await Customers();
        var hanako = customers.Single(c => c.DisplayName == "山田花子");
        await new CreateReadingSessionUseCase(_db.Customers).ExecuteAsync(new CreateReadingSessionRequest(hanako.CustomerId, "WESTERN_STANDARD", "恋愛", "", "", "", "", ""));
        var notes = new JsonCockpitNoteStore(Path.Combine(_app.Folder, "notes.json"));
        notes.Append(hanako.CustomerId, new CockpitNoteEntry(DateTimeOffset.Now, "恋愛", 60, "転職の相談も希望", "n1"));
        await new InitializePracticeStoreUseCase(_db.Practice).ExecuteAsync();
        var book = new CreateAppointmentUseCase(_db.Practice);
        // Three slots fall on the day, booked out of time order, and one falls on the next day.
        // The local-date filter below drops that last one, which leaves the three appointments
        // named in the message.
        foreach (var (name, hour, day) in new[] { ("佐藤一郎", 14, _day), ("山田花子", 10, _day), ("未登録の方", 16, _day), ("山田花子", 10, _day.AddDays(1)) })
        {
            await book.ExecuteAsync(new CreateAppointmentRequest(name, new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, 0))), 5000, "恋愛", "予約", "初回"));
        }

        // As App.xaml.cs --export-prepsheet builds the entries.
        var appointments = (await new ListAppointmentsUseCase(_db.Practice).ExecuteAsync(2000)).Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == _day);
        var entries = new List<PrepSheetEntry>();
        foreach (var a in appointments)
        {
            var matched = customers.Where(c => c.DisplayName == a.CustomerName.Trim()).ToList();
            // Only a single name match counts as the customer. 佐藤一郎 matches two records, so it
            // gets no lookup, session or note, and matched.Count > 1 flags it as a namesake.
            var c = matched.Count == 1 ? matched[0] : null;
            var lookup = c is null ? null : new PrepSheetContentBuilder.CustomerLookup(c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, 35.6895, 139.6917, "Asia/Tokyo", "東京都");
            // The list is asked for at most one session, and FirstOrDefault leaves null when the
            // customer has none. Here only 山田花子 has the session created above.
            var previous = c is null ? null : (await new ListReadingSessionsUseCase(_db.Customers).ExecuteAsync(c.CustomerId, 1)).FirstOrDefault();
            // This takes the note with the newest SavedAt, or null when the customer has no notes.
            var note = c is null ? null : notes.Load(c.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();
            entries.Add(PrepSheetContentBuilder.Build(_app.UseCase, new AstronomyEngineEphemeris(), null, a, lookup, _day, previous, note, matched.Count > 1));
        }
        var exporter = new PrepSheetPdfExporter();

        var result = exporter.Export(new PrepSheetPdfRequest(_day, entries, _app.Folder));

        Assert.Equal($"鑑定準備シート（{_day:yyyy年M月d日}・予約 3 件）を作成しました。", result.Message);
        // Four pages: the day's list, then one sheet per appointment in time order. So 山田花子, 佐藤一郎
        // and the unregistered name land on pages 1 to 3.
        var pages = PdfText.Read(_app.Folder, result.OutputPath, 4).Split('\f');
        Assert.Matches(@"10:00\s+山田花子 様[\s\S]*14:00\s+佐藤一郎 様[\s\S]*16:00\s+未登録の方 様", pages[0]);
        Assert.Contains(entries.Single(e => e.CustomerName == "山田花子").ChartLine, pages[1]);
        Assert.Contains("転職の相談も希望", pages[1]);
        Assert.Contains("同じ氏名の顧客が複数登録されているため", pages[2]);
        Assert.Contains("顧客台帳に同じ氏名の方がいないため", pages[3]);
        // A folder that is only whitespace is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => exporter.Export(new PrepSheetPdfRequest(_day, entries, " ")));
    }

    [Fact]
    public async Task Follow_up_centre_sums_up_the_letters_and_names_the_skipped_customers()
    {
        var customers = await Customers();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Letters go only to customers with a birth date, which is three of the four. Each letter
        // carries the events that WesternAstroFollowUpDetector finds for that customer starting
        // from today.
        var letters = customers.Where(c => c.BirthDate != default).Select(c => new FollowUpLetterInput(c.DisplayName, $"{c.DisplayName} 様 お元気でお過ごしでしょうか。", "穏やかな流れの中にいます。",
            WesternAstroFollowUpDetector.Detect(new AstronomyEngineEphemeris(), new WesternAstroPro.Core.Services.WesternAstroCalculationEngine(), "WESTERN_STANDARD", "標準", ChartSettings.Default,
                c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, 35.6895, 139.6917, "Asia/Tokyo", "東京都", today, 3), "またお会いできる日を楽しみにしております。")).ToList();
        var skipped = customers.Where(c => c.BirthDate == default).Select(c => c.DisplayName).ToList();

        // The request carries the window from today to three months ahead, the total of four
        // customers, the letters, and the skipped names.
        var result = new FollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(today, today.AddMonths(3), 3, customers.Count, letters, skipped, "断定ではありません。", _app.Folder));

        // The event total is recomputed from the letters, because what the detector finds depends
        // on today's date.
        var events = letters.Sum(l => l.Events.Count);
        Assert.Equal((3, events), (result.LetterCount, result.EventCount));
        Assert.Equal($"フォローセンターを作成しました（フォロー対象 3 名・検出 {events} 件）。", result.Message);
        var text = PdfText.Read(_app.Folder, result.OutputPath, result.PageCount);
        Assert.True(result.PageCount >= 4);
        // The skipped list holds only 生年不明, so the PDF reports one excluded customer.
        Assert.Contains("1名を検出対象から除外しています（生年不明）", text);
        Assert.Contains("山田花子 様 お元気でお過ごしでしょうか。", text);
    }
}
