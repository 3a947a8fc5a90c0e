/*
 * Turns a local civil birth time in an IANA (or Windows) time zone into UTC. A date or time that
 * does not exist on the calendar or is skipped by a daylight-saving change is refused; a time that
 * occurs twice takes the earlier instant for fold 0 (or no fold) and the later one for fold 1.
 */
namespace WesternAstroPro.Core.Astronomy;

/// <summary>現地時刻→UTC の変換。</summary>
public static class LocalTimeConverter
{
    public static UtcConversion ToUtc(int year, int month, int day, int hour, int minute, int second, string? timeZoneId, int? fold)
    {
        DateTime local;
        try { local = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException)
        {
            throw new TimeConversionException($"存在しない日時です: {year}-{month}-{day} {hour}:{minute:00}:{second:00}");
        }

        var zone = ResolveTimeZone(timeZoneId);
        if (zone.IsInvalidTime(local))
            throw new TimeConversionException($"{local:yyyy-MM-dd HH:mm} は {zone.Id} では夏時間の切替で存在しない時刻です。");

        var f = fold ?? 0;
        // An ambiguous time has two offsets; the larger one is the earlier instant.
        var offset = zone.IsAmbiguousTime(local)
            ? (f == 1 ? zone.GetAmbiguousTimeOffsets(local).Min() : zone.GetAmbiguousTimeOffsets(local).Max())
            : zone.GetUtcOffset(local);
        var localOffset = new DateTimeOffset(local, offset);
        return new UtcConversion(localOffset, localOffset.ToUniversalTime(), zone.Id, f);
    }

    public static TimeZoneInfo ResolveTimeZone(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            throw new TimeConversionException("タイムゾーンが指定されていません。");
        try { return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim()); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new TimeConversionException($"不明なタイムゾーンです: {timeZoneId}");
        }
    }
}
