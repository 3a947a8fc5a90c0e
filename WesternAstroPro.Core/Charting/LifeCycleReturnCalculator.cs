/*
 * Finds the ages at which each natal planet's transiting longitude returns to its birth position,
 * or opposes it, up to a maximum age. Each cycle gets a first date from the mean period, and
 * SolarReturnSolver refines it against a longitude function. Every hit goes into one shared list.
 * Uranus is passed twice, with offsets 180 and 0, and all events come back sorted by age.
 */
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;

namespace WesternAstroPro.Core.Charting;

/// <summary>
/// ライフサイクル上の周期回帰イベントを算出する
/// ・木星 ≈12 年／土星 ≈29 年のリターン・天王星は衝＋回帰
/// ・月のノードの ≈18.6 年の回帰も併記
/// </summary>
public static class LifeCycleReturnCalculator
{
    /// <summary>
    /// Mean periods only seed the solver's first guess; the exact date comes from the refined
    /// longitude.
    /// </summary>
    private const double JupiterPeriodYears = 11.862;
    private const double SaturnPeriodYears = 29.457;
    private const double UranusPeriodYears = 84.011;
    /// <summary>月のノードは平均ノード（mean NN）で ≈18.6 年周期とする。</summary>
    private const double NodePeriodYears = 18.613;

    public sealed record CycleEvent(
        string PointKey,
        string TechniqueLabel,
        int OccurrenceNumber,
        double AgeYears,
        DateOnly Date);

    public static IReadOnlyList<CycleEvent> Compute(
        double birthJdUt,
        IReadOnlyList<AstroPoint> natalPoints,
        int maxAgeYears = 100)
    {
        var ephemeris = new AstronomyEngineEphemeris();
        var events = new List<CycleEvent>();

        void Add(string pointKey, string label, double periodYears, double offsetDeg, double natalLongitude, Func<double, double> longitudeAt)
        {
            double off = AngleMath.Normalize360(offsetDeg);
            // 0°（リターン）は k=1 から数え、出生時刻そのものを除く
            bool isReturn = off < 1e-6;
            double target = AngleMath.Normalize360(natalLongitude + off);

            // A return starts at k=1 so the birth moment itself is not counted, while an offset
            // cycle starts at k=0, e.g. the Uranus opposition is first guessed at 84.011 × 180 /
            // 360 ≈ 42.0 years.
            int firstK = isReturn ? 1 : 0;
            for (int k = firstK; ; k++)
            {
                double deltaDeg = isReturn ? 360.0 * k : off + 360.0 * k;
                double guessAgeYears = periodYears * deltaDeg / 360.0;
                // Guesses may run one period past the age limit because an exact hit can fall
                // earlier than its mean estimate; the age check below is the real cut-off.
                if (guessAgeYears > maxAgeYears + periodYears) break;

                // Converts years to days, e.g. the first Jupiter return is guessed 11.862 ×
                // 365.2425 ≈ 4332.5 days after birth.
                double guess = birthJdUt + guessAgeYears * 365.2425;
                double exactJd = SolarReturnSolver.FindReturnJd(longitudeAt, target, guess);
                double ageYears = (exactJd - birthJdUt) / 365.2425;
                if (ageYears < 0.5) continue;                 // 出生時刻に近い偽陽性
                if (ageYears > maxAgeYears) break;

                // Both styles number from 1, so the first return (k=1) and the first opposition
                // (k=0) are each occurrence 1.
                int occurrence = k - firstK + 1;
                events.Add(new CycleEvent(
                    PointKey: pointKey,
                    TechniqueLabel: label,
                    OccurrenceNumber: occurrence,
                    AgeYears: Math.Round(ageYears, 1),
                    Date: DateOnly.FromDateTime(JulianDay.ToUtc(exactJd).UtcDateTime)));
            }
        }

        void AddPlanet(Planet planet, string label, double periodYears, double offsetDeg)
        {
            var natal = natalPoints.FirstOrDefault(p => p.Key == planet.ToString());
            if (natal is null) return;
            Add(planet.ToString(), label, periodYears, offsetDeg, natal.Longitude,
                jd => ephemeris.CalculateBody(jd, planet).Longitude);
        }

        AddPlanet(Planet.Jupiter, "木星リターン", JupiterPeriodYears, 0);
        AddPlanet(Planet.Saturn, "土星リターン", SaturnPeriodYears, 0);
        AddPlanet(Planet.Uranus, "天王星オポジション", UranusPeriodYears, 180);
        AddPlanet(Planet.Uranus, "天王星リターン", UranusPeriodYears, 0);

        var northNode = natalPoints.FirstOrDefault(p => p.Key == "NorthNode");
        if (northNode is not null)
        {
            Add("NorthNode", "ドラゴンヘッド回帰", NodePeriodYears, 0, northNode.Longitude,
                AdditionalPointsMath.MeanNorthNode);
        }

        // Events from all points are merged and ordered by their rounded age.
        return events.OrderBy(e => e.AgeYears).ToList();
    }
}
