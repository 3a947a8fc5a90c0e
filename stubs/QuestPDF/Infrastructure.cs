/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): the infrastructure
 * types the PDF exporters name. IContainer and IDocumentContainer are the slots the fluent calls
 * fill; TextStyle is the inherited text style (family, size, colour, line height, weight, slant);
 * the image settings choose the raster resolution of GenerateImages. Own code, written from the
 * callers; only the members they use.
 */
namespace QuestPDF.Infrastructure;

/// <summary>A slot that one element fills; the fluent extension methods build the tree through it.</summary>
public interface IContainer;

/// <summary>The document being composed; Page adds a page section to it.</summary>
public interface IDocumentContainer;

public enum Unit { Point }

public enum ImageFormat { Png }

public enum ImageCompressionQuality { High }

public sealed class ImageGenerationSettings
{
    public int RasterDpi { get; set; }
    public ImageFormat ImageFormat { get; set; }
    public ImageCompressionQuality ImageCompressionQuality { get; set; }
}

/// <summary>Text style, inherited from the page and DefaultTextStyle down to each text.</summary>
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float Size { get; init; } = 12;
    internal string Color { get; init; } = "#000000";
    /// <summary>Line height as a factor of the font size; null uses the font's own spacing.</summary>
    internal float? Height { get; init; }
    internal int Weight { get; init; } = 400;
    internal bool Slanted { get; init; }
}
