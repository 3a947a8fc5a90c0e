/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): document generation.
 * The page sections are laid out into A4 pages first (so a layout error throws before anything is
 * written), then drawn with SkiaSharp: into a PDF through SKDocument, or into one PNG per page at
 * the requested resolution through SKSurface, both from the same pagination.
 */
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class GenerateExtensions
{
    private const float PageWidth = 595.28f, PageHeight = 841.89f;

    public static void GeneratePdf(this Document document, string filePath) => File.WriteAllBytes(filePath, document.GeneratePdf());

    public static byte[] GeneratePdf(this Document document)
    {
        var pages = Paginate(document);
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            foreach (var page in pages)
            {
                page(pdf.BeginPage(PageWidth, PageHeight));
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }

    public static IEnumerable<byte[]> GenerateImages(this Document document, ImageGenerationSettings settings)
    {
        var scale = settings.RasterDpi / 72f;
        var info = new SKImageInfo((int)Math.Ceiling(PageWidth * scale), (int)Math.Ceiling(PageHeight * scale));
        return Paginate(document).Select(page =>
        {
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            page(surface.Canvas);
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }).ToList();
    }

    /// <summary>Lays every page section out into physical pages; each entry draws one page.</summary>
    private static List<Action<SKCanvas>> Paginate(Document document)
    {
        var pages = new List<Action<SKCanvas>>();
        foreach (var section in document.Pages)
        {
            var m = section.MarginSize;
            var width = PageWidth - 2 * m;
            var footer = section.FooterSlot?.Layout(width, PageHeight / 3) ?? Slice.Empty;
            var foreground = section.ForegroundSlot?.Layout(width, PageHeight - 2 * m) ?? Slice.Empty;
            var height = PageHeight - 2 * m - footer.H - (footer.H > 0 ? 8 : 0);
            var color = section.Color;
            Element? content = section.ContentSlot;
            var stalled = 0;
            while (content != null)
            {
                var part = content.Layout(width, height)
                    ?? throw new InvalidOperationException($"Content does not fit on an empty page ({width:0} x {height:0} pt): a block kept whole (ShowEntire), a table row or an image is larger than the page.");
                stalled = part.H > 0 ? 0 : stalled + 1;
                if (stalled > 2) throw new InvalidOperationException("Layout makes no progress.");
                pages.Add(canvas =>
                {
                    canvas.Clear(color);
                    part.Draw(canvas, SKRect.Create(m, m, width, part.H));
                    footer.Draw(canvas, new SKRect(m, PageHeight - m - footer.H, m + width, PageHeight - m));
                    foreground.Draw(canvas, SKRect.Create(m, m, width, foreground.H));
                });
                content = part.Rest;
            }
        }
        return pages;
    }
}
