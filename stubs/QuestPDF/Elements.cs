/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): the layout elements.
 * The fluent calls build a tree of these while the document is composed; generation lays it out
 * page by page. Layout(w, h) places as much of an element as fits in width w and height h and
 * returns the placed part (its size and how to draw it into a box) with the rest that continues on
 * the next page, or null when nothing of it fits. Columns break between items and inside text,
 * tables between rows (the header repeats), ShowEntire blocks move whole; rows, images, lines and
 * fixed heights never split. A parent stretches its children to the box it gives them, so
 * backgrounds and borders fill a whole table row or row item.
 */
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;
using Svg.Skia.TypefaceProviders;

namespace QuestPDF.Elements;

internal sealed record Slice(float W, float H, Action<SKCanvas, SKRect> Draw, Element? Rest)
{
    public static readonly Slice Empty = new(0, 0, (_, _) => { }, null);
}

internal abstract class Element
{
    /// <summary>Places what fits in w × h; null when nothing of the element fits.</summary>
    public abstract Slice? Layout(float w, float h);

    // Fills are axis-aligned rectangles: no antialiasing, so adjacent cells show no seam.
    protected static SKPaint Paint(SKColor color) => new() { Color = color };
}

/// <summary>An IContainer: holds one element and the text style its content inherits.</summary>
internal sealed class Slot(TextStyle style, Element? owner = null) : Element, IContainer
{
    public TextStyle Style = style;
    /// <summary>The decoration whose inner slot this is (Border* calls merge through it).</summary>
    public readonly Element? Owner = owner;
    public Element? Child;

    public T Fill<T>(T element) where T : Element
    {
        if (Child != null) throw new InvalidOperationException("The container already holds an element.");
        Child = element;
        return element;
    }

    public override Slice? Layout(float w, float h) => Child == null ? Slice.Empty : Child.Layout(w, h);
}

/// <summary>An element around one inner element; a page break copies it around the inner rest.</summary>
internal abstract class Wrapper : Element
{
    public Element Inner = null!;

    protected Element? Again(Element? rest)
    {
        if (rest == null) return null;
        var copy = (Wrapper)MemberwiseClone();
        copy.Inner = rest;
        return copy;
    }

    protected Slice? Around(float w, float h, Func<Slice, Action<SKCanvas, SKRect>> draw)
    {
        var s = Inner.Layout(w, h);
        return s == null ? null : s with { Draw = draw(s), Rest = Again(s.Rest) };
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Wrapper
{
    public override Slice? Layout(float w, float h)
    {
        if (h < top + bottom) return null;
        var s = Inner.Layout(Math.Max(0, w - left - right), h - top - bottom);
        return s == null ? null : new Slice(s.W + left + right, s.H + top + bottom,
            (c, r) => s.Draw(c, new SKRect(r.Left + left, r.Top + top, r.Right - right, r.Bottom - bottom)), Again(s.Rest));
    }
}

internal sealed class Background(SKColor color) : Wrapper
{
    public override Slice? Layout(float w, float h) => Around(w, h, s => (c, r) =>
    {
        using var paint = Paint(color);
        c.DrawRect(r, paint);
        s.Draw(c, r);
    });
}

/// <summary>Border lines drawn inside the box's edges; they take no layout space.</summary>
internal sealed class Border : Wrapper
{
    public float Left, Top, Right, Bottom;
    public SKColor Color = SKColors.Black;

    public override Slice? Layout(float w, float h) => Around(w, h, s => (c, r) =>
    {
        s.Draw(c, r);
        using var paint = Paint(Color);
        if (Top > 0) c.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Top + Top), paint);
        if (Bottom > 0) c.DrawRect(new SKRect(r.Left, r.Bottom - Bottom, r.Right, r.Bottom), paint);
        if (Left > 0) c.DrawRect(new SKRect(r.Left, r.Top, r.Left + Left, r.Bottom), paint);
        if (Right > 0) c.DrawRect(new SKRect(r.Right - Right, r.Top, r.Right, r.Bottom), paint);
    });
}

