/*
 * Declares two immutable request records for return charts. Each location field defaults to null,
 * so a caller can give only the year, or the year and month.
 */
namespace WesternAstroPro.Core.Services
{
    /// <summary>
    /// Being a record, two requests with equal field values compare as equal.
    /// </summary>
    public sealed record SolarReturnRequest(
        int Year,
        double? Latitude = null,
        double? Longitude = null,
        string? TimeZoneId = null,
        string? LocationName = null);

    /// <summary>
    /// The record itself does not range-check Year or Month.
    /// </summary>
    public sealed record LunarReturnRequest(
        int Year,
        int Month,
        double? Latitude = null,
        double? Longitude = null,
        string? TimeZoneId = null,
        string? LocationName = null);
}
