/*
 * Life-map ranges; the default value, zero, is TenYears.
 */
namespace WesternAstroPro.Presentation.ViewModels;

public enum ThemeLifeMapRangeMode
{
    TenYears = 0,
    TwentyYears = 1,
    Lifetime = 2
}
