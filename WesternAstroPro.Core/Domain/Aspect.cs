/*
 * Describes one aspect between two named points, with its orb and strength.
 */
namespace WesternAstroPro.Core.Domain;

public sealed record Aspect(
    string PointA,
    string PointB,
    AspectType Type,
    double ExactAngle,
    double ActualAngle,
    double Orb,
    double MaxOrb,
    double Strength,
    bool IsMajor);
