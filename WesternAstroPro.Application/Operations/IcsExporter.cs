/*
 * Writes the appointments from FromDate over Days as one iCalendar file in the output folder,
 * through IcsCalendarBuilder, and reports the path and the number of events written.
 */
using System.Text;

namespace WesternAstroPro.Application.Operations;

/// <summary>予約を .ics（iCalendar）ファイルに書き出す。</summary>
public sealed class IcsExporter : IIcsExporter
{
    public IcsExportResult Export(IcsExportRequest request)
    {
        var built = IcsCalendarBuilder.Build(request.Appointments, request.FromDate, request.Days);
        var path = Path.Combine(request.OutputDirectory, $"予約カレンダー_{request.FromDate:yyyyMMdd}_{request.Days}日.ics");
        try
        {
            Directory.CreateDirectory(request.OutputDirectory);
            File.WriteAllText(path, built.Content, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new IcsExportResult("", 0, $"カレンダーファイルを保存できませんでした: {ex.Message}");
        }

        return new IcsExportResult(path, built.EventCount,
            $"{request.FromDate:yyyy/MM/dd}から{request.Days}日間の予約 {built.EventCount} 件をカレンダーファイルに書き出しました。");
    }
}
