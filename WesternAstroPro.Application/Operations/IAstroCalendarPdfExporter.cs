/*
 * Contract for one Export call that turns a calendar request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IAstroCalendarPdfExporter
{
    AstroCalendarPdfResult Export(AstroCalendarPdfRequest request);
}
