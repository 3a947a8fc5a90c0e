/*
 * The colours of a report design theme, as #RRGGBB strings: Navy for main headings, Enji for
 * accents (bands, marks, emphasis rules), Deep for section heading bands, Line for rules and
 * frames, Washi for light fills, Ink for body text and SubInk for notes. Gold, the colour of the
 * decorative rules, is the accent colour.
 */
namespace FortuneKit.Pdf;

/// <summary>帳票の配色（見出し・強調・帯・罫線・薄塗り・本文・補足）。</summary>
public sealed record PdfPalette(string Navy, string Enji, string Deep, string Line, string Washi, string Ink, string SubInk)
{
    /// <summary>飾り線の色（強調色と同じ）。</summary>
    public string Gold => Enji;
}