/// <summary>The content keeps its natural width and is centred horizontally in the box.</summary>
internal sealed class AlignCenter : Wrapper
{
    public override Slice? Layout(float w, float h) => Around(w, h, s => (c, r) =>
    {
        var x = r.Left + (r.Width - s.W) / 2;
        s.Draw(c, new SKRect(x, r.Top, x + s.W, r.Bottom));
    });
}

internal sealed class Width(float width) : Wrapper
{
    public override Slice? Layout(float w, float h)
    {
        var width1 = Math.Min(width, w);
        var s = Inner.Layout(width1, h);
        return s == null ? null : new Slice(width1, s.H, (c, r) => s.Draw(c, new SKRect(r.Left, r.Top, r.Left + width1, r.Bottom)), Again(s.Rest));
    }
}

/// <summary>A box of exactly this height; it never splits.</summary>
internal sealed class Height(float height) : Wrapper
{
    public override Slice? Layout(float w, float h)
    {
        if (h < height) return null;
        var s = Inner.Layout(w, height) ?? Slice.Empty;
        return new Slice(s.W, height, (c, r) => s.Draw(c, new SKRect(r.Left, r.Top, r.Right, r.Top + height)), null);
    }
}

/// <summary>Places its content only whole: it moves to the next page rather than splitting.</summary>
internal sealed class ShowEntire : Wrapper
{
    public override Slice? Layout(float w, float h) => Inner.Layout(w, h) is { Rest: null } s ? s : null;
}

internal sealed class Line(float thickness) : Element
{
    public SKColor Color = SKColors.Black;

    public override Slice? Layout(float w, float h) => h < thickness ? null : new Slice(w, thickness, (c, r) =>
    {
        using var paint = Paint(Color);
        c.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Top + thickness), paint);
    }, null);
}

/// <summary>
/// SVG markup drawn as vectors, scaled to the available width with its aspect ratio kept. Text in
/// a generic family (serif, sans-serif) uses the page's font, so the PDF embeds no second copy of
/// it; an installed family named by the markup, or picked for a missing glyph, is left to Svg.Skia.
/// </summary>
internal sealed class SvgImage(string markup, string? family) : Element, ITypefaceProvider
{
    private readonly SKSvg svg = new();
    private SKPicture? picture;
    private bool loaded;

    public SKTypeface FromFamilyName(string fontFamily, SKFontStyleWeight weight, SKFontStyleWidth width, SKFontStyleSlant slant)
        => SKFontManager.Default.FontFamilies.Contains(fontFamily) ? null! : FontRegistry.Resolve(family, (int)weight, slant != SKFontStyleSlant.Upright);

    public override Slice? Layout(float w, float h)
    {
        if (!loaded)
        {
            svg.Settings.TypefaceProviders?.Insert(0, this);
            (picture, loaded) = (svg.FromSvg(markup), true);
        }
        if (picture is not { CullRect: { Width: > 0, Height: > 0 } cull }) return Slice.Empty;
        var scale = w / cull.Width;
        if (cull.Height * scale > h) return null;
        return new Slice(w, cull.Height * scale, (c, r) =>
        {
            c.Save();
            c.Translate(r.Left, r.Top);
            c.Scale(scale);
            c.Translate(-cull.Left, -cull.Top);
            c.DrawPicture(picture);
            c.Restore();
        }, null);
    }
}

/// <summary>Items stacked top to bottom; a page break falls between items or inside one.</summary>
internal sealed class Column(List<Element> items) : Element
{
    public readonly List<Element> Items = items;

