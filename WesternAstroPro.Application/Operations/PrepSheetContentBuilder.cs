/*
 * Builds one appointment's entry of the reading-preparation sheet. When the appointment's name
 * matches exactly one customer with a birth date, that customer's chart is computed under the
 * selected rule set with a month of transits and the progression from the appointment day, and
 * the entry gives the chart's one-line summary, the transit in effect (or the next one) and the
 * progressed Moon, as the cockpit shows them. With a previous session it lists the latest changes
 * in the sky since then (at most ten); the latest cockpit note is quoted. Notices say what to
 * check first: a name matching several customers or none, a missing birth date, chart warnings.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Application.Operations;

/// <summary>鑑定準備シートの一件分を作る。</summary>
public static class PrepSheetContentBuilder
{
    /// <summary>予約に紐付いた顧客の出生データ（出生地は入力画面の既定値）。</summary>
    public sealed record CustomerLookup(
        string CustomerId,
        string DisplayName,
        DateOnly BirthDate,
        TimeOnly? BirthTime,
        double Latitude,
        double Longitude,
        string TimeZoneId,
        string? LocationName);

    private const int MaxChanges = 10;

    public static PrepSheetEntry Build(
        ExecuteReadingUseCase executeReading,
        AstronomyEngineEphemeris ephemeris,
        string? ruleSetId,
        AppointmentDto appointment,
        CustomerLookup? customer,
        DateOnly targetDate,
        ReadingSessionDto? previousSession,
        CockpitNoteEntry? note,
        bool hasMultipleNamed)
    {
        var notices = new List<string>();
        string chartLine = "", transitLine = "", progressedMoonLine = "";
        IReadOnlyList<string> changes = [];
        if (hasMultipleNamed)
        {
            notices.Add("同じ氏名の顧客が複数登録されているため、顧客情報を紐付けていません。");
        }
        else if (customer is null)
        {
            notices.Add("顧客台帳に同じ氏名の方がいないため、出生図を用意できません。");
        }
        else if (customer.BirthDate == default)
        {
            notices.Add("生年月日が未登録のため、出生図を用意できません。");
        }
        else
        {
            var birth = customer.BirthDate;
            var time = customer.BirthTime;
            var request = new ReadingRequest(customer.DisplayName, birth.Year, birth.Month, birth.Day, time?.Hour, time?.Minute, time is not null,
                Gender.Unknown, customer.Latitude, customer.Longitude, customer.TimeZoneId, ruleSetId,
                string.IsNullOrWhiteSpace(appointment.Theme) ? "総合鑑定" : appointment.Theme, customer.LocationName);
            var chart = executeReading.ComputeFullChart(request,
                forecast: new ForecastRequest(targetDate, targetDate.AddMonths(1)), progression: new ProgressionRequest(targetDate));
            var snapshot = WesternAstroCockpitSnapshotBuilder.Build(chart, targetDate);
            (chartLine, transitLine, progressedMoonLine) = (snapshot.PointsLine, snapshot.TransitLine, snapshot.ProgressedMoonLine);
            notices.AddRange(chart.Warnings);
            if (previousSession is not null)
            {
                changes = WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, DateOnly.FromDateTime(previousSession.CreatedAt.LocalDateTime), targetDate)
                    .TakeLast(MaxChanges)
                    .Select(e => $"{e.Date:yyyy/MM/dd}　{e.Category}：{e.Title}")
                    .ToList();
            }
        }

        var previousLine = previousSession is null
            ? "前回の鑑定記録はありません。"
            : $"前回 {previousSession.CreatedAt.LocalDateTime:yyyy/MM/dd}「{previousSession.Theme}」（流派 {previousSession.RuleSetId}）";
        var noteLine = note is null
            ? "鑑定メモはありません。"
            : $"{note.SavedAt.LocalDateTime:yyyy/MM/dd}（{note.Theme}）{note.Text}";
        return new PrepSheetEntry(appointment.ScheduledAt, appointment.CustomerName, appointment.Theme, appointment.Memo,
            chartLine, transitLine, progressedMoonLine, previousLine, changes, noteLine, notices);
    }
}
