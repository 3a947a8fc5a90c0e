using System;
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

/// <summary>
/// Represents a single transit-to-natal (or transit-to-transit) aspect event with a time window.
/// </summary>
/// <param name="TransitPoint">The transiting planet or point (e.g., "Jupiter", "Venus").</param>
/// <param name="NatalPoint">The natal chart point being aspected (e.g., "Sun", "Mars").</param>
/// <param name="Aspect">The type of aspect (e.g., Conjunction, Square, Trine).</param>
/// <param name="EnterDate">Date when the transit first enters orb range.</param>
/// <param name="ExactDate">Date of the exact aspect.</param>
/// <param name="LeaveDate">Date when the transit exits orb range.</param>
/// <param name="MinOrb">Minimum orb in degrees at the exact time.</param>
/// <param name="Retrograde">True if the transiting planet is retrograde during this aspect.</param>
/// <param name="Theme">A human-readable interpretation of this transit event.</param>
public sealed record TransitEvent(
    string TransitPoint,
    string NatalPoint,
    AspectType Aspect,
    DateOnly EnterDate,
    DateOnly ExactDate,
    DateOnly LeaveDate,
    double MinOrb,
    bool Retrograde,
    string Theme);

/// <summary>
/// Represents a collection of transit events over a date range.
/// </summary>
/// <param name="Start">The start date of the calendar period.</param>
/// <param name="End">The end date of the calendar period.</param>
/// <param name="Events">All transit events within this date range.</param>
public sealed record TransitCalendar(
    DateOnly Start,
    DateOnly End,
    IReadOnlyList<TransitEvent> Events);

/// <summary>
/// Result of a moon phase query for a specific instant.
/// </summary>
/// <param name="Phase">The phase name: "New Moon", "Waxing Crescent", "First Quarter", "Waxing Gibbous", "Full Moon", "Waning Gibbous", "Last Quarter", "Waning Crescent".</param>
/// <param name="Elongation">Moon-Sun elongation in degrees (0-360).</param>
/// <param name="Illumination">Illumination fraction (0.0 to 1.0).</param>
public sealed record MoonPhaseInfo(
    string Phase,
    double Elongation,
    double Illumination);

/// <summary>
/// Result of a lunar return calculation.
/// </summary>
/// <param name="Year">The year being examined.</param>
/// <param name="Month">The month being examined.</param>
/// <param name="ReturnUtc">The exact time the Moon returns to its natal position (UTC).</param>
/// <param name="ReturnLocal">The exact time converted to the requested location.</param>
/// <param name="LocationName">The location where the return occurs.</param>
/// <param name="Points">All planetary points in the lunar return chart.</param>
/// <param name="Houses">House cusps for the lunar return.</param>
/// <param name="Aspects">Aspects within the lunar return chart.</param>
/// <param name="HouseSystemUsed">The house system used for the calculation.</param>
public sealed record LunarReturnResult(
    int Year,
    int Month,
    DateTimeOffset ReturnUtc,
    DateTimeOffset ReturnLocal,
    string LocationName,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<HouseCusp> Houses,
    IReadOnlyList<Aspect> Aspects,
    HouseSystem HouseSystemUsed);
