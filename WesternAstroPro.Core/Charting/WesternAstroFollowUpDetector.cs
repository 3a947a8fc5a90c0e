/*
 * Collects dated occasions worth a follow-up message for one customer, between today and a window
 * end one to three months later. Detect recalculates the natal chart from the birth details and
 * copies each change-timeline entry for that window into an event. It then adds the next birthday
 * if it falls inside the window and returns everything sorted by date. A failure while building or
 * calculating the chart yields an empty list instead of an exception.
 */
namespace WesternAstroPro.Core.Charting;

using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

/// <summary>
/// お客様の直近 N ヶ月に起きる見逃せない切替（トランジット成立/終了・進行月のサイン/月相・誕生日）を検出する。
/// 目的: 鑑定後フォロー（メール・LINE）の下書きの「何を根拠に書くか」を確定的に支える。
/// 読み取り専用。引数の出生データから星を再計算するだけで、保存データや設定は書き換えない。
/// </summary>
public sealed record WesternAstroFollowUpEvent(
    string CustomerId,
    string CustomerName,
    DateOnly Date,
    string Kind,
    string Title,
    string Detail);

public static class WesternAstroFollowUpKinds
{
    /// <summary>
    /// Birthday can be used here before its declaration because a const is resolved at compile
    /// time, not in field initialization order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        "トランジット成立",
        "トランジット終了",
        "進行月（サイン）",
        "進行月相",
        Birthday,
    };

    public const string Birthday = "誕生日";
}

public static class WesternAstroFollowUpDetector
{
    public static IReadOnlyList<WesternAstroFollowUpEvent> Detect(
        AstronomyEngineEphemeris ephemeris,
        IWesternAstroCalculationEngine engine,
        string rulesetId,
        string rulesetName,
        ChartSettings settings,
        string customerId,
        string customerName,
        DateOnly birthDate,
        TimeOnly? birthTime,
        double latitude,
        double longitude,
        string timeZoneId,
        string locationName,
        DateOnly today,
        int months)
    {
        var results = new List<WesternAstroFollowUpEvent>();
        // months is clamped to 1–3, so 0 gives one month and 12 gives three. AddMonths clips to
        // the month's end, so 31 January plus one month lands on 28 or 29 February.
        var windowEnd = today.AddMonths(Math.Clamp(months, 1, 3));

        NatalChart chart;
        try
        {
            // Seconds are always 0 and the calendar is always Gregorian. Without a birth time,
            // hour and minute are null and TimeKnown is false.
            var birthData = new BirthData(
                Name: customerName,
                Year: birthDate.Year,
                Month: birthDate.Month,
                Day: birthDate.Day,
                Hour: birthTime?.Hour,
                Minute: birthTime?.Minute,
                Second: 0,
                TimeKnown: birthTime.HasValue,
                Calendar: "gregorian",
                LocationName: locationName,
                Latitude: latitude,
                Longitude: longitude,
                TimeZoneId: timeZoneId);

            chart = engine.Calculate(new ChartCalculationRequest(
                Birth: birthData,
                Settings: settings,
                RulesetId: rulesetId,
                RulesetName: rulesetName));
        }
        catch
        {
            // Any exception from creating the birth data or from the engine is swallowed, so this
            // customer silently gets no events at all, not even the birthday.
            return results;
        }

        // Each timeline entry is copied field for field, with its Category becoming the event's
        // Kind.
        foreach (var timelineEvent in WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, today, windowEnd))
        {
            results.Add(new WesternAstroFollowUpEvent(
                CustomerId: customerId,
                CustomerName: customerName,
                Date: timelineEvent.Date,
                Kind: timelineEvent.Category,
                Title: timelineEvent.Title,
                Detail: timelineEvent.Detail));
        }

        var nextBirthday = NextBirthday(birthDate, today);
        // NextBirthday never returns today, so a birthday is included only when it falls after
        // today and on or before windowEnd.
        if (nextBirthday <= windowEnd)
        {
            // Age is the plain year difference, so someone born in 1990 whose next birthday falls
            // in 2025 is shown as 35.
            var age = nextBirthday.Year - birthDate.Year;
            results.Add(new WesternAstroFollowUpEvent(
                CustomerId: customerId,
                CustomerName: customerName,
                Date: nextBirthday,
                Kind: WesternAstroFollowUpKinds.Birthday,
                Title: $"{age}歳の誕生日",
                Detail: $"{nextBirthday:M月d日}"));
        }

        // OrderBy is stable, so events on the same date keep their timeline order and the birthday
        // comes after them.
        return results.OrderBy(e => e.Date).ToList();
    }

    private static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        // The day is clipped to the month's length, so a 29 February birthday becomes 28 February
        // in a non-leap year.
        var day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month));
        var candidate = new DateOnly(today.Year, birthDate.Month, day);
        // A birthday on today counts as passed. For example, on 1 March 2025 the clipped 28
        // February 2025 is past, so 28 February 2026 is returned.
        if (candidate <= today)
        {
            day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
            candidate = new DateOnly(today.Year + 1, birthDate.Month, day);
        }
        return candidate;
    }
}
