/*
 * Filters appointments to a date window, sorts them by start time and writes them as iCalendar
 * text with one VEVENT per appointment, returning the text and the event count. Build drives the
 * whole path, while the helpers format timestamps, end each line with CRLF and escape text values.
 */
namespace WesternAstroPro.Application.Operations;

using System.Globalization;
using System.Text;
using FortuneKit.Application.Practice;

/// <summary>
/// iCalendar (.ics) 生成サービス。AppointmentDto からカレンダーファイルを生成する。
/// 外部依存はゼロ（RFC 5545 準拠の最小実装）。
/// </summary>
public static class IcsCalendarBuilder
{
    private const string ProductId = "-//DaltaRio//WesternAstroPro//JA";
    private const int DefaultDurationMinutes = 60;

    /// <summary>
    /// 指定開始日から days 日分のスケジュールを ics コンテンツに変換する。
    /// </summary>
    public static BuildResult Build(IReadOnlyList<AppointmentDto> appointments, DateOnly fromDate, int days)
    {
        // A negative days value is clamped to zero, which gives an empty window, so the output
        // holds only the calendar wrapper; for example, from March 1 with days 3 the exclusive end
        // is March 4, covering March 1 to 3.
        var toDateExclusive = fromDate.AddDays(Math.Max(days, 0));
        var filtered = appointments
            .Where(a =>
            {
                // Window membership uses the calendar day of ScheduledAt converted to the
                // machine's local time.
                var date = DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime);
                return date >= fromDate && date < toDateExclusive;
            })
            .OrderBy(a => a.ScheduledAt)
            .ToList();

        var sb = new StringBuilder();

        AppendLine(sb, "BEGIN:VCALENDAR");
        AppendLine(sb, "VERSION:2.0");
        AppendLine(sb, $"PRODID:{ProductId}");
        AppendLine(sb, "CALSCALE:GREGORIAN");

        foreach (var a in filtered)
        {
            AppendLine(sb, "BEGIN:VEVENT");
            AppendLine(sb, $"UID:{EscapeIcsText(a.AppointmentId)}@westernastropro");
            // DTSTAMP comes from the current UTC clock, so two builds of the same data differ on
            // this line.
            AppendLine(sb, $"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}");
            AppendLine(sb, $"DTSTART:{FormatUtc(a.ScheduledAt)}");
            // Every event lasts a fixed 60 minutes, because no end time is read from the
            // appointment.
            AppendLine(sb, $"DTEND:{FormatUtc(a.ScheduledAt.AddMinutes(DefaultDurationMinutes))}");
            // Trim removes the joining space when the name or theme is empty, and a null name
            // concatenates as empty, leaving the theme alone.
            AppendLine(sb, $"SUMMARY:{EscapeIcsText((a.CustomerName + " " + a.Theme).Trim())}");
            if (!string.IsNullOrWhiteSpace(a.Memo))
            {
                AppendLine(sb, $"DESCRIPTION:{EscapeIcsText(a.Memo)}");
            }

            AppendLine(sb, "END:VEVENT");
        }

        AppendLine(sb, "END:VCALENDAR");

        // EventCount matches the number of VEVENT blocks written.
        return new BuildResult(sb.ToString(), filtered.Count);
    }

    private static string FormatUtc(DateTimeOffset dt)
        => dt.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lines end in CRLF, as RFC 5545 requires.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string text)
        => sb.Append(text).Append("\r\n");

    /// <summary>
    /// RFC 5545: ",", ";" などの特殊文字をエスケープする。
    /// </summary>
    public static string EscapeIcsText(string text)
        => text
            .Replace("\\", "\\\\")
            .Replace(";", "\\;")
            .Replace(",", "\\,")
            .Replace("\r\n", "\\n")
            .Replace("\n", "\\n");

    public sealed record BuildResult(string Content, int EventCount);
}
