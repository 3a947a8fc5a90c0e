using System;
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

/// <summary>One transit-to-natal hit within the forecast window.</summary>
public sealed record ForecastEntry(
    DateOnly Date,
    string TransitPoint,
    string NatalPoint,
    AspectType Aspect,
    double Orb,
    string Theme,
    double Intensity);

/// <summary>Aggregate intensity score for a calendar month.</summary>
public sealed record MonthlyIntensity(int Year, int Month, double Intensity);

/// <summary>
/// Result of a forecast request: individual events plus a compact monthly
/// roll-up, and an optional transit calendar.
/// </summary>
public sealed record ForecastResult(
    DateOnly Start,
    DateOnly End,
    IReadOnlyList<ForecastEntry> Entries,
    IReadOnlyList<MonthlyIntensity> MonthlySeries,
    TransitCalendar? Calendar = null);
