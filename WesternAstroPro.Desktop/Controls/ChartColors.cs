/*
 * Holds chart brushes parsed once from hex strings and maps an aspect name to one of them by
 * substring match.
 */
using System.Windows.Media;

namespace WesternAstroPro.Desktop.Controls;

/// <summary>Shared natal-chart palette/brushes.</summary>
internal static class ChartColors
{
    public static readonly Brush Ink = New("#1F2430");
    public static readonly Brush Muted = New("#6B7280");
    public static readonly Brush Grid = New("#E6E8EF");
    public static readonly Brush Accent = New("#5A3FA0");
    public static readonly Brush AccentSoft = New("#EFEAF7");
    public static readonly Brush Current = New("#C0392B");
    public static readonly Brush Benefic = New("#1F9D57");
    public static readonly Brush Malefic = New("#C0392B");

    /// <summary>
    /// Checks run in order, so a name containing both a trine or sextile word and a square or
    /// opposition word gets Benefic, and names matching none get Muted. A null kind throws. Current
    /// and Malefic use the same colour but are separate brush instances.
    /// </summary>
    public static Brush Aspect(string kind)
    {
        if (kind.Contains("トライン") || kind.Contains("セクスタイル"))
        {
            return Benefic;
        }

        if (kind.Contains("スクエア") || kind.Contains("オポジション"))
        {
            return Malefic;
        }

        if (kind.Contains("コンジャンクション"))
        {
            return Accent;
        }

        return Muted;
    }

    public static Brush New(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
