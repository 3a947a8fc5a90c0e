/*
 * Defines the contract for the yearly client PDF. A request with the customer's name, year, natal
 * chart and output folder goes into Export, which returns the saved path, byte count, page count
 * and creation time.
 */
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

/// <summary>
/// Profile, trial flag and design theme id default to null, false and null, so callers may leave
/// them out.
/// </summary>
public sealed record MonthlyDeepReportPdfRequest(
    string CustomerName,
    int Year,
    NatalChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record MonthlyDeepReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

public interface IMonthlyDeepReportPdfExporter
{
    MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request);
}
