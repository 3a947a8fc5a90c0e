/*
 * The slow and personal planets' positions on one year's birthday anniversary.
 */
namespace WesternAstroPro.Core.Domain;

/// <summary>各年の誕生日（正午UTC）時点の運行天体（木星・土星・火星・金星）。</summary>
public sealed record ThemeYearSnapshot(int Year, IReadOnlyList<AstroPoint> TransitPoints);
