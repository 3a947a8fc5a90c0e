/*
 * Contract for one Export call that turns an ICS export request into its result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}
