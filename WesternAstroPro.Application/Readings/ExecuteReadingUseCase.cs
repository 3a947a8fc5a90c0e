/*
 * Runs a reading: the request's rule set (the standard one when none is given) is looked up in
 * the catalog, and its profile becomes the chart settings, id and name of the calculation. The
 * chart alone, the chart with any of the engine's optional sections, or the chart with its reading
 * text can be asked for. ExecuteWithCycles adds the fortune cycles as of today: a twelve-month
 * forecast with its transit calendar, the secondary progression and the solar arc.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Application.Readings;

/// <summary>鑑定結果（出生図と鑑定文）。</summary>
public sealed record ReadingResult(NatalChart Chart, string ReadingText);

/// <summary>流派を適用して出生図を計算し、鑑定文を作る。</summary>
public sealed class ExecuteReadingUseCase(
    IWesternAstroCalculationEngine engine,
    IRuleSetCatalog ruleSets,
    IProfessionalReadingTextGenerator textGenerator)
{
    public const string StandardRuleSetId = "WESTERN_STANDARD";

    public NatalChart ComputeChart(ReadingRequest request) => ComputeFullChart(request);

    public NatalChart ComputeFullChart(
        ReadingRequest request,
        BirthData? partnerB = null,
        ForecastRequest? forecast = null,
        ProgressionRequest? progression = null,
        SolarArcRequest? solarArc = null,
        SolarReturnRequest? solarReturn = null,
        LunarReturnRequest? lunarReturn = null,
        int? harmonicNumber = null,
        RelocationRequest? relocation = null)
    {
        var profile = ruleSets.GetRequired(string.IsNullOrWhiteSpace(request.RuleSetId) ? StandardRuleSetId : request.RuleSetId).Profile;
        var settings = new ChartSettings(profile.Zodiac, profile.AyanamsaRuleSetId, profile.HouseSystem, profile.AspectProfile,
            IncludeMinorAspects: profile.IncludeMinorAspects);
        return engine.Calculate(new ChartCalculationRequest(request.ToBirthData(), settings, profile.RuleSetId, profile.DisplayName,
            partnerB, forecast, progression, solarArc, solarReturn, lunarReturn, harmonicNumber, relocation));
    }

    public ReadingResult Execute(ReadingRequest request) => WithText(ComputeChart(request), request);

    public ReadingResult ExecuteWithCycles(ReadingRequest request)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        return WithText(ComputeFullChart(request, forecast: new ForecastRequest(today, today.AddMonths(12)),
            progression: new ProgressionRequest(today), solarArc: new SolarArcRequest(today)), request);
    }

    private ReadingResult WithText(NatalChart chart, ReadingRequest request) => new(chart, textGenerator.Generate(chart, request.Theme));
}
