/*
 * Immutable container that groups three derived lists for one chart: calculated parts, key
 * midpoints and midpoint pictures.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;
public sealed record SensitivePoints(
    IReadOnlyList<ArabicPart> ArabicParts,
    IReadOnlyList<MidpointEntry> KeyMidpoints,
    IReadOnlyList<MidpointPicture> MidpointPictures);