    public override Slice? Layout(float w, float h)
    {
        var placed = new List<(Slice S, float Y)>();
        var y = 0f;
        Element? rest = null;
        for (var i = 0; i < Items.Count; i++)
        {
            var s = Items[i].Layout(w, h - y);
            if (s == null)
            {
                if (i == 0) return null;
                rest = new Column(Items[i..]);
                break;
            }
            placed.Add((s, y));
            y += s.H;
            if (s.Rest != null)
            {
                rest = new Column([s.Rest, .. Items[(i + 1)..]]);
                break;
            }
        }
        return new Slice(placed.Count == 0 ? 0 : placed.Max(p => p.S.W), y, (c, r) =>
        {
            foreach (var (s, top) in placed) s.Draw(c, new SKRect(r.Left, r.Top + top, r.Right, r.Top + top + s.H));
        }, rest);
    }
}

/// <summary>Items side by side: constant (points), auto (content width) and relative (share of the rest). Never splits.</summary>
internal sealed class Row : Element
{
    public readonly List<(char Kind, float Size, Slot Slot)> Items = [];

    public override Slice? Layout(float w, float h)
    {
        var widths = Items.Select(i => i.Kind switch
        {
            'c' => i.Size,
            'a' => i.Slot.Layout(w, float.PositiveInfinity)?.W ?? 0,
            _ => 0,
        }).ToArray();
        var relative = Items.Where(i => i.Kind == 'r').Sum(i => i.Size);
        var free = Math.Max(0, w - widths.Sum());
        var placed = new List<(Slice S, float X, float W)>();
        var x = 0f;
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == 'r') widths[i] = relative > 0 ? free * Items[i].Size / relative : 0;
            if (Items[i].Slot.Layout(widths[i], h) is not { Rest: null } s) return null;
            placed.Add((s, x, widths[i]));
            x += widths[i];
        }
        return new Slice(w, placed.Count == 0 ? 0 : placed.Max(p => p.S.H), (c, r) =>
        {
            foreach (var (s, left, width) in placed) s.Draw(c, new SKRect(r.Left + left, r.Top, r.Left + left + width, r.Bottom));
        }, null);
    }
}

/// <summary>Cells fill rows left to right; rows break across pages whole and the header rows repeat.</summary>
internal sealed class Table : Element
{
    public readonly List<(bool Constant, float Size)> Columns = [];
    public readonly List<Slot> Header = [], Cells = [];
    private int start;

    public override Slice? Layout(float w, float h)
    {
        var n = Columns.Count;
        if (n == 0) return Slice.Empty;
        var relative = Columns.Where(col => !col.Constant).Sum(col => col.Size);
        var free = Math.Max(0, w - Columns.Where(col => col.Constant).Sum(col => col.Size));
        var widths = Columns.Select(col => col.Constant ? col.Size : relative > 0 ? free * col.Size / relative : 0).ToArray();
        var placed = new List<(Slice[] Cells, float Y, float H)>();
        var y = 0f;

        bool Place(List<Slot> cells, int row)
        {
            var slices = cells.Skip(row * n).Take(n).Select((cell, k) => cell.Layout(widths[k], float.PositiveInfinity) ?? Slice.Empty).ToArray();
            var height = slices.Max(s => s.H);
            if (y + height > h + 0.01f) return false;
            placed.Add((slices, y, height));
            y += height;
            return true;
        }

        for (var row = 0; row * n < Header.Count; row++)
            if (!Place(Header, row)) return null;
        var next = start;
        while (next * n < Cells.Count && Place(Cells, next)) next++;
        if (next == start && next * n < Cells.Count) return null;

        Table? rest = null;
        if (next * n < Cells.Count)
        {
            rest = (Table)MemberwiseClone();
            rest.start = next;
        }
        return new Slice(w, y, (c, r) =>
        {
            foreach (var (cells, top, height) in placed)
            {
                var x = r.Left;
                for (var k = 0; k < cells.Length; k++)
                {
                    cells[k].Draw(c, new SKRect(x, r.Top + top, x + widths[k], r.Top + top + height));
                    x += widths[k];
                }
            }
        }, rest);
    }
}
