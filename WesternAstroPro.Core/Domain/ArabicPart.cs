namespace WesternAstroPro.Core.Domain;

/// <summary>A single Arabic Part with its computed longitude.</summary>
public sealed record ArabicPart(
    string Key,
    string NameJa,
    double Longitude,
    ZodiacSign Sign,
    double DegreeInSign,
    string Formula);
