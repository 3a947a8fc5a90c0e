/*
 * Holds a named place's coordinates, prefecture and time-zone ID, defaulting to Asia/Tokyo, and
 * formats latitude and longitude with up to four decimals and a dot separator.
 */
using System.Globalization;

namespace WesternAstroPro.Core.Domain
{
    /// <summary>出生地 (緯度・経度・タイムゾーン)</summary>
    public sealed record GeoPlace(
        string Name,
        double Latitude,
        double Longitude,
        string Prefecture = "",
        string TimeZoneId = "Asia/Tokyo")
    {
        public string LatitudeText => Latitude.ToString("0.####", CultureInfo.InvariantCulture);
        public string LongitudeText => Longitude.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
