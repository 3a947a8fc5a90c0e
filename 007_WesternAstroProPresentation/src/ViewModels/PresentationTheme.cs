/*
 * Presentation themes; an unset value is zero, which is Overview.
 */
namespace WesternAstroPro.Presentation.ViewModels;

public enum PresentationTheme
{
    Overview = 0,
    Planets = 1,
    Forecast = 2,
    Balance = 3
}
