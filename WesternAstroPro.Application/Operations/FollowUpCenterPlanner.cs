/*
 * Builds the follow-up centre's request from the stored customers, as --export-followup asks for
 * it. Customers without a birth date are named as skipped (PremiumBatchPlanner's rule); every other
 * customer is charted through the reading use case, the Core follow-up detector lists the turning
 * points of the next one to three months, and each customer with at least one gets a letter whose
 * current state is the cockpit's transit and progressed-Moon lines as of today.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;

namespace WesternAstroPro.Application.Operations;

/// <summary>フォローセンター：保存済み顧客の転機を検出し、顧客別のお便りにまとめる。</summary>
public static class FollowUpCenterPlanner
{
    /// <summary>
    /// requestFor gives a target's reading request (its birth data at the practice's place and rule
    /// set). Months is clamped to the detector's 1–3, so the request's period is the one searched.
    /// </summary>
    public static FollowUpCenterPdfRequest BuildRequest(
        ExecuteReadingUseCase executeReading,
        IWesternAstroCalculationEngine engine,
        IReadOnlyList<CustomerDto> customers,
        Func<PremiumBatchTarget, ReadingRequest> requestFor,
        DateOnly today,
        int months,
        string outputDirectory,
        PractitionerProfile profile)
    {
        months = Math.Clamp(months, 1, 3);
        var toDate = today.AddMonths(months);
        var selection = PremiumBatchPlanner.SelectTargets(customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)));
        var ephemeris = new AstronomyEngineEphemeris();
        var letters = new List<FollowUpLetterInput>();
        foreach (var target in selection.Targets)
        {
            var request = requestFor(target);
            var chart = executeReading.ComputeFullChart(request,
                forecast: new ForecastRequest(today, toDate), progression: new ProgressionRequest(today));
            var events = WesternAstroFollowUpDetector.Detect(ephemeris, engine, chart.RulesetId, chart.RulesetName, chart.Settings,
                target.CustomerId, target.DisplayName, target.BirthDate, target.BirthTime,
                request.Latitude, request.Longitude, request.TimeZoneId, request.LocationName ?? "", today, months);
            // A customer with nothing to announce gets no letter.
            if (events.Count == 0)
            {
                continue;
            }

            var snapshot = WesternAstroCockpitSnapshotBuilder.Build(chart, today);
            letters.Add(new FollowUpLetterInput(
                target.DisplayName,
                $"{target.DisplayName} 様\nその後お変わりなくお過ごしでしょうか。先日はご相談いただき、ありがとうございました。" +
                $"これから{months}か月のあいだに訪れる星の変わり目をお知らせいたします。",
                snapshot.TransitLine + "\n" + snapshot.ProgressedMoonLine,
                events,
                "変わり目の時期に、またお話をうかがえましたら幸いです。どうぞお健やかにお過ごしください。"));
        }

        return new FollowUpCenterPdfRequest(today, toDate, months, customers.Count, letters, selection.SkippedNames,
            profile.Disclaimer, outputDirectory, profile);
    }
}
