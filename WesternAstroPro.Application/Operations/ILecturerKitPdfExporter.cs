/*
 * Gives two lecturer-kit levels and one Export call that turns a kit request into a PDF result.
 */
namespace WesternAstroPro.Application.Operations;

public enum LecturerKitLevel
{
    Beginner,
    Intermediate,
}

public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}
