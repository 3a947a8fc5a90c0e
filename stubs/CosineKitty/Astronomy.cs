/*
 * Stand-in for the Astronomy Engine library (CosineKitty.AstronomyEngine), which no registry here
 * serves. It holds only the members that WesternAstroPro's AstronomyEngineEphemeris calls, written
 * from published formulas: mean orbital elements of date with the main periodic perturbations of
 * Jupiter, Saturn and Uranus for the Sun and planets, JPL's approximate Keplerian elements with
 * their rates for Pluto, the largest terms of the lunar series in Meeus' Astronomical Algorithms
 * (ch. 47) for the Moon, the main nutation terms, light time with aberration, and Meeus' sidereal
 * time. Unlike the real library, every position is geocentric in the true ecliptic and equinox OF
 * DATE (not J2000), good to a few arc-minutes between about 1800 and 2100.
 */
namespace CosineKitty;

public enum Body { Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Uranus, Neptune, Pluto }

public enum Aberration { Corrected }

/// <summary>An instant, given as UT days from J2000.0 (JD 2451545.0).</summary>
public sealed class AstroTime
{
    public AstroTime(double ut)
    {
        Ut = ut;
        // Delta T from the long-term parabola 32u² - 20 seconds, u in centuries from 1820.
        double u = (ut / 365.25 + 2000.0 - 1820.0) / 100.0;
        Tt = ut + (32.0 * u * u - 20.0) / 86400.0;
    }

    internal double Ut { get; }
    internal double Tt { get; }

    public AstroTime AddDays(double days) => new(Ut + days);
}

/// <summary>A geocentric vector in AU on the true equator and equinox of its time.</summary>
public sealed class AstroVector
{
    internal AstroVector(double x, double y, double z, AstroTime t) { X = x; Y = y; Z = z; T = t; }
    internal double X { get; }
    internal double Y { get; }
    internal double Z { get; }
    internal AstroTime T { get; }
}

public readonly struct Spherical
{
    internal Spherical(double lat, double lon) { this.lat = lat; this.lon = lon; }
    public readonly double lat;
    public readonly double lon;
}

public readonly struct Ecliptic
{
    internal Ecliptic(double elon, double elat) { this.elon = elon; this.elat = elat; }
    public readonly double elon;
    public readonly double elat;
}

public static class Astronomy
{
    private const double Rad = Math.PI / 180.0;
    private const double LightDaysPerAu = 0.0057755183;

    /// <summary>
    /// Mean elements of date (node, inclination, argument of perihelion, semi-major axis,
    /// eccentricity, mean anomaly), each as value at 2000 Jan 0.0 TT and rate per day, indexed by
    /// Body. The Sun's row is the Sun's apparent geocentric orbit; Moon and Pluto use other methods.
    /// </summary>
    private static readonly double[]?[] Elements =
    [
        [0, 0, 0, 0, 282.9404, 4.70935E-5, 1.0, 0, 0.016709, -1.151E-9, 356.0470, 0.9856002585],
        null,
        [48.3313, 3.24587E-5, 7.0047, 5.00E-8, 29.1241, 1.01444E-5, 0.387098, 0, 0.205635, 5.59E-10, 168.6562, 4.0923344368],
        [76.6799, 2.46590E-5, 3.3946, 2.75E-8, 54.8910, 1.38374E-5, 0.723330, 0, 0.006773, -1.302E-9, 48.0052, 1.6021302244],
        [49.5574, 2.11081E-5, 1.8497, -1.78E-8, 286.5016, 2.92961E-5, 1.523688, 0, 0.093405, 2.516E-9, 18.6021, 0.5240207766],
        [100.4542, 2.76854E-5, 1.3030, -1.557E-7, 273.8777, 1.64505E-5, 5.20256, 0, 0.048498, 4.469E-9, 19.8950, 0.0830853001],
        [113.6634, 2.38980E-5, 2.4886, -1.081E-7, 339.3939, 2.97661E-5, 9.55475, 0, 0.055546, -9.499E-9, 316.9670, 0.0334442282],
        [74.0005, 1.3978E-5, 0.7733, 1.9E-8, 96.6612, 3.0565E-5, 19.18171, -1.55E-8, 0.047318, 7.45E-9, 142.5905, 0.011725806],
        [131.7806, 3.0173E-5, 1.7700, -2.55E-7, 272.8461, -6.027E-6, 30.05826, 3.313E-8, 0.008606, 2.15E-9, 260.2471, 0.005995147],
        null,
    ];

