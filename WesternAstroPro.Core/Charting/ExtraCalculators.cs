/*
 * Four independent static calculators work on chart data. The calendar builder asks the ephemeris
 * for every planet at noon UTC on the 15th of each month. The shape calculator sorts the planets'
 * longitudes, measures the empty arcs between them and counts planets by house to find hemisphere
 * emphasis. The composite calculator pairs two people's points by key, takes longitude midpoints
 * and runs aspect detection on the result. The dignity calculator scores the seven classical
 * planets against fixed sign tables. None of them keeps shared state, and every lookup matches
 * AstroPoint by its string Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WesternAstroPro.Core.Astronomy;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using static WesternAstroPro.Core.Domain.WesternAstroGlossary;

namespace WesternAstroPro.Core.Charting;

public sealed record AstroCalendarPlanetRow(Planet Planet, ZodiacSign Sign, double DegreeInSign, bool Retrograde);
public sealed record AstroCalendarMonthRow(int Month, IReadOnlyList<AstroCalendarPlanetRow> Planets);

public static class AstroCalendarBuilder
{
    /// <summary>
    /// Holds every Planet enum value, so each month row lists all of them in declaration order.
    /// </summary>
    private static readonly Planet[] AllPlanets = Enum.GetValues<Planet>();

    public static IReadOnlyList<AstroCalendarMonthRow> BuildYear(AstronomyEngineEphemeris ephemeris, int year)
    {
        var rows = new List<AstroCalendarMonthRow>(12);
        for (int month = 1; month <= 12; month++)
        {
            // Every month has at least 28 days, so this always gives the 15th; the Min only keeps
            // the day valid.
            int day = Math.Min(15, DateTime.DaysInMonth(year, month)); // 月の中旬
            // A fixed noon UTC instant makes each month's sample independent of the caller's time
            // zone.
            double jd = JulianDay.FromUtc(new DateTimeOffset(year, month, day, 12, 0, 0, TimeSpan.Zero));
            var planets = AllPlanets.Select(planet =>
            {
                var p = ephemeris.CalculateBody(jd, planet);
                return new AstroCalendarPlanetRow(planet, p.Sign, p.DegreeInSign, p.Retrograde);
            }).ToList();
            rows.Add(new AstroCalendarMonthRow(month, planets));
        }

        return rows;
    }
}

public static class ChartShapeCalculator
{
    private static readonly string[] TenPlanets = ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto"];

    public static ChartShape Calculate(IReadOnlyList<AstroPoint> points)
    {
        // Takes the first point found for each name in TenPlanets order and drops missing names,
        // so fewer than ten longitudes can reach the classifier.
        var planets = TenPlanets.Select(k => points.FirstOrDefault(p => p.Key == k)).Where(p => p != null).Select(p => p!).ToList();
        var (shapeCode, shapeJa) = ClassifyShape(planets.Select(p => p.Longitude).ToList());
        var (above, below, east, west, note) = Hemispheres(planets);
        return new ChartShape(shapeCode, shapeJa, above, below, east, west, note);
    }

    private static (string ShapeCode, string ShapeJa) ClassifyShape(List<double> longitudes)
    {
        // Below three planets the gap analysis has no meaning, so a fixed "undetermined" result is
        // returned.
        if (longitudes.Count < 3) return ("判定不可", "天体数が不足しています。");
        var sorted = longitudes.Select(AngleMath.Normalize360).OrderBy(x => x).ToList();
        var gaps = new List<double>();
        for (int i = 0; i < sorted.Count; i++)
        {
            // Each gap runs from a longitude to the next one and wraps from the last back to the
            // first; Normalize360 turns that negative difference into a positive arc. Example:
            // sorted 10, 100 and 350 give gaps of 90, 250 and 20, which sum to 360.
            double gap = AngleMath.Normalize360(sorted[(i + 1) % sorted.Count] - sorted[i]);
            gaps.Add(gap);
        }

        var desc = gaps.OrderByDescending(g => g).ToList();
        double maxGap = desc[0];
        double secondGap = desc.Count > 1 ? desc[1] : 0;
        // The occupied arc is the circle minus its largest empty gap; in the example above it is
        // 360 - 250 = 110.
        double span = 360 - maxGap; // 占有弧

        // Checks run in order, and the first match wins. A bundle span of 120 or less implies a
        // maxGap of at least 240, so it must be tested before bowl and bucket. The example span of
        // 110 lands here.
        if (span <= 120) return ("バンドル（集中型）", "全天体が約120°以内に密集。関心が一点に集中しやすい配置（目安）。");
        // A lone planet (the handle) opposite the group splits the empty half into two gaps under
        // 180; together they still leave the other planets within one half.
        bool handle = gaps.Zip(gaps.Skip(1).Append(gaps[0])).Any(g => g.First >= 60 && g.Second >= 60 && g.First + g.Second >= 180);
        if (maxGap >= 180 || handle)
        {
            // Both of the two largest empty arcs are wide (at least 180 and 120), so at most 60
            // degrees remain for the other gaps; or the handle splits the empty half.
            if (secondGap >= 120 || maxGap < 180) return ("バケット（取手型）", "天体群が半球に集まり、対岸に1点（取手）が出る。取手の天体が突破口になりやすい（目安）。");
            return ("ボウル（半球集中型）", "全天体が約180°内の半球に。経験の偏りと充実感が出やすい（目安）。");
        }
        // From here on the largest gap is below 180; between 110 and 180 the chart counts as
        // locomotive.
        if (maxGap >= 110) return ("ロコモティブ（牽引型）", "約3分の2を占め1区画が空く。空白の方向を埋めようと推進する配置（目安）。");
        // Two separate gaps of at least 60 with none of 110 or more split the planets into two
        // facing groups.
        if (maxGap >= 60 && secondGap >= 60) return ("シーソー（対立型）", "二つの天体群が向かい合う。対立軸のバランス取りがテーマ（目安）。");
        if (maxGap < 50) return ("スプラッシュ（散布型）", "天体が広く散らばる。多方面に関心が向きやすい配置（目安）。");
        // What is left has a largest gap from 50 up to 110 and a second gap below 60.
        return ("スプレイ（不規則型）", "数か所にまとまりつつ不規則。個性的な力点の置き方（目安）。");
    }

    private static (int Above, int Below, int East, int West, string Note) Hemispheres(List<AstroPoint> planets)
    {
        int above = 0, below = 0, east = 0, west = 0;
        foreach (var p in planets)
        {
            // Points without a house are skipped, so these counts can total fewer than the planets
            // passed in.
            if (p.House is int h)
            {
                // Houses 7 to 12 count as above the horizon; any other integer, including
                // out-of-range values, counts as below.
                if (h >= 7 && h <= 12) above++; else below++;
                // Houses 10 to 12 and 1 to 3 count as east, and every other integer counts as
                // west.
                if ((h >= 1 && h <= 3) || (h >= 10 && h <= 12)) east++; else west++;
            }
        }
        // Equal counts give the balanced wording; the two notes are joined with a full-width
        // slash.
        string ns = above > below ? "上（社会・公的）に偏り" : below > above ? "下（個人・私的）に偏り" : "上下は均衡";
        string ew = east > west ? "東（主体性）に偏り" : west > east ? "西（関係性）に偏り" : "東西は均衡";
        return (above, below, east, west, ns + "／" + ew);
    }
}

public static class CompositeCalculator
{
    private static readonly string[] Bodies = ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto"];
    private static readonly string[] Angles = ["Asc", "MC"];

    // 中間法コンポジット：各天体の経度の中点で合成する
    public static CompositeResult Calculate(string personA, string personB, IReadOnlyList<AstroPoint> pointsA, IReadOnlyList<AstroPoint> pointsB, ChartSettings settings)
    {
        var pts = new List<AstroPoint>();
        foreach (string key in Bodies)
        {
            var a = pointsA.FirstOrDefault(p => p.Key == key);
            var b = pointsB.FirstOrDefault(p => p.Key == key);
            // A body enters the composite only when both charts contain it.
            if (a == null || b == null) continue;
            double mid = Midpoint(a.Longitude, b.Longitude);
            pts.Add(MakePoint(key, mid));
        }

        foreach (string key in Angles)
        {
            var a = pointsA.FirstOrDefault(p => p.Key == key);
            var b = pointsB.FirstOrDefault(p => p.Key == key);
            if (a == null || b == null) continue;
            pts.Add(MakePoint(key, Midpoint(a.Longitude, b.Longitude)));
        }

        // Asc and MC are left out of aspect detection, so aspects are found only between the
        // planet midpoints.
        var aspects = AspectDetector.Detect(pts.Where(p => Array.IndexOf(Angles, p.Key) < 0).ToList(), settings);
        return new CompositeResult(personA, personB, pts, aspects);
    }

    public static double Midpoint(double a, double b) => AngleMath.Midpoint(a, b);

    /// <summary>
    /// House and the last two fields stay null, so composite points are skipped by the hemisphere
    /// counts in ChartShapeCalculator.
    /// </summary>
    private static AstroPoint MakePoint(string key, double lon) => new(key, lon, AngleMath.SignOf(lon), AngleMath.DegreeInSign(lon), null, null, null);
}

public static class DignityCalculator
{
    /// <summary>
    /// Used only by IsClassical; Calculate decides classical status through the Domicile keys
    /// instead.
    /// </summary>
    private static readonly string[] ClassicalSeven = ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn"];

    /// <summary>
    /// Domicile and Detriment must have the same keys, because Calculate indexes Detriment directly
    /// once a key is found in Domicile.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ZodiacSign[]> Domicile = new Dictionary<string, ZodiacSign[]>
    {
        ["Sun"] = [ZodiacSign.Leo],
        ["Moon"] = [ZodiacSign.Cancer],
        ["Mercury"] = [ZodiacSign.Gemini, ZodiacSign.Virgo],
        ["Venus"] = [ZodiacSign.Taurus, ZodiacSign.Libra],
        ["Mars"] = [ZodiacSign.Aries, ZodiacSign.Scorpio],
        ["Jupiter"] = [ZodiacSign.Sagittarius, ZodiacSign.Pisces],
        ["Saturn"] = [ZodiacSign.Capricorn, ZodiacSign.Aquarius],
    };

    private static readonly IReadOnlyDictionary<string, ZodiacSign> Exaltation = new Dictionary<string, ZodiacSign>
    {
        ["Sun"] = ZodiacSign.Aries,
        ["Moon"] = ZodiacSign.Taurus,
        ["Mercury"] = ZodiacSign.Virgo,
        ["Venus"] = ZodiacSign.Pisces,
        ["Mars"] = ZodiacSign.Capricorn,
        ["Jupiter"] = ZodiacSign.Cancer,
        ["Saturn"] = ZodiacSign.Libra,
    };

    private static readonly IReadOnlyDictionary<string, ZodiacSign[]> Detriment = new Dictionary<string, ZodiacSign[]>
    {
        ["Sun"] = [ZodiacSign.Aquarius],
        ["Moon"] = [ZodiacSign.Capricorn],
        ["Mercury"] = [ZodiacSign.Sagittarius, ZodiacSign.Pisces],
        ["Venus"] = [ZodiacSign.Aries, ZodiacSign.Scorpio],
        ["Mars"] = [ZodiacSign.Taurus, ZodiacSign.Libra],
        ["Jupiter"] = [ZodiacSign.Gemini, ZodiacSign.Virgo],
        ["Saturn"] = [ZodiacSign.Cancer, ZodiacSign.Leo],
    };

    private static readonly IReadOnlyDictionary<string, ZodiacSign> Fall = new Dictionary<string, ZodiacSign>
    {
        ["Sun"] = ZodiacSign.Libra,
        ["Moon"] = ZodiacSign.Scorpio,
        ["Mercury"] = ZodiacSign.Pisces,
        ["Venus"] = ZodiacSign.Virgo,
        ["Mars"] = ZodiacSign.Cancer,
        ["Jupiter"] = ZodiacSign.Capricorn,
        ["Saturn"] = ZodiacSign.Aries,
    };

    public static IReadOnlyList<Dignity> Calculate(IReadOnlyList<AstroPoint> planets)
    {
        var outList = new List<Dignity>();
        foreach (var p in planets)
        {
            var sign = p.Sign;
            var element = WesternAstroGlossary.ElementOf(sign);
            // Any key missing from Domicile, such as the outer planets, gets a zero-score
            // placeholder row instead of a lookup.
            if (!Domicile.ContainsKey(p.Key))
            {
                // 古典的品位の表にない天体は参考扱い
                outList.Add(new Dignity(p.Key, sign, "modern reference", "-", "-", "-", element, 0, "modern reference"));
                continue;
            }

            int score = 0;
            var notes = new List<string>();
            // The four tests are independent and add up: +5 domicile, +4 exaltation, -5 detriment,
            // -4 fall. Example: Sun in Leo scores 5 with "domicile", and Saturn in Aries scores -4
            // with "fall".
            if (Domicile[p.Key].Contains(sign)) { score += 5; notes.Add("domicile"); }
            if (Exaltation.TryGetValue(p.Key, out var ex) && ex == sign) { score += 4; notes.Add("exaltation"); }
            if (Detriment[p.Key].Contains(sign)) { score -= 5; notes.Add("detriment"); }
            if (Fall.TryGetValue(p.Key, out var f) && f == sign) { score -= 4; notes.Add("fall"); }
            if (notes.Count == 0) notes.Add("neutral");

            // Besides the score, each row lists the planet's full rulership tables as Japanese
            // sign names, joined by "/".
            outList.Add(new Dignity(
                p.Key,
                sign,
                string.Join("/", Domicile[p.Key].Select(SignJa)),
                Exaltation.TryGetValue(p.Key, out var e) ? SignJa(e) : "-",
                string.Join("/", Detriment[p.Key].Select(SignJa)),
                Fall.TryGetValue(p.Key, out var fa) ? SignJa(fa) : "-",
                element,
                score,
                string.Join(", ", notes)));
        }

        return outList;
    }

    // 古典的な7天体かどうか
    public static bool IsClassical(string key) => ClassicalSeven.Contains(key);
}
