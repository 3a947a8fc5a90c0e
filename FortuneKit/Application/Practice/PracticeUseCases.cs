/*
 * The appointment book's use cases as the shell and the command-line modes call them. The revenue
 * ones count by the scheduled time: "this month" is the current month of the machine's local
 * calendar, "upcoming" is anything scheduled after now, and the monthly list runs from the oldest
 * of the last N months (this one included) to this month.
 */
namespace FortuneKit.Application.Practice;

/// <summary>予約ストアの初期化（スキーマ作成）。</summary>
public sealed class InitializePracticeStoreUseCase
{
    private readonly IPracticeRepository _repository;
    public InitializePracticeStoreUseCase(IPracticeRepository repository) => _repository = repository;
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => _repository.InitializeAsync(cancellationToken);
}

/// <summary>予約登録。</summary>
public sealed class CreateAppointmentUseCase
{
    private readonly IPracticeRepository _repository;
    public CreateAppointmentUseCase(IPracticeRepository repository) => _repository = repository;
    public Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
        => _repository.CreateAsync(request, cancellationToken);
}

/// <summary>予約一覧（予約日時の新しい順）。</summary>
public sealed class ListAppointmentsUseCase
{
    private readonly IPracticeRepository _repository;
    public ListAppointmentsUseCase(IPracticeRepository repository) => _repository = repository;
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int limit, CancellationToken cancellationToken = default)
        => _repository.ListAsync(limit, cancellationToken);
}

/// <summary>売上の概況。</summary>
public sealed class GetRevenueSummaryUseCase
{
    private readonly IPracticeRepository _repository;
    public GetRevenueSummaryUseCase(IPracticeRepository repository) => _repository = repository;

    public async Task<RevenueSummaryDto> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var monthStart = MonthStart(now, 0);
        var month = await _repository.SumAsync(monthStart, MonthStart(now, 1), cancellationToken);
        var total = await _repository.SumAsync(DateTimeOffset.MinValue, DateTimeOffset.MaxValue, cancellationToken);
        var upcoming = await _repository.SumAsync(now.AddTicks(1), DateTimeOffset.MaxValue, cancellationToken);
        return new RevenueSummaryDto(month.Count, month.Revenue, total.Count, total.Revenue, upcoming.Count);
    }

    /// <summary>The local start of the month that lies monthsAhead months from the month of now.</summary>
    internal static DateTimeOffset MonthStart(DateTimeOffset now, int monthsAhead)
        => new(new DateTime(now.Year, now.Month, 1).AddMonths(monthsAhead));
}

/// <summary>直近 N か月の月別売上（古い月から順）。</summary>
public sealed class GetMonthlyRevenueUseCase
{
    private readonly IPracticeRepository _repository;
    public GetMonthlyRevenueUseCase(IPracticeRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var result = new List<MonthlyRevenueDto>();
        for (var i = 1 - months; i <= 0; i++)
        {
            var start = GetRevenueSummaryUseCase.MonthStart(now, i);
            var (count, revenue) = await _repository.SumAsync(start, GetRevenueSummaryUseCase.MonthStart(now, i + 1), cancellationToken);
            result.Add(new MonthlyRevenueDto($"{start.Year:D4}/{start.Month:D2}", count, revenue));
        }

        return result;
    }
}
