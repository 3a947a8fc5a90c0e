/*
 * Exports one social card as a PNG. It creates the output folder, maps the size option to pixel
 * dimensions, builds the element tree with SnsCardElementBuilder, names the file with
 * SnsCardFileNaming, then lays out and renders the element off-screen; the result reports the
 * path, pixel size and file length.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Desktop.Rendering;

/// <summary>
/// WPF <see cref="ISnsCardImageExporter"/>. Renders the card described by the request to a PNG
/// file in the requested output folder. Must run on the WPF STA thread
/// (<c>RenderTargetBitmap</c>/<c>Measure</c> require it).
/// </summary>
public sealed class SnsCardImageExporter : ISnsCardImageExporter
{
    private const bool IsPremiumBuild = true;

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        // Creates the folder and any missing parent folders, and does nothing if it already
        // exists.
        Directory.CreateDirectory(request.OutputDirectory);

        var (width, height) = SizeOf(request.Size);

        var element = SnsCardElementBuilder.Build(
            request.ReferenceChart,
            request.Template,
            request.Date,
            request.ColorTheme,
            request.Profile,
            width,
            height);

        var fileName = SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme);
        var outputPath = Path.Combine(request.OutputDirectory, fileName);

        RenderElementToPng(element, outputPath, width, height);

        // Read after rendering, so Length is the size of the PNG just written.
        var info = new FileInfo(outputPath);
        return new SnsCardExportResult(outputPath, width, height, info.Length, "SNS投稿素材を作成しました。");
    }

    /// <summary>One card for each of the seven days from the request's date.</summary>
    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request) =>
        Enumerable.Range(0, 7).Select(day => Export(request with { Date = request.Date.AddDays(day) })).ToList();

    /// <summary>
    /// Portrait maps to 1080×1920; every other size value, including unknown ones, maps to a square
    /// 1080×1080.
    /// </summary>
    private static (int Width, int Height) SizeOf(SnsCardSizeKind size) => size switch
    {
        SnsCardSizeKind.Portrait => (1080, 1920),
        _ => (1080, 1080)
    };

    private static void RenderElementToPng(FrameworkElement element, string outputPath, int width, int height)
    {
        // The element is never placed in a window, so layout is forced here; without Measure and
        // Arrange it has no size and renders blank.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();

        // At 96 DPI one WPF unit is one pixel, so the 1080-unit layout fills exactly 1080 pixels.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        // File.Create overwrites any existing file at this path, so exporting the same template,
        // date, size and theme again replaces the earlier image.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }
}
