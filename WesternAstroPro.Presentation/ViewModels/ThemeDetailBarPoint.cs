/*
 * Holds one bar of a theme-detail chart for each year and age.
 */
namespace WesternAstroPro.Presentation.ViewModels;

public sealed record ThemeDetailBarPoint(int Year, int Age, int Level, string Symbol, double BarHeight, string ReasonText);
