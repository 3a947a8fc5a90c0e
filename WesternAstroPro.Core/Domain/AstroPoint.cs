/*
 * Holds one chart point's position; Retrograde and DegreeText are worked out from it on each read,
 * and a null speed counts as not retrograde.
 */
namespace WesternAstroPro.Core.Domain;

public sealed record AstroPoint(
    string Key,
    double Longitude,
    ZodiacSign Sign,
    double DegreeInSign,
    double? Latitude = null,
    double? SpeedLongitude = null,
    int? House = null)
{
    public bool Retrograde => SpeedLongitude is < 0;

    public string DegreeText
    {
        get
        {
            int d = (int)Math.Floor(DegreeInSign);
            int m = (int)Math.Round((DegreeInSign - d) * 60);
            // Rounding can reach 60 minutes (for example, 12.9999 gives 12 and 60), so the minutes
            // carry over to 13°00′.
            if (m == 60)
            {
                d += 1;
                m = 0;
            }
            return $"{d}°{m:00}′";
        }
    }
}
