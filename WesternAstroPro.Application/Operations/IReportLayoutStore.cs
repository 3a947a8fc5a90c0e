/*
 * Contract for reading and writing the report layout settings as one whole object.
 */
namespace WesternAstroPro.Application.Operations;

public interface IReportLayoutStore
{
    ReportLayoutSettings Load();
    void Save(ReportLayoutSettings settings);
}
