/*
 * Holds planetary midpoints and the midpoint pictures formed when a planet lies within orb of one.
 */
namespace WesternAstroPro.Core.Domain;

/// <summary>
/// Midpoint of points A and B, given as a longitude and as a sign plus degree.
/// </summary>
public sealed record MidpointEntry(
    string A,
    string B,
    double Longitude,
    ZodiacSign Sign,
    double DegreeInSign);

/// <summary>A midpoint that is "midpoint-activated" by another planet (within the orb).</summary>
public sealed record MidpointPicture(
    string Planet,
    string A,
    string B,
    double Orb);
