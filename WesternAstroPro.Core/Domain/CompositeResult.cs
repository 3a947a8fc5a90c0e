/*
 * Immutable record that holds one combined chart for two people, with its points and aspects.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;
public sealed record CompositeResult(
    string PersonA, string PersonB,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<Aspect> Aspects);
