/*
 * The appointment book through its use cases on a real encrypted database: several appointments
 * listed, the revenue summary and the monthly revenue, and the rule they rest on that appointments
 * booked in different UTC offsets are ordered and counted by their instant, keeping their offset.
 */
using FortuneKit.Application.Practice;
using WesternAstroPro.Tests.Customers;

namespace WesternAstroPro.Tests.Practice;

public sealed class PracticeStoreTests : IDisposable
{
    private readonly TempDatabase _db = new();

    public PracticeStoreTests() => new InitializePracticeStoreUseCase(_db.Practice).ExecuteAsync().GetAwaiter().GetResult();

    public void Dispose() => _db.Dispose();

    private Task<AppointmentDto> Book(DateTimeOffset at, int fee, string name = "山田花子")
        => new CreateAppointmentUseCase(_db.Practice).ExecuteAsync(new CreateAppointmentRequest(name, at, fee, "総合", "予約", ""));

    private static DateTimeOffset LocalMonthStart(int monthsAhead)
        => new(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(monthsAhead));

    [Fact]
    public async Task Appointments_ListedWithRevenueSummaryAndMonthlyRevenue()
    {
        var thisMonth = await Book(LocalMonthStart(0), 5000);
        var lastMonth = await Book(LocalMonthStart(-1).AddDays(1), 3000);
        var longAgo = await Book(LocalMonthStart(-13), 1000);
        var upcoming = await Book(DateTimeOffset.Now.AddDays(400), 8000);

        var all = await new ListAppointmentsUseCase(_db.Practice).ExecuteAsync(50);
        Assert.Equal([upcoming, thisMonth, lastMonth, longAgo], all);
        Assert.Equal(2, (await new ListAppointmentsUseCase(_db.Practice).ExecuteAsync(2)).Count);

        var summary = await new GetRevenueSummaryUseCase(_db.Practice).ExecuteAsync();
        Assert.Equal(new RevenueSummaryDto(1, 5000, 4, 17000, 1), summary);

        var monthly = await new GetMonthlyRevenueUseCase(_db.Practice).ExecuteAsync(3);
        Assert.Equal(
            [new MonthlyRevenueDto(LocalMonthStart(-2).ToString("yyyy/MM"), 0, 0),
             new MonthlyRevenueDto(LocalMonthStart(-1).ToString("yyyy/MM"), 1, 3000),
             new MonthlyRevenueDto(LocalMonthStart(0).ToString("yyyy/MM"), 1, 5000)],
            monthly);
    }

    [Fact]
    public async Task Appointments_InOtherOffsets_AreOrderedByInstantAndKeepTheirOffset()
    {
        // 10:00 in Tokyo is 01:00 UTC, before 02:00 UTC although its clock text is later.
        var tokyo = await Book(new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.FromHours(9)), 1000, "東京");
        var london = await Book(new DateTimeOffset(2024, 3, 1, 2, 0, 0, TimeSpan.Zero), 1000, "ロンドン");

        var listed = await new ListAppointmentsUseCase(_db.Practice).ExecuteAsync(10);
        Assert.Equal(["ロンドン", "東京"], listed.Select(a => a.CustomerName));
        Assert.Equal(TimeSpan.FromHours(9), listed[1].ScheduledAt.Offset);
        Assert.Equal(tokyo, listed[1]);
        Assert.Equal(london, listed[0]);
    }
}
