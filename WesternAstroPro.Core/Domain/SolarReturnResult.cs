using System;
using System.Collections.Generic;

namespace WesternAstroPro.Core.Domain;

/// <summary>Solar Return chart — annual horoscope anchored at sun's return to natal longitude.</summary>
public sealed record SolarReturnResult(
    int Year,
    DateTimeOffset ReturnUtc,
    DateTimeOffset ReturnLocal,
    string LocationName,
    IReadOnlyList<AstroPoint> Points,
    IReadOnlyList<HouseCusp> Houses,
    IReadOnlyList<Aspect> Aspects,
    HouseSystem HouseSystemUsed);
