/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): font registration and
 * look-up. Register files a font under a family name of the caller's choosing;
 * the weight comes from the font file. A family with no registered files falls back to an
 * installed font that has Japanese glyphs (a serif one first), and a character the chosen font
 * lacks is drawn with an installed font that has it. Bold and italic are synthesised when the
 * face has no such weight or slant.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace QuestPDF.Infrastructure;

public static class FontRegistry
{
    private static readonly string[] Japanese = ["ja-JP"];
    private static readonly ConcurrentDictionary<string, List<SKTypeface>> Families = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<int, SKTypeface?> CharFallbacks = new();
    private static readonly List<SKTypeface> Installed = [];
    // Regular upright installed faces only: an installed bold or oblique variant would be embedded
    // in the PDF as one more copy of the same font file.
    private static readonly Lazy<SKTypeface> Fallback = new(() => Match("serif", 'あ') ?? Match(null, 'あ') ?? SKTypeface.Default);

    /// <summary>Registers the font in the stream under the given family name.</summary>
    public static void Register(string fontName, Stream stream)
    {
        var typeface = SKTypeface.FromStream(stream) ?? throw new ArgumentException("The stream holds no readable font.", nameof(stream));
        var faces = Families.GetOrAdd(fontName, _ => []);
        lock (faces) faces.Add(typeface);
    }

    /// <summary>The family's face closest to the weight, or an installed Japanese font.</summary>
    internal static SKTypeface Resolve(string? family, int weight, bool slanted)
    {
        if (family != null && Families.TryGetValue(family, out var faces))
        {
            lock (faces)
            {
                var best = faces.OrderBy(f => Math.Abs(f.FontWeight - weight)).ThenBy(f => f.IsItalic == slanted ? 0 : 1).FirstOrDefault();
                if (best != null) return best;
            }
        }
        return Fallback.Value;
    }

    /// <summary>The font's face when it has the character, else an installed face that has it.</summary>
    internal static SKTypeface ForChar(SKFont font, int codepoint)
    {
        if (codepoint < 0x20 || font.ContainsGlyph(codepoint)) return font.Typeface;
        return CharFallbacks.GetOrAdd(codepoint, c => Match(null, c)) ?? font.Typeface;
    }

    // One instance per installed face, as the PDF embeds each instance as a font of its own.
    private static SKTypeface? Match(string? family, int codepoint)
    {
        var face = SKFontManager.Default.MatchCharacter(family, (int)SKFontStyleWeight.Normal, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright, Japanese, codepoint);
        if (face == null) return null;
        lock (Installed)
        {
            var same = Installed.FirstOrDefault(f => f.FamilyName == face.FamilyName && f.FontWeight == face.FontWeight);
            if (same != null) return same;
            Installed.Add(face);
            return face;
        }
    }
}
