/*
 * Lists six reading themes and one Export call that turns a theme-detail request into a PDF
 * result.
 */
namespace WesternAstroPro.Application.Operations;

public enum ThemeKind
{
    Overall,
    Wealth,
    Health,
    Relationship,
    Career,
    Moving,
}

public interface IThemeDetailPdfExporter
{
    ThemeDetailPdfResult Export(ThemeDetailPdfRequest request);
}
