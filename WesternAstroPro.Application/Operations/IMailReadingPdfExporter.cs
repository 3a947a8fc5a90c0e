/*
 * Contract for one Export call that turns a mail reading request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}
