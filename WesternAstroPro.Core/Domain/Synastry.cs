/*
 * Immutable records for a two-person comparison: the aspects between one person's points and the
 * other's, integer scores with a caution text, and each person's points placed in the other's
 * houses.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

public sealed record SynastryAspect(string PointA, string PointB, AspectType Aspect, double Orb, string Category, double Strength, string Note);
public sealed record SynastrySummary(int OverallScore, int Communication, int Emotional, int Action, string Caution);
/// <summary>
/// Only person B's points are held here; the last two lists give the house overlays in each
/// direction.
/// </summary>
public sealed record SynastryResult(
    string PersonA,
    string PersonB,
    IReadOnlyList<AstroPoint> PointsB,
    IReadOnlyList<SynastryAspect> Aspects,
    SynastrySummary Summary,
    IReadOnlyList<AstroPoint> PointsBInHousesOfA,
    IReadOnlyList<AstroPoint> PointsAInHousesOfB);
