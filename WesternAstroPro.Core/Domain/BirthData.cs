namespace WesternAstroPro.Core.Domain
{
    /// <summary>生年月日時・出生地</summary>
    public sealed record BirthData(
        string Name,
        int Year,
        int Month,
        int Day,
        int? Hour = null,
        int? Minute = null,
        int Second = 0,
        bool TimeKnown = true,
        string Calendar = "gregorian",
        string? LocationName = null,
        double? Latitude = null,
        double? Longitude = null,
        string? TimeZoneId = null,
        int? Fold = null);
}
