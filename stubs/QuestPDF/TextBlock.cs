/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): the text element.
 * Text wraps to the width: between any two Japanese characters (with simple kinsoku: closing
 * marks never start a line and opening brackets never end one), after spaces, and at each \n;
 * a Latin word longer than the line breaks between letters. Each character is drawn with the
 * style's font, or with an installed font when that one lacks the glyph. A text splits between
 * lines across pages.
 */
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class TextBlock(string text, TextStyle style) : Element
{
    private const string Closing = "、。，．）」』】〕］｝〉》・ー！？％：；ぁぃぅぇぉっゃゅょァィゥェォッャュョ々〜,.)]!?%:;";
    private const string Opening = "（「『【〔［｛〈《([";

    private sealed record Glyph(string Text, SKFont Font, float Width, bool Space, bool Blank, bool Wide);
    private sealed record Piece(string Text, SKFont Font, float X);
    private sealed record Lines(float Width, List<(List<Piece> Pieces, float Width)> Items, float LineHeight, float Baseline);

    public TextStyle Style = style;
    private Lines? lines;
    private int from;

    public override Slice? Layout(float w, float h)
    {
        var all = lines is { } cached && cached.Width == w ? cached : lines = Build(w);
        var fit = (int)Math.Min(all.Items.Count - from, Math.Floor((h + 0.01f) / all.LineHeight));
        if (fit <= 0) return null;
        var first = from;
        TextBlock? rest = null;
        if (from + fit < all.Items.Count)
        {
            rest = (TextBlock)MemberwiseClone();
            rest.from = from + fit;
        }
        return new Slice(all.Items.Skip(first).Take(fit).Max(l => l.Width), fit * all.LineHeight, (c, r) =>
        {
            using var paint = new SKPaint { Color = SKColor.Parse(Style.Color), IsAntialias = true };
            for (var i = 0; i < fit; i++)
            {
                var y = r.Top + i * all.LineHeight + all.Baseline;
                // Every line is drawn from the box's left edge, because this stub has no text
                // alignment, unlike QuestPDF, whose text can be aligned left, centre or right, or
                // justified.
                foreach (var piece in all.Items[first + i].Pieces) c.DrawText(piece.Text, r.Left + piece.X, y, SKTextAlign.Left, piece.Font, paint);
            }
        }, rest);
    }

    private Lines Build(float w)
    {
        var fonts = new Dictionary<SKTypeface, SKFont>();
        var primary = FontRegistry.Resolve(Style.Family, Style.Weight, Style.Slanted);
        SKFont FontFor(SKTypeface face)
        {
            if (!fonts.TryGetValue(face, out var font))
            {
                fonts[face] = font = new SKFont(face, Style.Size)
                {
                    // Synthesised weight and slant when the face has none of its own.
                    Embolden = Style.Weight >= 600 && face.FontWeight < Style.Weight - 50,
                    SkewX = Style.Slanted && !face.IsItalic ? -0.2f : 0,
                    Subpixel = true,
                };
            }
            return font;
        }

        var main = FontFor(primary);
        var metrics = main.Metrics;
        var lineHeight = Style.Height is { } factor ? Style.Size * factor : main.Spacing;
        var baseline = (lineHeight - (metrics.Descent - metrics.Ascent)) / 2 - metrics.Ascent;
        var result = new List<(List<Piece>, float)>();

        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\t', ' ').Split('\n'))
        {
            var glyphs = paragraph.EnumerateRunes().Select(rune =>
            {
                var s = rune.ToString();
                var font = FontFor(FontRegistry.ForChar(main, rune.Value));
                return new Glyph(s, font, font.MeasureText(s), rune.Value == ' ', Rune.IsWhiteSpace(rune), rune.Value >= 0x2000);
            }).ToList();

            bool CanBreak(int i) => !glyphs[i].Space
                && (glyphs[i - 1].Space || ((glyphs[i - 1].Wide || glyphs[i].Wide) && !Closing.Contains(glyphs[i].Text) && !Opening.Contains(glyphs[i - 1].Text)));

            // Blanks are not drawn (Skia would embed the font once more for a run of bold blanks).
            void Emit(int startAt, int end)
            {
                while (end > startAt && glyphs[end - 1].Space) end--;
                var pieces = new List<Piece>();
                var sb = new StringBuilder();
                SKFont? font = null;
                float x = 0, left = 0;
                void Flush()
                {
                    if (sb.Length > 0) pieces.Add(new Piece(sb.ToString(), font!, left));
                    sb.Clear();
                }
                for (var i = startAt; i < end; i++)
                {
                    var g = glyphs[i];
                    if (g.Blank)
                    {
                        Flush();
                        font = null;
                    }
                    else
                    {
                        if (g.Font != font)
                        {
                            Flush();
                            (font, left) = (g.Font, x);
                        }
                        sb.Append(g.Text);
                    }
                    x += g.Width;
                }
                Flush();
                result.Add((pieces, x));
            }

            int start = 0, lastBreak = -1;
            var width = 0f;
            for (var i = 0; i < glyphs.Count; i++)
            {
                if (i > start && CanBreak(i)) lastBreak = i;
                if (width + glyphs[i].Width > w + 0.01f && i > start && !glyphs[i].Space)
                {
                    var end = lastBreak > start ? lastBreak : i;
                    Emit(start, end);
                    start = end;
                    while (start < i && glyphs[start].Space) start++;
                    width = 0;
                    lastBreak = -1;
                    for (var k = start; k < i; k++)
                    {
                        width += glyphs[k].Width;
                        if (k > start && CanBreak(k)) lastBreak = k;
                    }
                    if (i > start && CanBreak(i)) lastBreak = i;
                }
                width += glyphs[i].Width;
            }
            Emit(start, glyphs.Count);
        }
        return new Lines(w, result, lineHeight, baseline);
    }
}