    /// <summary>Greenwich apparent sidereal time in hours.</summary>
    public static double SiderealTime(AstroTime time)
    {
        double d = time.Ut, t = d / 36525.0;
        double gmst = 280.46061837 + 360.98564736629 * d + 0.000387933 * t * t - t * t * t / 38710000.0;
        var (dpsi, eps) = Nutation(time.Tt / 36525.0);
        return Norm(gmst + dpsi * Math.Cos(eps * Rad)) / 15.0;
    }

    /// <summary>The Moon's geocentric ecliptic latitude and longitude of date, in degrees.</summary>
    public static Spherical EclipticGeoMoon(AstroTime time)
    {
        double t = time.Tt / 36525.0;
        double lp = 218.3164477 + 481267.88123421 * t - 0.0015786 * t * t;
        double d = 297.8501921 + 445267.1114034 * t - 0.0018819 * t * t;
        double m = 357.5291092 + 35999.0502909 * t - 0.0001536 * t * t;
        double mp = 134.9633964 + 477198.8675055 * t + 0.0087414 * t * t;
        double f = 93.2720950 + 483202.0175233 * t - 0.0036539 * t * t;
        double e = 1.0 - 0.002516 * t - 0.0000074 * t * t;
        double a1 = 119.75 + 131.849 * t, a2 = 53.09 + 479264.290 * t, a3 = 313.45 + 481266.484 * t;

        double Sum(int[,] terms)
        {
            double s = 0;
            for (int k = 0; k < terms.GetLength(0); k++)
            {
                double arg = terms[k, 0] * d + terms[k, 1] * m + terms[k, 2] * mp + terms[k, 3] * f;
                double c = terms[k, 4] * Math.Pow(e, Math.Abs(terms[k, 1]));
                s += c * Math.Sin(arg * Rad);
            }
            return s;
        }

        double sl = Sum(LunarLongitude) + 3958 * Sin(a1) + 1962 * Sin(lp - f) + 318 * Sin(a2);
        double sb = Sum(LunarLatitude) - 2235 * Sin(lp) + 382 * Sin(a3) + 175 * Sin(a1 - f)
                    + 175 * Sin(a1 + f) + 127 * Sin(lp - mp) - 115 * Sin(lp + mp);
        var (dpsi, _) = Nutation(t);
        return new Spherical(sb / 1e6, Norm(lp + sl / 1e6 + dpsi));
    }

    /// <summary>
    /// Apparent geocentric vector of a body other than the Moon: the body and the Earth are both
    /// taken one light time earlier, which applies light time and annual aberration together.
    /// </summary>
    public static AstroVector GeoVector(Body body, AstroTime time, Aberration aberration)
    {
        double tau = 0, x = 0, y = 0, z = 0;
        for (int pass = 0; pass < 3; pass++)
        {
            var (px, py, pz) = Heliocentric(body, time.Tt - tau);
            var (ex, ey, ez) = Heliocentric(null, time.Tt - tau);
            (x, y, z) = (px - ex, py - ey, pz - ez);
            tau = Math.Sqrt(x * x + y * y + z * z) * LightDaysPerAu;
        }

        // Nutation in longitude turns the mean ecliptic of date into the true one, and the true
        // obliquity turns the ecliptic vector into an equatorial one.
        var (dpsi, eps) = Nutation(time.Tt / 36525.0);
        (x, y) = Rotate(x, y, dpsi);
        (y, z) = Rotate(y, z, eps);
        return new AstroVector(x, y, z, time);
    }

    /// <summary>Ecliptic longitude and latitude, in degrees, of an equatorial vector of date.</summary>
    public static Ecliptic EquatorialToEcliptic(AstroVector eqj)
    {
        var (_, eps) = Nutation(eqj.T.Tt / 36525.0);
        var (y, z) = Rotate(eqj.Y, eqj.Z, -eps);
        double x = eqj.X;
        return new Ecliptic(Norm(Math.Atan2(y, x) / Rad), Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Rad);
    }

