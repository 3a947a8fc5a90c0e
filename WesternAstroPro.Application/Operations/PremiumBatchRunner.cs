/*
 * One target of the premium batch (--export-batch): the customer's chart is computed once through
 * the reading use case and each chosen kind is written into the target's folder in the order
 * given: the yearly notebook (techo), the repeat-client diff report (the changes since the last
 * reading when there was one, and those of the next six months) and the monthly deep report. A
 * kind that fails is reported with its message, and the others still run.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Application.Operations;

/// <summary>一括出力の一件（OutputPath は書けなかったとき空）。</summary>
public sealed record PremiumBatchFile(PremiumBatchKind Kind, string OutputPath, string Message);

/// <summary>プレミアム一括出力：対象者一人分の帳票を書き出す。</summary>
public sealed class PremiumBatchRunner(
    ExecuteReadingUseCase executeReading,
    IKaiunTechoPdfExporter techo,
    IDiffReportPdfExporter diff,
    IMonthlyDeepReportPdfExporter monthly)
{
    public IReadOnlyList<PremiumBatchFile> Export(
        ReadingRequest request,
        IReadOnlyList<PremiumBatchKind> kinds,
        int year,
        DateOnly today,
        DateOnly? lastReading,
        string outputDirectory,
        PractitionerProfile profile)
    {
        var name = request.DisplayName;
        NatalChart? chart = null;
        var files = new List<PremiumBatchFile>();
        foreach (var kind in kinds)
        {
            try
            {
                chart ??= executeReading.ComputeChart(request);
                switch (kind)
                {
                    case PremiumBatchKind.Diff:
                        var ephemeris = new AstronomyEngineEphemeris();
                        var from = lastReading ?? today;
                        var d = diff.Export(new DiffReportPdfRequest(name, from, today, chart, lastReading is not null,
                            lastReading is null ? [] : WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, from, today),
                            WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, today, today.AddMonths(6)), outputDirectory, profile));
                        files.Add(new(kind, d.OutputPath, d.Message));
                        break;
                    case PremiumBatchKind.Monthly:
                        var m = monthly.Export(new MonthlyDeepReportPdfRequest(name, year, chart, outputDirectory, profile));
                        files.Add(new(kind, m.OutputPath, m.Message));
                        break;
                    default:
                        var t = techo.Export(new KaiunTechoPdfRequest(name, year, chart, outputDirectory, profile));
                        files.Add(new(kind, t.OutputPath, t.Message ?? ""));
                        break;
                }
            }
            catch (Exception ex)
            {
                files.Add(new(kind, "", ex.Message));
            }
        }

        return files;
    }
}
