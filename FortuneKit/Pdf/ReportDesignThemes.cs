/*
 * Report design themes: an id and display name for the theme picker, the palette, a short
 * description, the page tint (the cover's background colour, and every page's when the theme has
 * premium inner pages) and whether inner pages get the premium treatment (the tint and alternate
 * row shading). ReportDesignThemes holds the shared themes every product offers; Resolve falls
 * back to the first one for a null or unknown id.
 */
namespace FortuneKit.Pdf;

/// <summary>帳票デザインテーマ。</summary>
public sealed record ReportDesignTheme(string Id, string DisplayName, PdfPalette Palette, string Description, string PageTint, bool PremiumInnerPages);

/// <summary>全製品共通の帳票デザインテーマ。</summary>
public static class ReportDesignThemes
{
    public static IReadOnlyList<ReportDesignTheme> All { get; } =
    [
        new("standard", "標準（紺×えんじ）",
            new PdfPalette(Navy: "#1F2F4F", Enji: "#9E2A2B", Deep: "#2C4A7A", Line: "#D5D9E0", Washi: "#F5F1E8", Ink: "#1E1E1E", SubInk: "#555B66"),
            "紺の見出しにえんじの差し色を添えた、落ち着いた標準配色", "#FFFFFF", false),
        new("sakura", "桜（薄紅）",
            new PdfPalette(Navy: "#5A2E3A", Enji: "#C0485F", Deep: "#8E3B50", Line: "#EBCFD6", Washi: "#FBF1F3", Ink: "#2B1A1E", SubInk: "#6A4C55"),
            "薄紅を基調にした柔らかな配色", "#FFF9FA", false),
        new("matcha", "抹茶（深緑）",
            new PdfPalette(Navy: "#2F4A2F", Enji: "#A0522D", Deep: "#3F6B45", Line: "#CFDCCB", Washi: "#F1F5EC", Ink: "#1D261C", SubInk: "#4E5C4B"),
            "深緑と茶を合わせた和の配色", "#F9FBF6", false),
    ];

    /// <summary>id（大文字小文字を区別しない）のテーマ。null・不明な id は標準テーマ。</summary>
    public static ReportDesignTheme Resolve(string? id)
        => All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