    /// <summary>Heliocentric ecliptic position of date in AU; a null body means the Earth.</summary>
    private static (double X, double Y, double Z) Heliocentric(Body? body, double tt)
    {
        if (body == Body.Sun) return (0, 0, 0);
        double d = tt + 1.5;
        if (body == Body.Pluto)
        {
            // JPL's approximate J2000 elements for 1800-2050; general precession moves the node
            // to the equinox of date.
            double t = tt / 36525.0, peri = 224.06891629 - 0.04062942 * t;
            double node = 110.30393684 - 0.01183482 * t + (5029.0966 * t + 1.11113 * t * t) / 3600.0;
            return Orbit(node, 17.14001206 + 0.00004818 * t, peri - 110.30393684 + 0.01183482 * t,
                39.48211675 - 0.00031596 * t, 0.24882730 + 0.00005170 * t, 238.92903833 + 145.20780515 * t - peri, 0, 0);
        }

        if (body is null)
        {
            // The Earth is opposite the Sun's geocentric orbit.
            var (sx, sy, sz) = Orbit(Element(Body.Sun, d), 0, 0);
            return (-sx, -sy, -sz);
        }

        double mj = Mean(Body.Jupiter, d), ms = Mean(Body.Saturn, d), mu = Mean(Body.Uranus, d);
        var (dl, db) = body switch
        {
            Body.Jupiter => (-0.332 * Sin(2 * mj - 5 * ms - 67.6) - 0.056 * Sin(2 * mj - 2 * ms + 21)
                             + 0.042 * Sin(3 * mj - 5 * ms + 21) - 0.036 * Sin(mj - 2 * ms) + 0.022 * Cos(mj - ms)
                             + 0.023 * Sin(2 * mj - 3 * ms + 52) - 0.016 * Sin(mj - 5 * ms - 69), 0.0),
            Body.Saturn => (0.812 * Sin(2 * mj - 5 * ms - 67.6) - 0.229 * Cos(2 * mj - 4 * ms - 2)
                            + 0.119 * Sin(mj - 2 * ms - 3) + 0.046 * Sin(2 * mj - 6 * ms - 69) + 0.014 * Sin(mj - 3 * ms + 32),
                            -0.020 * Cos(2 * mj - 4 * ms - 2) + 0.018 * Sin(2 * mj - 6 * ms - 49)),
            Body.Uranus => (0.040 * Sin(ms - 2 * mu + 6) + 0.035 * Sin(ms - 3 * mu + 33) - 0.015 * Sin(mj - mu + 20), 0.0),
            _ => (0.0, 0.0),
        };
        return Orbit(Element(body.Value, d), dl, db);
    }

    private static double Mean(Body body, double d) => Elements[(int)body]![10] + Elements[(int)body]![11] * d;

    private static (double N, double I, double W, double A, double E, double M) Element(Body body, double d)
    {
        var el = Elements[(int)body]!;
        double V(int k) => el[2 * k] + el[2 * k + 1] * d;
        return (V(0), V(1), V(2), V(3), V(4), V(5));
    }

    private static (double, double, double) Orbit((double N, double I, double W, double A, double E, double M) o, double dl, double db)
        => Orbit(o.N, o.I, o.W, o.A, o.E, o.M, dl, db);

    /// <summary>
    /// Solves Kepler's equation and places the body in the ecliptic frame of its elements, adding
    /// perturbations dl and db (degrees) to its longitude and latitude.
    /// </summary>
    private static (double, double, double) Orbit(double n, double i, double w, double a, double e, double m, double dl, double db)
    {
        double mr = Norm(m) * Rad, ea = mr + e * Math.Sin(mr);
        for (int k = 0; k < 8; k++) ea -= (ea - e * Math.Sin(ea) - mr) / (1 - e * Math.Cos(ea));
        double xv = a * (Math.Cos(ea) - e), yv = a * Math.Sqrt(1 - e * e) * Math.Sin(ea);
        double r = Math.Sqrt(xv * xv + yv * yv), u = Math.Atan2(yv, xv) + w * Rad;
        double nr = n * Rad, ir = i * Rad;
        double x = r * (Math.Cos(nr) * Math.Cos(u) - Math.Sin(nr) * Math.Sin(u) * Math.Cos(ir));
        double y = r * (Math.Sin(nr) * Math.Cos(u) + Math.Cos(nr) * Math.Sin(u) * Math.Cos(ir));
        double z = r * Math.Sin(u) * Math.Sin(ir);
        if (dl == 0 && db == 0) return (x, y, z);
        double lon = Math.Atan2(y, x) + dl * Rad, lat = Math.Atan2(z, Math.Sqrt(x * x + y * y)) + db * Rad;
        return (r * Math.Cos(lat) * Math.Cos(lon), r * Math.Cos(lat) * Math.Sin(lon), r * Math.Sin(lat));
    }

