/*
 * Contract for one Export call that turns a follow-up center request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IFollowUpCenterPdfExporter
{
    FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request);
}
