/*
 * Transit strength phases; the default value, zero, is None.
 */
namespace WesternAstroPro.Presentation.ViewModels;

public enum TransitStrengthPhase
{
    None = 0,
    Approaching = 1,
    Exact = 2,
    Separating = 3
}