    /// <summary>Nutation in longitude and true obliquity, in degrees, for TT centuries from J2000.</summary>
    private static (double Dpsi, double Eps) Nutation(double t)
    {
        double om = 125.04452 - 1934.136261 * t, ls = 280.4665 + 36000.7698 * t, lm = 218.3165 + 481267.8813 * t;
        double dpsi = (-17.20 * Sin(om) - 1.32 * Sin(2 * ls) - 0.23 * Sin(2 * lm) + 0.21 * Sin(2 * om)) / 3600.0;
        double deps = (9.20 * Cos(om) + 0.57 * Cos(2 * ls) + 0.10 * Cos(2 * lm) - 0.09 * Cos(2 * om)) / 3600.0;
        return (dpsi, 23.4392911 - 0.0130042 * t + deps);
    }

    private static (double, double) Rotate(double a, double b, double angleDeg)
    {
        double c = Math.Cos(angleDeg * Rad), s = Math.Sin(angleDeg * Rad);
        return (a * c - b * s, a * s + b * c);
    }

    private static double Sin(double deg) => Math.Sin(deg * Rad);
    private static double Cos(double deg) => Math.Cos(deg * Rad);
    private static double Norm(double deg) => ((deg % 360.0) + 360.0) % 360.0;

    /// <summary>Meeus table 47.A: multiples of D, M, M', F and the sine coefficient (1e-6 degree).</summary>
    private static readonly int[,] LunarLongitude =
    {
        { 0, 0, 1, 0, 6288774 }, { 2, 0, -1, 0, 1274027 }, { 2, 0, 0, 0, 658314 }, { 0, 0, 2, 0, 213618 },
        { 0, 1, 0, 0, -185116 }, { 0, 0, 0, 2, -114332 }, { 2, 0, -2, 0, 58793 }, { 2, -1, -1, 0, 57066 },
        { 2, 0, 1, 0, 53322 }, { 2, -1, 0, 0, 45758 }, { 0, 1, -1, 0, -40923 }, { 1, 0, 0, 0, -34720 },
        { 0, 1, 1, 0, -30383 }, { 2, 0, 0, -2, 15327 }, { 0, 0, 1, 2, -12528 }, { 0, 0, 1, -2, 10980 },
        { 4, 0, -1, 0, 10675 }, { 0, 0, 3, 0, 10034 }, { 4, 0, -2, 0, 8548 }, { 2, 1, -1, 0, -7888 },
        { 2, 1, 0, 0, -6766 }, { 1, 0, -1, 0, -5163 }, { 1, 1, 0, 0, 4987 }, { 2, -1, 1, 0, 4036 },
        { 2, 0, 2, 0, 3994 }, { 4, 0, 0, 0, 3861 }, { 2, 0, -3, 0, 3665 }, { 0, 1, -2, 0, -2689 },
        { 2, 0, -1, 2, -2602 }, { 2, -1, -2, 0, 2390 }, { 1, 0, 1, 0, -2348 }, { 2, -2, 0, 0, 2236 },
        { 0, 1, 2, 0, -2120 }, { 0, 2, 0, 0, -2069 },
    };

    /// <summary>Meeus table 47.B: multiples of D, M, M', F and the sine coefficient (1e-6 degree).</summary>
    private static readonly int[,] LunarLatitude =
    {
        { 0, 0, 0, 1, 5128122 }, { 0, 0, 1, 1, 280602 }, { 0, 0, 1, -1, 277693 }, { 2, 0, 0, -1, 173237 },
        { 2, 0, -1, 1, 55413 }, { 2, 0, -1, -1, 46271 }, { 2, 0, 0, 1, 32573 }, { 0, 0, 2, 1, 17198 },
        { 2, 0, 1, -1, 9266 }, { 0, 0, 2, -1, 8822 }, { 2, -1, 0, -1, 8216 }, { 2, 0, -2, -1, 4324 },
        { 2, 0, 1, 1, 4200 }, { 2, 1, 0, -1, -3359 }, { 2, -1, -1, 1, 2463 }, { 2, -1, 0, 1, 2211 },
        { 2, -1, -1, -1, 2065 }, { 0, 1, -1, -1, -1870 }, { 4, 0, -1, -1, 1828 }, { 0, 1, 0, 1, -1794 },
    };
}
