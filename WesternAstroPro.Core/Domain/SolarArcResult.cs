using System;
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

/// <summary>
/// Solar Arc direction result: the arc applied, the directed points and their aspects to the natal chart.
/// </summary>
public sealed record SolarArcResult(
    DateOnly TargetDate,
    double ArcDegrees,
    IReadOnlyList<AstroPoint> DirectedPoints,
    IReadOnlyList<Aspect> DirectedToNatalAspects);
