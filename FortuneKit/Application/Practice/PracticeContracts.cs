/*
 * The appointment book's request, its revenue figures and the store contract the use cases run
 * on. Fees are whole yen. The store sums fees over a span of time; the use cases pick the spans
 * (this month, all time, from now on, each of the last months) in the machine's local calendar.
 */
namespace FortuneKit.Application.Practice;

/// <summary>予約登録内容（Status は「予約」など）。</summary>
public sealed record CreateAppointmentRequest(string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Memo);

/// <summary>売上の概況：今月・通算の件数と売上、今後の予約件数。</summary>
public sealed record RevenueSummaryDto(int MonthCount, long MonthRevenue, int TotalCount, long TotalRevenue, int UpcomingCount);

/// <summary>月別売上（Month は yyyy/MM）。</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);

/// <summary>予約の保存先。</summary>
public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken);
    Task<AppointmentDto> CreateAsync(CreateAppointmentRequest request, CancellationToken cancellationToken);
    /// <summary>Appointments, latest scheduled first, at most limit of them.</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAsync(int limit, CancellationToken cancellationToken);
    /// <summary>Count and fee total of the appointments scheduled at or after from and before to.</summary>
    Task<(int Count, long Revenue)> SumAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
}
