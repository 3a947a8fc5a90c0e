/*
 * One booked reading appointment: who, when (with its UTC offset), the fee in yen, the theme, the
 * status text (for example 予約) and a free memo.
 */
namespace FortuneKit.Application.Practice;

/// <summary>鑑定予約。</summary>
public sealed record AppointmentDto(string AppointmentId, string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Memo);
