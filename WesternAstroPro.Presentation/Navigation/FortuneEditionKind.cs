/*
 * Explicitly numbered edition kinds; the default enum value is Pro.
 */
namespace WesternAstroPro.Presentation.Navigation;

/// <summary>このアプリの版種別。</summary>
public enum FortuneEditionKind
{
    Pro = 0,
    Standard = 1,
    Learning = 2,
    Trial = 3,
    Premium = 4
}
