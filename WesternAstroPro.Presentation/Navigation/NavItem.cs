/*
 * Describes one navigation entry: its target screen, display label and glyph text.
 */
namespace WesternAstroPro.Presentation.Navigation;

public sealed record NavItem(AppScreen Screen, string Label, string Glyph);
