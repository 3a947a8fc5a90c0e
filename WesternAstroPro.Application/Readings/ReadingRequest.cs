/*
 * One reading's input as the intake form, the customer list and the batch reader build it: the
 * subject's name, local birth date and time (with whether the time is known), gender, birthplace
 * and time zone, the rule set (null for the standard one), the theme and the place name. Fold
 * picks the earlier (0) or later (1) instance of a local time that a clock change repeats.
 */
using FortuneKit.Domain;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Readings;

/// <summary>鑑定依頼（出生データ・流派・テーマ）。</summary>
public sealed record ReadingRequest(
    string DisplayName,
    int Year,
    int Month,
    int Day,
    int? Hour,
    int? Minute,
    bool TimeKnown,
    Gender Gender,
    double Latitude,
    double Longitude,
    string TimeZoneId,
    string? RuleSetId,
    string Theme,
    string? LocationName = null,
    int? Fold = null)
{
    public BirthData ToBirthData() =>
        new(DisplayName, Year, Month, Day, Hour, Minute, 0, TimeKnown, "gregorian", LocationName, Latitude, Longitude, TimeZoneId, Fold);
}
