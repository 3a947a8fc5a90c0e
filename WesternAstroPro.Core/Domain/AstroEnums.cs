/*
 * The enumerations every chart calculation shares. Planet holds exactly the ten bodies the
 * ephemeris serves, and ZodiacSign keeps Aries..Pisces at ordinals 0..11, because callers cast
 * sign indexes to it.
 */
namespace WesternAstroPro.Core.Domain;

public enum Planet { Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Uranus, Neptune, Pluto }

public enum ZodiacSign { Aries, Taurus, Gemini, Cancer, Leo, Virgo, Libra, Scorpio, Sagittarius, Capricorn, Aquarius, Pisces }

/// <summary>None はアスペクトなし。メジャー5種の後にマイナー4種（30/45/135/150度）。</summary>
public enum AspectType { None, Conjunction, Sextile, Square, Trine, Opposition, SemiSextile, SemiSquare, Sesquiquadrate, Quincunx }

public enum HouseSystem { Placidus, Koch, Regiomontanus, Campanus, Topocentric, Porphyry, Equal, WholeSign }

/// <summary>Ordered so that a sign's ordinal modulo 4 gives its element (Aries is fire).</summary>
public enum Element { Fire, Earth, Air, Water }

/// <summary>Ordered so that a sign's ordinal modulo 3 gives its modality (Aries is cardinal).</summary>
public enum Modality { Cardinal, Fixed, Mutable }

public enum ZodiacType { Tropical, Sidereal }

/// <summary>オーブの広さの流派。Custom は標準オーブに OrbOverrides を重ねて使う。</summary>
public enum AspectProfile { ModernStandard, Classical, Strict, Wide, Custom }

public enum ReportDepth { Professional }
